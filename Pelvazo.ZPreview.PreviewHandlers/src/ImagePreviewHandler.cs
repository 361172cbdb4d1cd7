/*
 * Provides an image preview: the handler accepts a file by extension, or else by trying to decode
 * it, and creates an ImagePreviewControl for it. The control decodes the file once into an
 * in-memory bitmap. Every change to zoom, fit mode or rotation goes through ApplyView, which
 * rebuilds the shown bitmap from that source, sizes and centres the picture box, and raises
 * StatusTextChanged. Keys and command ids reach the same state changes through TryHandleCommand
 * and TryExecuteCommand, which must match GetCommandDefinitions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview.PreviewHandlers;

public sealed class ImagePreviewHandler : PreviewHandlerBase, IPreviewCommandDefinitionProvider
{
    /// <summary>
    /// Matched case-insensitively, so ".JPG" and ".jpg" both pass; a file with an unlisted
    /// extension can still qualify if the decode attempt in CanPreview succeeds.
    /// </summary>
    private static readonly HashSet<string> _supportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".avif", ".bmp", ".gif", ".ico", ".jpeg", ".jpg", ".png", ".tif", ".tiff", ".webp"
    };

    public override string Id => "builtin.image";
    public override string DisplayName => "Image";
    public override int DefaultPriority => 100;

    public override bool CanPreview(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        if (_supportedExtensions.Contains(Path.GetExtension(filePath)))
        {
            return true;
        }

        // Fallback for unlisted extensions: the file is decoded without embedded colour management
        // and with validateImageData false, and it counts as an image when it reports a non-zero
        // size.
        try
        {
            using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using Image image = Image.FromStream(stream, false, false);
            return image.Width > 0 && image.Height > 0;
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or ExternalException or FileNotFoundException)
        {
            return false;
        }
    }

    public override Control CreatePreviewControl(string filePath) => new ImagePreviewControl(filePath);

    /// <summary>
    /// These ids and keys must match the cases in ImagePreviewControl.TryExecuteCommand and
    /// TryHandleCommand, which carry them out.
    /// </summary>
    public IReadOnlyList<PreviewCommandDefinition> GetCommandDefinitions() =>
    [
        new("builtin.image.resetZoom", "Image: Reset Zoom", "Reset image zoom to fit.", Id, [Keys.Control | Keys.D0, Keys.Control | Keys.NumPad0]),
        new("builtin.image.rotateRight", "Image: Rotate Right", "Rotate the image clockwise.", Id, [Keys.R]),
        new("builtin.image.rotateLeft", "Image: Rotate Left", "Rotate the image counter-clockwise.", Id, [Keys.L])
    ];
}

internal sealed class ImagePreviewControl : UserControl, IPreviewCommandHandler, IPreviewStatusSource
{
    private readonly Panel _scrollPanel;
    private readonly PictureBox _pictureBox;
    /// <summary>
    /// The unrotated decoded image, owned by this control and null when loading failed; ApplyView
    /// derives the shown bitmap from it on every call.
    /// </summary>
    private Image? _sourceImage;
    /// <summary>
    /// Scale factor applied to the rotated image; in fit mode ApplyView overwrites it with the
    /// computed fit ratio.
    /// </summary>
    private float _zoom = 1f;
    private bool _fitToWindow = true;
    /// <summary>
    /// Kept in 0..3 by the modulo arithmetic in the command handlers and multiplied by 90 for the
    /// status text.
    /// </summary>
    private int _rotationQuarterTurns;
    private string _statusText = string.Empty;
    private string? _errorMessage;
    /// <summary>
    /// Becomes true once the pointer moves more than 3 pixels with the button held, and stays true
    /// until the next MouseDown so the click that ends a drag does not toggle fit mode.
    /// </summary>
    private bool _dragging;
    private Point _dragStart;
    private Point _scrollStart;

    public ImagePreviewControl(string filePath)
    {
        _scrollPanel = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Color.Black
        };
        _pictureBox = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.StretchImage,
            BackColor = Color.Black
        };
        _scrollPanel.Controls.Add(_pictureBox);
        Controls.Add(_scrollPanel);

        // Copying into a new Bitmap frees the pixels from the stream, which GDI+ otherwise needs
        // open for the image's lifetime and which closes at the end of this block.
        try
        {
            using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using Image image = Image.FromStream(stream);
            _sourceImage = new Bitmap(image);
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or ExternalException or FileNotFoundException)
        {
            _errorMessage = $"Cannot load image: {ex.Message}";
            _sourceImage = null;
        }

        _pictureBox.MouseClick += OnPictureBoxClick;
        _pictureBox.MouseDown += OnPictureBoxMouseDown;
        _pictureBox.MouseMove += OnPictureBoxMouseMove;
        _pictureBox.MouseUp += OnPictureBoxMouseUp;
        Resize += (_, _) => ApplyView();
        MouseWheel += (_, e) =>
        {
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                // Each Ctrl+wheel notch multiplies or divides the zoom by 1.1, clamped to 0.1..8;
                // e.g. 1.0 becomes 1.1, then 1.21. Clearing fit mode stops ApplyView from
                // replacing the zoom.
                _zoom = e.Delta > 0 ? Math.Min(8f, _zoom * 1.1f) : Math.Max(0.1f, _zoom / 1.1f);
                _fitToWindow = false;
                ApplyView();
            }
        };

        // Resize reruns this whenever the control's size changes, so the fit is recomputed against
        // the actual viewport.
        ApplyView();
    }

    public string StatusText => _statusText;
    public event EventHandler? StatusTextChanged;

    public bool TryHandleCommand(Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Control | Keys.D0:
            case Keys.Control | Keys.NumPad0:
                // Reset returns to fit mode; the 1f is replaced by the fit ratio inside ApplyView.
                _fitToWindow = true;
                _zoom = 1f;
                ApplyView();
                return true;
            case Keys.R:
                _rotationQuarterTurns = (_rotationQuarterTurns + 1) % 4;
                ApplyView();
                return true;
            case Keys.L:
                // Adding 3 instead of subtracting 1 keeps the value non-negative: from 0, (0 + 3)
                // % 4 = 3, i.e. 270°.
                _rotationQuarterTurns = (_rotationQuarterTurns + 3) % 4;
                ApplyView();
                return true;
            default:
                return false;
        }
    }

    public bool TryExecuteCommand(string commandId)
    {
        switch (commandId)
        {
            case "builtin.image.resetZoom":
                _fitToWindow = true;
                _zoom = 1f;
                ApplyView();
                return true;
            case "builtin.image.rotateRight":
                _rotationQuarterTurns = (_rotationQuarterTurns + 1) % 4;
                ApplyView();
                return true;
            case "builtin.image.rotateLeft":
                _rotationQuarterTurns = (_rotationQuarterTurns + 3) % 4;
                ApplyView();
                return true;
            default:
                return false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Both bitmaps are owned here; the picture box holds the rotated copy created by
            // ApplyView.
            _pictureBox.Image?.Dispose();
            _sourceImage?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OnPictureBoxClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || _dragging)
        {
            return;
        }
        // A left click flips between fit mode and 1:1; leaving fit sets zoom to exactly 1 rather
        // than keeping the fit ratio.
        _fitToWindow = !_fitToWindow;
        if (!_fitToWindow)
        {
            _zoom = 1f;
        }
        ApplyView();
    }

    private void OnPictureBoxMouseDown(object? sender, MouseEventArgs e)
    {
        // Every press starts a new gesture, so a finished drag cannot block the next click.
        _dragging = false;
        // Panning is only offered outside fit mode, where the panel can scroll.
        if (e.Button != MouseButtons.Left || _fitToWindow)
        {
            return;
        }
        // Uses panel coordinates from the screen cursor rather than e.Location, which is relative
        // to the picture box and would shift as the box scrolls during the drag.
        _dragStart = _scrollPanel.PointToClient(Cursor.Position);
        // AutoScrollPosition reads back negative values, which is why OnPictureBoxMouseMove negates
        // the start position.
        _scrollStart = _scrollPanel.AutoScrollPosition;
        // Capture keeps MouseMove events arriving when the pointer leaves the picture box, and
        // MouseMove treats it as the "button held" flag.
        _pictureBox.Capture = true;
    }

    private void OnPictureBoxMouseMove(object? sender, MouseEventArgs e)
    {
        if (!_pictureBox.Capture || _fitToWindow)
        {
            return;
        }
        Point now = _scrollPanel.PointToClient(Cursor.Position);
        int dx = now.X - _dragStart.X;
        int dy = now.Y - _dragStart.Y;
        // A 3-pixel dead zone separates a click from a drag.
        if (!_dragging && (Math.Abs(dx) > 3 || Math.Abs(dy) > 3))
        {
            _dragging = true;
        }
        if (_dragging)
        {
            // Example: the drag starts scrolled 100 px right (read back as -100) and the cursor
            // moves 20 px right, so the new X is 100 - 20 = 80 and the image follows the cursor.
            _scrollPanel.AutoScrollPosition = new Point(-_scrollStart.X - dx, -_scrollStart.Y - dy);
        }
    }

    private void OnPictureBoxMouseUp(object? sender, MouseEventArgs e)
    {
        _pictureBox.Capture = false;
    }

    private void ApplyView()
    {
        if (_sourceImage is null)
        {
            _statusText = _errorMessage ?? "No image";
            StatusTextChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // The previous rotated copy is disposed before a new one replaces it, so each call leaves
        // one derived bitmap alive.
        _pictureBox.Image?.Dispose();
        // Rotating a fresh copy of the source each time, rather than rotating the shown bitmap
        // again, makes _rotationQuarterTurns an absolute angle.
        Bitmap rotated = new(_sourceImage);
        rotated.RotateFlip(_rotationQuarterTurns switch
        {
            1 => RotateFlipType.Rotate90FlipNone,
            2 => RotateFlipType.Rotate180FlipNone,
            3 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone
        });
        _pictureBox.Image = rotated;

        if (_fitToWindow)
        {
            // The smaller ratio wins so the whole image fits; e.g. an 800x600 viewport and a
            // 1600x900 image give 0.5 and 0.667, so the zoom is 0.5 and the box is 800x450. Max(1,
            // ...) keeps the ratio above zero when the panel has no client area.
            float widthRatio = (float)Math.Max(1, _scrollPanel.ClientSize.Width) / rotated.Width;
            float heightRatio = (float)Math.Max(1, _scrollPanel.ClientSize.Height) / rotated.Height;
            _zoom = Math.Min(widthRatio, heightRatio);
            _scrollPanel.AutoScroll = false;
        }
        else
        {
            _scrollPanel.AutoScroll = true;
        }

        int scaledWidth = Math.Max(1, (int)Math.Round(rotated.Width * _zoom));
        int scaledHeight = Math.Max(1, (int)Math.Round(rotated.Height * _zoom));
        int viewportWidth = Math.Max(1, _scrollPanel.ClientSize.Width);
        int viewportHeight = Math.Max(1, _scrollPanel.ClientSize.Height);
        // A dimension smaller than the viewport is centred (in the example above, top = (600 -
        // 450) / 2 = 75); a larger one starts at 0 and scrolls.
        int left = scaledWidth < viewportWidth ? (viewportWidth - scaledWidth) / 2 : 0;
        int top = scaledHeight < viewportHeight ? (viewportHeight - scaledHeight) / 2 : 0;
        _pictureBox.Bounds = new Rectangle(left, top, scaledWidth, scaledHeight);
        _pictureBox.Cursor = _fitToWindow ? Cursors.Hand : Cursors.SizeAll;
        // Width and height come from the rotated bitmap, so a 90° turn swaps them; the zoom is
        // printed in the P0 percent format, e.g. 0.5 as 50 %.
        _statusText = $"Image {rotated.Width}x{rotated.Height} | Zoom {_zoom:P0} | Rotation {_rotationQuarterTurns * 90}°{(_fitToWindow ? " | Fit" : " | 1:1")}";
        StatusTextChanged?.Invoke(this, EventArgs.Empty);
    }
}
