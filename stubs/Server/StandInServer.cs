// Stands in for the vendor's server that Network (network.cs) talks to: the GetServer
// SOAP web service and the TCP chat server (accounts, relaying, presence, stored alerts, files).
// Services are played by rule files services/<id>.txt, lines "trigger<TAB>reply", {rest} in a reply
// being the message after the trigger.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ServerStandIn
{
  public class StandInServer
  {
    class Conn
    {
      public TcpClient Tcp;
      public NetworkStream S;
      public string Id, Signup;
      public bool Present;
    }

    string data, files;
    int httpPort, tcpPort, guests;
    HttpListener http;
    TcpListener tcp;
    List<Conn> conns = new List<Conn>();
    Dictionary<string, List<string[]>> stored = new Dictionary<string, List<string[]>>();

    public StandInServer(string dataDir, int httpPort, int tcpPort)
    {
      data = dataDir;
      files = Path.Combine(dataDir, "files");
      Directory.CreateDirectory(files);
      this.httpPort = httpPort;
      this.tcpPort = tcpPort;
    }

    public void Start()
    {
      http = new HttpListener();
      http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
      http.Start();
      tcp = new TcpListener(IPAddress.Loopback, tcpPort);
      tcp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      tcp.Start();
      Run(HttpLoop);
      Run(TcpLoop);
    }

    public void Stop()
    {
      http.Close();
      tcp.Stop();
      lock (conns)
      {
        foreach (Conn c in conns)
        {
          c.Tcp.Client.LingerState = new LingerOption(true, 0);
          c.Tcp.Close();
        }
        conns.Clear();
      }
    }

    static void Run(ThreadStart f)
    {
      Thread t = new Thread(f);
      t.IsBackground = true;
      t.Start();
    }

    void HttpLoop()
    {
      HttpListener l = http;
      while (true)
      {
        HttpListenerContext x;
        try { x = l.GetContext(); }
        catch (Exception) { return; }
        try
        {
          string body = new StreamReader(x.Request.InputStream).ReadToEnd();
          if (x.Request.HttpMethod != "POST" || body.IndexOf("GetServer") < 0)
            x.Response.StatusCode = 400;
          else
          {
            byte[] b = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
              "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
              "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
              "<soap:Body><GetServerResponse xmlns=\"http://tempuri.org/\"><GetServerResult>127.0.0.1:" + tcpPort +
              "</GetServerResult></GetServerResponse></soap:Body></soap:Envelope>");
            x.Response.ContentType = "text/xml; charset=utf-8";
            x.Response.ContentLength64 = b.Length;
            x.Response.OutputStream.Write(b, 0, b.Length);
          }
          x.Response.Close();
        }
        catch (Exception) { }
      }
    }

    void TcpLoop()
    {
      TcpListener l = tcp;
      try
      {
        while (true)
        {
          TcpClient t = l.AcceptTcpClient();
          Run(delegate { Serve(t); });
        }
      }
      catch (SocketException) { }
      catch (ObjectDisposedException) { }
    }

    void Serve(TcpClient t)
    {
      NetworkStream s = t.GetStream();
      Conn c = null;
      try
      {
        switch (s.ReadByte())
        {
          case 0: c = SignIn(t, s); break;
          case 2: s.WriteByte((byte)(Online(ReadLine(s)) ? 0 : 1)); break;
          case 5: Download(s); break;
          case 6: Upload(s); break;
        }
        while (c != null)
        {
          int b = s.ReadByte();
          if (b < 0 || b == 1)
            break;
          if (b == 3)
            Send(c, ReadLine(s), ReadString(s));
          else if (b == 4)
            Significant(c);
          else if (b == 7 || b == 8)
            Chat(c, ReadLine(s), b == 8);
        }
      }
      catch (Exception) { } // connection lost or a malformed request
      if (c != null)
        Leave(c);
      t.Close();
    }

    Conn SignIn(TcpClient t, NetworkStream s)
    {
      string user = ReadLine(s), pass = ReadLine(s), p;
      ReadLine(s); // client version
      if (user.Length > 0 && !(Members().TryGetValue(user, out p) && p == pass))
      {
        s.WriteByte(1);
        return null;
      }
      s.WriteByte(0);
      Conn c = new Conn();
      c.Tcp = t;
      c.S = s;
      lock (conns)
      {
        c.Id = user.Length > 0 ? user : "guest" + ++guests;
        conns.Add(c);
      }
      if (user.Length == 0)
        ToService(c, "lobby", "signin");
      return c;
    }

    // the member is present: tell the others, tell it who is present, hand over its stored alerts
    void Significant(Conn c)
    {
      List<string> ids = new List<string>();
      if (Directory.Exists(Path.Combine(data, "services")))
        foreach (string f in Directory.GetFiles(Path.Combine(data, "services"), "*.txt"))
          ids.Add(Path.GetFileNameWithoutExtension(f));
      List<Conn> others = new List<Conn>();
      List<string[]> mail;
      lock (conns)
      {
        if (c.Signup != null)
          c.Id = c.Signup;
        c.Present = true;
        foreach (Conn o in conns)
          if (o != c)
          {
            others.Add(o);
            if (o.Present)
              ids.Add(o.Id);
          }
        if (stored.TryGetValue(c.Id, out mail))
          stored.Remove(c.Id);
      }
      foreach (Conn o in others)
        Put(o, 2, null, c.Id);
      foreach (string id in ids)
        Put(c, 2, null, id);
      if (mail != null)
        foreach (string[] m in mail)
          Deliver(c, m[0], m[1]);
    }

    void Leave(Conn c)
    {
      Conn[] others;
      lock (conns)
      {
        if (!conns.Remove(c) || !c.Present)
          return;
        others = conns.ToArray();
      }
      foreach (Conn o in others)
        Put(o, 3, null, c.Id);
    }

    void Send(Conn c, string to, string msg)
    {
      if (IsService(to))
      {
        Put(c, 5, null, to);
        ToService(c, to, msg);
        return;
      }
      bool sent = false;
      foreach (Conn o in Find(to))
        sent |= Deliver(o, c.Id, msg);
      if (!sent && msg.StartsWith("alt:store,", StringComparison.Ordinal))
      {
        lock (conns)
        {
          if (!stored.ContainsKey(to))
            stored[to] = new List<string[]>();
          stored[to].Add(new string[] { c.Id, msg });
        }
        sent = true;
      }
      Put(c, (byte)(sent ? 5 : 6), null, to);
    }

    // line is "id" or "id?params"
    void Chat(Conn c, string line, bool start)
    {
      int q = line.IndexOf('?');
      string to = q < 0 ? line : line.Substring(0, q);
      if (start && IsService(to))
        ToService(c, to, "start:" + (q < 0 ? "" : line.Substring(q + 1)));
      else
        foreach (Conn o in Find(to))
          Put(o, (byte)(start ? 4 : 7), null, c.Id);
    }

    // each rule whose trigger starts msg answers from the service, in file order
    void ToService(Conn c, string svc, string msg)
    {
      if (!IsService(svc))
        return;
      foreach (string line in File.ReadAllLines(Path.Combine(data, "services", svc + ".txt")))
      {
        int tab = line.IndexOf('\t');
        if (tab < 0 || !msg.StartsWith(line.Substring(0, tab), StringComparison.Ordinal))
          continue;
        string reply = line.Substring(tab + 1).Replace("{rest}", msg.Substring(tab).Trim());
        if (reply.StartsWith("cmd:t=signup ", StringComparison.Ordinal))
          AddMember(c, reply);
        Deliver(c, svc, reply);
      }
    }

    void AddMember(Conn c, string cmd)
    {
      string id = null, pass = "";
      foreach (string a in cmd.Split(' '))
        if (a.StartsWith("id="))
          id = a.Substring(3);
        else if (a.StartsWith("pass="))
          pass = a.Substring(5);
      lock (conns)
      {
        Dictionary<string, string> m = Members();
        m[id] = pass;
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, string> kv in m)
          lines.Add(kv.Key + "," + kv.Value);
        File.WriteAllLines(Path.Combine(data, "members.txt"), lines.ToArray());
        c.Signup = id;
      }
    }

    Dictionary<string, string> Members()
    {
      Dictionary<string, string> m = new Dictionary<string, string>();
      string path = Path.Combine(data, "members.txt");
      if (File.Exists(path))
        foreach (string l in File.ReadAllLines(path))
        {
          int i = l.IndexOf(',');
          if (i > 0)
            m[l.Substring(0, i)] = l.Substring(i + 1);
        }
      return m;
    }

    bool IsService(string id)
    {
      return id.Length > 0 && File.Exists(Path.Combine(Path.Combine(data, "services"), id + ".txt"));
    }

    bool Online(string id)
    {
      return IsService(id) || Find(id).Count > 0;
    }

    List<Conn> Find(string id)
    {
      lock (conns)
        return conns.FindAll(delegate(Conn o) { return o.Id == id; });
    }

    void Download(NetworkStream s)
    {
      ReadLine(s);
      ReadLine(s);
      string path = Path.Combine(files, Path.GetFileName(ReadLine(s)));
      long since = Int64.Parse(ReadLine(s));
      if (!File.Exists(path))
        s.WriteByte(2);
      else
      {
        // whole seconds, so the time the client stamps on its cached copy comes back unchanged
        long ft = File.GetLastWriteTimeUtc(path).ToFileTimeUtc() / 10000000 * 10000000;
        if (ft <= since)
          s.WriteByte(1);
        else
        {
          byte[] b = File.ReadAllBytes(path);
          byte[] head = Encoding.UTF8.GetBytes("\0" + b.Length + "\n" + ft + "\n");
          s.Write(head, 0, head.Length);
          s.Write(b, 0, b.Length);
        }
      }
    }

    void Upload(NetworkStream s)
    {
      ReadLine(s);
      ReadLine(s);
      string path = Path.Combine(files, Path.GetFileName(ReadLine(s)));
      byte[] b = new byte[Int32.Parse(ReadLine(s))];
      int got = 0, n;
      while (got < b.Length && (n = s.Read(b, got, b.Length - got)) > 0)
        got += n;
      if (got < b.Length)
        throw new IOException();
      File.WriteAllBytes(path, b);
      s.WriteByte(0);
    }

    // a message body over 1,000 bytes goes as byte 8 with its byte count
    bool Deliver(Conn c, string from, string msg)
    {
      byte[] b = Encoding.UTF8.GetBytes(msg);
      if (b.Length > 1000)
        return Put(c, 8, b, from, b.Length.ToString());
      Array.Resize(ref b, b.Length + 1);
      return Put(c, 1, b, from);
    }

    bool Put(Conn c, byte code, byte[] tail, params string[] lines)
    {
      MemoryStream m = new MemoryStream();
      m.WriteByte(code);
      foreach (string l in lines)
      {
        byte[] b = Encoding.UTF8.GetBytes(l + "\n");
        m.Write(b, 0, b.Length);
      }
      if (tail != null)
        m.Write(tail, 0, tail.Length);
      try
      {
        lock (c.S)
          c.S.Write(m.GetBuffer(), 0, (int)m.Length);
        return true;
      }
      catch (IOException) { }
      catch (ObjectDisposedException) { }
      return false;
    }

    static string ReadLine(Stream s)
    {
      return Read(s, '\n');
    }

    static string ReadString(Stream s)
    {
      return Read(s, 0);
    }

    static string Read(Stream s, int end)
    {
      MemoryStream m = new MemoryStream();
      int b;
      while ((b = s.ReadByte()) != end)
      {
        if (b < 0)
          throw new IOException();
        m.WriteByte((byte)b);
      }
      return Encoding.UTF8.GetString(m.ToArray());
    }
  }
}
