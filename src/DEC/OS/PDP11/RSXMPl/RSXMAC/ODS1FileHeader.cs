/*
 * Maps one ODS-1 file header block onto fields through MACRO-11 style layout attributes and
 * MapperHelpers.OneWayMapper, then derives flags, names, lengths and block addresses from those
 * fields. The constructor fills the fields from a byte array at a base offset. Extension headers,
 * read the same way, are chained with AddExtensionHeader. After that, RPCount, GetRP, Length and
 * VBNtoLBN treat the master and its extensions as one list of retrieval pointers, in the order the
 * extensions were added. DumpHeader renders the master and then each extension as text.
 */
using Ru.RenleRen.Types.MappedArrays.Attributes;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using System.Text;
using System;
using System.Collections.Generic;

namespace Ru.RenleRen.DEC.OS.PDP11.RSXMPl.RSXMAC
{
	/// <summary>
	/// Fields are declared in layout order: each Map string is a MACRO-11 storage directive that
	/// gives the field's size, and each Set directive moves the location counter before the next
	/// field, so reordering fields changes what they read.
	/// </summary>
	[Macro("FHDO1$")]
	public class ODS1FileHeader
	{
		[Macro("FHDO1$")]
		public const UInt16 I_DASZ = 7;

		[Macro("FHDO1$")]
		public const UInt16 I_TISZ = 6;

		[Map     ("H.IDOF: .BLKB 1")]
		public Byte H_IDOF;
		[Map     ("H.MPOF: .BLKB 1")]
		public Byte H_MPOF;
		[Map     ("H.FNUM: .BLKW 1")]
		public UInt16 H_FNUM;
		[Map     ("H.FSEQ: .BLKW 1")]
		public UInt16 H_FSEQ;
		[Map     ("H.FLEV: .BLKW 1")]
		public UInt16 H_FLEV;
		[Map     ("H.FOWN: .BLKW 1")]
		public UIC    H_FOWN;
		/// <summary>
		/// Stepping back one word makes H_PROG and H_PROJ overlay the low and high bytes of H_FOWN.
		/// </summary>
		[Set     (".=.-2")]
		[Map     ("H.PROG: .BLKB 1")]
		public Byte H_PROG;   // File Owner Info been  (P=project G=programmer)
		[Map     ("H.PROJ: .BLKB 1")]
		public Byte H_PROJ;
		[Map     ("H.FPRO: .BLKW 1")]
		public FileProtection H_FPRO;
		[Map     ("H.FCHA: .BLKW 1")]
		public UInt16 H_FCHA; // File Chars
		/// <summary>
		/// The same overlay applies to H_FCHA: H_UCHA is its low byte and H_SCHA its high byte.
		/// </summary>
		[Set     (".=.-2")]
		[Map     ("H.UCHA: .BLKB 1")]
		public F_UCHA H_UCHA; // File Chars - User
		[Map     ("H.SCHA: .BLKB 1")]
		public F_SCHA H_SCHA; // File Chars - System
		[Map     ("H.UFAT: .BLKB 32.")]
		public Byte[] H_UFAT;
		/// <summary>
		/// H_DUFAT reinterprets the same 32 bytes that H_UFAT holds raw, and Dump prints both
		/// views.
		/// </summary>
		[Set     (".=.-32.")]
		[Map     ("H.DUFAT: .BLKB 32.")]
		public UFAT H_DUFAT;

