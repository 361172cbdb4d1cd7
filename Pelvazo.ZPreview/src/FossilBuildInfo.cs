/*
 * Holds build revision details and derives a web link for that revision.
 */
namespace Pelvazo.ZPreview;

public sealed record FossilBuildInfo(string Revision, string Timestamp, string Tags)
{
    /// <summary>
    /// Null or whitespace revisions link to the timeline page instead.
    /// </summary>
    public string RevisionUrl =>
        string.IsNullOrWhiteSpace(Revision)
            ? "https://fossil.example/project/timeline"
            : $"https://fossil.example/project/info/{Revision}";
}
