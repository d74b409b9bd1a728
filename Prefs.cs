/*
 * Keeps three user preferences with built-in defaults and stores them as a line-based text file,
 * prefs.txt, in the folder Database.GetMyFolder returns. Load and Save must agree on the layout:
 * line one is the busy message, line two the warning size (blank means no limit), lines three and
 * four are unused, and line five is the reconnect interval.
 */
using System;
using System.IO;

namespace Viewer
{
  public class Prefs
  {
    public string BusyMsg;
    public int WarnFileSize;
    public int ReconnInterval;

    public Prefs()
    {
      BusyMsg = "Sorry, I'm busy at present";
      // int.MaxValue means no size limit; Save writes it as an empty line.
      WarnFileSize = int.MaxValue;
      ReconnInterval = 5;  // in seconds
    }

    public void Load()
    {
      string folder = Database.GetMyFolder();
      try
      {
        FileStream fs = File.OpenRead(Path.Combine(folder, "prefs.txt"));
        using (StreamReader sr = new StreamReader(fs))
        {
          // A missing file leaves all constructor defaults in place, because FileNotFoundException
          // is swallowed below.
          BusyMsg = sr.ReadLine() ?? BusyMsg;

          string tmp = sr.ReadLine();
          if ((tmp == null) || (tmp.Length == 0))
            WarnFileSize = int.MaxValue;
          else
          {
            // A blank, non-numeric or out-of-range value falls back to the default instead of
            // failing the whole load.
            try { WarnFileSize = int.Parse(tmp); }
            catch (FormatException) { WarnFileSize = int.MaxValue; }
            catch (OverflowException) { WarnFileSize = int.MaxValue; }
          }
          sr.ReadLine();
          sr.ReadLine();
          tmp = sr.ReadLine();
          if ((tmp == null) || (tmp.Length == 0))
            ReconnInterval = 5;
          else
          {
            try { ReconnInterval = int.Parse(tmp); }
            catch (FormatException) { ReconnInterval = 5; }
            catch (OverflowException) { ReconnInterval = 5; }
          }
        }
        fs.Close();
      }
      catch (FileNotFoundException)
      {
      }
    }

    public void Save()
    {
      string folder = Database.GetMyFolder();
      FileStream fs = File.Create(Path.Combine(folder, "prefs.txt"));
      using (StreamWriter sw = new StreamWriter(fs))
      {
        sw.Write(BusyMsg);
        sw.WriteLine();
        if (WarnFileSize < int.MaxValue)
          sw.Write(WarnFileSize);
        sw.WriteLine();
        sw.WriteLine();
        sw.WriteLine();
        sw.Write(ReconnInterval);
        sw.WriteLine();
        sw.Flush();
      }
      fs.Close();
    }
  }
}
