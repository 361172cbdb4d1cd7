/*
 * Holds general settings as a single mutable boolean property.
 */
namespace Pelvazo.ZPreview;

public sealed class GeneralSettings
{
    public bool ExitWhenZTreeWinQuits { get; set; }
}
