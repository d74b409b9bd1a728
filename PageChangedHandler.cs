/*
 * Declares a callback that has no parameters and returns no value.
 */
namespace Viewer
{
    public delegate void PageChangedHandler();
}
