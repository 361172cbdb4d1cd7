/*
 * Maps key presses to preview commands. The constructor records each definition with its
 * de-duplicated default shortcuts and then lets user bindings replace those lists. Lookups match a
 * Keys value against the resulting per-command lists, and binding text counts only if ShortcutText
 * and ShortcutKeys can parse it.
 */
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;
using Pelvazo.ZPreview.Core;

namespace Pelvazo.ZPreview;

public sealed class PreviewCommandBinding
{
    public string CommandId { get; set; } = string.Empty;

    public List<string> Shortcuts { get; set; } = [];
}

public sealed class PreviewCommandResolver
{
    private readonly Dictionary<string, PreviewCommandDefinition> _definitionsById;
    private readonly Dictionary<string, List<Keys>> _shortcutsByCommandId;

    public PreviewCommandResolver(
        IEnumerable<PreviewCommandDefinition> definitions,
        IReadOnlyList<PreviewCommandBinding>? bindings = null)
    {
        _definitionsById = new Dictionary<string, PreviewCommandDefinition>(StringComparer.Ordinal);
        _shortcutsByCommandId = new Dictionary<string, List<Keys>>(StringComparer.Ordinal);

        foreach (var definition in definitions)
        {
            // A later definition with the same Id, compared ordinally, overwrites the earlier one
            // and its defaults.
            _definitionsById[definition.Id] = definition;
            _shortcutsByCommandId[definition.Id] = definition.DefaultShortcuts.Distinct().ToList();
        }

        // A binding replaces the defaults rather than adding to them, and bindings for unknown ids
        // are skipped. If several bindings name one command, the last one with a usable shortcut
        // wins.
        foreach (var binding in bindings ?? [])
        {
            if (!_definitionsById.TryGetValue(binding.CommandId, out var definition))
            {
                continue;
            }

            var shortcuts = new List<Keys>();
            foreach (var shortcutText in binding.Shortcuts)
            {
                if (TryParseShortcut(shortcutText, out var shortcut) && !shortcuts.Contains(shortcut))
                {
                    shortcuts.Add(shortcut);
                }
            }

            // Example: texts "A", an unparsable entry, then "A" again give [A]. A binding whose
            // entries all fail to parse leaves the defaults in place.
            if (shortcuts.Count > 0)
            {
                _shortcutsByCommandId[definition.Id] = shortcuts;
            }
        }
    }

    public IReadOnlyList<PreviewCommandDefinition> Definitions =>
        _definitionsById.Values.ToList();

    public IReadOnlyList<Keys> GetShortcuts(string commandId) =>
        _shortcutsByCommandId.GetValueOrDefault(commandId) ?? [];

    /// <summary>
    /// Matches the exact key combination, modifiers included, and takes the first command that
    /// lists it; returns false when none match.
    /// </summary>
    public bool TryResolve(Keys keyData, out PreviewCommandDefinition? definition)
    {
        definition = ResolveCandidates(keyData).FirstOrDefault();
        return definition is not null;
    }

    public IEnumerable<PreviewCommandDefinition> ResolveCandidates(Keys keyData) =>
        _definitionsById.Values.Where(definition => GetShortcuts(definition.Id).Contains(keyData));

    public static bool TryParseShortcut(string? text, out Keys keyData)
    {
        keyData = Keys.None;
        return ShortcutText.TryParse(text, out var gesture) && ShortcutKeys.TryToKeys(gesture, out keyData);
    }
}
