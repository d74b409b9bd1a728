namespace Viewer
{
    /// <summary>
    /// Position of input window
    /// </summary>
    public enum BrowserTextPos
    {
        /// <summary>
        /// Managed by SIP
        /// </summary>
        Default,

        /// <summary>
        /// Always on bottom
        /// </summary>
        Bottom,

        /// <summary>
        /// Fixed position with enough space for the SIP
        /// </summary>
        FixedSelect
    }
}
