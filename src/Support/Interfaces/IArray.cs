using System;
using Ru.RenleRen.Types;

namespace Ru.RenleRen.Support.Interfaces
{
  /// <summary>
  /// A long-indexed array view: SmartArray and WordSmartArray share it, and ranges of it are views
  /// of the same data.
  /// </summary>
  public interface IArray<T>
  {
    T this[long idx] { get; set; }
    IArray<T> this[MyRange range] { get; set; }
    long Length { get; }
    T[] ToArray();
    LongArray<T> GetBaseArray();
  }
}
