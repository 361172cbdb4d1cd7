/*
 * Holds the settings loaded from the settings store and turns them into ordered handler lists for
 * a given file. Handler order starts from a default preference list, which is completed with any
 * handlers it lacks; a per-extension override list, when present, is merged in front of it. Update
 * methods replace parts of the settings with copies and raise SettingsChanged, but only Save and
 * SetInspectorVisible write to disk. ApplyConfiguration and CaptureHandlerConfiguration move
 * handler configuration between stored JSON and the typed objects on handlers.
 */
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview;

public sealed class PreviewSettingsService : IPreviewUiStateStore
{
    private readonly SettingsStore _settingsStore;
    private readonly ILogger<PreviewSettingsService> _logger;

    public PreviewSettingsService(SettingsStore settingsStore, ILogger<PreviewSettingsService> logger)
    {
        _settingsStore = settingsStore;
        _logger = logger;
        // Current is assigned only here, so every later change edits or replaces its members
        // rather than the whole object.
        Current = settingsStore.Load();
    }

    public ZPreviewSettings Current { get; private set; }

    public event EventHandler? SettingsChanged;

    public IReadOnlyList<PreviewHandlerPreference> GetDefaultOrderSnapshot(IReadOnlyList<IPreviewHandler> handlers)
    {
        // The snapshot is a fresh copy, so a caller can edit it without touching Current until it
        // is passed to UpdateDefaultOrder.
        return ClonePreferences(EnsureCompletePreferences(Current.DefaultHandlerOrder, handlers));
    }

