/*
 * Assembles build metadata from three text resources embedded in an assembly: a manifest, its uuid
 * file and its tags file. Load reads each one, where a missing resource gives null, and hands the
 * text to a parser for each field. Each parser returns null when it finds nothing. All parsing
 * goes through SplitLines, which yields trimmed, non-blank lines.
 */
using System.Reflection;

namespace Pelvazo.ZPreview;

/// <summary>
/// Provides build metadata synthesized from Fossil's embedded manifest resources.
/// </summary>
public static class FossilBuildInfoProvider
{
    private const string ManifestResourceName = "Pelvazo.ZPreview.BuildInfo.manifest";
    private const string ManifestUuidResourceName = "Pelvazo.ZPreview.BuildInfo.manifest.uuid";
    private const string ManifestTagsResourceName = "Pelvazo.ZPreview.BuildInfo.manifest.tags";

    public static FossilBuildInfo Load(Assembly? assembly = null)
    {
        // Without an argument, the assembly containing this class is read.
        assembly ??= typeof(FossilBuildInfoProvider).Assembly;
        var manifestText = ReadEmbeddedText(assembly, ManifestResourceName);
        var manifestUuidText = ReadEmbeddedText(assembly, ManifestUuidResourceName);
        var manifestTagsText = ReadEmbeddedText(assembly, ManifestTagsResourceName);

        return new FossilBuildInfo(
            ParseRevision(manifestUuidText),
            ParseTimestamp(manifestText),
            ParseTags(manifestTagsText));
    }

    internal static string? ParseRevision(string? manifestUuidText)
    {
        // The revision is the first non-blank line of the uuid resource, trimmed.
        return FirstNonEmptyLine(manifestUuidText);
    }

    internal static string? ParseTimestamp(string? manifestText)
    {
        foreach (var line in SplitLines(manifestText))
        {
            // Only the first line starting with "D " counts; its trimmed remainder is returned as
            // written, without parsing a date.
            if (!line.StartsWith("D ", StringComparison.Ordinal))
            {
                continue;
            }

            return line[2..].Trim();
        }

        return null;
    }

    internal static string? ParseTags(string? manifestTagsText)
    {
        var tags = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var line in SplitLines(manifestTagsText))
        {
            var separatorIndex = line.IndexOf(' ');
            // A line needs a kind and a value separated by a space; lines without that shape are
            // skipped.
            if (separatorIndex <= 0 || separatorIndex == line.Length - 1)
            {
                continue;
            }

            var kind = line[..separatorIndex];
            // Only tag and branch kinds are kept, compared case-sensitively.
            if (!string.Equals(kind, "tag", StringComparison.Ordinal) &&
                !string.Equals(kind, "branch", StringComparison.Ordinal))
            {
                continue;
            }

            var value = line[(separatorIndex + 1)..].Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Duplicates are dropped and first-seen order is kept, so "branch trunk", "tag v1",
            // "tag trunk" gives "trunk, v1".
            if (seen.Add(value))
            {
                tags.Add(value);
            }
        }

        return tags.Count == 0 ? null : string.Join(", ", tags);
    }

    private static string? ReadEmbeddedText(Assembly assembly, string resourceName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static string? FirstNonEmptyLine(string? text)
    {
        return SplitLines(text).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
    }

    private static IEnumerable<string> SplitLines(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        // Splitting on both CR and LF handles either line ending, and the empty entry a CRLF pair
        // leaves is removed.
        return text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0);
    }
}
