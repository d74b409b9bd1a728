/*
 * Three filter modes, Normal, Save and Forward, numbered 0, 1 and 2.
 */
namespace Viewer
{
    public enum HtmlFilter
    {
        Normal,
        Save,
        Forward
    }
}
