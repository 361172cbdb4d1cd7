using System.Text.Json.Nodes;

namespace Pelvazo.ZPreview;

/// <summary>
/// Everything ZPreview keeps in settings.json.
/// </summary>
public sealed class ZPreviewSettings
{
    public List<PreviewHandlerPreference> DefaultHandlerOrder { get; set; } = [];

    /// <summary>
    /// Keyed by lowercase extension with its dot, such as ".txt".
    /// </summary>
    public Dictionary<string, List<PreviewHandlerPreference>> ExtensionOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each configurable handler's settings object as JSON, keyed by handler id.
    /// </summary>
    public Dictionary<string, JsonObject?> HandlerConfigurations { get; set; } = [];

    public GeneralSettings General { get; set; } = new();

    /// <summary>
    /// A context that was never stored gives null, so callers fall back to their own default.
    /// </summary>
    public Dictionary<string, bool?> InspectorVisibilityByContext { get; set; } = [];

    public List<PreviewCommandBinding> CommandBindings { get; set; } = [];

    /// <summary>
    /// Keyed by monitor arrangement fingerprint.
    /// </summary>
    public Dictionary<string, StoredWindowPlacement> WindowPositions { get; set; } = [];
}

/// <summary>
/// Automatic handlers may be chosen without the user; Manual ones are listed for the user to
/// choose; Disabled ones are not offered.
/// </summary>
public enum PreviewHandlerMode
{
    Automatic,
    Manual,
    Disabled
}
