namespace Pelvazo.ZPreview.Abstractions;

/// <summary>
/// A preview handler: claims files and creates the control that shows them. The catalog owns and
/// disposes it.
/// </summary>
public interface IPreviewHandler : IDisposable
{
    string Id { get; }

    string DisplayName { get; }

    /// <summary>
    /// Lower values come first in every handler list.
    /// </summary>
    int DefaultPriority { get; }

    bool CanPreview(string filePath);

    Control CreatePreviewControl(string filePath);
}

public abstract class PreviewHandlerBase : IPreviewHandler
{
    public abstract string Id { get; }

    public abstract string DisplayName { get; }

    public abstract int DefaultPriority { get; }

    public abstract bool CanPreview(string filePath);

    public abstract Control CreatePreviewControl(string filePath);

    public virtual void Dispose()
    {
    }
}

/// <summary>
/// A handler with settings that are stored as JSON and edited on its configuration page.
/// </summary>
public interface IPreviewHandlerConfig
{
    Type ConfigurationType { get; }

    object ConfigurationValues { get; set; }

    /// <summary>
    /// Null when the handler has no settings page.
    /// </summary>
    Control? CreateConfigControl();
}

public abstract class ConfigurablePreviewHandler<T> : PreviewHandlerBase, IPreviewHandlerConfig
    where T : class, new()
{
    public T ConfigurationValues { get; set; } = new();

    public Type ConfigurationType => typeof(T);

    object IPreviewHandlerConfig.ConfigurationValues
    {
        get => ConfigurationValues;
        set => ConfigurationValues = (T)value;
    }

    public virtual Control? CreateConfigControl() => null;
}

/// <summary>
/// Stands for the handlers that it creates for a file instead of itself.
/// </summary>
public interface IPreviewHandlerExpander
{
    IReadOnlyList<IPreviewHandler> ExpandHandlers(string filePath);
}

/// <summary>
/// Kept out of every handler list shown to the user.
/// </summary>
public interface IHiddenPreviewHandler
{
}

public interface IManualSelectionOnlyPreviewHandler
{
    bool IsManualSelectionOnly { get; }
}
