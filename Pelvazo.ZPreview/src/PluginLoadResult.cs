/*
 * Records an assembly path, whether it loaded, and an optional error message.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview
{
    /// <summary>
    /// ErrorMessage defaults to null when the caller omits it.
    /// </summary>
    public sealed record PluginLoadResult(string AssemblyPath, bool Loaded, string? ErrorMessage = null);
}
