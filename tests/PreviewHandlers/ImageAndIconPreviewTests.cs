/*
 * Checks that the image handler claims PNG files by content and that its rotation, zoom and mouse
 * gestures show up in the status text. It also checks that the thumbnail/icon handler is offered
 * only on manual selection.
 */
using Pelvazo.ZPreview.Abstractions;
using Pelvazo.ZPreview.PreviewHandlers;
using Xunit;

namespace ZPreview.Tests.PreviewHandlers;

public sealed class ImageAndIconPreviewTests
{
    private readonly TestFiles _files = new();

    [Fact]
    public void PngIsClaimedByContentAndRotatesAndZooms()
    {
        // A 40x20 PNG saved without an extension, so only its content can identify it.
        var path = _files.Png("picture", 40, 20);
        using var handler = new ImagePreviewHandler();
        Assert.True(handler.CanPreview(path));
        Assert.False(handler.CanPreview(_files.Write("not-an-image", "text")));

        Ui.Run(() =>
        {
            var control = handler.CreatePreviewControl(path);
            using var form = Ui.Host(control);
            var status = (IPreviewStatusSource)control;
            var commands = (IPreviewCommandHandler)control;
            Assert.StartsWith("Image 40x20 |", status.StatusText);
            Assert.EndsWith("Fit", status.StatusText);

            commands.TryExecuteCommand("builtin.image.rotateRight");
            // Rotating by 90 degrees swaps the reported size to 20x40.
            Assert.StartsWith("Image 20x40 |", status.StatusText);
            Assert.Contains("Rotation 90°", status.StatusText);
            commands.TryExecuteCommand("builtin.image.rotateLeft");
            commands.TryExecuteCommand("builtin.image.rotateLeft");
            // One step right and two steps left give -90, which is reported wrapped as 270
            // degrees.
            Assert.Contains("Rotation 270°", status.StatusText);

            commands.TryExecuteCommand("builtin.image.resetZoom");
            Assert.EndsWith("Fit", status.StatusText);

            // A click leaves fit mode, a drag scrolls without toggling, and after a reset to fit
            // the next click leaves it again.
            var picture = Ui.Find<PictureBox>(control);
            // Raises the protected mouse handlers directly, always at point (5, 5).
            void Mouse(string method) => Ui.Raise(picture, method, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Mouse("OnMouseClick");
            Assert.EndsWith("1:1", status.StatusText);
            Mouse("OnMouseDown");
            // Moving the system cursor 20 pixels between the mouse-down and the move makes the
            // gesture count as a drag. The click that follows must then leave the zoom at 1:1
            // instead of toggling it.
            Cursor.Position += new Size(20, 20);
            Mouse("OnMouseMove");
            Mouse("OnMouseClick");
            Mouse("OnMouseUp");
            Assert.EndsWith("1:1", status.StatusText);
            commands.TryExecuteCommand("builtin.image.resetZoom");
            // With no cursor movement after the reset, down followed by click counts as a plain
            // click and leaves fit mode again.
            Mouse("OnMouseDown");
            Mouse("OnMouseClick");
            Assert.EndsWith("1:1", status.StatusText);
        });
    }

    [Fact]
    public void ThumbnailIconIsManualOnlyAndReportsItsStatus()
    {
        var path = _files.Write("any.dat", "x");
        using var handler = new ThumbnailIconPreviewHandler();
        Assert.True(handler.IsManualSelectionOnly);
        // This handler accepts any file, even a one-byte .dat.
        Assert.True(handler.CanPreview(path));

        Ui.Run(() =>
        {
            using var control = handler.CreatePreviewControl(path);
            Assert.StartsWith("Thumbnail/Icon", ((IPreviewStatusSource)control).StatusText);
        });
    }
}
