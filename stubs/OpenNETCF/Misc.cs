// Stands in for the device's OpenNETCF.Phone, OpenNETCF.Diagnostics, OpenNETCF.IO,
// OpenNETCF.Net.NetworkInformation and OpenNETCF.Security.Cryptography members the Viewer calls.
using System;
using System.IO;

namespace OpenNETCF.Phone
{
	public static class Phone
	{
		/// <summary>
		/// Only writes the number to the console and places no call, unlike the device library,
		/// which dials it.
		/// </summary>
		public static void MakeCall(string number) { Console.WriteLine("dial " + number); }
	}
}

namespace OpenNETCF.Diagnostics
{
	public static class Process
	{
		/// <summary>
		/// Only writes the file and its arguments to the console; no process is started.
		/// </summary>
		public static void Start(string file, string args) { Console.WriteLine(file + " " + args); }
	}
}

namespace OpenNETCF.IO
{
	public static class FileEx
	{
		public static DateTime GetLastWriteTimeUtc(string path)
		{
			DateTime t = File.GetLastWriteTimeUtc(path);
			if (!File.Exists(path))
				throw new FileNotFoundException("File not found", path);
			return t;
		}

		public static void SetLastWriteTimeUtc(string path, DateTime t) { File.SetLastWriteTimeUtc(path, t); }
	}
}

namespace OpenNETCF.Net.NetworkInformation
{
	public class NetworkInterface
	{
		System.Net.NetworkInformation.NetworkInterface ni;

		NetworkInterface(System.Net.NetworkInformation.NetworkInterface n) { ni = n; }

		public static NetworkInterface[] GetAllNetworkInterfaces()
		{
			System.Net.NetworkInformation.NetworkInterface[] all = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
			NetworkInterface[] r = new NetworkInterface[all.Length];
			for (int i = 0; i < all.Length; i++)
				r[i] = new NetworkInterface(all[i]);
			return r;
		}

		public IPInterfaceProperties GetIPInterfaceProperties() { return new IPInterfaceProperties(ni); }
	}

	public class IPInterfaceProperties
	{
		System.Net.NetworkInformation.NetworkInterface ni;

		internal IPInterfaceProperties(System.Net.NetworkInformation.NetworkInterface n) { ni = n; }

		public IPInterfaceStatistics GetIPInterfaceStatistics() { return new IPInterfaceStatistics(ni.GetIPv4Statistics()); }
	}

	public class IPInterfaceStatistics
	{
		System.Net.NetworkInformation.IPv4InterfaceStatistics st;

		internal IPInterfaceStatistics(System.Net.NetworkInformation.IPv4InterfaceStatistics s) { st = s; }

		public long BytesReceived { get { return st.BytesReceived; } }
		public long BytesSent { get { return st.BytesSent; } }
	}
}

namespace OpenNETCF.Security.Cryptography
{
	public class RSACryptoServiceProvider
	{
		System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();

		public void FromXmlString(string xml) { rsa.FromXmlString(xml); }

		// PKCS#1 v1.5 encryption of one block.
		public byte[] EncryptValue(byte[] data) { return rsa.Encrypt(data, false); }
	}
}
