/*
 * Supplies the application's keyboard commands by merging a fixed set of app-level definitions
 * with those from the handler catalog and pairing them with the user's key bindings from settings.
 * Every public query builds a new PreviewCommandResolver from these two sources and asks it for
 * the definitions, the shortcuts or the commands matching a key. Key resolution then filters
 * matches by command source, so only app commands and commands from the currently active source
 * can fire. No state is kept apart from the two injected services.
 */
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview;

/// <summary>
/// Each call rebuilds the resolver, so changed bindings or newly loaded handler commands take
/// effect without a restart.
/// </summary>
public sealed class PreviewCommandService
{
    /// <summary>
    /// Reading CommandDefinitions from the catalog loads the handlers on first access, so the first
    /// resolver build can be slow.
    /// </summary>
    private readonly PreviewHandlerCatalog _catalog;
    /// <summary>
    /// Bindings are read again for every resolver, so edited bindings show up on the next call.
    /// </summary>
    private readonly PreviewSettingsService _settingsService;

    public PreviewCommandService(PreviewHandlerCatalog catalog, PreviewSettingsService settingsService)
    {
        _catalog = catalog;
        _settingsService = settingsService;
    }

    public IReadOnlyList<PreviewCommandDefinition> GetAllDefinitions()
    {
        // App definitions come before handler definitions, in catalog order.
        return CreateResolver().Definitions;
    }

    public IReadOnlyList<Keys> GetShortcuts(string commandId)
    {
        // The resolver applies the bound shortcuts, so the result can differ from the defaults in
        // CreateDefinitions.
        return CreateResolver().GetShortcuts(commandId);
    }

    public string GetPrimaryShortcutDisplay(string commandId)
    {
        // An empty shortcut list yields Keys.None, which is shown as an empty string.
        var shortcut = GetShortcuts(commandId).FirstOrDefault();
        // Only the first shortcut is shown; with the default bindings, "app.commandPalette"
        // formats Keys.Control | Keys.Shift | Keys.P.
        return shortcut == Keys.None ? string.Empty : ShortcutDisplay.Format(shortcut);
    }

    public bool TryResolve(Keys keyData, string activeSource, out PreviewCommandDefinition? definition)
    {
        // One resolver serves the whole lookup, so definitions and bindings are read only once per
        // key press.
        var resolver = CreateResolver();
        // ToList materialises the matches once, because the selection below scans them in two
        // passes.
        var candidates = resolver.ResolveCandidates(keyData).ToList();
        // App commands win over the active source's commands on the same key; commands from any
        // other source are never returned even if they match.
        definition =
            candidates.FirstOrDefault(command =>
                string.Equals(command.CommandSource, "app", StringComparison.Ordinal))
            ?? candidates.FirstOrDefault(command =>
                string.Equals(command.CommandSource, activeSource, StringComparison.Ordinal));
        // False leaves definition null; for example, a key that is bound only to another source's
        // command gives false.
        return definition is not null;
    }

    /// <summary>
    /// Nothing is cached: each resolver gets a new definition list and freshly read bindings.
    /// </summary>
    private PreviewCommandResolver CreateResolver() =>
        new PreviewCommandResolver(CreateDefinitions(), _settingsService.GetCommandBindings());

    private IReadOnlyList<PreviewCommandDefinition> CreateDefinitions()
    {
        // App definitions come first, so a handler command reusing an app id replaces the app
        // definition in the resolver.
        var definitions = new List<PreviewCommandDefinition>
        {
            new("app.commandPalette", "Command Palette", "Open the command list.", "app", [Keys.Control | Keys.Shift | Keys.P]),
            new("app.toggleFreeze", "Toggle Freeze", "Toggle frozen preview following.", "app", [Keys.Control | Keys.Shift | Keys.F]),
            new("app.toggleMinimize", "Toggle Minimize", "Minimize or restore the main window.", "app", [Keys.Control | Keys.Shift | Keys.M]),
            new("app.closeWindow", "Close Window", "Close ZPreview.", "app", [Keys.Control | Keys.Shift | Keys.F4]),
            new("app.nextHandler", "Next Handler", "Select the next available preview handler.", "app", [Keys.Control | Keys.Shift | Keys.H]),
            new("app.previousHandler", "Previous Handler", "Select the previous available preview handler.", "app", [Keys.Control | Keys.Shift | Keys.Alt | Keys.H]),
            new("app.autoSelectHandler", "Autoselect Handler", "Return to automatic handler selection.", "app", [Keys.Control | Keys.Shift | Keys.D0]),
            new("app.selectHandler.1", "Select Handler 1", "Select the first handler in the list.", "app", [Keys.Control | Keys.Shift | Keys.D1]),
            new("app.selectHandler.2", "Select Handler 2", "Select the second handler in the list.", "app", [Keys.Control | Keys.Shift | Keys.D2]),
            new("app.selectHandler.3", "Select Handler 3", "Select the third handler in the list.", "app", [Keys.Control | Keys.Shift | Keys.D3]),
            new("app.selectHandler.4", "Select Handler 4", "Select the fourth handler in the list.", "app", [Keys.Control | Keys.Shift | Keys.D4]),
            new("app.selectHandler.5", "Select Handler 5", "Select the fifth handler in the list.", "app", [Keys.Control | Keys.Shift | Keys.D5]),
            new("app.selectHandler.6", "Select Handler 6", "Select the sixth handler in the list.", "app", [Keys.Control | Keys.Shift | Keys.D6]),
            new("app.selectHandler.7", "Select Handler 7", "Select the seventh handler in the list.", "app", [Keys.Control | Keys.Shift | Keys.D7]),
            new("app.selectHandler.8", "Select Handler 8", "Select the eighth handler in the list.", "app", [Keys.Control | Keys.Shift | Keys.D8]),
            new("app.selectHandler.9", "Select Handler 9", "Select the ninth handler in the list.", "app", [Keys.Control | Keys.Shift | Keys.D9]),
            new("app.useHandlerAsFirstForExtension", "Use Handler As First For Extension", "Set the current handler as first for the current extension.", "app", [Keys.Control | Keys.Shift | Keys.U]),
            new("app.activateZTreeWin", "Activate ZTreeWin", "Activate the ZTreeWin window.", "app", [Keys.Control | Keys.Alt | Keys.Z])
        };

        // Handler commands are appended after the eighteen app commands, in the catalog's
        // priority-then-name order.
        definitions.AddRange(_catalog.CommandDefinitions);
        return definitions;
    }
}
