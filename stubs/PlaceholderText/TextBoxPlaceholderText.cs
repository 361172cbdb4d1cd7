// Stand-in for TextBox.PlaceholderText, which net48 lacks: an extension property that shows the
// text as the native cue banner (EM_SETCUEBANNER) once the box has a window.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace System.Windows.Forms;

internal static class TextBoxPlaceholderText
{
    private const uint EM_SETCUEBANNER = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> _placeholders = new();

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => _placeholders.TryGetValue(textBox, out var text) ? text : string.Empty;
            set
            {
                _placeholders.Remove(textBox);
                _placeholders.Add(textBox, value);
                if (textBox.IsHandleCreated)
                    SetCueBanner(textBox);
                else
                    textBox.HandleCreated += (_, _) => SetCueBanner(textBox);
            }
        }
    }

    private static void SetCueBanner(TextBox textBox)
    {
        // wParam 1 keeps the banner while the box has focus and is empty.
        SendMessage(textBox.Handle, EM_SETCUEBANNER, (IntPtr)1, textBox.PlaceholderText);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, [MarshalAs(UnmanagedType.LPWStr)] string lParam);
}
