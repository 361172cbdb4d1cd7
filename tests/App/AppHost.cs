using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pelvazo.ZPreview;
using Xunit;

namespace ZPreview.Tests.App;

/// <summary>
/// The program as Program joins it: its host with a settings folder and a ZTreeWin directory of
/// the test's own, and its main form shown on the UI thread.
/// </summary>
internal sealed class AppHost : IDisposable
{
    private ushort _sequence;

    public AppHost(string? settingsDirectory = null, bool show = true)
    {
        SentinelDirectory = SentinelRecord.NewDirectory();
        SettingsDirectory = settingsDirectory ?? SentinelRecord.NewDirectory();
        Host = Program.CreateHostBuilder(["--SentinelDirectory", SentinelDirectory])
            .ConfigureServices(services => services.AddSingleton(new SettingsStore(SettingsDirectory)))
            .Build();
        Form = Ui.Run(() =>
        {
            var form = Host.Services.GetRequiredService<MainForm>();
            if (show)
            {
                form.Show();
                Application.DoEvents();
            }

            return form;
        });
    }

    public string SentinelDirectory { get; }

    public string SettingsDirectory { get; }

    public IHost Host { get; }

    public MainForm Form { get; }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    // The parts of the main window, as a user sees them.
    public string Status => Ui.Find<StatusStrip>(Form).Items[0].Text;

    public Label FileLabel => Form.Controls.OfType<Label>().Single();

    public Control? Preview => Form.Controls.OfType<Panel>().Single().Controls.Cast<Control>().FirstOrDefault();

    public ToolStrip ToolStrip => Form.Controls.OfType<ToolStrip>().Single(strip => strip is not StatusStrip);

    public ToolStripComboBox HandlerComboBox => ToolStrip.Items.OfType<ToolStripComboBox>().Single();

    public string SelectedHandler => HandlerComboBox.SelectedItem?.ToString() ?? string.Empty;

    public ToolStripItem Button(string text) => ToolStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text);

    public ToolStripDropDownButton CommandsButton => (ToolStripDropDownButton)Button("Commands");

    /// <summary>
    /// ZTreeWin's side: one record written to the sentinel file.
    /// </summary>
    public void Select(string path) => SentinelRecord.Write(SentinelDirectory, ++_sequence, 'S', path);

    public void Key(byte virtualKey, bool alt = false) => SentinelRecord.Write(SentinelDirectory, ++_sequence, 'K', commandChar: virtualKey, page: alt ? 'A' : ' ');

    public void Command(string line) => SentinelRecord.Write(SentinelDirectory, ++_sequence, 'C', entryLine: line);

    /// <summary>
    /// On the UI thread: waits until ZPreview shows the file with the handler.
    /// </summary>
    public void WaitForPreview(string path, string handler) =>
        Ui.WaitFor(() => FileLabel.Text == path && Status.StartsWith("Handler: " + handler + " |"), $"{handler} showing {path}", () => $"{FileLabel.Text} | {Status}");

    /// <summary>
    /// On the UI thread: opens the Commands menu and returns its items.
    /// </summary>
    public List<ToolStripMenuItem> OpenCommandsMenu()
    {
        CommandsButton.ShowDropDown();
        var items = CommandsButton.DropDownItems.OfType<ToolStripMenuItem>().ToList();
        CommandsButton.HideDropDown();
        return items;
    }

    /// <summary>
    /// On the UI thread: runs a command from the Commands menu.
    /// </summary>
    public void RunCommand(string displayName) => OpenCommandsMenu().Single(item => item.Text == displayName).PerformClick();

    public void Dispose()
    {
        Ui.Run(() =>
        {
            if (!Form.IsDisposed)
                Form.Close();
            Host.Dispose();
        });
    }
}
