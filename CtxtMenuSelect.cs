namespace Viewer
{
	/// <summary>
	/// Receives the li node of the context menu item chosen.
	/// </summary>
	public delegate void CtxtMenuSelect(HtmlNode item);
}