		[Map     ("S.HDHD:")]
		public static readonly UInt16 S_HDHD;
		/// <summary>
		/// The ident area starts at the location named by H.IDOF rather than after S.HDHD; Dump
		/// prints H_IDOF doubled as a byte offset, so the stored byte counts words.
		/// </summary>
		[Set     (".=??H.IDOF")]
		[Map     ("I.FNAM: .BLKW 3", PDP11Type.Radix50)]
		public String I_FNAM;
		[Map     ("I.FTYP: .BLKW 1", PDP11Type.Radix50)]
		public String I_FTYP;
		[Map     ("I.FVER: .BLKW 1")]
		public UInt16 I_FVER;
		[Map     ("I.RVNO: .BLKW 1")]
		public UInt16 I_RVNO;
		[Map     ("I.RVDT: .BLKB 13.")]
		[IgnoreError("errI_RVDTTI")] public ODS1DateTime I_RVDTTI;
		public Boolean errI_RVDTTI;
		[Map     ("I.CRDT: .BLKB 13.")]
		[IgnoreError("errI_CRDTTI")] public ODS1DateTime I_CRDTTI;
		public Boolean errI_CRDTTI { get; set;}
		[Map     ("I.EXDT: .BLKB 7")]
		[IgnoreError("errI_EXDT")] public ODS1DateTime I_EXDT;
		public Boolean errI_EXDT;

		//S.IDHD=:
		[Map     ("S.IDHD:")] public static readonly UInt16 S_IDHD;
		/// <summary>
		/// The map area is positioned the same way, from H.MPOF.
		/// </summary>
		[Set     (".=??H.MPOF")]
		[Map     ("M.ESQN: .BLKB 1")]
		public Byte M_ESQN;
		[Map     ("M.ERVN: .BLKB 1")]
		public Byte M_ERVN;
		[Map     ("M.EFNU: .BLKW 1")]
		public UInt16 M_EFNU;
		[Map     ("M.EFSQ: .BLKW 1")]
		public UInt16 M_EFSQ;
		[Map     ("M.CTSZ: .BLKB 1")]
		public Byte M_CTSZ;
		[Map     ("M.LBSZ: .BLKB 1")]
		public Byte M_LBSZ;
		/// <summary>
		/// M_USE and M_MAX count words and each retrieval pointer takes two, which is why rpCount
		/// and rpMax halve them; for example, an M_USE of 6 gives three pointers.
		/// </summary>
		[Map     ("M.USE:  .BLKB 1")]
		public Byte M_USE;   // Retrieval ptr pairs in use
		[Map     ("M.MAX:  .BLKB 1")]
		public Byte M_MAX;   // Retrieval ptr pairs max
		[Map     ("M.RTRV: .BLKW ?M.USE")]
		public RetrievalPointer[] M_RTRV;
		/// <summary>
		/// The checksum word sits at byte 510, the last word of a 512-byte block; IsCheckSumValid
		/// comes from the CheckSumm attribute and is the only thing IsValid reports.
		/// </summary>
		[Set     (".=510.")]
		[CheckSumm]
		public Boolean IsCheckSumValid;
		[Map     ("H.CKSM: .BLKW 1")]
		public UInt16 H_CKSM;

		public Boolean IsValid => IsCheckSumValid;

		public Boolean IsContiguous     => H_UCHA.Has(F_UCHA.UC_CON);
		public Boolean IsLocked         => H_UCHA.Has(F_UCHA.UC_DLK);
		public Boolean IsContiguousBest => H_UCHA.Has(F_UCHA.UC_CNB);
		public Boolean IsWriteChecked   => H_UCHA.Has(F_UCHA.UC_WCK);
		public Boolean IsReadChecked    => H_UCHA.Has(F_UCHA.UC_RCK);
		public Boolean IsWriteBackCached => H_UCHA.Has(F_UCHA.UC_WBC);
		public Boolean IsNoIncrBackup   => H_UCHA.Has(F_UCHA.UC_NBC);
		public Boolean IsFileWasAndShouldCont => H_UCHA.Has(F_UCHA.UC_RES);

