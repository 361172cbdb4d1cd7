/*
 * Identifies an archive format from the first bytes of a file and returns the matching preview
 * source. CanPreview and Create run the same probe, and Create turns a failed probe into an
 * InvalidDataException. The ZIP signatures are tested first on four bytes, then GZip on two bytes,
 * and only then the TAR check on the same open stream. I/O errors, denied access and invalid data
 * all count as "not supported" instead of escaping. The probe's stream is closed before returning,
 * so each source later reopens the file by its path.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Pelvazo.ZPreview.PreviewHandlers;

internal static partial class ArchivePreviewSourceFactory
{
    private static ReadOnlySpan<byte> LocalFileHeaderSignature => [0x50, 0x4B, 0x03, 0x04];
    private static ReadOnlySpan<byte> EmptyArchiveSignature => [0x50, 0x4B, 0x05, 0x06];
    private static ReadOnlySpan<byte> SpannedArchiveSignature => [0x50, 0x4B, 0x07, 0x08];
    private static ReadOnlySpan<byte> GZipSignature => [0x1F, 0x8B];
    private static ReadOnlySpan<byte> TarSignature => "ustar"u8;

    public static bool CanPreview(string filePath)
    {
        return TryCreate(filePath, out _);
    }

    public static IArchivePreviewSource Create(string filePath)
    {
        if (!TryCreate(filePath, out var source))
        {
            throw new InvalidDataException($"'{filePath}' is not a supported archive format.");
        }

        return source;
    }

    private static bool TryCreate(string filePath, [MaybeNullWhen(false)] out IArchivePreviewSource source)
    {
        source = null;

        try
        {
            // The wide sharing flags let the probe open a file that another process still has open
            // for writing or deleting.
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // Four bytes cover the longest signature tested here.
            Span<byte> header = stackalloc byte[4];
            var read = stream.Read(header);

            // A file shorter than four bytes skips all three ZIP tests.
            if (read >= LocalFileHeaderSignature.Length
                && (header.SequenceEqual(LocalFileHeaderSignature)
                    || header.SequenceEqual(EmptyArchiveSignature)
                    || header.SequenceEqual(SpannedArchiveSignature)))
            {
                source = new ZipArchivePreviewSource(filePath);
                return true;
            }

            // A file of only two or three bytes can still match here.
            if (read >= GZipSignature.Length && header[..GZipSignature.Length].SequenceEqual(GZipSignature))
            {
                source = new GZipArchivePreviewSource(filePath);
                return true;
            }

            // Reached only when no ZIP or GZip signature matched, and the stream has already
            // advanced past the bytes read above.
            if (LooksLikeTarArchive(stream, filePath))
            {
                source = new TarArchivePreviewSource(filePath);
                return true;
            }

            return false;
        }
        catch (IOException)
        {
            // A missing, locked or unreadable file makes CanPreview return false rather than
            // throw.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (InvalidDataException)
        {
            // Corrupt or truncated compressed data is not a supported archive.
            return false;
        }
    }
}
