/*
 * Shows a file's shell-associated icon, scaled to fill the control, with the file name in a fixed
 * 28-pixel caption strip along the bottom. Loading runs inside the constructor, so the icon,
 * caption and status text are already set when the control is returned; ReleaseFileResources,
 * which Dispose also runs, frees the icon and its bitmap copy.
 */
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;
namespace Pelvazo.ZPreview.PreviewHandlers;

internal sealed class ThumbnailIconPreviewControl :
    UserControl,
    IFileResourcePreview,
    IPreviewStatusSource
{
    private readonly PictureBox _pictureBox;
    private readonly Label _captionLabel;
    private Icon? _icon;
    private string _statusText = string.Empty;

    public ThumbnailIconPreviewControl(string filePath)
    {
        _pictureBox = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = System.Drawing.SystemColors.Window
        };

        _captionLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 28,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter
        };

        // WinForms docks controls in reverse order of the Controls collection, so the
        // bottom-docked caption, added last, takes its strip first and the picture box fills what
        // remains.
        Controls.Add(_pictureBox);
        Controls.Add(_captionLabel);
        TryLoadPreview(filePath);
    }

    public string StatusText => _statusText;

    public event EventHandler? StatusTextChanged;

    public void ReleaseFileResources()
    {
        // ToBitmap made a separate object from the icon, so both are disposed; clearing the fields
        // makes a second call, such as the one from Dispose, do nothing.
        _pictureBox.Image?.Dispose();
        _pictureBox.Image = null;
        _icon?.Dispose();
        _icon = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ReleaseFileResources();
        }

        base.Dispose(disposing);
    }

    private void TryLoadPreview(string filePath)
    {
        try
        {
            // A null icon and each caught exception both end in SetUnavailable, which leaves the
            // picture box empty while the caption still shows the file name.
            _icon = Icon.ExtractAssociatedIcon(filePath);
            if (_icon is null)
            {
                SetUnavailable(Path.GetFileName(filePath), "Thumbnail/Icon unavailable");
                return;
            }

            _pictureBox.Image = _icon.ToBitmap();
            _captionLabel.Text = Path.GetFileName(filePath);
            _statusText = "Thumbnail/Icon";
            StatusTextChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is ArgumentException or FileNotFoundException or System.Runtime.InteropServices.ExternalException)
        {
            SetUnavailable(Path.GetFileName(filePath), "Thumbnail/Icon | Error: " + ex.Message);
        }
    }

    private void SetUnavailable(string fileName, string statusText)
    {
        _captionLabel.Text = fileName;
        _statusText = statusText;
        StatusTextChanged?.Invoke(this, EventArgs.Empty);
    }
}