		/// <summary>
		/// Joins the names of the set user characteristic bits, each prefixed with a comma and a
		/// space, then cuts the first two characters; Contiguous plus Improperly closed yields
		/// "Contiguous, Improperly closed", and no bits yield an empty string.
		/// </summary>
		public string SH_UCHA
		{
			get
			{
				String res = String.Empty;
				res = (IsContiguous ? ", Contiguous" : String.Empty) +
					(IsLocked ? ", Improperly closed" : String.Empty) +
					(IsContiguousBest ? ", Contiguous best-effort" : String.Empty) +
					(IsWriteChecked ? ", Write-checked" : String.Empty) +
					(IsReadChecked ? ", Read-checked" : String.Empty) +
					(IsWriteBackCached ? ", Write-back cached" : String.Empty) +
					(IsNoIncrBackup ? ", No incremental backup" : String.Empty) +
					(IsFileWasAndShouldCont ? ", File was and should be contiguous" : String.Empty);

				if (res.Length > 2)
				{
					res = res.Substring(2, res.Length - 2);
				}

				return res;
			}
		}

		public Boolean IsMarkedForDeletion      => H_SCHA.Has(F_SCHA.SC_MDL);
		public Boolean IsBadBlockInFile         => H_SCHA.Has(F_SCHA.SC_BAD);
		public Boolean IsDirectory              => H_SCHA.Has(F_SCHA.SC_DIR);
		public Boolean IsSpoolingFile           => H_SCHA.Has(F_SCHA.SC_SPL);
		public Boolean IsACL                    => H_SCHA.Has(F_SCHA.SC_ACL);
		public Boolean IsNoHeaderCheckSum       => H_SCHA.Has(F_SCHA.SC_CHK);

		/// <summary>
		/// Built the same way as SH_UCHA, from the system characteristic bits.
		/// </summary>
		public string SH_SCHA
		{
			get
			{
				String res = String.Empty;
				res = (IsMarkedForDeletion ? ", Marked for deletion" : String.Empty) +
					(IsBadBlockInFile ? ", Bad block in file" : String.Empty) +
					(IsDirectory ? ", Directory" : String.Empty) +
					(IsSpoolingFile ? ", Intermediate spooling file" : String.Empty) +
					(IsACL ? ", ACL" : string.Empty) +
					(IsNoHeaderCheckSum ? ", No Header checksum" : String.Empty);

				if (res.Length > 2)
				{
					res = res.Substring(2, res.Length - 2);
				}

				return res;
			}
		}

		/// <summary>
		/// Produces NAME.TYP;version, with the version passed through Octal(1).
		/// </summary>
		public string I_FileName => this.I_FNAM + "." + this.I_FTYP + ";" + this.I_FVER.Octal(1);

		/// <summary>
		/// S_HDHD and S_IDHD have no initializer, so any value they hold comes from this helper,
		/// which runs once for the type.
		/// </summary>
		static ODS1FileHeader()
		{
			MapperHelpers.StaticFieldsValueUpdater<ODS1FileHeader>();
		}

		/// <summary>
		/// Starts true and is cleared only when this header is passed to another header's
		/// AddExtensionHeader.
		/// </summary>
		public Boolean IsNotExtensionHeader { get; private set; } = true;
		/// <summary>
		/// Holds extension headers in the order they were added; GetRP, RPCount and VBNtoLBN all
		/// walk them in that order.
		/// </summary>
		List<ODS1FileHeader> _additionalHeaders = new List<ODS1FileHeader>();

		public ODS1FileHeader(IArray<Byte> data, Int64 baseOffset = 0) => MapperHelpers.OneWayMapper(this, data, baseOffset);

		/// <summary>
		/// Takes the extension file number from the last added extension, or from this header when
		/// none has been added.
		/// </summary>
		public UInt16 Last_M_EFNU => _additionalHeaders.Count > 0 ? _additionalHeaders[_additionalHeaders.Count-1].M_EFNU : this.M_EFNU;
		/// <summary>
		/// Counts this header's M_RTRV entries, plus, recursively, every pointer of each added
		/// extension and of that extension's own extensions.
		/// </summary>
		public UInt16 RPCount
		{
			get
			{
				var res = (UInt16)M_RTRV.Length;
				for (Int32 i = 0; i < _additionalHeaders.Count; i++)
				{
					res += _additionalHeaders[i].RPCount;
				}
				return res;
			}
		}

