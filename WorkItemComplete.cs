namespace Viewer
{
    /// <summary>
    /// The finished item is passed in, so one handler can serve many items.
    /// </summary>
    public delegate void WorkItemComplete(WorkItem item);
}
