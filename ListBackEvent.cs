namespace Viewer
{
    /// <summary>
    /// Handler for a back event registered with the HtmlControl. Page back navigations
    /// will trigger the handler even if event is not ouput for a certain node.
    /// </summary>
    public delegate void ListBackEvent();
}
