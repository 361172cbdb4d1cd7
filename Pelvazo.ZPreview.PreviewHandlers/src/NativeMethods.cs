/*
 * Declares the native calls, structs and COM interfaces for scrolling a rich text box and for
 * hosting Windows shell preview handlers. TextPreviewNativeMethods supplies the scroll messages
 * that TextPreviewControl sends to its text box. NativeMethods opens a file as an IStream or an
 * IShellItem for the three IInitializeWith interfaces. The structs are laid out sequentially so
 * they match the native memory layouts.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Pelvazo.ZPreview.PreviewHandlers;

internal static class TextPreviewNativeMethods
{
    public const uint EM_LINESCROLL = 0x00B6;
    /// <summary>
    /// These are wParam codes for WM_VSCROLL, which TextPreviewControl declares itself.
    /// </summary>
    public const int SB_TOP = 6;
    public const int SB_BOTTOM = 7;

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, int wParam, int lParam);
}

/// <summary>
/// Shell calls that hand a file to a Windows preview handler; a failing HRESULT throws
/// COMException.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Returns the stream as the ComTypes IStream, the type IInitializeWithStream.Initialize takes,
    /// so it can be passed on unchanged.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
    public static extern void SHCreateStreamOnFileEx(
        string pszFile,
        uint grfMode,
        uint dwAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool fCreate,
        IntPtr pstmTemplate,
        out IStream? ppstm);

    /// <summary>
    /// riid must be IShellItem's interface id, since ppv is marshaled as IShellItem.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
    public static extern void SHCreateItemFromParsingName(
        string pszPath,
        IntPtr pbc,
        ref Guid riid,
        out IShellItem? ppv);
}

/// <summary>
/// Matches the Win32 RECT layout. Right and Bottom are edges, so the width is Right minus Left.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

[StructLayout(LayoutKind.Sequential)]
internal struct PreviewHandlerFrameInfo
{
    public IntPtr haccel;
    public uint cAccelEntries;
}

/// <summary>
/// Mirrors the Win32 MSG layout, with its POINT flattened into ptX and ptY in the same order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeMessage
{
    public IntPtr hwnd;
    public uint message;
    public IntPtr wParam;
    public IntPtr lParam;
    public uint time;
    public int ptX;
    public int ptY;
}

// The COM interfaces list their methods in vtable order, up to the last one that is called.
[ComImport, Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IObjectWithSite
{
    /// <summary>
    /// Marshaled as IUnknown, so any COM-visible object, such as a frame implementing
    /// IPreviewHandlerFrame, can be passed as the site.
    /// </summary>
    void SetSite([In, MarshalAs(UnmanagedType.IUnknown)] object? pUnkSite);
}

/// <summary>
/// This is the COM contract of a shell handler, separate from the managed IPreviewHandler that the
/// catalog holds.
/// </summary>
[ComImport, Guid("8895B1C6-B41F-4C1C-A562-0D564250836F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPreviewHandlerCom
{
    /// <summary>
    /// Rects are passed by ref because the native methods take a pointer to a RECT.
    /// </summary>
    void SetWindow(IntPtr hwnd, ref NativeRect rect);

    void SetRect(ref NativeRect rect);

    void DoPreview();

    void Unload();
}

[ComImport, Guid("B7D14566-0509-4CCE-A71F-0A554233BD9B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IInitializeWithFile
{
    void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
}

[ComImport, Guid("B824B49D-22AC-4161-AC8A-9916E8FA3F7F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IInitializeWithStream
{
    void Initialize(IStream? pstream, uint grfMode);
}

[ComImport, Guid("7F73BE3F-FB79-493C-A6C7-7EE14E245841"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IInitializeWithItem
{
    void Initialize(IShellItem? psi, uint grfMode);
}

/// <summary>
/// Only passed on to a handler, so none of its methods are declared.
/// </summary>
[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellItem
{
}

[ComImport, Guid("FEC87AAF-35F9-447A-ADB7-20234491401A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPreviewHandlerFrame
{
    /// <summary>
    /// PreserveSig returns the raw HRESULT as an int instead of throwing, so a non-zero success
    /// code reaches the caller and is not lost.
    /// </summary>
    [PreserveSig]
    int GetWindowContext(out PreviewHandlerFrameInfo info);

    [PreserveSig]
    int TranslateAccelerator(ref NativeMessage message);
}
