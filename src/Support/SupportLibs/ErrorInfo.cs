/*
 * Tracks the current status code and sends messages to an ILogger, tagged by severity. IsQuiet
 * silences Info and Warning, and IsDebug enables Debug, while Error and Fatal are always logged.
 * Fatal also writes to the console and exits the process with code 1. With a null logger every
 * message is dropped but the status code still updates.
 */
using System;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.Support.SupportLibs
{
  public class ErrorInfo : IInformator
  {
    const int EXIT_FAILURE = 1;

    private StatusCode errorCode;

    private readonly ILogger log;

    #region Options
    public Boolean IsQuiet { get; set; }
    public Boolean IsDebug { get; set; }
    public Boolean IsNoError { get { return errorCode == StatusCode.OK; } }
    public StatusCode ErrorCode { get { return errorCode; } }
    #endregion

    public ErrorInfo(ILogger logger)
    {
      this.log = logger;
    }

    public void ErrorClear()
    {
      errorCode = StatusCode.OK;
    }

    public StatusCode Set(StatusCode code, string message = null)
    {
      // The code is stored before anything else, so ErrorCode reflects it even when no message is
      // logged. A non-OK code is logged as an error only when a message is given.
      errorCode = code;
      if (code == StatusCode.OK)
      {
        ErrorClear();
      }
      else if (message.IsNotNullOrEmpty())
      {
        Error(message);
      }
      return ErrorCode;
    }

    public void Debug(string message, string cmd = null)
    {
      if (IsDebug)
      {
        // The optional command is logged as its own line, with the same severity, before the
        // message.
        if (cmd.IsNotNullOrEmpty()) { Log("info  ", cmd); }
        Log("info  ", message);
      }
    }
    public void Info(string message, string cmd = null)
    {
      if (!IsQuiet)
      {
        if (cmd.IsNotNullOrEmpty()) { Log("info  ", cmd); }
        Log("info   ", message);
      }
    }
    public void Warning(string message, string cmd = null)
    {
      if (!IsQuiet)
      {
        if (cmd.IsNotNullOrEmpty()) { Log("Warning", cmd); }
        Log("Warning", message);
      }
    }
    public void Error(string message, string cmd = null)
    {
      if (cmd.IsNotNullOrEmpty()) { Log("ERROR  ", cmd); }
      Log("ERROR  ", message);
    }
    public void Fatal(string message, string cmd = null)
    {
      if (cmd.IsNotNullOrEmpty()) { Log("FATAL  ", cmd); }
      Log("FATAL  ", message);
      // Only Fatal also echoes to the console, because Environment.Exit ends the process right
      // after.
      if (cmd.IsNotNullOrEmpty()) { log?.LogCon("FATAL  ", cmd); }
      log?.LogCon("FATAL  ", message);
      Environment.Exit(EXIT_FAILURE);
    }
    public void Log(string severity, string message)
    {
      log?.Log(severity, message);
    }
  }
}