    public Dictionary<string, List<PreviewHandlerPreference>> GetExtensionOverrideSnapshots(IReadOnlyList<IPreviewHandler> handlers)
    {
        // Override lists are filtered to the given handlers' ids plus the placeholder id, but are
        // not completed with defaults.
        return Current.ExtensionOverrides.ToDictionary(
            pair => pair.Key,
            pair => FilterPreferencesToKnownHandlers(pair.Value, handlers),
            StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<IPreviewHandler> GetEnabledHandlers(string filePath, IReadOnlyList<IPreviewHandler> supportedHandlers)
    {
        // Both modes Automatic and Manual are kept here; any other mode leaves a handler out.
        return OrderHandlers(filePath, supportedHandlers, includeManual: true);
    }

    public IReadOnlyList<IPreviewHandler> GetAutomaticHandlers(string filePath, IReadOnlyList<IPreviewHandler> supportedHandlers)
    {
        // Only preferences in Automatic mode are kept, so manual-only handlers never appear in
        // this list.
        return OrderHandlers(filePath, supportedHandlers, includeManual: false);
    }

    public void ApplyConfiguration(IPreviewHandler handler)
    {
        // Handlers that do not implement IPreviewHandlerConfig have no configuration and are left
        // untouched.
        if (handler is not IPreviewHandlerConfig configurableHandler)
            return;

        object values;
        try
        {
            // The parameterless instance is the fallback when no JSON is stored or it fails to
            // parse; if even that cannot be created, the handler keeps whatever values it already
            // had.
            values = Activator.CreateInstance(configurableHandler.ConfigurationType)
                ?? throw new InvalidOperationException($"Could not create configuration type {configurableHandler.ConfigurationType.FullName}.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create default configuration for handler {HandlerId}.", handler.Id);
            return;
        }

        if (Current.HandlerConfigurations.TryGetValue(handler.Id, out var json) &&
            json is not null)
        {
            try
            {
                // A JSON null literal yields null here, leaving the defaults in place; only
                // JsonException is caught, so other exceptions propagate.
                if (JsonSerializer.Deserialize(
                    json,
                    configurableHandler.ConfigurationType,
                    SettingsStore.JsonOptions) is object deserialized)
                {
                    values = deserialized;
                }
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Failed to deserialize handler configuration for {HandlerId}; using defaults.", handler.Id);
            }
        }

        configurableHandler.ConfigurationValues = values;
    }

    public void CaptureHandlerConfiguration(IPreviewHandler handler)
    {
        if (handler is not IPreviewHandlerConfig configurableHandler)
            return;

        // A result that is not a JSON object, such as null values, leaves any stored configuration
        // unchanged. The change lives only in Current until Save is called, and no event is
        // raised.
        if (JsonSerializer.SerializeToNode(
            configurableHandler.ConfigurationValues,
            configurableHandler.ConfigurationType,
            SettingsStore.JsonOptions) is not JsonObject json)
        {
            return;
        }

        Current.HandlerConfigurations[handler.Id] = json;
    }

    public void UpdateDefaultOrder(List<PreviewHandlerPreference> preferences)
    {
        // Copied so later edits to the caller's list do not leak into the settings.
        Current.DefaultHandlerOrder = ClonePreferences(preferences);
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReplaceExtensionOverrides(Dictionary<string, List<PreviewHandlerPreference>> extensionOverrides)
    {
        // Keys are normalized, so "TXT" and ".txt" become the same ".txt" key; two input keys that
        // normalize alike make ToDictionary throw an ArgumentException.
        Current.ExtensionOverrides = extensionOverrides.ToDictionary(
            pair => NormalizeExtension(pair.Key),
            pair => ClonePreferences(pair.Value),
            StringComparer.OrdinalIgnoreCase);

        // Empty lists are dropped so such an extension falls back to the default order. ToArray
        // takes the keys first because the dictionary cannot be changed while it is being
        // enumerated.
        foreach (var key in Current.ExtensionOverrides
            .Where(pair => pair.Value.Count == 0)
            .Select(pair => pair.Key)
            .ToArray())
        {
            Current.ExtensionOverrides.Remove(key);
        }

        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Save()
    {
        // Writing happens before the event, so listeners run after the file is saved.
        _settingsStore.Save(Current);
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void UpdateGeneralSettings(GeneralSettings general)
    {
        // Only ExitWhenZTreeWinQuits is copied into the new object; its other members take their
        // defaults.
        Current.General = new GeneralSettings
        {
            ExitWhenZTreeWinQuits = general.ExitWhenZTreeWinQuits
        };
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool? GetInspectorVisible(string? previewContextId)
    {
        if (string.IsNullOrWhiteSpace(previewContextId))
            return null;

        return Current.InspectorVisibilityByContext.GetValueOrDefault(previewContextId);
    }

    public void SetInspectorVisible(string? previewContextId, bool isVisible)
    {
        if (string.IsNullOrWhiteSpace(previewContextId))
            return;

        // Unchanged values return early so repeated calls do not rewrite the settings file; each
        // real change is saved at once, unlike the other update methods.
        if (Current.InspectorVisibilityByContext.TryGetValue(previewContextId, out var existingValue) &&
            existingValue == isVisible)
        {
            return;
        }

        Current.InspectorVisibilityByContext[previewContextId] = isVisible;
        Save();
    }

    public IReadOnlyList<PreviewCommandBinding> GetCommandBindings()
    {
        // Each binding and its shortcut list is copied, so callers cannot alter the stored
        // bindings.
        return Current.CommandBindings
            .Select(binding => new PreviewCommandBinding
            {
                CommandId = binding.CommandId,
                Shortcuts = binding.Shortcuts.ToList()
            })
            .ToList();
    }

    public void ReplaceCommandBindings(IReadOnlyList<PreviewCommandBinding> bindings)
    {
        // Bindings with a blank command id or no shortcuts are dropped rather than stored.
        Current.CommandBindings = bindings
            .Where(binding => !string.IsNullOrWhiteSpace(binding.CommandId) && binding.Shortcuts.Count > 0)
            .Select(binding => new PreviewCommandBinding
            {
                CommandId = binding.CommandId,
                Shortcuts = binding.Shortcuts.ToList()
            })
            .ToList();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Walks the resolved preferences in order and maps each to a supported handler, where the
    /// placeholder id maps to the first registered shell handler. Unsupported ids are skipped, and
    /// a handler is added only once, at its first position. For example, preferences [placeholder,
    /// builtin.shell.x] where builtin.shell.x is that registered handler give just
    /// [builtin.shell.x].
    /// </summary>
    private IReadOnlyList<IPreviewHandler> OrderHandlers(
        string filePath,
        IReadOnlyList<IPreviewHandler> supportedHandlers,
        bool includeManual)
    {
        if (supportedHandlers.Count == 0)
            return Array.Empty<IPreviewHandler>();

        var preferences = ResolvePreferences(filePath, supportedHandlers);
        // ToDictionary throws if two supported handlers share an id.
        var handlersById = supportedHandlers.ToDictionary(handler => handler.Id, StringComparer.Ordinal);
        var registeredHandler = ResolveRegisteredPlaceholderHandler(supportedHandlers);
        var ordered = new List<IPreviewHandler>();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var preference in preferences)
        {
            if (preference.Mode != PreviewHandlerMode.Automatic &&
                !(includeManual && preference.Mode == PreviewHandlerMode.Manual))
            {
                continue;
            }

            var handler = string.Equals(preference.Id, RegisteredWindowsPreviewHandlerPlaceholder.PlaceholderId, StringComparison.Ordinal)
                ? registeredHandler
                : handlersById.GetValueOrDefault(preference.Id);
            // seenIds keeps only the first occurrence, which matters when both the placeholder and
            // the registered handler's own id appear.
            if (handler is null || !seenIds.Add(handler.Id))
                continue;

            ordered.Add(handler);
        }

        return ordered;
    }

    private List<PreviewHandlerPreference> ResolvePreferences(
        string filePath,
        IReadOnlyList<IPreviewHandler> handlers)
    {
        var extension = NormalizeExtension(Path.GetExtension(filePath));
        var defaults = EnsureCompletePreferences(Current.DefaultHandlerOrder, handlers);

        // Files with no extension, or with no override entry, use the default order alone.
        if (!string.IsNullOrWhiteSpace(extension) &&
            Current.ExtensionOverrides.TryGetValue(extension, out var overridePreferences))
        {
            // Defaults are completed before merging, so every supported handler has a mode even
            // when the override lists only a few.
            return MergePreferences(defaults, FilterPreferencesToKnownHandlers(overridePreferences, handlers));
        }

        return defaults;
    }

    /// <summary>
    /// Appends a preference for each handler missing from the saved list, ordered by
    /// DefaultPriority and then by display name; manual-only handlers get Manual mode and the rest
    /// get Automatic. It then drops entries whose id matches no handler, except the placeholder.
    /// Example: saved [b] with handlers a (priority 2), b and c (priority 1) gives [b, c, a].
    /// </summary>
    private static List<PreviewHandlerPreference> EnsureCompletePreferences(
        IReadOnlyList<PreviewHandlerPreference> source,
        IReadOnlyList<IPreviewHandler> handlers)
    {
        var result = ClonePreferences(source);
        var existingIds = result.Select(preference => preference.Id).ToHashSet(StringComparer.Ordinal);

        foreach (var handler in handlers.OrderBy(handler => handler.DefaultPriority).ThenBy(handler => handler.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            if (!existingIds.Add(handler.Id))
                continue;

            result.Add(new PreviewHandlerPreference
            {
                Id = handler.Id,
                Mode = handler is IManualSelectionOnlyPreviewHandler { IsManualSelectionOnly: true }
                    ? PreviewHandlerMode.Manual
                    : PreviewHandlerMode.Automatic
            });
        }

        result.RemoveAll(preference => !handlers.Any(handler => handler.Id == preference.Id) && !IsSpecialPreferenceId(preference.Id));

        return result;
    }

    private static IPreviewHandler? ResolveRegisteredPlaceholderHandler(
        IReadOnlyList<IPreviewHandler> supportedHandlers)
    {
        return supportedHandlers.FirstOrDefault(IsRegisteredWindowsHandler);
    }

    private static bool IsRegisteredWindowsHandler(IPreviewHandler handler)
    {
        // A registered shell handler has an id under "builtin.shell." other than the provider id,
        // and a display name ending in " (registered)".
        return handler.Id.StartsWith("builtin.shell.", StringComparison.Ordinal) &&
            !string.Equals(handler.Id, "builtin.shell.provider", StringComparison.Ordinal) &&
            handler.DisplayName.EndsWith(" (registered)", StringComparison.Ordinal);
    }

    private static bool IsSpecialPreferenceId(string handlerId)
    {
        return string.Equals(handlerId, RegisteredWindowsPreviewHandlerPlaceholder.PlaceholderId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Override entries come first with their own modes, and the remaining defaults follow in their
    /// order. Example: overrides [b Manual] with defaults [a, b, c] give [b Manual, a, c].
    /// </summary>
    private static List<PreviewHandlerPreference> MergePreferences(
        IReadOnlyList<PreviewHandlerPreference> defaultPreferences,
        IReadOnlyList<PreviewHandlerPreference> extensionOverrides)
    {
        var result = ClonePreferences(extensionOverrides);
        var recognizedIds = result.Select(preference => preference.Id).ToHashSet(StringComparer.Ordinal);

        foreach (var preference in defaultPreferences)
        {
            if (recognizedIds.Add(preference.Id))
            {
                result.Add(new PreviewHandlerPreference
                {
                    Id = preference.Id,
                    Mode = preference.Mode
                });
            }
        }

        return result;
    }

    private static List<PreviewHandlerPreference> FilterPreferencesToKnownHandlers(
        IReadOnlyList<PreviewHandlerPreference> source,
        IReadOnlyList<IPreviewHandler> handlers)
    {
        var knownIds = handlers.Select(handler => handler.Id).ToHashSet(StringComparer.Ordinal);
        // Like EnsureCompletePreferences this keeps the registered placeholder id, which no
        // handler carries.
        return ClonePreferences(source)
            .Where(preference => knownIds.Contains(preference.Id) || IsSpecialPreferenceId(preference.Id))
            .ToList();
    }

    private static List<PreviewHandlerPreference> ClonePreferences(IReadOnlyList<PreviewHandlerPreference>? source)
    {
        // A null source gives an empty list; each preference is copied, so the result never shares
        // instances with the source.
        return source?
            .Select(preference => new PreviewHandlerPreference
            {
                Id = preference.Id,
                Mode = preference.Mode
            })
            .ToList() ?? [];
    }

    /// <summary>
    /// Examples: "TXT" becomes ".txt", ".Md" becomes ".md", and null or whitespace becomes empty.
    /// Path.GetExtension already includes the leading dot.
    /// </summary>
    internal static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
            return string.Empty;

        return extension.StartsWith('.')
            ? extension.ToLowerInvariant()
            : $".{extension.ToLowerInvariant()}";
    }
}
