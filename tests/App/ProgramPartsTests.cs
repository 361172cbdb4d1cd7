/*
 * Tests the app's supporting parts outside the preview flow: window placement, plugin loading, the
 * settings store, the log file and the build information parsers. The placement test closes one
 * host and starts another on the same settings directory. The plugin test compiles a small
 * assembly at run time with the CodeDOM C# provider, writes a text file with a .dll name beside
 * it, and checks both the load results and the status bar. The settings test saves a value in each
 * section, reads them back, and then checks how Load handles corrupt JSON.
 */
using System.CodeDom.Compiler;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Pelvazo.ZPreview;
using Xunit;

namespace ZPreview.Tests.App;

public sealed class ProgramPartsTests
{
    private readonly TestFiles _files = new();

    [Fact]
    public void WindowPlacementIsSavedOnCloseAndRestoredNextStart()
    {
        string settingsDirectory;
        Rectangle saved;
        using (var app = new AppHost())
        {
            settingsDirectory = app.SettingsDirectory;
            // Ui.Run returns the lambda's value, so the bounds the form actually took are compared
            // later rather than the requested ones.
            saved = Ui.Run(() =>
            {
                app.Form.DesktopBounds = new Rectangle(40, 50, 1000, 500);
                Application.DoEvents();
                var bounds = app.Form.DesktopBounds;
                // Closing the form is what writes its placement to the settings.
                app.Form.Close();
                return bounds;
            });
        }

        // Exactly one placement must be stored; its key is not checked.
        var placement = Assert.Single(new SettingsStore(settingsDirectory).Load().WindowPositions.Values);
        Assert.Equal(saved, new Rectangle(placement.X, placement.Y, placement.Width, placement.Height));
        Assert.Equal("Normal", placement.State);

        using var next = new AppHost(settingsDirectory, show: false);
        Ui.Run(() =>
        {
            // A stored placement switches the form to a manual start position so the stored bounds
            // are applied.
            Assert.Equal(FormStartPosition.Manual, next.Form.StartPosition);
            Assert.Equal(saved, next.Form.DesktopBounds);
        });
    }

    [Fact]
    public void PluginsInThePluginsFolderAddHandlersAndFailuresAreCounted()
    {
        // The folder sits under the test's base directory and is deleted in finally along with
        // both DLLs.
        var pluginDirectory = Path.Combine(AppContext.BaseDirectory, "plugins");
        Directory.CreateDirectory(pluginDirectory);
        try
        {
            CompilePlugin(Path.Combine(pluginDirectory, "SamplePlugin.dll"));
            // A text file with a .dll name must be recorded as a failed load rather than stop the
            // other plugin from loading.
            File.WriteAllText(Path.Combine(pluginDirectory, "Broken.dll"), "not an assembly");
            var path = _files.Write("item.sample", "s");
            using var app = new AppHost();

            var results = app.Get<PreviewHandlerCatalog>().PluginLoadResults;
            // One result per DLL file, and only Broken.dll is checked as not loaded.
            Assert.Equal(2, results.Count);
            Assert.False(results.Single(result => result.AssemblyPath.EndsWith("Broken.dll")).Loaded);
            Ui.Run(() =>
            {
                app.Select(path);
                app.WaitForPreview(path, "Sample Plugin");
                Assert.Equal("sample: " + path, app.Preview!.Text);
                // The status bar ends with the count of plugin errors.
                Assert.EndsWith("Plugin errors: 1", app.Status);
            });
        }
        finally
        {
            Directory.Delete(pluginDirectory, recursive: true);
        }
    }

    private static void CompilePlugin(string outputPath)
    {
        // The source defines a working handler for paths ending in .sample, and a subclass whose
        // only constructor takes a Stream.
        const string source = @"
using Pelvazo.ZPreview.Abstractions;
public class SamplePluginHandler : PreviewHandlerBase
{
    public override string Id { get { return ""plugin.sample""; } }
    public override string DisplayName { get { return ""Sample Plugin""; } }
    public override int DefaultPriority { get { return 10; } }
    public override bool CanPreview(string filePath) { return filePath.EndsWith("".sample""); }
    public override System.Windows.Forms.Control CreatePreviewControl(string filePath)
    {
        return new System.Windows.Forms.Label { Text = ""sample: "" + filePath };
    }
}
public sealed class BrokenPluginHandler : SamplePluginHandler
{
    public BrokenPluginHandler(System.IO.Stream unregisteredService) { }
}";
        using var compiler = new Microsoft.CSharp.CSharpCodeProvider();
        var parameters = new CompilerParameters { OutputAssembly = outputPath };
        // The abstractions assembly is referenced by its file location, so the plugin compiles
        // against the same contract types the app uses.
        parameters.ReferencedAssemblies.AddRange(["System.dll", "System.Windows.Forms.dll", typeof(Pelvazo.ZPreview.Abstractions.IPreviewHandler).Assembly.Location]);
        var result = compiler.CompileAssemblyFromSource(parameters, source);
        // Any compile error fails the test, with every error joined into the message.
        Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
    }

