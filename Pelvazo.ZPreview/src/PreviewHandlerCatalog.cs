/*
 * Discovers, creates and serves preview handlers. On first access, EnsureLoaded scans the built-in
 * assemblies and any DLLs in a plugins folder beside the application for concrete IPreviewHandler
 * types. It builds each one through the service provider, applies stored settings and keeps them
 * sorted by priority, then display name. The public properties and GetSupportedHandlers read that
 * shared list, hiding hidden handlers, expanding expanders per file or adding installed Windows
 * handlers, and each returns a fresh sorted list. Dispose disposes the loaded handlers and empties
 * the list.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelvazo.ZPreview.Abstractions;
using Pelvazo.ZPreview.PreviewHandlers;
using Pelvazo.ZPreview.SQLitePreview;

namespace Pelvazo.ZPreview;

public sealed class PreviewHandlerCatalog : IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly PreviewSettingsService _settingsService;
    private readonly ILogger<PreviewHandlerCatalog> _logger;
    /// <summary>
    /// Loaded handlers in priority order; EnsureLoaded treats an empty list as "not loaded yet".
    /// </summary>
    private readonly List<IPreviewHandler> _handlers = [];
    /// <summary>
    /// One entry per plugin DLL attempted, recording success or the failure message.
    /// </summary>
    private readonly List<PluginLoadResult> _pluginLoadResults = [];

    public PreviewHandlerCatalog(
        IServiceProvider serviceProvider,
        PreviewSettingsService settingsService,
        ILogger<PreviewHandlerCatalog> logger)
    {
        _serviceProvider = serviceProvider;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Copies the loaded list without hidden handlers, so callers cannot change the catalog's own
    /// list.
    /// </summary>
    public IReadOnlyList<IPreviewHandler> Handlers
    {
        get
        {
            EnsureLoaded();
            var visibleHandlers = new List<IPreviewHandler>();
            visibleHandlers.AddRange(_handlers.Where(handler => handler is not IHiddenPreviewHandler));
            return visibleHandlers.AsReadOnly();
        }
    }

    public IReadOnlyList<IPreviewHandler> ConfigurableHandlers
    {
        get
        {
            EnsureLoaded();
            var handlers = Handlers.ToList();

            // Installed Windows handlers are created anew on each read and are not added to
            // _handlers.
            foreach (var installedHandler in WindowsPreviewHandler.CreateInstalledPreviewHandlers())
            {
                handlers.Add(installedHandler);
            }

            // Sorts ascending by DefaultPriority, with ties broken by display name, ignoring case
            // in the current culture; the other lists in this class use the same comparison.
            handlers.Sort((left, right) =>
            {
                var priorityCompare = left.DefaultPriority.CompareTo(right.DefaultPriority);
                return priorityCompare != 0
                    ? priorityCompare
                    : StringComparer.CurrentCultureIgnoreCase.Compare(left.DisplayName, right.DisplayName);
            });

            return handlers;
        }
    }

    public IReadOnlyList<IPreviewHandler> DefaultOrderHandlers
    {
        get
        {
            // Reading ConfigurableHandlers is what triggers loading here.
            var handlers = ConfigurableHandlers.ToList();
            // The placeholder has priority 50, so sorting puts it between lower- and
            // higher-priority handlers. For example, handlers with priorities 40 and 60 would
            // surround it, marking where registered Windows handlers fall in the default order.
            handlers.Add(RegisteredWindowsPreviewHandlerPlaceholder.Instance);

            handlers.Sort(static (left, right) =>
            {
                var priorityCompare = left.DefaultPriority.CompareTo(right.DefaultPriority);
                return priorityCompare != 0
                    ? priorityCompare
                    : StringComparer.CurrentCultureIgnoreCase.Compare(left.DisplayName, right.DisplayName);
            });

            return handlers;
        }
    }

    public IReadOnlyList<PluginLoadResult> PluginLoadResults
    {
        get
        {
            EnsureLoaded();
            return _pluginLoadResults;
        }
    }

    public IReadOnlyList<PreviewCommandDefinition> CommandDefinitions
    {
        get
        {
            EnsureLoaded();
            var commands = new List<PreviewCommandDefinition>();

            // Reads the raw list, so hidden handlers can provide commands too.
            foreach (var handler in _handlers)
            {
                if (handler is IPreviewCommandDefinitionProvider commandProvider)
                {
                    commands.AddRange(commandProvider.GetCommandDefinitions());
                }
            }

            return commands;
        }
    }

    /// <summary>
    /// Builds the handlers able to preview filePath; a handler that throws from CanPreview counts
    /// as unable.
    /// </summary>
    public IReadOnlyList<IPreviewHandler> GetSupportedHandlers(string filePath)
    {
        EnsureLoaded();

        var supported = new List<IPreviewHandler>();

        foreach (var handler in _handlers)
        {
            // Expanders contribute their synthetic sub-handler instances instead of
            // themselves. Hidden expanders rely on this so that only the sub-handlers
            // (and not the hidden parent) show up in the UI.
            if (handler is IPreviewHandlerExpander expander)
            {
                foreach (var expanded in expander.ExpandHandlers(filePath))
                {
                    if (SafeCanPreview(expanded, filePath))
                    {
                        supported.Add(expanded);
                    }
                }
                continue;
            }

            // Skip non-expander hidden handlers entirely.
            if (handler is IHiddenPreviewHandler)
            {
                continue;
            }

            if (SafeCanPreview(handler, filePath))
            {
                supported.Add(handler);
            }
        }

        // Expanded sub-handlers are interleaved with ordinary handlers by the same
        // priority-then-name order.
        supported.Sort((left, right) =>
        {
            var priorityCompare = left.DefaultPriority.CompareTo(right.DefaultPriority);
            return priorityCompare != 0
                ? priorityCompare
                : StringComparer.CurrentCultureIgnoreCase.Compare(left.DisplayName, right.DisplayName);
        });

        return supported;
    }

    private void EnsureLoaded()
    {
        if (_handlers.Count > 0)
        {
            return;
        }

        var assemblies = new List<Assembly>
        {
            typeof(TextPreviewHandler).Assembly,
            typeof(SqlitePreviewHandler).Assembly
        };

        // Plugin assemblies follow the built-in ones. Ordering candidates by full type name below
        // makes creation order independent of assembly and reflection order.
        assemblies.AddRange(LoadPluginAssemblies());

        var candidateTypes = assemblies
            .SelectMany(static assembly => assembly.ExportedTypes)
            .Where(static type => type is { IsAbstract: false, IsInterface: false } &&
                                  typeof(IPreviewHandler).IsAssignableFrom(type))
            .OrderBy(static type => type.FullName, StringComparer.Ordinal)
            .ToList();

        foreach (var candidateType in candidateTypes)
        {
            IPreviewHandler? handler;
            try
            {
                // ActivatorUtilities resolves constructor parameters from the service provider; a
                // type whose dependencies cannot be supplied throws into the catch below.
                handler = ActivatorUtilities.CreateInstance(_serviceProvider, candidateType) as IPreviewHandler;
                if (handler is null)
                {
                    continue;
                }

                // Settings are applied before the handler joins the list, so a failure here also
                // keeps the handler out.
                _settingsService.ApplyConfiguration(handler);
            }
            catch (Exception exception)
            {
                // One handler that cannot be created or configured is logged and skipped, so the
                // rest still load and are sorted.
                _logger.LogWarning(exception, "Failed to create preview handler {HandlerType}.", candidateType.FullName);
                continue;
            }

            _handlers.Add(handler);
            _logger.LogDebug(
                "Registered preview handler {HandlerId} ({HandlerType}).",
                handler.Id,
                candidateType.FullName);
        }

        _handlers.Sort((left, right) =>
        {
            var priorityCompare = left.DefaultPriority.CompareTo(right.DefaultPriority);
            return priorityCompare != 0
                ? priorityCompare
                : StringComparer.CurrentCultureIgnoreCase.Compare(left.DisplayName, right.DisplayName);
        });
    }

    private IReadOnlyList<Assembly> LoadPluginAssemblies()
    {
        var pluginAssemblies = new List<Assembly>();
        // Only DLLs directly inside the plugins folder under the application base directory are
        // considered, in case-insensitive path order. A missing folder yields no plugins and no
        // load results.
        var pluginDirectory = Path.Combine(AppContext.BaseDirectory, "plugins");
        if (!Directory.Exists(pluginDirectory))
        {
            return pluginAssemblies;
        }

        foreach (var pluginPath in Directory
            .EnumerateFiles(pluginDirectory, "*.dll", SearchOption.TopDirectoryOnly)
            .OrderBy(static path => path, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Loads into the default load context, the same one the application's own
                // assemblies use.
                var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(pluginPath);
                _pluginLoadResults.Add(new PluginLoadResult(pluginPath, true));
                pluginAssemblies.Add(assembly);
            }
            catch (Exception exception)
            {
                _pluginLoadResults.Add(new PluginLoadResult(pluginPath, false, exception.Message));
                _logger.LogWarning(exception, "Failed to load preview plugin assembly '{PluginPath}'.", pluginPath);
            }
        }

        return pluginAssemblies;
    }

    /// <summary>
    /// Logs any exception from CanPreview and turns it into false, so one handler that throws
    /// cannot break the whole support query.
    /// </summary>
    private bool SafeCanPreview(IPreviewHandler handler, string filePath)
    {
        try
        {
            return handler.CanPreview(filePath);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Preview handler {HandlerId} failed in CanPreview for '{FilePath}'.", handler.Id, filePath);
            return false;
        }
    }

    public void Dispose()
    {
        foreach (var handler in _handlers)
        {
            handler.Dispose();
        }

        // Once the list is cleared, the next property access finds it empty and loads handlers
        // again.
        _handlers.Clear();
    }
}

/// <summary>
/// Entry used only in DefaultOrderHandlers to mark where registered Windows preview handlers sit by
/// priority. It never claims a file, and asking it for a control throws.
/// </summary>
internal sealed class RegisteredWindowsPreviewHandlerPlaceholder : PreviewHandlerBase
{
    internal const string PlaceholderId = "builtin.shell.registered";
    internal const string PlaceholderDisplayName = "Windows Preview Handler (registered)";

    public override string Id => PlaceholderId;
    public override string DisplayName => PlaceholderDisplayName;
    public override int DefaultPriority => 50;

    public override bool CanPreview(string filePath) => false;

    public override System.Windows.Forms.Control CreatePreviewControl(string filePath) =>
        throw new NotSupportedException("This placeholder is only intended for default handler ordering.");

    /// <summary>
    /// A single shared instance is added to each default-order list.
    /// </summary>
    public static RegisteredWindowsPreviewHandlerPlaceholder Instance { get; } = new();
}
