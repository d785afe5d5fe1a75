using System;
using Ru.RenleRen.Support.Std;

namespace Ru.RenleRen.Support.Interfaces
{
  /// <summary>
  /// Keeps the status of the current job and reports messages; Fatal does not return.
  /// </summary>
  public interface IInformator
  {
    Boolean IsNoError { get; }
    StatusCode ErrorCode { get; }
    StatusCode Set(StatusCode code, string message = null);
    void Debug(string message, string cmd = null);
    void Info(string message, string cmd = null);
    void Warning(string message, string cmd = null);
    void Error(string message, string cmd = null);
    void Fatal(string message, string cmd = null);
  }
}
