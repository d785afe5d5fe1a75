/*
 * Appends lines to a UTF-16 text file, each prefixed with a bracketed timestamp and optional
 * severity. AutoFlush puts every line on disk as it is written. The LogCon methods write the same
 * text to the console as well.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.Support.SupportLibs
{
  public class Logger : ILogger
  {
    private readonly StreamWriter LogStream;
    private static readonly CultureInfo english = new CultureInfo("en");
    /// <summary>
    /// Captured once when the class is initialised, so later directory changes do not move the
    /// default log file.
    /// </summary>
    private static readonly string currDir = Directory.GetCurrentDirectory();

    public Logger(Boolean append = true)
    {
      LogStream = new StreamWriter(Path.Combine(currDir, "!Log.txt"), append, UnicodeEncoding.Unicode);
      LogStream.AutoFlush = true;
    }
    public Logger(String fileName, Boolean append = true)
    {
      LogStream = new StreamWriter(Path.Combine(currDir, fileName), append, UnicodeEncoding.Unicode);
      LogStream.AutoFlush = true;

    }
    public Logger(String path, String fileName, Boolean append = true)
    {
      // Here path is used as given, not combined with the captured current directory.
      LogStream = new StreamWriter(Path.Combine(path, fileName), append, UnicodeEncoding.Unicode);
      LogStream.AutoFlush = true;
    }

    public void Log(String message)
    {
      LogStream.WriteLine($"[{Now}]  {message}");
    }
    public void Log(String severity, String message)
    {
      LogStream.WriteLine($"[{Now} {severity}]  {message}");
    }
    public void LogCon(String message)
    {
      Log(message);
      // Now is read again for the console line, so its time can differ by a second from the file
      // line.
      Console.WriteLine($"[{Now}]  {message}");
    }
    public void LogCon(String severity, String message)
    {
      Log(severity, message);
      Console.WriteLine($"[{Now} {severity}]  {message}");
    }
    /// <summary>
    /// Uses English month abbreviations and a 24-hour clock whatever the system culture.
    /// </summary>
    public static string Now { get => DateTime.Now.ToString("yyyy-MMM-dd HH:mm:ss", english); }
  }
}
