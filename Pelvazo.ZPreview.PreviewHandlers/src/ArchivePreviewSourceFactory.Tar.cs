using System.IO;

namespace Pelvazo.ZPreview.PreviewHandlers;

internal static partial class ArchivePreviewSourceFactory
{
    /// <summary>
    /// A POSIX tar header holds its "ustar" magic at offset 257 of the first 512-byte block.
    /// </summary>
    private const int TarMagicOffset = 257;

    private static bool LooksLikeTarArchive(Stream stream, string filePath)
    {
        if (!stream.CanSeek || stream.Length < TarMagicOffset + TarSignature.Length)
        {
            return false;
        }

        stream.Position = TarMagicOffset;
        Span<byte> magic = stackalloc byte[TarSignature.Length];
        return stream.Read(magic) == magic.Length && magic.SequenceEqual(TarSignature);
    }
}
