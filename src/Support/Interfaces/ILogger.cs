using System;

namespace Ru.RenleRen.Support.Interfaces
{
  /// <summary>
  /// Writes lines to the log, and with LogCon to the console as well.
  /// </summary>
  public interface ILogger
  {
    void Log(String message);
    void Log(String severity, String message);
    void LogCon(String message);
    void LogCon(String severity, String message);
  }
}
