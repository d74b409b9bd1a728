/*
 * Declares a callback whose only argument is a URL string.
 */
namespace Viewer
{
    public delegate void LinkNavigatedHandler(string url);
}
