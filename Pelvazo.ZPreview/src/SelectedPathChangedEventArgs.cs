using System;

namespace Pelvazo.ZPreview;

/// <summary>
/// Carries the newly selected path to event handlers.
/// </summary>
public sealed class SelectedPathChangedEventArgs(string path) : EventArgs
{
    public string Path { get; } = path;
}
