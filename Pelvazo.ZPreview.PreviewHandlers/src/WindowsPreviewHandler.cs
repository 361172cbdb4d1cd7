/*
 * Finds Windows shell preview handlers in the registry and hosts one inside a WinForms control.
 * WindowsPreviewHandler does not preview files itself: ExpandHandlers turns one file into a list
 * of ConcreteWindowsPreviewHandler options, with the handler registered for the file's type first
 * and then the other installed ones. Each option creates a WindowsPreviewHostControl, which waits
 * for a window handle and a usable size, creates the COM object by CLSID, gives it a
 * PreviewHandlerSite, initializes it from the file through one of three interfaces, then attaches
 * it to its own window and starts the preview. Releasing resources detaches the site, unloads the
 * handler and drops the COM reference, so a later resize can start over.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Pelvazo.ZPreview.Abstractions;
namespace Pelvazo.ZPreview.PreviewHandlers;

public sealed class WindowsPreviewHandler :
    PreviewHandlerBase,
    IPreviewHandlerExpander,
    IHiddenPreviewHandler
{
    /// <summary>
    /// Used only to build the shellex subkey name, upper-cased and wrapped in braces, under which a
    /// file extension or ProgID names its preview handler CLSID.
    /// </summary>
    private static readonly Guid _previewHandlerGuid = new("8895B1C6-B41F-4C1C-A562-0D564250836F");
    private readonly ILoggerFactory _loggerFactory;

    public WindowsPreviewHandler(ILoggerFactory? loggerFactory = null)
    {
        // A null factory is replaced by the no-op one, so the host controls created from this
        // provider get a working logger object.
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
    }

    public override string Id => "builtin.shell.provider";
    public override string DisplayName => "Windows Preview Handler Provider";
    public override int DefaultPriority => 50;

    /// <summary>
    /// Always false: this provider only offers concrete options through ExpandHandlers, and
    /// CreatePreviewControl throws if called.
    /// </summary>
    public override bool CanPreview(string filePath)
    {
        return false;
    }

    public override Control CreatePreviewControl(string filePath)
    {
        throw new NotSupportedException("This handler only expands to concrete Windows Preview Handler options.");
    }

    public static string GetHandlerId(string clsidText)
    {
        // Example: "0a1b2c3d-4e5f-6071-8293-a4b5c6d7e8f9" gives
        // "builtin.shell.{0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9}"; text that is not a GUID makes
        // Guid.Parse throw FormatException.
        return "builtin.shell." + Guid.Parse(clsidText).ToString("B").ToUpperInvariant();
    }

    public static IReadOnlyList<WindowsPreviewHandlerRegistration> GetInstalledPreviewHandlerRegistrations()
    {
        return EnumerateInstalledPreviewHandlers();
    }

    /// <summary>
    /// Unlike ExpandHandlers, these options are not tied to a file, none is marked as registered
    /// for it, and they log nowhere because they get the null logger factory.
    /// </summary>
    public static IReadOnlyList<IPreviewHandler> CreateInstalledPreviewHandlers()
    {
        var handlers = new List<IPreviewHandler>();
        handlers.AddRange(GetInstalledPreviewHandlerRegistrations()
            .Select(static registration => new ConcreteWindowsPreviewHandler(registration, NullLoggerFactory.Instance)));
        return handlers;
    }

    public IReadOnlyList<IPreviewHandler> ExpandHandlers(string filePath)
    {
        // A blank path or one that no longer exists yields an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return Array.Empty<IPreviewHandler>();
        }

        var handlers = new List<IPreviewHandler>();
        // The file type's own handler, if any, is added first so it leads the list.
        var fileRegistration = TryGetPreviewHandlerRegistrationForFile(filePath);

        if (fileRegistration is not null)
        {
            handlers.Add(new ConcreteWindowsPreviewHandler(fileRegistration, _loggerFactory));
        }

        foreach (var registration in GetInstalledPreviewHandlerRegistrations())
        {
            if (fileRegistration is not null)
            {
                // All registration CLSIDs share the same normalized form, so this comparison drops
                // the installed entry that duplicates the file's handler; that handler then
                // appears once, first, with the " (registered)" suffix.
                if (!string.Equals(registration.Clsid, fileRegistration.Clsid, StringComparison.OrdinalIgnoreCase))
                {
                    handlers.Add(new ConcreteWindowsPreviewHandler(registration, _loggerFactory));
                }
            }
            else
            {
                handlers.Add(new ConcreteWindowsPreviewHandler(registration, _loggerFactory));
            }
        }

        return handlers;
    }

    internal static WindowsPreviewHandlerRegistration? TryGetPreviewHandlerRegistrationForFile(string filePath)
    {
        // For "report.pdf" this is ".pdf"; a name without an extension gives an empty string and
        // stops here.
        var extension = Path.GetExtension(filePath);
        if (string.IsNullOrWhiteSpace(extension))
        {
            return null;
        }

        // First choice: the default value of the extension's own shellex subkey, e.g.
        // HKCR\.pdf\shellex\{GUID}, holding the handler CLSID.
        using var ownerKey = Registry.ClassesRoot.OpenSubKey(extension + "\\shellex\\{" + _previewHandlerGuid.ToString().ToUpperInvariant() + "}");
        if (ownerKey?.GetValue(null) is string ownerClsid && !string.IsNullOrWhiteSpace(ownerClsid))
        {
            return ResolveRegistration(ownerClsid, isPreferredForFile: true);
        }

        // Fallback: the extension key's default value is treated as a ProgID, whose shellex subkey
        // is checked the same way.
        using var extensionKey = Registry.ClassesRoot.OpenSubKey(extension);
        if (extensionKey?.GetValue(null) is not string progId || string.IsNullOrWhiteSpace(progId))
        {
            return null;
        }

        using var progIdOwnerKey = Registry.ClassesRoot.OpenSubKey(progId + "\\shellex\\{" + _previewHandlerGuid.ToString().ToUpperInvariant() + "}");
        // ResolveRegistration returns null when the ProgID has no such subkey or its value is
        // blank or not a GUID.
        return ResolveRegistration(progIdOwnerKey?.GetValue(null) as string, isPreferredForFile: true);
    }

    private static IReadOnlyList<WindowsPreviewHandlerRegistration> EnumerateInstalledPreviewHandlers()
    {
        // Keyed by the normalized CLSID with case-insensitive comparison, so each handler appears
        // once.
        var registrations = new Dictionary<string, WindowsPreviewHandlerRegistration>(StringComparer.OrdinalIgnoreCase);

        ReadPreviewHandlerRegistrationHive(Registry.LocalMachine, registrations);
        // CurrentUser is read second, so where both hives list the same CLSID its entry and
        // display name replace the machine-wide one.
        ReadPreviewHandlerRegistrationHive(Registry.CurrentUser, registrations);

        var sorted = new List<WindowsPreviewHandlerRegistration>();
        // Sorted by display name, ignoring case, in the current culture; the registry is read
        // again on every call.
        sorted.AddRange(registrations.Values.OrderBy(registration => registration.DisplayName, StringComparer.CurrentCultureIgnoreCase));
        return sorted;
    }

    private static void ReadPreviewHandlerRegistrationHive(
        RegistryKey hive,
        IDictionary<string, WindowsPreviewHandlerRegistration> registrations)
    {
        // In this key each value name is a CLSID and its string data is the handler's display
        // name.
        using var key = hive.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\PreviewHandlers");
        if (key is null)
        {
            return;
        }

        foreach (var valueName in key.GetValueNames())
        {
            if (key.GetValue(valueName) is not string displayName || string.IsNullOrWhiteSpace(displayName))
            {
                continue;
            }

            // The value data is passed as the display name, so no further registry lookup happens
            // here; a value name that is not a GUID is dropped by ResolveRegistration.
            var registration = ResolveRegistration(valueName, false, displayName);
            if (registration is not null)
            {
                registrations[registration.Clsid] = registration;
            }
        }
    }

    private static WindowsPreviewHandlerRegistration? ResolveRegistration(
        string? clsidText,
        bool isPreferredForFile,
        string? fallbackDisplayName = null)
    {
        // A blank or malformed CLSID value gives no registration.
        if (string.IsNullOrWhiteSpace(clsidText) || !Guid.TryParse(clsidText, out var clsid))
        {
            return null;
        }

        // Normalizes any accepted GUID text, with or without braces or in lower case, to the
        // upper-case braced form, e.g. "{0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9}".
        var normalizedGuid = clsid.ToString("B").ToUpperInvariant();
        // Display name precedence: the caller's name, then a registry lookup, then the CLSID
        // string itself, so the result is never null.
        var displayName = fallbackDisplayName ?? ResolvePreviewHandlerDisplayName(normalizedGuid, clsidText) ?? normalizedGuid;
        return new WindowsPreviewHandlerRegistration(normalizedGuid, displayName, isPreferredForFile);
    }

    private static string? ResolvePreviewHandlerDisplayName(string normalizedClsid, string originalClsid)
    {
        // Here CurrentUser is checked before LocalMachine, the reverse of enumeration order; in
        // each hive the normalized CLSID is tried first, then the text as it was found.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var previewHandlersKey = hive.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\PreviewHandlers");
            var displayName = previewHandlersKey?.GetValue(normalizedClsid) as string ??
                              previewHandlersKey?.GetValue(originalClsid) as string;
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }
        }

        // Last resort is the COM class's default value under CLSID; a blank one returns null so
        // the caller falls back to the CLSID string.
        using var clsidRoot = Registry.ClassesRoot.OpenSubKey("CLSID\\" + normalizedClsid);
        var classDisplayName = clsidRoot?.GetValue(null) as string;
        return string.IsNullOrWhiteSpace(classDisplayName) ? null : classDisplayName;
    }
}

/// <summary>
/// Wraps one registration as a selectable handler; because the Id comes from the normalized CLSID,
/// every instance for the same CLSID has the same Id.
/// </summary>
internal sealed class ConcreteWindowsPreviewHandler : PreviewHandlerBase
{
    private readonly WindowsPreviewHandlerRegistration _registration;
    private readonly ILoggerFactory _loggerFactory;

    public ConcreteWindowsPreviewHandler(WindowsPreviewHandlerRegistration registration, ILoggerFactory loggerFactory)
    {
        _registration = registration;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
    }

    public override string Id => WindowsPreviewHandler.GetHandlerId(_registration.Clsid);
    /// <summary>
    /// The suffix marks the handler that the file's type names in the registry, as found by
    /// TryGetPreviewHandlerRegistrationForFile.
    /// </summary>
    public override string DisplayName => _registration.IsPreferredForFile
        ? _registration.DisplayName + " (registered)"
        : _registration.DisplayName;
    public override int DefaultPriority => 50;

    public override bool CanPreview(string filePath)
    {
        // Accepts any existing file; whether the COM handler can render it is only discovered when
        // the host control starts.
        return !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
    }

    public override Control CreatePreviewControl(string filePath)
    {
        return new WindowsPreviewHostControl(filePath, _registration, _loggerFactory.CreateLogger<WindowsPreviewHostControl>());
    }

    /// <summary>
    /// Holds no COM objects itself; each host control creates and releases its own.
    /// </summary>
    public override void Dispose()
    {
    }
}

/// <summary>
/// Hosts one COM preview handler as a child of this control's window; _previewStarted decides
/// whether a resize restarts the preview or only moves it.
/// </summary>
internal sealed class WindowsPreviewHostControl : UserControl, IFileResourcePreview, IPreviewStatusSource
{
    private const int S_OK = 0;
    private const int S_FALSE = 1;
    /// <summary>
    /// STGM_READ is zero, so combining it with STGM_SHARE_DENY_NONE gives 0x40: read access that
    /// does not deny sharing to other openers of the file.
    /// </summary>
    private const uint STGM_READ = 0x00000000;
    private const uint STGM_SHARE_DENY_NONE = 0x00000040;

    private readonly string _filePath;
    private readonly WindowsPreviewHandlerRegistration _registration;
    private readonly ILogger<WindowsPreviewHostControl> _logger;
    private readonly Label _placeholderLabel;
    private object? _previewHandlerComObject;
    private PreviewHandlerSite? _previewHandlerSite;
    private IPreviewHandlerCom? _previewHandler;
    private bool _previewStarted;
    /// <summary>
    /// Records which initialization interface succeeded, used only in the error log when a later
    /// stage fails.
    /// </summary>
    private string _initializationMethod = "None";
    private string _statusText = "Windows Preview Handler not loaded.";

    public WindowsPreviewHostControl(
        string filePath,
        WindowsPreviewHandlerRegistration registration,
        ILogger<WindowsPreviewHostControl> logger)
    {
        _filePath = filePath;
        _registration = registration;
        _logger = logger;

        _placeholderLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Text = "Loading " + registration.DisplayName + "..."
        };

        Controls.Add(_placeholderLabel);

        // Before a successful start every resize retries TryStartPreview; after it, a resize only
        // passes the new bounds to the handler.
        Resize += (_, _) =>
        {
            if (_previewStarted)
            {
                UpdatePreviewBounds();
            }
            else
            {
                TryStartPreview();
            }
        };

        // Handle creation alone may not start the preview when the client area is still 8 pixels
        // or smaller; the next Resize tries again.
        HandleCreated += (_, _) => TryStartPreview();
    }

    public string StatusText => _statusText;

    public event EventHandler? StatusTextChanged;

    public void ReleaseFileResources()
    {
        // Clearing the started flag means the next Resize or handle creation runs TryStartPreview
        // again from the beginning.
        _previewStarted = false;
        _initializationMethod = "None";

        // Detach the host site before releasing the handler so the handler has no remaining COM reference to us.
        if (_previewHandlerComObject is IObjectWithSite objectWithSite)
        {
            try
            {
                objectWithSite.SetSite(null);
            }
            catch (COMException)
            {
            }
        }

        try
        {
            // Errors from a handler that is already failing are ignored so the rest of the
            // teardown still runs.
            _previewHandler?.Unload();
        }
        catch (COMException)
        {
        }

        if (_previewHandlerComObject is not null)
        {
            // _previewHandler is the same COM object seen through another interface, so it is
            // cleared together with the object reference.
            Marshal.ReleaseComObject(_previewHandlerComObject);
            _previewHandlerComObject = null;
            _previewHandler = null;
        }

        _previewHandlerSite = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ReleaseFileResources();
        }

        try
        {
            base.Dispose(disposing);
        }
        catch (InvalidOperationException)
        {
            // The native preview handler can leave the child control handle in a state
            // during window-hook/invoke teardown. Disposal should not crash the UI thread.
        }
    }

    private void TryStartPreview()
    {
        // Example: a 300x8 client area is still too small and returns here; 300x9 goes on.
        if (_previewStarted || !IsHandleCreated || ClientSize.Width <= 8 || ClientSize.Height <= 8)
        {
            return;
        }

        // Clears any objects left from an earlier failed attempt before new ones are created.
        ReleaseFileResources();

        if (string.IsNullOrWhiteSpace(_registration.Clsid))
        {
            SetPlaceholder("No Windows Preview Handler is registered for this file.");
            return;
        }

        // Tracks the step reached, so the log and placeholder name where a failure happened.
        var stage = "CreateInstance";

        try
        {
            var handlerType = Type.GetTypeFromCLSID(Guid.Parse(_registration.Clsid), throwOnError: true)!;
            _previewHandlerComObject = Activator.CreateInstance(handlerType);

            var previewHandler = _previewHandlerComObject as IPreviewHandlerCom
                ?? throw new NotSupportedException("The registered COM class does not implement IPreviewHandler.");
            _previewHandler = previewHandler;

            // Many shell preview handlers call back through the registered host site while initializing.
            // Install the site before Initialize so callbacks have a real IPreviewHandlerFrame target.
            if (_previewHandlerComObject is IObjectWithSite objectWithSite)
            {
                stage = "SetSite";
                _previewHandlerSite = new PreviewHandlerSite(this);
                objectWithSite.SetSite(_previewHandlerSite);
            }

            stage = "Initialize";
            // Initialization has to come before SetWindow and DoPreview; a false result is turned
            // into an exception so the shared catch logs it and shows the collected errors.
            if (!TryInitializePreviewHandler(_previewHandlerComObject!, out var initializationError))
            {
                throw new NotSupportedException(initializationError ?? "This Windows Preview Handler does not support a compatible initialization method.");
            }

            var rect = CreateClientRect();
            stage = "SetWindow";
            // The handler draws into this control's own window, across the whole client area.
            previewHandler.SetWindow(Handle, ref rect);

            stage = "DoPreview";
            previewHandler.DoPreview();

            // Set only after DoPreview returns, so a failure at any earlier stage leaves the
            // control unstarted and a later resize repeats the whole sequence.
            _previewStarted = true;
            UpdatePreviewBounds();
            _placeholderLabel.Visible = false;
            _statusText = "Windows Preview Handler: " + _registration.DisplayName;
            StatusTextChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is COMException or NotSupportedException or FormatException or NotImplementedException)
        {
            // Only these four exception types are handled here; the placeholder then reads, for
            // example, "SetWindow: " followed by the exception message.
            _logger.LogError(
                ex,
                "Windows Preview Handler {DisplayName} failed during {Stage} for '{FilePath}' after {InitializationMethod} initialization.",
                _registration.DisplayName,
                stage,
                _filePath,
                _initializationMethod);
            SetPlaceholder($"{stage}: {ex.Message}");
        }
    }

    private bool TryInitializePreviewHandler(object previewHandlerComObject, out string? error)
    {
        var initializationErrors = new List<string>();

        // With a LocalServer32 entry the order is file, item, stream; otherwise stream comes
        // first, then file, then item. The first interface that is implemented and initializes
        // without error wins.
        if (UsesLocalServerRegistration(_registration.Clsid))
        {
            if (previewHandlerComObject is IInitializeWithFile initializeWithFile &&
                TryInitializeWithFile(initializeWithFile, initializationErrors))
            {
                error = null;
                return true;
            }

            if (previewHandlerComObject is IInitializeWithItem initializeWithItem &&
                TryInitializeWithItem(initializeWithItem, initializationErrors))
            {
                error = null;
                return true;
            }

            if (previewHandlerComObject is IInitializeWithStream initializeWithStream &&
                TryInitializeWithStream(initializeWithStream, initializationErrors))
            {
                error = null;
                return true;
            }
        }
        else
        {
            if (previewHandlerComObject is IInitializeWithStream initializeWithStream &&
                TryInitializeWithStream(initializeWithStream, initializationErrors))
            {
                error = null;
                return true;
            }

            if (previewHandlerComObject is IInitializeWithFile initializeWithFile &&
                TryInitializeWithFile(initializeWithFile, initializationErrors))
            {
                error = null;
                return true;
            }

            if (previewHandlerComObject is IInitializeWithItem initializeWithItem &&
                TryInitializeWithItem(initializeWithItem, initializationErrors))
            {
                error = null;
                return true;
            }
        }

        // With no supported interface the list stays empty and the generic text is used; otherwise
        // the messages are joined, e.g. "IInitializeWithStream: <message> | IInitializeWithFile:
        // <message>".
        error = initializationErrors.Count == 0
            ? "This Windows Preview Handler does not support a compatible initialization method."
            : string.Join(" | ", initializationErrors);
        return false;
    }

    private static bool UsesLocalServerRegistration(string? clsid)
    {
        // Only the presence of a LocalServer32 subkey under the class's CLSID key is tested; its
        // value is not read.
        using var localServerKey = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\LocalServer32");
        return localServerKey is not null;
    }

    private bool TryInitializeWithFile(IInitializeWithFile initializeWithFile, List<string> initializationErrors)
    {
        try
        {
            // Passes the path itself with read-only mode.
            initializeWithFile.Initialize(_filePath, STGM_READ);
            _initializationMethod = nameof(IInitializeWithFile);
            return true;
        }
        catch (Exception ex) when (ex is COMException or NotImplementedException)
        {
            initializationErrors.Add("IInitializeWithFile: " + ex.Message);
            return false;
        }
    }

    private bool TryInitializeWithStream(IInitializeWithStream initializeWithStream, List<string> initializationErrors)
    {
        System.Runtime.InteropServices.ComTypes.IStream? stream = null;

        try
        {
            // Opens the existing file as a read-only stream without creating it and without
            // denying sharing to other openers.
            NativeMethods.SHCreateStreamOnFileEx(
                _filePath,
                STGM_READ | STGM_SHARE_DENY_NONE,
                0,
                false,
                IntPtr.Zero,
                out stream);

            initializeWithStream.Initialize(stream, STGM_READ);
            _initializationMethod = nameof(IInitializeWithStream);
            return true;
        }
        catch (Exception ex) when (ex is COMException or NotImplementedException)
        {
            initializationErrors.Add("IInitializeWithStream: " + ex.Message);
            return false;
        }
        finally
        {
            // The host's stream reference is released whether or not Initialize succeeded.
            if (stream is not null && Marshal.IsComObject(stream))
            {
                Marshal.ReleaseComObject(stream);
            }
        }
    }

    private bool TryInitializeWithItem(IInitializeWithItem initializeWithItem, List<string> initializationErrors)
    {
        IShellItem? item = null;

        try
        {
            var iid = typeof(IShellItem).GUID;
            // Builds a shell item for the path with no bind context, asking for IShellItem by its
            // interface GUID.
            NativeMethods.SHCreateItemFromParsingName(_filePath, IntPtr.Zero, ref iid, out item);
            initializeWithItem.Initialize(item, STGM_READ);
            _initializationMethod = nameof(IInitializeWithItem);
            return true;
        }
        catch (Exception ex) when (ex is COMException or NotImplementedException)
        {
            initializationErrors.Add("IInitializeWithItem: " + ex.Message);
            return false;
        }
        finally
        {
            // The shell item reference is released on every path out of the method.
            if (item is not null && Marshal.IsComObject(item))
            {
                Marshal.ReleaseComObject(item);
            }
        }
    }

    /// <summary>
    /// A resize failure releases the handler and shows the placeholder; since that clears the
    /// started flag, the next resize attempts a full restart.
    /// </summary>
    private void UpdatePreviewBounds()
    {
        if (_previewHandler is null || !IsHandleCreated)
        {
            return;
        }

        try
        {
            var rect = CreateClientRect();
            _previewHandler.SetRect(ref rect);
        }
        catch (Exception ex) when (ex is COMException or InvalidComObjectException or ObjectDisposedException or NotImplementedException)
        {
            _logger.LogError(
                ex,
                "Windows Preview Handler {DisplayName} failed while resizing preview for '{FilePath}'.",
                _registration.DisplayName,
                _filePath);
            ReleaseFileResources();
            SetPlaceholder(ex.Message);
        }
    }

    private NativeRect CreateClientRect()
    {
        return new NativeRect
        {
            Left = 0,
            Top = 0,
            Right = Math.Max(1, ClientSize.Width),
            Bottom = Math.Max(1, ClientSize.Height)
        };
    }

    private void SetPlaceholder(string message)
    {
        _placeholderLabel.Text = message;
        _placeholderLabel.Visible = true;
        // The status text stays generic; the specific reason is shown only in the label.
        _statusText = "Windows Preview Handler unavailable";
        StatusTextChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Provides the frame context Shell preview handlers expect.
/// </summary>
[ComVisible(true)]
internal sealed class PreviewHandlerSite : IPreviewHandlerFrame
{
    private const int S_OK = 0;
    private const int S_FALSE = 1;
    private readonly WindowsPreviewHostControl _owner;

    public PreviewHandlerSite(WindowsPreviewHostControl owner)
    {
        _owner = owner;
    }

    [PreserveSig]
    public int GetWindowContext(out PreviewHandlerFrameInfo info)
    {
        // Reports no accelerator table, so the handler gets no frame shortcuts to check keystrokes
        // against.
        info = new PreviewHandlerFrameInfo
        {
            haccel = IntPtr.Zero,
            cAccelEntries = 0
        };

        return S_OK;
    }

    [PreserveSig]
    public int TranslateAccelerator(ref NativeMessage message)
    {
        // Always S_FALSE: the frame never reports a keystroke as handled.
        return S_FALSE;
    }
}
