using System;
using Ru.RenleRen.Types.MappedArrays.Attributes;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC
{
  /// <summary>
  /// Represents global ODS-1 disk definitions.
  /// </summary>
  public sealed class ODS1Definitions
  {
    #region public-constants
    /// <summary>
    /// Disk logical block size.
    /// </summary>
    public const UInt16 ODS1BlockSize = 512;
    /// <summary>
    /// Maximum number of disk logical blocks.
    /// </summary>
    public const Int64 ODS1MaxBlockCount = UInt32.MaxValue;
    #endregion

    #region public-constructors
    /// <summary>
    /// Initializes new instance of <see cref="ODS1Definitions"/> class.
    /// </summary>
    public ODS1Definitions() { }
    #endregion
  }

  /// <summary>
  /// Declares offsets for an ODS-1 User File Attribute Section.
  /// </summary>
  /// <see cref="http://www.bitsavers.org/pdf/dec/pdp11/rsx11m/RSXM-plus_V4.2/ugd/MADLAD_FormatGuide_Aug87.pdf"/>
  [Macro("FHDOF$")]
  public class UFAT
  {
    [Map("F.RTYP: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public Byte F_RTYP;

    [Map("F.RATT: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public RecordAttributes F_RATT;

    [Map("F.RSIZ: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public UInt16 F_RSIZ;

    /// <summary>
    /// Two words stored high word first, so the mapper is told BigWordEndian, unlike the
    /// single-word fields.
    /// </summary>
    [Map("F.HIBK: .BLKW 2", PDP11Type.ByDescription, ByteOrder.BigWordEndian)]
    public UInt32 F_HIBK;

    [Map("F.EFBK: .BLKW 2", PDP11Type.ByDescription, ByteOrder.BigWordEndian)]
    public UInt32 F_EFBK;

    [Map("F.FFBY: .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public UInt16 F_FFBY;

    [Map("F.BKSZ: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public Byte F_BKSZ;

    [Map("F.HDSZ: .BLKB 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public Byte F_HDSZ;

    [Map("F.MRS:  .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public UInt16 F_MRS;

    [Map("F.DEQ:  .BLKW 1", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public UInt16 F_DEQ;

    /// <summary>
    /// Size of the attribute section, filled in by the static constructor rather than read from the
    /// record.
    /// </summary>
    [Map("S.FATT:", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public static readonly UInt16 S_FATT;

    /// <summary>
    /// Record storage format bit (only one valid bit accepted).
    /// </summary>
    public RecordTypes Format { get { return (RecordTypes)(F_RTYP & 0x0F); } }

    /// <summary>
    /// Record storage organization bit (only one valid bit accepted).
    /// </summary>
    public RecordOrganizations Organization { get { return (RecordOrganizations)(F_RTYP & 0xF0); } }

    /// <summary>
    /// Undefined record length.
    /// </summary>
    public Boolean IsR_UND { get { return Format == RecordTypes.R_UND; } }

    /// <summary>
    /// Fixed record length.
    /// </summary>
    public Boolean IsR_FIX { get { return Format == RecordTypes.R_FIX; } }

    /// <summary>
    /// Variable length (records 0 through 65,534 bytes).
    /// </summary>
    public Boolean IsR_VAR { get { return Format == RecordTypes.R_VAR; } }

    /// <summary>
    /// Variable length with implied sequence (records cannot exceed 510 bytes)).
    /// </summary>
    public Boolean IsR_SEQ { get { return Format == RecordTypes.R_SEQ; } }

    /// <summary>
    /// Bit-stream (records are not delimited).
    /// </summary>
    public Boolean IsR_STM { get { return Format == RecordTypes.R_STM; } }

    /// <summary>
    /// Line-feed delimited records.
    /// </summary>
    public Boolean IsR_STMLF { get { return Format == RecordTypes.R_STMLF; } }

    /// <summary>
    /// Carriage-return delimited records.
    /// </summary>
    public Boolean IsR_STMCR { get { return Format == RecordTypes.R_STMCR; } }

    /// <summary>
    /// Sequential organization.
    /// </summary>
    public Boolean IsR_RMS_SEQ { get { return Organization == RecordOrganizations.R_RMS_SEQ; } }

    /// <summary>
    /// Relative organization.
    /// </summary>
    public Boolean IsR_RMS_REL { get { return Organization == RecordOrganizations.R_RMS_REL; } }

    /// <summary>
    /// Indexed organization.
    /// </summary>
    public Boolean IsR_RMS_IDX { get { return Organization == RecordOrganizations.R_RMS_IDX; } }

    /// <summary>
    /// Directory organization.
    /// </summary>
    public Boolean IsR_RMS_DIR { get { return Organization == RecordOrganizations.R_RMS_DIR; } }

    /// <summary>
    /// Returns string describing value of F_RTYP field.
    /// </summary>
    public String SF_RTYP {
      // Organization code 0 yields no prefix and no parentheses, so plain sequential files show
      // only the record format.
      get {
        // Any other high nibble prints "Unknown".
        String o = IsR_RMS_SEQ ? String.Empty : IsR_RMS_REL ? "Relative (" : IsR_RMS_IDX ? "Indexed (" : IsR_RMS_DIR ? "Hashed (" : "Unknown (";
        // Format codes outside the known set fall back to "Undefined", the same text as R_UND.
        String i = IsR_UND ? "Undefined" : IsR_FIX ? "Fixed Length" : IsR_VAR ? "Variable Length" : IsR_SEQ ? "Sequential" : IsR_STM ? "Stream" : IsR_STMLF ? "StreamLF" : IsR_STMCR ? "StreamCR" : "Undefined";
        // A closing parenthesis is added only when a prefix was emitted, keeping the brackets
        // paired.
        return o + i + (o.Length > 0 ? ")" : String.Empty);
      }
    }

    /// <summary>
    /// FORTRAN carriage control.
    /// </summary>
    public Boolean IsFD_FTN { get { return F_RATT.Has(RecordAttributes.FD_FTN); } }

    /// <summary>
    /// Implied carriage control (CR).
    /// </summary>
    public Boolean IsFD_CR { get { return F_RATT.Has(RecordAttributes.FD_CR); } }

    /// <summary>
    /// Print control information.
    /// </summary>
    public Boolean IsFD_PRN { get { return F_RATT.Has(RecordAttributes.FD_PRN); } }

    /// <summary>
    /// No Block Boundary spanning.
    /// </summary>
    public Boolean IsFD_BLK { get { return F_RATT.Has(RecordAttributes.FD_BLK); } }

    /// <summary>
    /// RMS-11 record-length word in MSB order.
    /// </summary>
    public Boolean IsFD_MSBRCW { get { return F_RATT.Has(RecordAttributes.FD_MSBRCW); } }

    /// <summary>
    /// Returns string describing value of F_RATT field.
    /// </summary>
    public String SF_RATT {
      get {
        var s = String.Empty;
        // Each set flag adds ", text"; the fixed order here fixes the order in the output.
        s = (IsFD_FTN ? ", FORTRAN carriage control" : String.Empty) +
          (IsFD_CR ? ", Implied carriage control" : String.Empty) +
          (IsFD_PRN ? ", Print control information" : String.Empty) +
          (IsFD_BLK ? ", No block boundary spanning" : String.Empty) +
          (IsFD_MSBRCW ? ", RMS-11 record-length word in MSB order" : String.Empty);
        // Drops the leading ", " of the first flag; with no flags set the result stays empty.
        if (s.Length > 2) s = s.Substring(2, s.Length - 2);
        return s;
      }
    }

    /// <summary>
    /// Initiaze static fields.
    /// </summary>
    static UFAT()
    {
      // Static members such as S_FATT get values from their Map descriptions here, before any
      // instance is built.
      MapperHelpers.StaticFieldsValueUpdater<UFAT>();
    }

    /// <summary>
    /// Builds instance on array of bytes.
    /// </summary>
    /// <param name="data">Source data array.</param>
    /// <param name="baseOffset">Initial offset.</param>
    public UFAT(Support.Interfaces.IArray<Byte> data, Int64 baseOffset = 0L) { MapperHelpers.OneWayMapper(this, data, baseOffset); }
  }
  /// <summary>
  /// Declares an ODS-1 retrieval pointer.
  /// </summary>
  /// <see cref="http://www.bitsavers.org/pdf/dec/pdp11/rsx11m/RSXM-plus_V4.2/ugd/MADLAD_FormatGuide_Aug87.pdf"/>
  [Macro("FHDO1$")]
  public class RetrievalPointer
  {
    /// <summary>
    /// Number of consecutive blocks.
    /// </summary>
    [Map("M.CNT: .BLKB ?M.CTSZ", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public UInt32 Count;

    /// <summary>
    /// LBN of the start of the area described by this pointer.
    /// </summary>
    [Map("M.LBN: .BLKB ?M.LBSZ", PDP11Type.ByDescription, ByteOrder.LittleByteEndian)]
    public UInt32 StartLBN;

    /// <summary>
    /// Initiaze static fields.
    /// </summary>
    static RetrievalPointer()
    {
      // Resolves the ?M.CTSZ and ?M.LBSZ sizes used by the field maps before any instance is
      // built.
      MapperHelpers.StaticFieldsValueUpdater<RetrievalPointer>();
    }

    /// <summary>
    /// Builds instance on array of bytes.
    /// </summary>
    /// <param name="data">Source data array.</param>
    /// <param name="baseOffset">Initial offset.</param>
    public RetrievalPointer(Support.Interfaces.IArray<Byte> data, Int64 baseOffset = 0L) { MapperHelpers.OneWayMapper2(this, data, baseOffset); }
  }
}
