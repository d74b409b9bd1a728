/*
 * Client for a byte-coded TCP protocol to a messaging server. SignIn stores the credentials and
 * starts a background thread that looks up the server, signs in, and then polls the shared
 * connection for one-byte server commands, passing them to the public callback fields, sending
 * keep-alives and reconnecting after failures. Send methods write a command byte followed by
 * newline-terminated UTF-8 fields on the same stream, locking it so their bytes do not interleave
 * with keep-alive writes, and retry through DoReconnect when the stream fails. Downloads, uploads
 * and online checks open their own short-lived connections to the same address and port. The
 * callbacks are invoked without null checks, so they must be assigned before signing in.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.Windows.Forms;
using OpenNETCF.Net.NetworkInformation;
using OpenNETCF.Security.Cryptography;

namespace Viewer
{
  public class Network
  {
    private string _user, _passw;
    private string _country, _city;
    /// <summary>
    /// Environment.TickCount of the last keep-alive, or of the start of the receive loop; compared
    /// with keep_alive_interval, which is in milliseconds.
    /// </summary>
    private int prev_timestamp;
    private int server_port;
    /// <summary>
    /// Time after which CheckServerAddr asks the web service again; DoSignIn resets it to now after
    /// a network failure, so the next check refreshes the address.
    /// </summary>
    private DateTime addr_expires;
    /// <summary>
    /// Shared by the receive thread and the callers; null means signed out, which also ends the
    /// receive and reconnect loops.
    /// </summary>
    private TcpClient connection = null;
    private Thread net_thread = null;
    private int keep_alive_interval = 1200000; // 20 minutes
    private CertCache cert_cache = new CertCache();

    /// <summary>
    /// Interface byte counters captured by ResetStats and subtracted, so BytesRecv and BytesSent
    /// report traffic since the last reset.
    /// </summary>
    private int rx_start = 0, tx_start = 0;
    private int ws_calls = 0;

    public string LastExMsg = null;
    /// <summary>
    /// Delay between reconnect attempts; Int32.MaxValue makes the receive thread give up instead of
    /// reconnecting.
    /// </summary>
    public int ReconnInterval = 15; // in seconds
    /// <summary>
    /// Screen size reported to the server in ClientVerStr.
    /// </summary>
    private int dev_width = 0, dev_height = 0;
    public bool TouchScr = false;
    public NetErrorCback SignErrNotify = null;
    public NetErrorCback NetErrNotify = null;
    public NetIncomingCback IncomingNotify = null;
    public NetSignCback NetSignNotify = null;
    public NetChatCback NetChatNotify = null;
    public NetAckCback NetAckNotify = null;
    private IPAddress server_addr = null;

    public enum SocketErrorCodes
    {
      /// <summary>
      /// Interrupted function call.
      /// </summary>
      InterruptedFunctionCall = 10004,
      /// <summary>
      /// Permission denied.
      /// </summary>
      PermissionDenied = 10013,
      /// <summary>
      /// Bad address.
      /// </summary>
      BadAddress = 10014,
      /// <summary>
      /// Invalid argument.
      /// </summary>
      InvalidArgument = 10022,
      /// <summary>
      /// Too many open files.
      /// </summary>
      TooManyOpenFiles = 10024,
      /// <summary>
      /// Resource temporarily unavailable.
      /// </summary>
      ResourceTemporarilyUnavailable = 10035,
      /// <summary>
      /// Operation now in progress.
      /// </summary>
      OperationNowInProgress = 10036,
      /// <summary>
      /// Operation already in progress.
      /// </summary>
      OperationAlreadyInProgress = 10037,
      /// <summary>
      /// Socket operation on nonsocket.
      /// </summary>
      SocketOperationOnNonSocket = 10038,
      /// <summary>
      /// Destination address required.
      /// </summary>
      DestinationAddressRequired = 10039,
      /// <summary>
      /// Message too long.
      /// </summary>
      MessgeTooLong = 10040,
      /// <summary>
      /// Protocol wrong type for socket.
      /// </summary>
      WrongProtocolType = 10041,
      /// <summary>
      /// Bad protocol option.
      /// </summary>
      BadProtocolOption = 10042,
      /// <summary>
      /// Protocol not supported.
      /// </summary>
      ProtocolNotSupported = 10043,
      /// <summary>
      /// Socket type not supported.
      /// </summary>
      SocketTypeNotSupported = 10044,
      /// <summary>
      /// Operation not supported.
      /// </summary>
      OperationNotSupported = 10045,
      /// <summary>
      /// Protocol family not supported.
      /// </summary>
      ProtocolFamilyNotSupported = 10046,
      /// <summary>
      /// Address family not supported by protocol family.
      /// </summary>
      AddressFamilyNotSupported = 10047,
      /// <summary>
      /// Address already in use.
      /// </summary>
      AddressInUse = 10048,
      /// <summary>
      /// Cannot assign requested address.
      /// </summary>
      AddressNotAvailable = 10049,
      /// <summary>
      /// Network is down.
      /// </summary>
      NetworkIsDown = 10050,
      /// <summary>
      /// Network is unreachable.
      /// </summary>
      NetworkIsUnreachable = 10051,
      /// <summary>
      /// Network dropped connection on reset.
      /// </summary>
      NetworkReset = 10052,
      /// <summary>
      /// Software caused connection abort.
      /// </summary>
      ConnectionAborted = 10053,
      /// <summary>
      /// Connection reset by peer.
      /// </summary>
      ConnectionResetByPeer = 10054,
      /// <summary>
      /// No buffer space available.
      /// </summary>
      NoBufferSpaceAvailable = 10055,
      /// <summary>
      /// Socket is already connected.
      /// </summary>
      AlreadyConnected = 10056,
      /// <summary>
      /// Socket is not connected.
      /// </summary>
      NotConnected = 10057,
      /// <summary>
      /// Cannot send after socket shutdown.
      /// </summary>
      CannotSendAfterShutdown = 10058,
      /// <summary>
      /// Connection timed out.
      /// </summary>
      ConnectionTimedOut = 10060,
      /// <summary>
      /// Connection refused.
      /// </summary>
      ConnectionRefused = 10061,
      /// <summary>
      /// Host is down.
      /// </summary>
      HostIsDown = 10064,
      /// <summary>
      /// No route to host.
      /// </summary>
      HostUnreachable = 10065,
      /// <summary>
      /// Too many processes.
      /// </summary>
      TooManyProcesses = 10067,
      /// <summary>
      /// Network subsystem is unavailable.
      /// </summary>
      NetworkSubsystemIsUnavailable = 10091,
      /// <summary>
      /// Winsock.dll version out of range.
      /// </summary>
      UnsupportedVersion = 10092,
      /// <summary>
      /// Successful WSAStartup not yet performed.
      /// </summary>
      NotInitialized = 10093,
      /// <summary>
      /// Graceful shutdown in progress.
      /// </summary>
      ShutdownInProgress = 10101,
      /// <summary>
      /// Class type not found.
      /// </summary>
      ClassTypeNotFound = 10109,
      /// <summary>
      /// Host not found.
      /// </summary>
      HostNotFound = 11001,
      /// <summary>
      /// Nonauthoritative host not found.
      /// </summary>
      HostNotFoundTryAgain = 11002,
      /// <summary>
      /// Nonrecoverable error.
      /// </summary>
      NonRecoverableError = 11003,
      /// <summary>
      /// Valid name, no data record of requested type.
      /// </summary>
      NoDataOfRequestedType = 11004
    }

    /// <summary>
    /// addr_expires starts at now, and certificates cached in keys.xml are loaded so
    /// SecureSendMessage can reuse them.
    /// </summary>
    public Network()
    {
      server_addr = null;
      addr_expires = DateTime.Now;
      string cert_path = Path.Combine(Database.GetMyFolder(), "keys.xml");
      cert_cache.LoadFrom(cert_path);
    }

    // find out the directory of the calling assembly
    private string GetMyDir()
    {
      System.Reflection.Assembly calling_ass =
        System.Reflection.Assembly.GetCallingAssembly();
      return Path.GetDirectoryName(calling_ass.GetName().CodeBase);
    }

    public int KeepAliveIntervalSecs
    {
      // Stored in milliseconds; setting 600 stores 600000 and the getter divides back to 600.
      get { return keep_alive_interval / 1000; }
      set { keep_alive_interval = value * 1000; }
    }

    public int BytesRecv
    {
      get
      {
        int total = 0;
        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
        IPInterfaceProperties p;
        // Uses the second interface when there are at least two, otherwise the first, and returns
        // 0 when there are none; only that interface is counted.
        if (interfaces.Length > 1)
          p = interfaces[1].GetIPInterfaceProperties();
        else if (interfaces.Length > 0)
          p = interfaces[0].GetIPInterfaceProperties();
        else
          return 0;
        IPInterfaceStatistics st = p.GetIPInterfaceStatistics();
        total += (int) st.BytesReceived;
        // The baseline rx_start is subtracted; ResetStats zeroes it before reading, so that read
        // returns the raw total.
        return total - rx_start;
      }
    }

    public int BytesSent
    {
      // Mirrors BytesRecv, using the sent counter and the tx_start baseline.
      get
      {
        int total = 0;
        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
        IPInterfaceProperties p;
        if (interfaces.Length > 1)
          p = interfaces[1].GetIPInterfaceProperties();
        else if (interfaces.Length > 0)
          p = interfaces[0].GetIPInterfaceProperties();
        else
          return 0;
        IPInterfaceStatistics st = p.GetIPInterfaceStatistics();
        total += (int) st.BytesSent;
        return total - tx_start;
      }
    }

    public int WebServiceCalls
    {
      get { return ws_calls; }
      set { ws_calls = value; }
    }

    public void ResetStats()
    {
      rx_start = 0;  // need to zero before calling BytesRecv
      // If the interface has received 5000 bytes, rx_start becomes 5000 and BytesRecv reads 0
      // until more arrives.
      rx_start = BytesRecv;
      tx_start = 0;
      tx_start = BytesSent;
    }

    public string UserId
    {
      get { return _user; }
      set
      {
        // Moving from anonymous (empty id) to a named id sends code 4, the same byte DoSignIn
        // sends for named users, so this needs a live connection.
        if ((_user.Length == 0) && (value.Length > 0)) {
          NetworkStream s = connection.GetStream();
          lock (s)
            s.WriteByte(4); // SignificantMsg
        }
        _user = value;
      }
    }

    public string Password
    {
      get { return _passw; }
      set { _passw = value; }
    }

    public void SetDeviceCaps(int win_width, int win_height)
    {
      dev_width = win_width;
      dev_height = win_height;
    }

    private string ClientVerStr
    {
      get
      {
        // Builds the third sign-in line, e.g. 3 w=240 h=320 l="en-US" z="60" i="...". The c and m
        // pairs appear only when country or city is non-null, and t=ppc only for touch screens. z
        // is the current UTC offset in minutes, and i is the base64 device id.
        StringBuilder sb = new StringBuilder(80);
        sb.Append("3"); // CLIENT_VER
        sb.Append(" w="); sb.Append(dev_width);
        sb.Append(" h="); sb.Append(dev_height);
        if (_country != null)
        {
          sb.Append(" c=\"");
          sb.Append(_country);
          sb.Append('"');
        }
        if (_city != null)
        {
          sb.Append(" m=\"");
          sb.Append(_city);
          sb.Append('"');
        }
        if (TouchScr)
          sb.Append(" t=ppc");
        sb.Append(" l=\"");
        sb.Append(CultureInfo.CurrentUICulture.Name);
        sb.Append('"');
        sb.Append(" z=\"");
        TimeSpan tz = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
        sb.Append((int)tz.TotalMinutes);
        sb.Append('"');
        sb.Append(" i=\"");
        Byte[] did = Device.GetDeviceID("LANDELOR");
        sb.Append(Convert.ToBase64String(did, 0, did.Length));
        sb.Append('"');
        return sb.ToString();
      }
    }

    public bool SignedIn
    {
      // Stays true while reconnecting, because DoReconnect and DoSignIn close the client without
      // clearing it; it becomes false on sign-out or when the thread gives up.
      get { return connection != null; }
    }

    public bool IsAnnon
    {
      // An empty user id marks an anonymous session.
      get { return _user.Length == 0; }
    }

    // Sign in as annonymous user
    public void AnnonSignIn()
    {
      SignIn("", "", null, null);
    }

    // Sign in starts a new thread for the class to use
    public void SignIn(string user, string passw, string country, string city)
    {
      _user = user;
      _passw = passw;
      _country = country;
      _city = city;
      // The thread reports the sign-in result through SignErrNotify, so SignIn returns before any
      // connection exists.
      net_thread = new Thread(new ThreadStart(NetThread));
      net_thread.Start();
    }

    public void SignOut()
    {
      if (connection == null)
        return;
      lock (this)
      {
        try
        {
          NetworkStream s = connection.GetStream();
          lock (s)
            s.WriteByte(1);  // SignOut
          // connection is cleared before the sockets close, so a receive-thread exception caused
          // by the close finds null and exits instead of reconnecting.
          TcpClient cx = connection;
          connection = null;
          Thread.Sleep(200);
          s.Close();
          cx.Close();
          return;
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        // Reached only when writing the SignOut byte failed; the client is still treated as signed
        // out.
        connection = null;
      }
      Thread.Sleep(200);
    }

    public void StartChat(string with_id)
    {
      // On a stream failure, DoReconnect is called and the command is sent again if the connection
      // came back; the loop stops once sending succeeds or reconnecting gives up.
      do
      {
        try
        {
          NetworkStream s = connection.GetStream();
          lock (s)
          {
            s.WriteByte(8); // StartChat
            WriteLine(s, with_id);
          }
        }
        catch (IOException)
        {
          continue;
        }
        catch (InvalidOperationException)
        {
          continue;
        }
        break;
      } while (DoReconnect());
    }

    public void StartChatParams(string with_id, string startp)
    {
      // Parameters travel in the id line after a '?', e.g. id u1 with parameters x=1 sends u1?x=1.
      StartChat(with_id + "?" + startp);
    }

    public void ExitChat(string with_id)
    {
      // Same retry pattern as StartChat, with code 7.
      do
      {
        try
        {
          NetworkStream s = connection.GetStream();
          lock (s)
          {
            s.WriteByte(7); // ExitChat
            WriteLine(s, with_id);
          }
        }
        catch (IOException)
        {
          continue;
        }
        catch (InvalidOperationException)
        {
          continue;
        }
        break;
      } while (DoReconnect());
    }

    // try connecting with the user (or server)
    // return true if peer is online
    public bool IsLandelorOnline(string user_id)
    {
      try
      {
        // first want to connect an IP and port
        TcpClient cx = new TcpClient();
        // Uses its own connection: code 2 and the user id go out, and only a reply byte of 0
        // counts as online. End of stream gives -1, which casts to 255 and so yields false, as
        // does any network error.
        cx.Connect(server_addr, server_port);
        NetworkStream s = cx.GetStream();
        byte[] tmp = { 2 }; // IsLandelorOnline request
        s.Write(tmp, 0, 1);
        WriteLine(s, user_id);
        tmp[0] = (byte) s.ReadByte();
        s.Close();
        cx.Close();
        if (tmp[0] == 0)
          return true;
      }
      catch (SocketException)
      {
      }
      catch (IOException)
      {
      }
      return false;
    }

    // sends an unencrypted message - normally not called directly
    public void SendMessageRaw(string to_id, string msg)
    {
      do
      {
        try
        {
          NetworkStream s = connection.GetStream();
          lock (s)
          {
            // Code 3, then the recipient line, then the message as a zero-terminated UTF-8 string.
            s.WriteByte(3); // SendMessage
            WriteLine(s, to_id);
            WriteString(s, msg);
          }
        }
        catch (IOException)
        {
          continue;
        }
        catch (InvalidOperationException)
        {
          continue;
        }
        catch (NullReferenceException)
        {
          // A NullReferenceException, for example when there is no connection, reports SendError
          // once and falls through to break without retrying.
          NetErrNotify(NetError.SendError);
        }
        break;
      } while (DoReconnect());
    }
    
    // try reestablishing connection with service
    private bool DoReconnect()
    {
      // Keeps calling DoSignIn, which replaces connection, until it succeeds or connection becomes
      // null through a sign-out.
      connection.Close();
      NetErrNotify(NetError.Reconnecting);
      while (connection != null)
      {
        if (DoSignIn() == NetError.None)
          break;
        // Waits ReconnInterval seconds in 100 ms steps so a sign-out ends the wait quickly; 15
        // seconds gives 150 naps.
        for (int i = ReconnInterval * 1000 / 100; (connection != null) && (i > 0); --i)
          Thread.Sleep(100);
      }
      if (connection != null)
      {
        NetErrNotify(NetError.None);
        // Returning true makes the calling loop resend its command on the new connection.
        return true;
      }
      else {
        // give up
        NetErrNotify(NetError.SendError);
        return false;
      }
    }

    // Sends an encrypted message to a contact
    public void SecureSendMessage(string to_id, string msg)
    {
      // A cached certificate supplies its ModDate, so the server sends the key only when it has a
      // newer one; a null result keeps the cached key.
      PublicKeyCert key = cert_cache[to_id];
      if (key == null)
        key = new PublicKeyCert();

      // the following call tries to download the public key from server,
      // or it can fail because there is no connection, or the recipient
      // has not published a key. In any case an exception is thrown.
      try
      {
        byte[] rec = DownloadObject(to_id + "^pub.key", 
          ref key.ModDate, new NetDownloadCback(NullProgress), null);
        if (rec != null)
        {
          key.XmlDef = Encoding.UTF8.GetString(rec, 0, rec.Length);
          // A fresh key is cached and keys.xml is rewritten so later sends skip the download.
          cert_cache[to_id] = key;
          string cert_path = Path.Combine(Database.GetMyFolder(), "keys.xml");
          cert_cache.SaveTo(cert_path);
        }
      }
      catch (NetException)
      {
        // Download failures of type NetException reach the caller as FormatException.
        throw new FormatException("Unable to obtain public key!");
      }

      RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
      rsa.FromXmlString(key.XmlDef);
      byte[] data = Encoding.Unicode.GetBytes(msg);
      // The UTF-16 bytes are split into 58-byte slices, each encrypted into its own 1024/8 =
      // 128-byte block. For example, a 70-character message is 140 bytes: 2 full slices plus 24
      // bytes gives 3 blocks and a 384-byte buffer.
      int blocks = data.Length / 58;
      if ((data.Length % 58) > 0)
        ++blocks;
      byte[] enc = new byte[blocks * (1024 / 8)];

      int pos = 0, dest = 0;
      for (int j = 0; j < blocks; ++j)
      {
        int len = 58;
        if (pos + len > data.Length)
          len = data.Length - pos;
        byte[] tmp1 = new byte[len];
        Array.Copy(data, pos, tmp1, 0, len);
        pos += 58;

        byte[] enc_tmp = rsa.EncryptValue(tmp1);
        enc_tmp.CopyTo(enc, dest);
        // dest counts the bytes actually produced, so the base64 text covers only those.
        dest += enc_tmp.Length;
      }

      // encode in base64
      msg = @"msg:s," + Convert.ToBase64String(enc, 0, dest);
      SendMessageRaw(to_id, msg);
    }

    /// <summary>
    /// Progress callback that ignores all updates; used for the key download.
    /// </summary>
    private void NullProgress(object data, int work, int total)
    {
    }

    // Sends unencrypted message to contact
    public void SendMessage(string to_id, string msg)
    {
      // Each of these senders only adds a type header (msg:, met:, alt:store, or alt:,) before
      // calling SendMessageRaw.
      SendMessageRaw(to_id, @"msg:," + msg);  // add plain header
    }

    // Sends an action message to a contact
    public void SendActionMsg(string to_id, string msg)
    {
      SendMessageRaw(to_id, @"met:" + msg);  // add plain header
    }

    // Sends an alert with or without storing it on the server
    public void SendAlertMsg(string to_id, string msg, bool store)
    {
      string head;
      if(store)
        head = @"alt:store,";
      else
        head = @"alt:,";
      SendMessageRaw(to_id, head + msg);
    }

    // Main thread loop for keeping the connection open and receiving messages
    private void NetThread()
    {
      // establish connection
      try
      {
        // A found address is kept for 1440 minutes, one day, before it is looked up again.
        CheckServerAddr(1440);
      }
      catch (InvalidOperationException)
      {
        LastExMsg = "Cannot find server";
        SignErrNotify(NetError.CannotGetServerAddr);
        return;
      }

      NetError err;
      err = DoSignIn();
      SignErrNotify(err);
      if (err != NetError.None)
      {
        // Clearing connection makes SignedIn false after a failed first sign-in.
        connection = null;
        return;
      }

      prev_timestamp = Environment.TickCount;
      StringBuilder msgbuf = new StringBuilder();
      byte[] str_buf = new byte[1024];

      // now receive loop
      while (connection != null)
      {
        bool lost = false;
        try
        {
          NetworkStream s = connection.GetStream();
          // Reading only when data is waiting keeps the loop from blocking, so it can still send
          // keep-alives and notice a sign-out.
          if (s.DataAvailable)
          {
            int msg = s.ReadByte();
            // A zero byte carries no command and is skipped.
            if (msg != 0)
            {
              if (msg == 1)  // IncomingMessage
              {
                string id = ReadLine(s);
                string msgbody = ReadString(s);
                IncomingNotify(id, msgbody);
              }
              else if (msg == 2)  // NetSign onlinging
              {
                string id = ReadLine(s);
                NetSignNotify(id, true);
              }
              else if (msg == 3)  // NetSign offlining
              {
                string id = ReadLine(s);
                NetSignNotify(id, false);
              }
              else if (msg == 4)  // NetChat onlinging
              {
                string id = ReadLine(s);
                NetChatNotify(id, true);
              }
              else if (msg == 5)  // Ack opening
              {
                string id = ReadLine(s);
                NetAckNotify(id, true);
              }
              else if (msg == 6)  // Ack closing
              {
                string id = ReadLine(s);
                NetAckNotify(id, false);
              }
              else if (msg == 7)  // NetChat offlining
              {
                string id = ReadLine(s);
                NetChatNotify(id, false);
              }
              else if (msg == 8)  // long mesg
              {
                string from = ReadLine(s);
                // Long message: a sender line, a decimal byte-count line, then that many raw UTF-8
                // bytes read in chunks of at most 1024. For example, 2500 bytes arrive as 1024,
                // 1024 and 452.
                int count = Int32.Parse(ReadLine(s));
                msgbuf.Length = 0;
                // the decoder keeps a character split between two reads
                Decoder dec = Encoding.UTF8.GetDecoder();
                // Sized for the most characters that 1024 bytes can decode to, so GetChars never
                // overflows it.
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(str_buf.Length)];
                while (count > 0)
                {
                  int read;
                  if ((read = s.Read(str_buf, 0, (count > 1024) ? 1024 : count)) > 0)
                  {
                    msgbuf.Append(chars, 0, dec.GetChars(str_buf, 0, read, chars, 0));
                  }
                  else
                    break;
                  count -= read;
                }
                IncomingNotify(from, msgbuf.ToString());
              }
              else if (msg == 9)  // restart connect
              {
                // Redirect: the server sends an address:port line. The client signs out, switches
                // server_addr and server_port, and signs in again, and a failure there is handled
                // like a lost connection.
                string redirect = ReadLine(s);
                lock (s)
                  s.WriteByte(1);  // SignOut
                s.Close();
                connection.Close();
                // don't use Uri class -> half of the namespace missing
                string[] sa = redirect.Split(':');
                server_addr = IPAddress.Parse(sa[0]);
                server_port = Int32.Parse(sa[1]);
                err = DoSignIn();
                if (err != NetError.None)
                  throw new SocketException();
              }
            }
          }
          else if (connection.Client.Poll(0, SelectMode.SelectRead) && connection.Client.Available == 0)
            throw new IOException();  // closed by the peer: Mono's DataAvailable gives no error
          else
          {
            // put the thread to sleep - do not waste any more CPU time
            Thread.Sleep(100);
          }
          int now = Environment.TickCount;
          // Comparing by subtraction stays correct when TickCount wraps. With the default 1200000
          // ms, code 2 is sent once more than 20 minutes pass since the last one.
          if (now - prev_timestamp > keep_alive_interval)
          {
            // time for keep alive message
            lock (s)
              s.WriteByte(2); // KeepAlive
            prev_timestamp = Environment.TickCount;
          }
        }
        catch (SocketException)
        {
          lost = true;
        }
        catch (IOException)
        {
          lost = true;
        }
        catch (InvalidOperationException)
        {
          lost = true;
        }
        // a sign-out meanwhile has set connection to null and ends the loop
        if (!lost || connection == null)
          continue;

        // start a reconnect strategy
        connection.Close();
        // Traffic counters restart from zero whenever the connection is lost.
        ResetStats();
        if (ReconnInterval == Int32.MaxValue)
        {
          // we shouldn't reconnect up end up here with a connection
          connection = null;
          NetErrNotify(NetError.SendError);
        }
        else
        {
          NetErrNotify(NetError.Reconnecting);
          server_addr = null;  // find IP address again (it might have changed)
          while (connection != null)
          {
            try
            {
              ResetStats();
              // Because server_addr was cleared, the first pass always looks up the address. Later
              // passes look it up again either after 5 minutes or once a failed DoSignIn sets
              // addr_expires to now.
              CheckServerAddr(5);
            }
            catch (InvalidOperationException)
            {
            }
            // Sign-in is tried only after at least one lookup has succeeded, and only if no
            // sign-out has cleared connection.
            if ((connection != null) && (server_addr != null))
            {
              err = DoSignIn();
              if (err == NetError.None)
                break;
            }
            for (int i = ReconnInterval * 1000 / 100; (connection != null) && (i > 0); --i)
              Thread.Sleep(100);
          }
          if (connection != null)
            NetErrNotify(NetError.None);
        }
      }

    }

    // refresh server IP list from the web site and maybe restart connection
    private void CheckServerAddr(int mins_expire)
    {
      // The web service is queried only when no address is known or the expiry has passed. Its
      // reply is an IP address, a colon and a port, and ws_calls counts each answer.
      if ((server_addr == null) || addr_expires.CompareTo(DateTime.Now) < 0)
      {
        Server.Server search = new Server.Server();
        string addr = search.GetServer(CultureInfo.CurrentUICulture.Name);

        // don't use Uri class -> half of the namespace missing
        string[] sa = addr.Split(':');
        ws_calls += 1;
        server_addr = IPAddress.Parse(sa[0]);
        server_port = Int32.Parse(sa[1]);
        // check again in case the right server change
        addr_expires = DateTime.Now.AddMinutes(mins_expire);
      }
    }

    // establish a new connection and signs in
    private NetError DoSignIn()
    {
      lock (this)
      {
        try
        {
          // The lock keeps this from interleaving with SignOut. Code 0, the user, the password and
          // ClientVerStr are sent, and any reply byte other than 0, including -1 at end of stream,
          // means AuthFailed.
          connection = new TcpClient();
          connection.Connect(server_addr, server_port);

          NetworkStream s = connection.GetStream();
          s.WriteByte(0);   // SignIn
          WriteLine(s, _user);
          WriteLine(s, _passw);
          WriteLine(s, ClientVerStr);
          int result = s.ReadByte();
          if (result != 0)
          {
            connection.Close();
            return NetError.AuthFailed;
          }
          if (!IsAnnon)
          {
            // tell it we are significant
            s.WriteByte(4); // Significant
          }
          LastExMsg = null;
          return NetError.None;
        }
        catch (SocketException)
        {
          LastExMsg = "Network Error! Try again later.";
        }
        catch (IOException)
        {
          LastExMsg = "Network Error! Try again later.";
        }
        // After a network error the client is closed but left in connection, so the reconnect
        // loops keep going. Expiring addr_expires makes the next CheckServerAddr fetch the address
        // again.
        connection.Close();
        addr_expires = DateTime.Now;
      }
      return NetError.UnableToConnect;
    }
    
    // downloads an arbitrary object named by obj_id, if mod_date is older
    // than current version it returns null
    public byte[] DownloadObject(string obj_id, ref DateTime mod_date, 
      NetDownloadCback progress, object data)
    {
      try
      {
        // connect to the server
        TcpClient cx = new TcpClient();
        cx.Connect(server_addr, server_port);
        NetworkStream s = cx.GetStream();
        // Uses its own connection: code 5, the credentials, the object id, and mod_date as a
        // decimal Windows file time.
        s.WriteByte(5);  // DownloadFile
        WriteLine(s, _user);
        WriteLine(s, _passw);
        WriteLine(s, obj_id);
        WriteLine(s, mod_date.ToFileTime().ToString());

        int msg = s.ReadByte();
        if (msg < 0)
          throw new IOException();

        byte[] got_data;
        // A reply of 1 means the caller's copy is current, and null is returned.
        if (msg == 1)
        {
          // server tells us the client has the latest version
          got_data = null;
        }
        else if (msg == 0)
        {
          // server is giving as updated data uses the following 
          // CRLF,CRLF
          //  length_in_bytes
          //  filetime_version_number (64 bits)

          string len = ReadLine(s);
          string filetime = ReadLine(s);

          // mod_date is updated to the server's version through the ref parameter, so the caller
          // can store it for the next request.
          long file_version = Int64.Parse(filetime);
          mod_date = DateTime.FromFileTime(file_version);
          int length = Int32.Parse(len);
          // A length below 1 becomes a FormatException and so surfaces as NetDownloadException.
          if (length < 1)
            throw new FormatException();

          // Progress is reported once with 0 before reading, then after every chunk, with the
          // total length each time.
          progress(data, 0, length); // fire the event
          int total = length;
          MemoryStream recv = new MemoryStream();
          byte[] chunk = new byte[4096];
          int got_bytes = 0;
          int read;
          while ((length > 0) &&
            ((read = s.Read(chunk, 0, Math.Min(chunk.Length, length))) > 0))
          {
            recv.Write(chunk, 0, read);
            got_bytes += read;
            length -= read;
            progress(data, got_bytes, total);
          }
          got_data = recv.ToArray();
        }
        else
        {
          // server err!
          got_data = null;
        }
        s.Close();
        cx.Close();
        // Any reply above 1 raises NetObjectNotFoundException after closing; -1 (a closed stream)
        // was already turned into an IOException.
        if (msg > 1)
          throw new NetObjectNotFoundException();
        return got_data;
      }
      catch (FormatException)
      {
      }
      catch (SocketException)
      {
      }
      catch (IOException)
      {
      }
      // Format, socket and I/O failures all end here as NetDownloadException.
      throw new NetDownloadException();
    }

    // uploads a local file to the server
    public string UploadFile(string filename)
    {
      try
      {
        FileStream fs = File.OpenRead(filename);
        // connect to the server
        TcpClient cx = new TcpClient();
        cx.Connect(server_addr, server_port);
        NetworkStream s = cx.GetStream();

        string msg_id = null;
        // Code 6, the credentials, the file name without its directory, and the size line,
        // followed by the whole file read into memory and sent in one write.
        s.WriteByte(6);  // UploadFile
        WriteLine(s, _user);
        WriteLine(s, _passw);
        WriteLine(s, msg_id = Path.GetFileName(filename));
        WriteLine(s, fs.Length.ToString());
        int len = (int) fs.Length;
        byte[] data = new byte[len];
        fs.Read(data, 0, len);
        // write all at once
        s.Write(data, 0, len);

        int msg = s.ReadByte();
        s.Close();
        cx.Close();
        fs.Close();
        // The file name serves as the returned id when the server answers 0; any other reply gives
        // null.
        return (msg == 0) ? msg_id : null;
      }
      catch (FileNotFoundException)
      {
      }
      catch (SocketException)
      {
      }
      return null;
    }

    private string ReadLine(NetworkStream s)
    {
      // bytes are decoded together, so a character of several UTF-8 bytes survives
      MemoryStream buf = new MemoryStream();
      // lf is the single UTF-8 byte of a newline. The newline ends the field and is dropped, and
      // end of stream returns what was read so far, possibly empty.
      byte lf = Encoding.UTF8.GetBytes("\n")[0];
      byte[] ch = new byte[1];
      while (s.Read(ch, 0, 1) > 0)
      {
        if (ch[0] == lf)
          break;
        buf.WriteByte(ch[0]);
      }
      return Encoding.UTF8.GetString(buf.ToArray());
    }

    private string ReadString(NetworkStream s)
    {
      // Same as ReadLine but ends at a zero byte, matching WriteString.
      MemoryStream buf = new MemoryStream();
      byte[] ch = new byte[1];
      while (s.Read(ch, 0, 1) > 0)
      {
        if (ch[0] == 0)
          break;
        buf.WriteByte(ch[0]);
      }
      return Encoding.UTF8.GetString(buf.ToArray());
    }

    private void WriteLine(NetworkStream strm, string msg)
    {
      // A newline inside msg would split it into two fields for the reader, since ReadLine stops
      // at the first one.
      byte[] tmp = Encoding.UTF8.GetBytes(msg + "\n");
      strm.Write(tmp, 0, tmp.Length);
    }

    private void WriteString(NetworkStream strm, string msg)
    {
      // The UTF-8 bytes are followed by one zero byte, so msg must not itself contain a NUL
      // character.
      byte[] tmp = Encoding.UTF8.GetBytes(msg);
      strm.Write(tmp, 0, tmp.Length);
      tmp = new byte[1];
      tmp[0] = 0;
      strm.Write(tmp, 0, 1);
    }
  }
}
