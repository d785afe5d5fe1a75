using System.Collections;
using System.Collections.Generic;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// The streams of a file, at most one of each kind, in the order they were added.
  /// </summary>
  public class BFileStreams : IEnumerable<BFileStream> {
    private readonly List<BFileStream> streams = new List<BFileStream>();

    /// <summary>
    /// Returns the stream of the given kind, or null.
    /// </summary>
    public BFileStream GetStream(Stream type) {
      foreach (BFileStream stream in streams) {
        if (stream.Type == type) {
          return stream;
        }
      }
      return null;
    }

    /// <summary>
    /// Adds the stream under its own Type, replacing a stream of that kind.
    /// </summary>
    public void AddStream(BFileStream stream) {
      int idx = streams.FindIndex(x => x.Type == stream.Type);
      if (idx >= 0) {
        streams[idx] = stream;
      }
      else {
        streams.Add(stream);
      }
    }

    public void Clear() {
      streams.Clear();
    }

    public IEnumerator<BFileStream> GetEnumerator() {
      return streams.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }
  }
}
