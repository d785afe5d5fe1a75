/*
 * Holds one stream of a file: its kind in Type, validity and change flags, and a BlocksImage with
 * the data. Each subclass shadows Data with a property that casts the base image to its own image
 * class. All subclasses except BFixedBlocksSizeStream install a fresh empty image of that class in
 * Init. Because Init is virtual, the base constructor already runs the subclass override, and the
 * subclass constructor then runs it once more.
 */
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Common.FS.Images;

using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Ru.RenleRen.Common.FS {
  public class BFileStream {
    public Stream       Type;
    public bool         IsValid;
    public bool         IsChanged;
    public BlocksImage  Data;

    public string Name => Type.GetExternalName();

    public BFileStream() {
      Init();
    }

    /// <summary>
    /// Resets to the Data kind with both flags false and no image; overrides call it first and then
    /// set their own fields.
    /// </summary>
    public virtual void Init() {
      Type      = Stream.Data;
      IsValid   = false;
      IsChanged = false;
      Data      = null;
    }

    public virtual void Destroy() {
      Data = null;
    }
  }

  public class BTextStream: BFileStream {

    public BTextStream() {
      Init();
    }

    public override void Init() {
      base.Init();
      Data = new StringBlocksImage();
    }

    /// <summary>
    /// The cast throws InvalidCastException if the base image has been replaced with another image
    /// class.
    /// </summary>
    public new StringBlocksImage Data {
      get { return (StringBlocksImage)base.Data; }
      set { base.Data = value; }
    }
  }
  
  public class BSimpleBlocksStream: BFileStream {

    public BSimpleBlocksStream() {
      Init();
    }

    public override void Init() {
      base.Init();
      Data = new SimpleBlocksImage();
    }

    public new SimpleBlocksImage Data {
      get { return (SimpleBlocksImage)base.Data; }
      set { base.Data = value; }
    }
  }

  public class BVariableBlocksSizeStream: BFileStream {

    public BVariableBlocksSizeStream() {
      Init();
    }

    public override void Init() {
      base.Init();
      Data = new VariableSizeBlocksImage();
    }

    public new VariableSizeBlocksImage Data {
      get { return (VariableSizeBlocksImage)base.Data; }
      set { base.Data = value; }
    }
  }

  public class BFixedBlocksSizeStream: BFileStream {
    /// <summary>
    /// The XXDP listing prints BlkNum as the start block and BlkCount as the length of a contiguous
    /// file. Init leaves Data null here, so an image must be assigned before the typed getter is
    /// used.
    /// </summary>
    public long BlkNum;
    public long BlkCount;
    public int Offset;

    public BFixedBlocksSizeStream() {
      Init();
    }

    public override void Init() {
      base.Init();
      BlkNum  = 0;
      BlkCount = 0;
      Offset = 0;
    }

    public new FixedSizeBlocksImage Data {
      get { return (FixedSizeBlocksImage)base.Data; }
      set { base.Data = value; }
    }
  }
}
