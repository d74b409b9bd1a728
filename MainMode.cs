namespace Viewer
{
	/// <summary>
	/// The screen MainForm shows: sign screen, chat, contacts or alerts.
	/// </summary>
	public enum MainMode
	{
		Sign,
		Chat,
		Menu,
		Incoming
	}
}
