namespace Viewer
{
    //
    // This handler is what the HtmlControl calls when the next character
    // for input should be styled with a new style properties. This can be
    // because the style was toggled or moved (see method CaretMoved).
    //
    public delegate void NextInfoChangedEvent(bool bold, bool italics,
        bool underline, int size, int color_argb);
}
