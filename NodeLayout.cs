namespace Viewer
{
    //
    // The HTML language requires white space removal so that runs of
    // blanks, newlines, etc are considered one space. This limits the
    // styling that can happen inside a table cell; spaces are eliminated.
    //
    // So this flag is used by the table layout so that it can choose how
    // to treat each cell. FlowNoWrap keeps white space intact at the possible
    // cost of having the cell not fit inside the desired bounds. The default,
    // Flow, goes ahead with white space removal and word wrapping. Flow, 
    // is used for everything other than table cells (NodeParas). HTML constructs
    // that have child nodes which are always layed out in a flow manner should
    // call each child's SetFlow method to set their children to Flow (the default).
    // Any child nodes that want white space preserved must explicitly be set to
    // FlowNoWrap.
    //
    public enum NodeLayout
    {
        /// <summary>
        /// Flow is zero, so an unset field defaults to white space removal with wrapping.
        /// </summary>
        Flow,
        /// <summary>
        /// This preserves white space, but the cell may overflow its bounds. Set it only on cells
        /// that need it.
        /// </summary>
        FlowNoWrap
    }
}
