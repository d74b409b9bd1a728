// Stands in for the device's Microsoft.WindowsCE.Forms.Message, OpenNETCF.Windows.Forms
// (IMessageFilter, ApplicationEx) and OpenNETCF.Win32.Win32Window.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	public struct Message
	{
		public IntPtr HWnd;
		public int Msg;
		public IntPtr WParam;
		public IntPtr LParam;
	}
}

namespace OpenNETCF.Windows.Forms
{
	public interface IMessageFilter
	{
		bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message m);
	}

	public static class ApplicationEx
	{
		class Adapter : System.Windows.Forms.IMessageFilter
		{
			IMessageFilter filter;

			public Adapter(IMessageFilter f) { filter = f; }

			public bool PreFilterMessage(ref System.Windows.Forms.Message m)
			{
				Microsoft.WindowsCE.Forms.Message dm = new Microsoft.WindowsCE.Forms.Message();
				dm.HWnd = m.HWnd;
				dm.Msg = m.Msg;
				dm.WParam = m.WParam;
				dm.LParam = m.LParam;
				return filter.PreFilterMessage(ref dm);
			}
		}

		public static void Run(Form f) { Application.Run(f); }

		public static void AddMessageFilter(IMessageFilter f)
		{
			Application.AddMessageFilter(new Adapter(f));
		}
	}
}

namespace OpenNETCF.Win32
{
	public static class Win32Window
	{
		const int WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101;

		// Only a Return key for a stand-in browser can be delivered: it follows the highlighted link later.
		public static bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
		{
			OpenNETCF.Windows.Forms.WebBrowser b = Control.FromHandle(hWnd) as OpenNETCF.Windows.Forms.WebBrowser;
			if (b == null || (msg != WM_KEYDOWN && msg != WM_KEYUP) || (int)wParam != (int)Keys.Return)
				return false;
			if (msg == WM_KEYDOWN)
				b.BeginInvoke(new MethodInvoker(b.FollowSelected));
			return true;
		}

		/// <summary>
		/// Sends nothing and always returns 0, unlike Win32 SendMessage, which delivers the message
		/// to the window and returns what its window procedure returns.
		/// </summary>
		public static int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam) { return 0; }
	}
}