		/// <summary>
		/// Maps a chain-wide index: indices below this header's count are read locally, and for the
		/// rest each extension's count is subtracted in turn. With three local pointers and two in
		/// the first extension, index 4 becomes 1 and is read from that extension.
		/// </summary>
		public (UInt32 StartLBN, UInt32 Count) GetRP(UInt16 num)
		{
			if (num >= RPCount) { throw new ArgumentOutOfRangeException(nameof(num), $"Max Retrieval Pointer value - {RPCount}"); }

			if (num < this.rpCount) { return getRP(num); }

			num -= this.rpCount;
			for (Int32 i = 0; i < _additionalHeaders.Count; i++)
			{
				if (num < _additionalHeaders[i].RPCount) { return _additionalHeaders[i].GetRP(num); }

				num -= _additionalHeaders[i].RPCount;
			}

			throw new Exception("'Something strange happens' exception");
		}

		/// <summary>
		/// Gives the byte length up to end of file: the full blocks before the EOF block plus the
		/// first free byte within it. F_EFBK 3 with F_FFBY 100 gives 2 * ODS1BlockSize + 100, and
		/// an F_EFBK of 0 gives 0.
		/// </summary>
		public Int64 EffectiveLength => this.H_DUFAT.F_EFBK > 0 ? (this.H_DUFAT.F_EFBK -1)*ODS1Definitions.ODS1BlockSize + this.H_DUFAT.F_FFBY : 0;

		/// <summary>
		/// Counts allocated blocks by summing every pointer's block count across the chain, unlike
		/// EffectiveLength, which is in bytes and stops at end of file.
		/// </summary>
		public UInt32 Length
		{
			get 
			{
				var res = 0u;
				for (UInt16 i = 0; i < RPCount; i++)
				{
					res += GetRP(i).Count;
				}
				return res;
			}
		}

		/// <summary>
		/// Call this in chain order, since each header's pointers are numbered after those of the
		/// headers added before it.
		/// </summary>
		public void AddExtensionHeader(ODS1FileHeader nextHeader)
		{
			_additionalHeaders.Add(nextHeader);
			nextHeader.IsNotExtensionHeader = false;
		}

		/// <summary>
		/// Passes this header's own extension list, so the counting and the GetRP lookups cover the
		/// same chain.
		/// </summary>
		public UInt32 VBNtoLBN(UInt32 vbn) => VBNtoLBN(this, _additionalHeaders, vbn);

		/// <summary>
		/// The VBN is 0-based here because pos starts at 0. Pointers are walked in the same order
		/// as GetRP, and each one covers the range [pos, pos+count); GetRP includes the extension
		/// headers, which map only up to the first invalid one.
		/// </summary>
		public static UInt32 VBNtoLBN(ODS1FileHeader masterHeader, List<ODS1FileHeader> fileHeaders, UInt32 vbn)
		{
			var pos = 0u;
			if (masterHeader.IsValid)
			{
				// fileHeaders only limits how many pointers are counted; each lookup still goes
				// through masterHeader.GetRP.
				var rpValid = masterHeader.rpCount;
				for (Int32 i = 0; i < fileHeaders.Count && fileHeaders[i].IsValid; i++)
					rpValid += fileHeaders[i].RPCount;
				// With pointers (100,4) and (200,3), VBN 5 misses the first range, pos becomes 4,
				// and 4 <= 5 < 7 gives LBN 200 + 1 = 201.
				for (UInt16 n = 0; n < rpValid; n++)
				{
					var (addr, qua) = masterHeader.GetRP(n);
					if (pos <= vbn && vbn < pos + qua)
					{
						return addr + (vbn - pos);
					}
					pos += qua;
				}
			}
			// Reached both when the master's checksum fails and when the VBN lies past the last
			// counted pointer.
			throw new ArgumentOutOfRangeException(nameof(vbn), "VBN No out of range");
		}

