/*
 * Describes an ODS1 volume to the block file-system framework and models its directories and
 * files. ODS1FSInfo looks up the block-device description for the device it was built with in the
 * global device table, and hands out its Creator method as the factory that builds an
 * ODS1FileSystem over a block image, passing itself as the descriptor. ODS1File holds a parsed
 * file header and exposes its fields through read-only properties, while its four stream
 * properties read from and add to the inherited stream collection. ODS1Ufd turns a directory name
 * into a UIC when the name is not a named directory.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;

#endregion

namespace Ru.RenleRen.DEC.FS.PDP11
{
  #region Class ODS1FSInfo

  /// <summary>This class provide co-working with block FS.</summary>
  public class ODS1FSInfo : IBFSInfo
  {
    #region Constants

    /// <summary><c>Max block number</c> == <b>2^32-1</b>.</summary>
    public const UInt32 MaxBlockNum = UInt32.MaxValue;

    /// <summary><c>Root Directory Name</c> == <b>"[0,0]"</b>.</summary>
    public const String RootDirectoryName = "[0,0]";
    #endregion Constants

    #region Variables

    /// <summary>
    /// Set once in the constructor from the Creator method group, so FSCreator returns a delegate
    /// bound to this instance.
    /// </summary>
    internal readonly IBFSCreator fsCreator;
    private readonly Device parentDevice;
    /// <summary>
    /// Stays null when the device table is absent at construction or no entry is found; Parent then
    /// retries the lookup.
    /// </summary>
    private   BlockDeviceInfo parent;
    /// <summary>Replaceable bad blocks number</summary>
    public   UInt32 replacable_bad_blocks;
    #endregion Variables

    /// <summary>Defines the type of the file system.</summary>
    public override FileSystem FileSystem
    {
      get { return FileSystem.ODS1; }
    }

    /// <summary>Device which ODS1FS running on.</summary>
    public   Device Device { get; set; }

    /// <summary>Hard device which ODS1FS running on.</summary>
    public   BlockDeviceInfo Parent
    {
      // Retries the lookup on every read while parent is null, so a device table loaded after
      // construction is still picked up; a failed lookup returns null.
      get { if (parent.IsNull()) { parentInit(); } return parent; }
    }

    /// <summary>Get File System creator.</summary>
    public override IBFSCreator FSCreator
    {
      get { return fsCreator; }
    }

    /// <summary>Constructor <see cref="ODS1FSInfo"/>.</summary>
    /// <param name="parentDevice">Block device.</param>
    public ODS1FSInfo(Device parentDevice)
    {
      // ReSharper disable DoNotCallOverridableMethodsInConstructor
      this.parentDevice = parentDevice;
      parent =  null;
      // Runs before fsCreator is assigned, so an exception from the lookup or its casts stops
      // construction and no factory is set.
      parentInit();
      fsCreator = Creator;
      // ReSharper restore DoNotCallOverridableMethodsInConstructor
    }
    /// <summary>
    ///  ODS1 Files System Creator.
    /// </summary>
    public ODS1FileSystem Creator(IInformator pInformator, Boolean isReadonly, BlocksImage data, BoolArray changedBlocksFlags, BadBlockInfo[] badBlocks, Boolean pIsDDMayBePatched)
    {
      return new ODS1FileSystem(pInformator, this, isReadonly, data, changedBlocksFlags, badBlocks, pIsDDMayBePatched);
    }

    #region Additional methods
    private void parentInit()
    {
      // With no device table loaded, parent is left null rather than failing.
      if (DevicesDescription.DevicesInfo.IsNotNull())
      {
        DeviceInfo dinfo;
        IDeviceType[] devInfo = DevicesDescription.DevicesInfo;
        // A null search result leaves parent null, but a non-null result of another type makes one
        // of the two casts throw.
        dinfo = (DeviceInfo) DeviceInfoHelper.Search(devInfo, parentDevice);
        parent = (BlockDeviceInfo) dinfo;
      }
    }
    #endregion Additional methods
  }

  #endregion Class ODS1FSInfo

  #region Class ODS1FileHeaderWithRef
  public class ODS1FileHeaderWithRef : ODS1FileHeader
  {
    /// <summary>
    /// Starts empty for every header; nothing here fills it.
    /// </summary>
    public List<ODS1Ufd> Refs = new List<ODS1Ufd>();
    public ODS1FileHeaderWithRef(IArray<Byte> data, Int32 baseOffset = 0) : base(data, baseOffset)
    {
    }
  }
  #endregion Class ODS1FileHeaderWithRef

  #region Class ODS1Ufd
  public class ODS1Ufd : UserFilesDirectory
  {
    public ODS1Ufd(BFileSystem parent)
      : base(parent)
    {
    }
    public ODS1Ufd(BFileSystem parent, Ru.RenleRen.DEC.OS.PDP11.UIC uic)
      : base(parent, uic)
    {
    }
    public ODS1Ufd(BFileSystem parent, String directoryName)
      : base(parent, directoryName)
    {
      // A name that IsNamed rejects is parsed as a UIC, as with RootDirectoryName "[0,0]".
      if (!IsNamed(directoryName)) UIC = new Ru.RenleRen.DEC.OS.PDP11.UIC(directoryName);
    }
  }
  #endregion Class ODS1Ufd

  #region Class ODS1File :BFile
  public class ODS1File : BFile
  {
    public Boolean IsDirectory;
    public ODS1FileHeaderWithRef Header;
    #region Variable File's header

    public UInt16 FileId;
    public UInt16 FileSeqId;
    public UInt16 FileThrdId;
    public UInt16 status;
    public UInt32 BlkNum;
    public UInt32 BlkCount;
    #endregion Variable File's header

    #region Constructors
    public ODS1File(BFileSystem parent)
      : base(parent)
    {
      // A new file starts at version 1 until set otherwise.
      Version = "1";
      // A new file has no data blocks until these are filled in.
      BlkNum = 0U;
      BlkCount = 0U;
    }
    #endregion Constructors

    /// <summary>
    /// Each header-backed property dereferences Header without a check, so Header must be assigned
    /// first or the read throws.
    /// </summary>
    public String FileOwner { get { return Header.H_FOWN.UserIdentificationCode; } }
    public String FileProtection { get { return Header.H_FPRO.Protection; } }
    public Byte[] FileAttributes { get { return Header.H_UFAT; } }
    /// <summary>
    /// Any stored format code above R_STMCR is reported as R_UND, so callers never see a value
    /// outside the enumeration.
    /// </summary>
    public DEC.OS.PDP11.RSXMPl.RSXMAC.RecordTypes FileRecordType { get { return (Byte) Header.H_DUFAT.Format > (Byte) DEC.OS.PDP11.RSXMPl.RSXMAC.RecordTypes.R_STMCR ? DEC.OS.PDP11.RSXMPl.RSXMAC.RecordTypes.R_UND : Header.H_DUFAT.Format; } }
    /// <summary>
    /// Record attributes keep their five defined bits (FD_FTN to FD_MSBRCW).
    /// </summary>
    public DEC.OS.PDP11.RSXMPl.RSXMAC.RecordAttributes FileRecordAttributes { get { return (DEC.OS.PDP11.RSXMPl.RSXMAC.RecordAttributes) ((Byte) Header.H_DUFAT.F_RATT & 0x1F); } }

    public UInt16 RecordSize { get { return Header.H_DUFAT.F_RSIZ; } }
    /// <summary>
    /// A stored F_HIBK of zero falls back to the header length; for example, F_HIBK 0 with Length
    /// 12 gives 12, while F_HIBK 20 gives 20.
    /// </summary>
    public UInt32 HighestBlockNo { get { return Header.H_DUFAT.F_HIBK == 0 ? Header.Length : Header.H_DUFAT.F_HIBK; } }
    /// <summary>
    /// F_EFBK of zero means an empty file, as EffectiveLength reads it.
    /// </summary>
    public UInt32 EOFBlockNo { get { return Header.H_DUFAT.F_EFBK; } }
    public UInt16 FirstFreeByte { get { return Header.H_DUFAT.F_FFBY; } }
    public Int64 EffectiveLength { get { return Header.EffectiveLength; } }
    public UInt16 RevisionNo { get { return Header.I_RVNO; } }
    public DEC.OS.PDP11.RSXMPl.ODS1DateTime RevisionDate { get { return Header.I_RVDTTI; } }
    public DEC.OS.PDP11.RSXMPl.ODS1DateTime ExpirationDate { get { return Header.I_EXDT; } }
    /// <summary>
    /// The getter casts the stored stream, so anything under Data that is not a
    /// BFixedBlocksSizeStream throws; the setter passes the value to AddStream with no key, unlike
    /// the getter, which names its stream.
    /// </summary>
    public BFixedBlocksSizeStream DataStream { get { return (BFixedBlocksSizeStream) Streams.GetStream(Stream.Data); } set { Streams.AddStream(value); } }
    public BFixedBlocksSizeStream HeaderStream { get { return (BFixedBlocksSizeStream) Streams.GetStream(Stream.Header); } set { Streams.AddStream(value); } }
    public BFixedBlocksSizeStream ImageStream { get { return (BFixedBlocksSizeStream) Streams.GetStream(Stream.Image); } set { Streams.AddStream(value); } }
    public BFixedBlocksSizeStream BinaryStream { get { return (BFixedBlocksSizeStream) Streams.GetStream(Stream.Binary); } set { Streams.AddStream(value); } }
  }
  #endregion Class ODS1File :BFile
}
