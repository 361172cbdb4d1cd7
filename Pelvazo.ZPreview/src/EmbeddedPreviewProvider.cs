/*
 * Builds a docked WinForms preview control for a file on disk. GetAvailableHandlers narrows the
 * catalog's handlers for the path by exclusion list, id prefix and settings. CreatePreview then
 * asks the settings service for an enabled and an automatic decision on that list, and the
 * resolver picks one handler. A missing file, no handler, or an exception while building the
 * control each yields a centered label instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview;

public sealed class EmbeddedPreviewProvider : IEmbeddedPreviewProvider
{
    private readonly PreviewHandlerCatalog _catalog;
    private readonly PreviewSettingsService _settingsService;

    public EmbeddedPreviewProvider(PreviewHandlerCatalog catalog, PreviewSettingsService settingsService)
    {
        _catalog = catalog;
        _settingsService = settingsService;
    }

    public EmbeddedPreviewResult CreatePreview(string filePath, string? preferredHandlerId = null, params string[] excludedHandlerIds)
    {
        // A blank path or a file that does not exist stops here, before any handler is consulted.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return CreatePlaceholder("No preview available.");
        }

        var availableHandlers = GetAvailableHandlers(filePath, excludedHandlerIds);
        var settingsDecision = _settingsService.GetEnabledHandlers(filePath, availableHandlers);
        var fallbackDecision = _settingsService.GetAutomaticHandlers(filePath, availableHandlers);
        // The caller's preferred handler id goes to the resolver along with both decisions; a null
        // result means no handler was chosen.
        var handler = PreviewHandlerSelectionResolver.Resolve(settingsDecision, fallbackDecision, preferredHandlerId, null);
        if (handler is null)
        {
            return CreatePlaceholder("No built-in preview available for this archive entry.");
        }

        try
        {
            var control = handler.CreatePreviewControl(filePath);
            control.Dock = System.Windows.Forms.DockStyle.Fill;
            // Status text comes from a status source found inside the control when its text is
            // non-blank; otherwise it is built from the handler's display name.
            var statusText = MainForm.FindInPreview<IPreviewStatusSource>(control) is { } statusSource && !string.IsNullOrWhiteSpace(statusSource.StatusText)
                ? statusSource.StatusText
                : $"Preview | {handler.DisplayName}";
            return new EmbeddedPreviewResult(handler, control, statusText);
        }
        catch (Exception ex)
        {
            return CreatePlaceholder(ex.Message);
        }
    }

    public IReadOnlyList<IPreviewHandler> GetAvailableHandlers(string filePath, params string[] excludedHandlerIds)
    {
        // A null exclusion array counts as empty, and ids are matched case-sensitively.
        var excluded = new HashSet<string>(excludedHandlerIds ?? Array.Empty<string>(), StringComparer.Ordinal);
        var handlers = _catalog.GetSupportedHandlers(filePath)
            .Where(handler => !excluded.Contains(handler.Id))
            .Where(handler => !handler.Id.StartsWith("builtin.shell.", StringComparison.Ordinal))
            .ToList();

        return _settingsService.GetEnabledHandlers(filePath, handlers);
    }

    private static EmbeddedPreviewResult CreatePlaceholder(string message)
    {
        var label = new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Text = message
        };

        // The message doubles as the status text, and no handler is attached to the result.
        return new EmbeddedPreviewResult(null, label, message);
    }
}