		/// <summary>
		/// Produces the text of this header and then of each extension, separated by a Next header
		/// line, encoded with the platform default encoding.
		/// </summary>
		public Byte[] DumpHeader()
		{
			var sb = new StringBuilder();
			Dump(sb, this);
			for (Int32 i = 0; i < _additionalHeaders.Count; i++)
			{
				sb.AppendLine();
				sb.AppendLine("Next header");
				sb.AppendLine();
				Dump(sb, _additionalHeaders[i]);
			}
			return Encoding.Default.GetBytes(sb.ToString());
		}

		private static void Dump(StringBuilder sb, ODS1FileHeader header)
		{
			// Offsets are stored in words, so they are doubled to show bytes.
			sb.AppendLine("Ident area offset              : " + ((UInt16)(header.H_IDOF * 2)).Octal(1));
			sb.AppendLine("Map area offset                : " + ((UInt16)(header.H_MPOF * 2)).Octal(1));
			sb.AppendLine("File ID                        : (" + header.H_FNUM.Octal(1) + "," + header.H_FSEQ.Octal(1) + ")");
			// The high byte is shown before the low byte, as major.minor.
			sb.AppendLine("File System Level              : " + header.H_FLEV / 256 + "." + header.H_FLEV % 256);
			sb.AppendLine("File Owner                     : [" + header.H_PROJ.Octal(1) + "," + header.H_PROG.Octal(1) + "]");
			sb.AppendLine("File Protection                : " + header.H_FPRO);
			string res = (Byte)header.H_SCHA != 0 ? ("(" + header.SH_SCHA + ")") : string.Empty;
			string res2 = (Byte)header.H_UCHA != 0 ? ("(" + header.SH_UCHA + ")") : string.Empty;
			sb.AppendLine("System File characteristics    : " + ((Byte)header.H_SCHA).Octal(1) + " " + res);
			sb.AppendLine("User File characteristics      : " + ((Byte)header.H_UCHA).Octal(1) + " " + res2);
			sb.AppendLine();
			String s = "User File Attributes           :";
			// Two passes print the 32 attribute bytes as two lines of eight words; each word is
			// built little-endian, so bytes 0x01 then 0x02 give 0x0201.
			for (UInt32 u = 0; u < 32; u += 16)
			{
				var a1 = (UInt16)(header.H_UFAT[u + 1] * 256 + header.H_UFAT[u + 0]);
				var a2 = (UInt16)(header.H_UFAT[u + 3] * 256 + header.H_UFAT[u + 2]);
				var a3 = (UInt16)(header.H_UFAT[u + 5] * 256 + header.H_UFAT[u + 4]);
				var a4 = (UInt16)(header.H_UFAT[u + 7] * 256 + header.H_UFAT[u + 6]);
				var a5 = (UInt16)(header.H_UFAT[u + 9] * 256 + header.H_UFAT[u + 8]);
				var a6 = (UInt16)(header.H_UFAT[u + 11] * 256 + header.H_UFAT[u + 10]);
				var a7 = (UInt16)(header.H_UFAT[u + 13] * 256 + header.H_UFAT[u + 12]);
				var a8 = (UInt16)(header.H_UFAT[u + 15] * 256 + header.H_UFAT[u + 14]);

				sb.AppendLine(s + " " + a1.Octal(6) + " " + a2.Octal(6) + " " + a3.Octal(6) + " " + a4.Octal(6) + " " + a5.Octal(6) + " " + a6.Octal(6) + " " + a7.Octal(6) + " " + a8.Octal(6));
				s = "                               :";

			}

			sb.AppendLine("Record Type                    : " + header.H_DUFAT.F_RTYP.Octal(1) + " " + header.H_DUFAT.SF_RTYP);
			String res3 = (Byte)header.H_DUFAT.F_RATT != 0 ? "(" + header.H_DUFAT.SF_RATT + ")" : string.Empty;
			sb.AppendLine("Record Attributes              : " + ((Byte)header.H_DUFAT.F_RATT).Octal(1) + " " + res3);
			sb.AppendLine("Record Size                    : " + header.H_DUFAT.F_RSIZ + ".");
			sb.AppendLine("High Allocated block           : " + header.H_DUFAT.F_HIBK + ".");
			sb.AppendLine("End of File Block              : " + header.H_DUFAT.F_EFBK + ".");
			sb.AppendLine("First Free Byte in EOF Block   : " + header.H_DUFAT.F_FFBY.Octal(1));
			sb.AppendLine("(RMS) Bucket size              : " + header.H_DUFAT.F_BKSZ);
			sb.AppendLine("(RMS) Fixed header size        : " + header.H_DUFAT.F_HDSZ);
			sb.AppendLine("(RMS) Maximum record size      : " + header.H_DUFAT.F_MRS);
			sb.AppendLine("(RMS) Default extend quantity  : " + header.H_DUFAT.F_DEQ);
			sb.AppendLine();
			sb.AppendLine("Full File Name                 : " + header.I_FileName);
			sb.AppendLine("File Name                      : " + header.I_FNAM);
			sb.AppendLine("File Name Extension            : " + header.I_FTYP);
			sb.AppendLine("File Version                   : " + header.I_FVER + ".");
			sb.AppendLine();
			if(header.I_CRDTTI.IsNotNull())
			{
				sb.AppendLine("File Creation Date/Time        : " + header.I_CRDTTI.Date + " " + header.I_CRDTTI.HourMin);
			}
			else
			{
				sb.AppendLine("File Creation Date/Time        :");
			}
			sb.AppendLine("File Revision Date/Time        :" + (header.I_RVDTTI.IsNotNull() ? " " + header.I_RVDTTI.Date + " " + header.I_RVDTTI.HourMin : string.Empty));
			// A revision number of zero prints an empty value.
			String res4 = (header.I_RVNO > 0) ? ((header.I_RVNO).ToString() + ".") : string.Empty;
			sb.AppendLine("File Revision No               : " + res4);
			sb.AppendLine("File Expiration Date           :" + (header.I_EXDT.IsNotNull() ? " " + header.I_EXDT.Date : string.Empty));
			sb.AppendLine();
			sb.AppendLine("Extension Segment No           : " + header.M_ESQN);
			sb.AppendLine("Extension Relative Volume No   : " + header.M_ERVN);
			sb.AppendLine("Extension File Number          : " + header.M_EFNU);
			sb.AppendLine("Extension File Sequence Number : " + header.M_EFSQ);
			sb.AppendLine("Block count field size         : " + header.M_CTSZ);
			sb.AppendLine("LBN field size                 : " + header.M_LBSZ);
			sb.AppendLine("Used Retrieval Ponters         : " + header.rpCount + ".");
			sb.AppendLine("Max Retrieval Ponters          : " + header.rpMax + ".");
			// Only this header's own pointers are listed, since DumpHeader prints each extension
			// separately. A pointer whose start continues the previous run is merged into it, so
			// (100,4), (104,2), (200,1) print as 100..105 and 200..200.
			if (header.rpCount > 0)
			{
				string label = "Retrieval Ponters              :";
				var (runStart, runLength) = header.getRP(0);
				for (UInt16 n = 1; n < header.rpCount; n++)
				{
					var (lbn, count) = header.getRP(n);
					if (runStart + runLength == lbn) { runLength += count; continue; }
					sb.AppendLine($"{label} {runStart,10}..{runStart + runLength - 1,-10}");
					label = "                               :";
					runStart = lbn;
					runLength = count;
				}
				sb.AppendLine($"{label} {runStart,10}..{runStart + runLength - 1,-10}");
			}
		}

		private UInt16 rpCount => (UInt16)(M_USE / 2);
		private UInt16 rpMax => (UInt16)(M_MAX / 2);
		/// <summary>
		/// The stored count is one less than the number of blocks, so one is added back; a stored 0
		/// means one block.
		/// </summary>
		private (UInt32 addr, UInt32 qua) getRP(UInt16 num)
		{
			if (num >= rpCount) { throw new ArgumentOutOfRangeException(nameof(num), $"Max Retrieval Pointer value - {M_MAX}"); }
			return (M_RTRV[num].StartLBN, M_RTRV[num].Count + 1);
		}
	}
}
