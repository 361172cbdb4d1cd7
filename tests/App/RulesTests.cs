/*
 * Unit tests for the rules behind shortcuts, command resolution and handler ordering, mostly
 * without showing a window. They cover shortcut text parsing and formatting, and the resolver that
 * applies user bindings over command defaults. They also cover how the command service picks
 * between app commands and the active handler's, and how the settings service orders handlers by
 * mode, extension override and priority. FakeHandler lets the ordering test choose an id,
 * priority, manual-only flag and display name, and it accepts every file.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Pelvazo.ZPreview;
using Pelvazo.ZPreview.Abstractions;
using Pelvazo.ZPreview.Core;
using Xunit;

namespace ZPreview.Tests.App;

public sealed class RulesTests
{
    /// <summary>
    /// The primary-constructor parameters feed the overrides directly. Because CanPreview is always
    /// true, ordering depends only on settings and priority.
    /// </summary>
    private sealed class FakeHandler(string id, int priority, bool manualOnly = false, string? displayName = null)
        : PreviewHandlerBase, IManualSelectionOnlyPreviewHandler
    {
        public override string Id => id;
        public override string DisplayName => displayName ?? id;
        public override int DefaultPriority => priority;
        public bool IsManualSelectionOnly => manualOnly;
        public override bool CanPreview(string filePath) => true;
        public override Control CreatePreviewControl(string filePath) => new Label();
    }

    [Theory]
    [InlineData("Ctrl+Shift+F4", ShortcutModifiers.Control | ShortcutModifiers.Shift, ShortcutKey.F4)]
    [InlineData("Alt+5", ShortcutModifiers.Alt, ShortcutKey.D5)]
    public void ShortcutTextRoundTrips(string text, ShortcutModifiers modifiers, ShortcutKey key)
    {
        Assert.True(ShortcutText.TryParse(text, out var gesture));
        Assert.Equal(new ShortcutGesture(modifiers, key), gesture);
        Assert.Equal(text, ShortcutText.Format(gesture));
        // Parsing is relaxed: spaces, lower case and the word control are accepted. " control +
        // alt+5" gives Control plus Alt, and " control + shift+f4" gives Control plus Shift.
        Assert.True(ShortcutText.TryParse(" control + " + text.ToLowerInvariant().Replace("ctrl+", ""), out var relaxed));
        Assert.Equal(modifiers | ShortcutModifiers.Control, relaxed.Modifiers);
    }

    /// <summary>
    /// Refused inputs are blank text, a missing key, a repeated modifier, a modifier alone, a
    /// two-digit number, an unknown modifier and the word None.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("Ctrl+")]
    [InlineData("Ctrl+Ctrl+A")]
    [InlineData("Shift")]
    [InlineData("12")]
    [InlineData("Meta+A")]
    [InlineData("None")]
    public void ShortcutTextRefusesWhatIsNotOneKey(string? text)
    {
        Assert.False(ShortcutText.TryParse(text, out _));
    }

    [Fact]
    public void ResolverAppliesBindingsOverDefaults()
    {
        // The default for app.one lists F1 twice, and the default for app.two is F2.
        PreviewCommandDefinition[] definitions =
        [
            new("app.one", "One", "", "app", [Keys.F1, Keys.F1]),
            new("app.two", "Two", "", "app", [Keys.F2])
        ];
        // app.one is bound to Ctrl+F9 in two spellings plus invalid text, app.two only to invalid
        // text, and app.unknown matches no definition.
        var resolver = new PreviewCommandResolver(definitions,
        [
            new PreviewCommandBinding { CommandId = "app.one", Shortcuts = ["Ctrl+F9", "nonsense", "ctrl+f9"] },
            new PreviewCommandBinding { CommandId = "app.two", Shortcuts = ["nonsense"] },
            new PreviewCommandBinding { CommandId = "app.unknown", Shortcuts = ["F5"] }
        ]);

        // A valid binding replaces the defaults, so app.one loses F1 and its two Ctrl+F9 spellings
        // collapse into one. app.two's binding has nothing valid, so it keeps F2.
        Assert.Equal([Keys.Control | Keys.F9], resolver.GetShortcuts("app.one"));
        Assert.Equal([Keys.F2], resolver.GetShortcuts("app.two"));
        // F1 no longer resolves because its binding replaced it, and F5 does not resolve because
        // it is bound to an unknown command.
        Assert.False(resolver.TryResolve(Keys.F1, out _));
        Assert.False(resolver.TryResolve(Keys.F5, out _));
        Assert.True(resolver.TryResolve(Keys.Control | Keys.F9, out var one));
        Assert.Equal("app.one", one!.Id);
        Assert.True(PreviewCommandResolver.TryParseShortcut("Shift+PageDown", out var keys));
        Assert.Equal(Keys.Shift | Keys.PageDown, keys);
        Assert.True(PreviewCommandResolver.TryParseShortcut("Delete", out var delete));
        Assert.Equal(Keys.Delete, delete);
        // Ctrl+Insert must not be displayed as Ctrl+Delete.
        Assert.NotEqual("Ctrl+Delete", ShortcutDisplay.Format(Keys.Control | Keys.Insert));
    }

    [Fact]
    public void CommandServicePrefersAppCommandsAndOnlyTheActiveHandlers()
    {
        using var app = new AppHost(show: false);
        var commands = app.Get<PreviewCommandService>();

        // Ctrl+F resolves to the text search only while the text handler is active. With the image
        // handler active, nothing matches.
        Assert.True(commands.TryResolve(Keys.Control | Keys.F, "builtin.text", out var search));
        Assert.Equal("builtin.text.focusSearch", search!.Id);
        Assert.False(commands.TryResolve(Keys.Control | Keys.F, "builtin.image", out _));
        Assert.True(commands.TryResolve(Keys.F5, "builtin.sqlite", out var run));
        Assert.Equal("builtin.sqlite.toggleRun", run!.Id);
        // Ctrl+Shift+F resolves to the app's freeze command even while the text handler is active.
        Assert.True(commands.TryResolve(Keys.Control | Keys.Shift | Keys.F, "builtin.text", out var freeze));
        Assert.Equal("app.toggleFreeze", freeze!.Id);
        Assert.Equal("Ctrl+Shift+M", commands.GetPrimaryShortcutDisplay("app.toggleMinimize"));
    }

    [Fact]
    public void SettingsServiceOrdersHandlersByModeOverrideAndPriority()
    {
        // A new, unused directory means the service starts from default settings.
        var service = new PreviewSettingsService(new SettingsStore(SentinelRecord.NewDirectory()), NullLogger<PreviewSettingsService>.Instance);
        var text = new FakeHandler("text", 200);
        var thumbnail = new FakeHandler("thumbnail", 100, manualOnly: true);
        var hex = new FakeHandler("hex", 900);
        var registered = new FakeHandler("builtin.shell.{X}", 50, displayName: "Shell (registered)");
        IPreviewHandler[] handlers = [hex, text, thumbnail];

        // With default settings, enabled handlers run in ascending priority: thumbnail 100, text
        // 200, hex 900. The automatic list drops thumbnail because it is manual-only.
        Assert.Equal([thumbnail, text, hex], service.GetEnabledHandlers("a.txt", handlers));
        Assert.Equal([text, hex], service.GetAutomaticHandlers("a.txt", handlers));

        // Hex is disabled, and builtin.shell.registered is made Automatic. That id differs from
        // the fake's builtin.shell.{X}, yet a check below shows it applies to the handler
        // displayed as Shell (registered).
        service.UpdateDefaultOrder(
        [
            new PreviewHandlerPreference { Id = "hex", Mode = PreviewHandlerMode.Disabled },
            new PreviewHandlerPreference { Id = "builtin.shell.registered", Mode = PreviewHandlerMode.Automatic }
        ]);
        // The key TXT still applies to B.TXT below, and the empty list for .md is not kept.
        service.ReplaceExtensionOverrides(new() { ["TXT"] = [new PreviewHandlerPreference { Id = "thumbnail", Mode = PreviewHandlerMode.Automatic }], [".md"] = [] });

        // For B.TXT the override puts thumbnail first as Automatic despite its manual-only flag.
        // Text follows, and hex stays out because it is disabled.
        Assert.Equal([thumbnail, text], service.GetAutomaticHandlers("B.TXT", handlers));
        // No override matches c.log, so the enabled handlers are thumbnail and text, without the
        // disabled hex.
        Assert.Equal([thumbnail, text], service.GetEnabledHandlers("c.log", handlers));
        // The registered shell handler comes first and hex is excluded.
        Assert.Equal([registered, text], service.GetAutomaticHandlers("c.log", [hex, text, registered]));
        Assert.False(service.Current.ExtensionOverrides.ContainsKey(".md"));
        // The snapshot lists the stored preferences in their stored order, then the remaining
        // handlers by priority: thumbnail 100 before text 200.
        Assert.Equal(["hex", "builtin.shell.registered", "thumbnail", "text"], service.GetDefaultOrderSnapshot(handlers).Select(preference => preference.Id));
    }
}
