namespace TorControl
{

  using System;
  using System.IO;

  internal static class CriticalLogger
  {

    public static void Error (Exception ex)
    {
      // Any failure, including a null ex, is swallowed so logging never throws.
      try
      {
        var logPath = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "log.err");
        File.AppendAllText (logPath, $"[{DateTime.Now}] - {ex.Message}; {ex.StackTrace}; {ex.InnerException?.Message}");
        // Written separately, so if this append fails, the next entry joins this line.
        File.AppendAllText (logPath, Environment.NewLine);
      }
      catch
      {
        // nothing to do, this is a kind of terminal point
      }
    }
  }
}
