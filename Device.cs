/*
 * Helps forms fit different Windows CE screens and reads the device's hardware id. CheckScale
 * rescales a form laid out for a default client size, ExtraClientHeight reports how much taller
 * than a reference layout a form is, and DeviceID asks coredll.dll's KernelIoControl for the id
 * bytes.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System;

namespace Viewer
{
	public class Device
	{
		public const int DEF_PPC_WIDTH = 240;
		public const int DEF_PPC_HEIGHT = 0;
		public const int DEF_SP_WIDTH = 176;
		public const int DEF_SP_HEIGHT = 180;

		/// <summary>
		/// A width over 240 halves the height first. For 240x320, 320 - 188 + 2 = 134; for 480x640,
		/// h becomes 320 and the result is also 134; for 176x180 it is 0.
		/// </summary>
		public static int ExtraClientHeight(Form frm)
		{
			int h = frm.ClientSize.Height;
			if (DEF_PPC_WIDTH < frm.ClientSize.Width)
				h >>= 1;
			if (DEF_PPC_WIDTH < h)
				return h - (DEF_SP_HEIGHT + 8) + 2;
			else
				return 0;
		}

		private class Scaler
		{
			internal float xf;
			internal float yf;

			/// <summary>
			/// Scales position and size, and any ListView column widths, truncating to int, then
			/// recurses into every child control.
			/// </summary>
			internal void ScaleCtl(Control ctl)
			{
				ctl.Left = (int)(ctl.Left * xf);
				ctl.Top = (int)(ctl.Top * yf);
				ctl.Width = (int)(ctl.Width * xf);
				ctl.Height = (int)(ctl.Height * yf);
				if(ctl is ListView)
					foreach(ColumnHeader ch in (ctl as ListView).Columns)
						ch.Width = (int)(ch.Width * xf);
				if (null != ctl.Controls)
					foreach (Control child in ctl.Controls)
						ScaleCtl(child);
			}
		}

		public static bool CheckScale(Form frm, int def_width, int def_height)
		{
			Scaler s = new Scaler();
			// A zero default dimension takes the other axis's factor: a 480x640 form with defaults
			// 240 and 0 gets xf = yf = 2. When both factors are exactly 1, nothing is changed and
			// false is returned.
			if (0 != def_height)
				s.yf = (float)frm.ClientSize.Height / (float)def_height;
			if (0 != def_width)
				s.xf = (float)frm.ClientSize.Width / (float)def_width;
			if (0 == def_width)
				s.xf = s.yf;
			else if (0 == def_height)
				s.yf = s.xf;
			if (1 == s.xf && 1 == s.yf)
				return false;

			// do it
			s.ScaleCtl(frm);
			return true;
		}

		internal sealed class DeviceID
		{
			private const int GuidLength = 16;
			private const int ERROR_NOT_SUPPORTED = 50;
			private const int ERROR_INSUFFICIENT_BUFFER = 122;
			private const int IOCTL_HAL_GET_DEVICEID = 16842836;

			[DllImport("coredll.dll", SetLastError=true)]
			private static extern bool KernelIoControl(
				uint dwIoControlCode,
				uint lpInBuf,
				uint nInBufSize,
				[In,Out] byte[] lpOutBuf,
				uint nOutBufSize,
				out uint lpBytesReturned
				);

			private byte[] idBytes = null;

			public DeviceID()
			{
				byte[] outBuffer = new byte[20];

				bool retVal = false;
				uint bytesReturned;
				while(!retVal)
				{
					// The first four bytes carry the buffer size into the call. On
					// ERROR_INSUFFICIENT_BUFFER the same word is read as the size needed, and the
					// loop retries with a buffer of that size.
					Array.Copy(BitConverter.GetBytes(outBuffer.Length), 0, outBuffer, 0, 4);
					try
					{
						retVal = KernelIoControl(IOCTL_HAL_GET_DEVICEID, 0, 0, outBuffer, (uint)outBuffer.Length, out bytesReturned);
					}
					catch(Exception)
					{
						throw new ArgumentException("This platform may not support DeviceIDs");
					}

					if(!retVal)
					{
						int error = Marshal.GetLastWin32Error();
						if(error == ERROR_INSUFFICIENT_BUFFER)
						{
							outBuffer = new byte[BitConverter.ToUInt32(outBuffer, 0)];
						}
						else
						{
							// For any other error, a 16-byte buffer is tried once; if that
							// succeeds, those raw bytes become the id.
							outBuffer = new byte[GuidLength];
							retVal = KernelIoControl(IOCTL_HAL_GET_DEVICEID, 0, 0, outBuffer, GuidLength, out bytesReturned);

							if(retVal == true)
							{
								InitializeFromBytes(outBuffer);
								return;
							}
							else if(error == ERROR_NOT_SUPPORTED)
							{
								throw new ArgumentException("This platform does not support DeviceIDs");
							}
							else
							{
								
								throw new ArgumentException(String.Format("Error Encountered Retrieving ID (0x{0})", error.ToString("X8")));
							}
						}
					}
				}

				// On success the buffer starts with a header in which offsets 4 and 8 give the
				// device part's offset and size, and offsets 12 and 16 give the platform part's;
				// the id is the two parts joined.
				int devIDOffset = BitConverter.ToInt32(outBuffer, 4);
				int devIDSize = BitConverter.ToInt32(outBuffer, 8);
				int platIDOffset = BitConverter.ToInt32(outBuffer, 12);
				int platIDSize = BitConverter.ToInt32(outBuffer, GuidLength);

				idBytes = new byte[devIDSize + platIDSize];
				Array.Copy(outBuffer, devIDOffset, idBytes, 0, devIDSize);
				Array.Copy(outBuffer, platIDOffset, idBytes, devIDSize, platIDSize);
			}
		
			private void InitializeFromBytes(byte[] bytes)
			{
				idBytes = new byte[bytes.Length];
				Array.Copy(bytes, 0, idBytes, 0, bytes.Length);
			}

			public byte[] Bytes
			{
				get{ return idBytes; }
			}

			public override string ToString()
			{
				return Convert.ToBase64String(idBytes, 0, idBytes.Length);
			}
		}

		public static byte[] GetDeviceID(string AppString)
		{
			// Throws ArgumentException where the platform cannot report an id.
			DeviceID device = new DeviceID();
			return device.Bytes;
		}
	}
}
