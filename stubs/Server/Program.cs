// Stands in for the vendor's server: runs StandInServer. Arguments: data folder, HTTP port, TCP port.
using System;
using System.IO;
using System.Threading;

namespace ServerStandIn
{
  static class Program
  {
    static void Main(string[] args)
    {
      string data = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
      int http = args.Length > 1 ? Int32.Parse(args[1]) : 8710;
      int tcp = args.Length > 2 ? Int32.Parse(args[2]) : 8711;
      new StandInServer(data, http, tcp).Start();
      Console.WriteLine("Server stand-in: web service http://127.0.0.1:{0}/, chat server 127.0.0.1:{1}, data {2}",
        http, tcp, Path.GetFullPath(data));
      Thread.Sleep(Timeout.Infinite);
    }
  }
}
