namespace Viewer
{
    //
    // This is called when the back key is pressed. The argument indicates which
    // list item is currently selected.
    //
    public delegate void ListItemSelEvent(HtmlNode node, char sub_key);
}