    [Fact]
    public void SettingsRoundTripThroughTheStore()
    {
        var store = new SettingsStore(_files.Directory);
        var settings = new ZPreviewSettings();
        settings.DefaultHandlerOrder.Add(new PreviewHandlerPreference { Id = "builtin.hex", Mode = PreviewHandlerMode.Manual });
        settings.ExtensionOverrides[".log"] = [new PreviewHandlerPreference { Id = "builtin.text" }];
        settings.HandlerConfigurations["builtin.text"] = new JsonObject { ["wordWrap"] = true };
        settings.General.ExitWhenZTreeWinQuits = true;
        settings.InspectorVisibilityByContext["builtin.hex"] = false;
        settings.CommandBindings.Add(new PreviewCommandBinding { CommandId = "app.toggleFreeze", Shortcuts = ["F8"] });
        settings.WindowPositions["screen"] = new StoredWindowPlacement { X = 1, Y = 2, Width = 3, Height = 4, State = "Maximized" };
        store.Save(settings);

        var loaded = store.Load();

        Assert.Equal(PreviewHandlerMode.Manual, loaded.DefaultHandlerOrder[0].Mode);
        Assert.Equal("builtin.text", loaded.ExtensionOverrides[".log"][0].Id);
        Assert.True((bool)loaded.HandlerConfigurations["builtin.text"]!["wordWrap"]!);
        Assert.True(loaded.General.ExitWhenZTreeWinQuits);
        Assert.False(loaded.InspectorVisibilityByContext["builtin.hex"]);
        Assert.Equal(["F8"], loaded.CommandBindings[0].Shortcuts);
        Assert.Equal("Maximized", loaded.WindowPositions["screen"].State);

        // A service over the same store reads the saved inspector visibility. A context that was
        // never stored gives null rather than false.
        var service = new PreviewSettingsService(store, Microsoft.Extensions.Logging.Abstractions.NullLogger<PreviewSettingsService>.Instance);
        Assert.False(service.GetInspectorVisible("builtin.hex"));
        Assert.Null(service.GetInspectorVisible("builtin.sqlite.cell-viewer"));

        // Load must not throw on corrupt JSON; it returns settings whose default order is empty.
        File.WriteAllText(store.SettingsPath, "{ not json");
        Assert.Empty(store.Load().DefaultHandlerOrder);
    }

    [Fact]
    public void TheLogFileGetsEntriesAndKeepsItsTail()
    {
        // A fresh GUID makes the message unique, so an entry left by an earlier run cannot satisfy
        // the check.
        var message = "log entry " + Guid.NewGuid().ToString("N");
        // The host is built and disposed before the file is read, and its logger writes to
        // ZPreview.log in the default settings directory.
        using (var host = Program.CreateHostBuilder([]).Build())
        {
            ((ILoggerFactory)host.Services.GetService(typeof(ILoggerFactory))!).CreateLogger("Test").LogWarning(message);
        }

        var log = File.ReadAllText(Path.Combine(SettingsStore.DefaultSettingsDirectory, "ZPreview.log"));
        Assert.Contains("[Warning] Test: " + message, log);

        // With a limit of 1, only the last line, c, is kept. With a limit of twice one short line
        // plus its newline (6 on Windows, where the newline is two characters), b and c are kept.
        Assert.Equal(["c"], FileLogWriter.RetainTailLines(["a", "b", "c"], 1));
        Assert.Equal(["b", "c"], FileLogWriter.RetainTailLines(["a", "b", "c"], 2 * ("x" + Environment.NewLine).Length));
    }

    [Fact]
    public void BuildInfoParsersReadFossilManifests()
    {
        // Leading blank lines and surrounding spaces are skipped, and the later zzz line is
        // ignored.
        Assert.Equal("abc123", FossilBuildInfoProvider.ParseRevision("\r\n  abc123  \r\nzzz"));
        // The timestamp is taken from the first line starting with D and trimmed. Input without a
        // D line gives null.
        Assert.Equal("2024-05-06T07:08:09.000", FossilBuildInfoProvider.ParseTimestamp("C comment\nD 2024-05-06T07:08:09.000 \nD later"));
        Assert.Null(FossilBuildInfoProvider.ParseTimestamp("C only"));
        // Only tag lines with a name count, joined with a comma and a space; the branch line, the
        // sym- line and the bare tag line are ignored.
        Assert.Equal("trunk, release", FossilBuildInfoProvider.ParseTags("branch trunk\ntag trunk\ntag release\nsym-x y\ntag \n"));
        Assert.Null(FossilBuildInfoProvider.ParseTags(null));

        // Loaded from the test assembly, the revision is null and the URL falls back to the
        // timeline page. With a revision, the URL points to that revision's info page.
        var info = FossilBuildInfoProvider.Load(typeof(ProgramPartsTests).Assembly);
        Assert.Null(info.Revision);
        Assert.Equal("https://fossil.example/project/timeline", info.RevisionUrl);
        Assert.Equal("https://fossil.example/project/info/abc", new FossilBuildInfo("abc", "", "").RevisionUrl);
    }
}
