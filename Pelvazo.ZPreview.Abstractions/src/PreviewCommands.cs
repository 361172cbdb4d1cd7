namespace Pelvazo.ZPreview.Abstractions;

/// <summary>
/// A command with its default shortcuts; CommandSource is "app" or the id of the handler whose
/// control runs it.
/// </summary>
public sealed record PreviewCommandDefinition(
    string Id,
    string DisplayName,
    string Description,
    string CommandSource,
    IReadOnlyList<Keys> DefaultShortcuts);

public interface IPreviewCommandDefinitionProvider
{
    IReadOnlyList<PreviewCommandDefinition> GetCommandDefinitions();
}

/// <summary>
/// Implemented by preview controls that run their handler's commands.
/// </summary>
public interface IPreviewCommandHandler
{
    bool TryExecuteCommand(string commandId);
}
