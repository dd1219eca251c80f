/*
 * Video resolution tiers in ascending order, numbered from SD at 0 to EightK at 4.
 */
namespace Alessandria.Models.Context.BaseItems
{
    public enum VideoResolutions
    {
        SD,
        HD,
        FHD,
        FourK,
        EightK
    }
}
