using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.Std;

namespace Ru.RenleRen.Common.FS {
  /// <summary>
  /// File system kept in a host folder: Parse reads the folder it was created on, Save writes the
  /// files to a folder (which may be another one).
  /// </summary>
  public abstract class PathBasedFileSystem : BFileSystem {
    protected string HostPath { get; private set; }
    protected bool IsReadonly { get; private set; }

    protected PathBasedFileSystem(IInformator pInformator, string pHostPath, bool pIsReadonly)
      : base(pInformator) {
      HostPath = pHostPath;
      IsReadonly = pIsReadonly;
    }

    public abstract StatusCode Save(string path);
  }
}
