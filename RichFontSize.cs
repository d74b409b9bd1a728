/*
 * Font sizes as offsets from normal: Small -1, Normal 0, Large 1.
 */
namespace Viewer
{
    public enum RichFontSize
    {
        Small = -1,
        Normal = 0,
        Large = 1
    }
}
