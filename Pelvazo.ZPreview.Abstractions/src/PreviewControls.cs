namespace Pelvazo.ZPreview.Abstractions;

public interface IPreviewStatusSource
{
    string StatusText { get; }

    event EventHandler? StatusTextChanged;
}

/// <summary>
/// Frees the previewed file, so another program can change it while the control lives on.
/// </summary>
public interface IFileResourcePreview
{
    void ReleaseFileResources();
}

public interface IEncodingAwarePreview
{
    string CurrentEncodingWebName { get; }
}

/// <summary>
/// Remembers whether an inspector pane is shown, per preview context; null when never stored.
/// </summary>
public interface IPreviewUiStateStore
{
    bool? GetInspectorVisible(string? previewContextId);

    void SetInspectorVisible(string? previewContextId, bool isVisible);
}
