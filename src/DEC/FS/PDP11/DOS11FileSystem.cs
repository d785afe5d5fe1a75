/*
 * Reads and writes a DOS-11 volume, and its XXDP variant selected by `this is XXDPFileSystem`
 * checks, held in a block image. Parse reads the image in a fixed order: boot block, optional
 * monitor, master file directory, bitmap, user file directories, then file data. Each block it
 * meets is flagged in Bitmap.Used, so CheckLostFiles can turn the blocks left unflagged into
 * recovered files. Put only queues files in memory; Render sorts them, runs Layout to assign every
 * block, zeroes the image and writes the system structures before the file data. Bitmap.Used is
 * the state shared by parsing, layout, rendering and the block listing, and Init must size it to
 * the image before either direction runs.
 */
#region Using
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using MyDECOS11DOS11 = Ru.RenleRen.DEC.OS.PDP11.DOS11;

using Images=Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.DEC.Common.PDP11;
using Ru.RenleRen.DEC.OS.PDP11.DOS11;
using Ru.RenleRen.DEC.OS.PDP11;
using WindowsFSUtils=Ru.RenleRen.Windows.WindowsFSUtils.Utils;
using Ru.RenleRen.Types;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Support.Converters;
using Stream=Ru.RenleRen.Common.FS.Stream;
#endregion

namespace Ru.RenleRen.DEC.FS.PDP11
{
	/// <summary>
	/// Image-backed DOS-11 file system; XXDPFileSystem derives from it, and the many `is
	/// XXDPFileSystem` tests switch on the monitor area and the XXDP-only lines of the volume info.
	/// </summary>
	public class DOS11FileSystem: ImageBasedFileSystem
	{
		#region Constructor
		/// <summary>
		/// The block size is set on the image before anything reads BlocksCount, because
		/// BlocksCount divides the usable length by LogicalBlockSize. RecalcFSInfo fills a zero
		/// BlockCount with the image's count.
		/// </summary>
		public DOS11FileSystem(IInformator pInformator, DOS11FSInfo pFSInfo, bool pIsReadonly, Images.BlocksImage pImageData, BoolArray pChangedblocks, BadBlockInfo[] badBlocks, bool pIsDDMayBePatched)
				: base(pInformator, pImageData, pChangedblocks, pIsReadonly, badBlocks)
		{
			deviceInfo=pFSInfo.Parent;
			fsInfo=pFSInfo;

			MyImage.SetBlockSize(fsInfo.BlockSize);
			RecalcFSInfo();
			// A layout that claims fewer blocks than the image holds gets a second recalculation.
			// Only a failure of that second call is reported, as a format error, and construction
			// goes on regardless.
			if(fsInfo.BlockCount<BlocksCount)
				if(RecalcFSInfo()!=StatusCode.OK)
					informator.Set(StatusCode.FileSystemFormatError, "Can not calculate new layout params");

			// The streams and block lists are created once here. Init only clears and refills
			// them, which is why it is called after these lines.
			BootBlock=new BFixedBlocksSizeStream();
			Monitor=new BFixedBlocksSizeStream();

			Bitmap=new DOS11BitMapList();
			MFDBlockList=new DOS11BlockList();
			Init();
		}
		#endregion
		#region  BFileSystem methods
		public override FileSystem FileSystem
		{
			get { return FileSystem.DOS11; }
		}
		public override Stream Streams
		{
			get { return Stream.Data; }
		}
		/// <summary>
		/// Counts every entry in Files: parsed files, queued files and recovered lost-and-found
		/// files alike.
		/// </summary>
		public override int FilesCount
		{
			get { return Files.Count; }
		}
		/// <summary>
		/// Resets all per-volume state to the layout description: one Used and one UsedAsBitMap
		/// flag per image block, all false; boot and monitor streams with no data; an empty MFD and
		/// file list. Parse calls it first, so parsing again starts from scratch.
		/// </summary>
		public override void Init()
		{
			// The second argument is the ratio of layout block size to device block size, as whole
			// units.
			BlockDesc=new BlocksInfo(MyImage.BlocksCount, fsInfo.BlockSize/deviceInfo.BlockSize, deviceInfo);

			Bitmap.BlockList.BlockNums.Clear();
			Bitmap.Used.Clear();
			Bitmap.UsedAsBitMap.Clear();
			for(int i=0; i<BlocksCount; ++i)
			{
				Bitmap.Used.Add(false);
				Bitmap.UsedAsBitMap.Add(false);
			}

			PreallocatedBlockCount=fsInfo.PreallocatedBlocks;

			BootBlock.BlkNum=fsInfo.BootBlockN;
			BootBlock.BlkCount=0;
			if(this is XXDPFileSystem)
				Monitor.BlkNum=fsInfo.MonitorFirstBlock;

			Interleave=fsInfo.Interleave;
			if(this is XXDPFileSystem)
				Monitor.BlkCount=0;
			MFDBlockList.BlockNums.Clear();

			// A non-negative MFD2 block number means a two-block MFD (variety 1); a negative one
			// means a single combined block (variety 2). ParseMFD and RenderMFD use different word
			// layouts for the two.
			if(fsInfo.MFD2>=0)
				MFDVariety=1;
			else
				MFDVariety=2;

			BootBlock.Data=null;
			BootBlock.Type=Stream.Fixed;
			if(this is XXDPFileSystem)
			{
				Monitor.Data=null;
				Monitor.Type=Stream.Fixed;
			}

			// MFD holds the UFDs as its Directories. Files is the flat list across all of them
			// that Layout and the renderers walk, and its order decides block placement.
			MFD=new DOSUfd(this, String.Empty);
			Files=new List<DOS11File>();
		}
		/// <summary>
		/// Drops the references Init created; Init must run again before the instance is used.
		/// </summary>
		public override void Destroy()
		{
			BlockDesc=null;
			BootBlock=null;
			if(this is XXDPFileSystem)
				Monitor=null;
			Bitmap=null;
			MFDBlockList=null;
			MFD=null;
			Files=null;
		}
		/// <summary>
		/// Parsing order matters: ParseMFD fills the bitmap and UFD block lists that ParseBitmap
		/// and ParseUFD then read. File data is loaded only after every entry is known, and
		/// lost-file recovery runs last, once all claimed blocks are flagged.
		/// </summary>
		public override StatusCode Parse()
		{
			Init();

			// The boot block is one block at its fixed number and is flagged used like any system
			// block.
			ParseStream(BootBlock, BootBlock.BlkNum, 1);
			Bitmap.Used[(int)BootBlock.BlkNum]=true;
			BlockDesc.Set(BootBlock.BlkNum, "$PrimaryBootloader", "", 0);

			if(this is XXDPFileSystem)
			{
				// For XXDP the monitor spans MonitorBlocksCount blocks from its first block, and
				// each of them is flagged and labelled.
				long firstDataBlock=MonitorBlocksCount();
				ParseStream(Monitor, Monitor.BlkNum, (UInt16)firstDataBlock);
				for(long i2=Monitor.BlkNum; i2<Monitor.BlkNum+firstDataBlock; ++i2)
				{
					Bitmap.Used[(int)i2]=true;
					BlockDesc.Set(i2, "$Monitor", "", 0);
				}
			}

			ParseMFD();
			ParseBitmap();
			ParseUFD();
			foreach(DOS11File f in Files)
				ParseFileData(f);

			// Change flags come from ChangedData after the block lists are read, and before
			// recovered files are added to Files.
			MarkFilesAsChanged();

			CheckLostFiles();
			// Problems found while parsing are reported through informator, and the method returns
			// OK.
			return StatusCode.OK;
		}
		/// <summary>
		/// Every call throws NotImplementedException.
		/// </summary>
		public override StatusCode Zero()
		{
			throw new NotImplementedException("DOS11FileSystem.Zero");
		}
		/// <summary>
		/// Negative indexes select meta files, which are built fresh on each call into their meta
		/// directory. Non-negative indexes address Files, and an index at or past its end returns
		/// null.
		/// </summary>
		public override BFile Get(int fileIdx)
		{
			BFile result=null;
			if(fileIdx<0)
			{
				MetaFileDescription mf=MetaFiles.Get(fileIdx);
				if(GenericHelpers.IsNotNull(mf))
				{
					// SearchOrAddDirectory creates the meta directory under the MFD on first use.
					DOSUfd outFileDir=(DOSUfd)MFD.SearchOrAddDirectory(this, mf.DirectoryName);

					if(mf.Type==MetaFileTypes.MetaInfo)
					{
						MetaFile outFile=new MetaFile(this, mf.Type){Name=mf.FileName, Extension=mf.ExtensionName};
						outFile.Directories.Add(outFileDir);
						outFile.IsFixed=true;
						RenderMetaInfo(outFile);
						result=outFile;
					}
					else if(mf.Type==MetaFileTypes.OrderInfo)
					{
						MetaFile outFile=new MetaFile(this, mf.Type){Name=mf.FileName, Extension=mf.ExtensionName};
						outFile.Directories.Add(outFileDir);
						outFile.IsFixed=true;
						RenderOrderInfo(outFile);
						result=outFile;
					}
					else if(mf.Type==MetaFileTypes.VolumeInfo)
					{
						MetaFile outFile=new MetaFile(this, mf.Type){Name=mf.FileName, Extension=mf.ExtensionName};
						outFile.Directories.Add(outFileDir);
						outFile.IsFixed=true;
						RenderVolumeInfo(outFile);
						result=outFile;
					}
					else if(mf.Type==MetaFileTypes.BootBlock)
					{
						// An all-zero boot block gives null, so an empty boot block is not offered
						// as a file. Otherwise the BootBlock stream object itself is attached to
						// the meta file and marked valid.
						if(!ArrayHelpers.IsArrayEqual(BootBlock.Data.Bytes, 0))
						{
							MetaFile outFile=new MetaFile(this, mf.Type);
							outFile.Name=mf.FileName;
							outFile.Extension=mf.ExtensionName;
							outFile.Directories.Add(outFileDir);
							outFile.IsFixed=false;

							outFile.FixedDataStream=BootBlock;
							outFile.FixedDataStream.IsValid=true;
							result=outFile;
						}
						else
						{
							result=null;
						}
					}
					else if(mf.Type==MetaFileTypes.Monitor)
					{
						// Monitor data exists only on XXDP; on plain DOS-11 this branch returns
						// null.
						if((this is XXDPFileSystem)&&!ArrayHelpers.IsArrayEqual(Monitor.Data.Bytes, 0))
						{
							MetaFile outFile=new MetaFile(this, mf.Type);
							outFile.Name=mf.FileName;
							outFile.Extension=mf.ExtensionName;
							outFile.Directories.Add(outFileDir);
							outFile.IsFixed=false;

							outFile.FixedDataStream=Monitor;
							outFile.FixedDataStream.IsValid=true;
							result=outFile;
						}
						else
						{
							result=null;
						}
					}
				}
			}
			else if(fileIdx<Files.Count)
				result=Files[fileIdx];

			return result;
		}
		/// <summary>
		/// Host file path. MetaFiles.CheckAndCreate recognises meta file names; a positive index
		/// stores that meta file and, for boot block or monitor, replaces the stream data. Any
		/// other name becomes an entry in Files only, with no directory attached; its blocks are
		/// assigned later by Layout.
		/// </summary>
		public override StatusCode Put(String hostFileName, DateTime hostFileDate, bool isReadonly, byte[] data)
		{
			int dataSize=data.Length;
			int sysFileIdx=MetaFiles.CheckAndCreate(hostFileName, this, data, out MetaFile sysFile);
			if(sysFileIdx>0)
			{
				MyMetaFiles[sysFileIdx]=sysFile;
				if(sysFile.Type==MetaFileTypes.BootBlock)
				{
					// The boot block must be exactly one logical block; a 510-byte image on
					// 512-byte blocks, for example, is refused.
					if(dataSize!=MyImage.LogicalBlockSize)
						return informator.Set(StatusCode.FileSystemFormatError, String.Format("Boot block not {0} bytes", DOS11Consts.DOS11_BLOCKSIZE));
					BootBlock.Data=new Images.FixedSizeBlocksImage(data);
				}
				else if((sysFile.Type==MetaFileTypes.Monitor)&&(this is XXDPFileSystem))
				{
					// Example: PreallocatedBlockCount 40 and monitor start 2 give 39 blocks, which
					// is 19968 bytes at 512 bytes per block. The message reports that size.
					long availBlockCount=PreallocatedBlockCount-Monitor.BlkNum+1;
					long availBytes=availBlockCount*MyImage.LogicalBlockSize;
					if((PreallocatedBlockCount<(Monitor.BlkNum-1))||(MyImage.NeededBlocks(dataSize)>(PreallocatedBlockCount-Monitor.BlkNum+1)))
						return informator.Set(StatusCode.FileSystemOverflow, String.Format("Monitor too big: is {0} bytes, only {1} allowed", dataSize, availBytes));
					Monitor.Data=new Images.FixedSizeBlocksImage(data);
				}

			}
			else
			{
				// TestLayout counts every queued file plus this one against the free data blocks.
				// Nothing is changed when it fails.
				if(TestLayout(dataSize)!=StatusCode.OK)
					return informator.Set(StatusCode.FileSystemOverflow, String.Format("Disk full, file \"{0}\" with {1} bytes too large", hostFileName, dataSize));

// Проверить, что такого имени в этой папке еще нет.
				string fn1, fn2;
				// The host name is split into at most 6 name and 3 extension characters. The
				// duplicate check compares both parts case-insensitively against every queued
				// file, in any directory.
				WindowsFSUtils.FileNameFromHost(hostFileName, 6, 3, out fn1, out fn2);
				for(int i=0; i<Files.Count; ++i)
				{
					DOS11File tmpFile=Files[i];
					if(StringHelpers.IsCIEQ(fn1, tmpFile.Name)&&StringHelpers.IsCIEQ(fn2, tmpFile.Extension))
						return informator.Set(StatusCode.FileSystemDuplicate, "Duplicate filename "+fn1+fn2);
				}

				DOS11File outFile=new DOS11File(this)
						{
								Name=fn1,
								Extension=fn2,
								Version="1",
								CreationDateTime=WDateTime.Convert(hostFileDate.Date)
						};

				// The year is clamped to the range the encoded date can hold; a 1965 host date,
				// for example, is stored with year 1970.
				if(outFile.CreationDateTime.Date.Year<1970)
					outFile.CreationDateTime.Date.Year=1970;
				else if(outFile.CreationDateTime.Date.Year>DOS11Date.DOS11DateOverflowYear)
					outFile.CreationDateTime.Date.Year=DOS11Date.DOS11DateOverflowYear; // System limits :(

				outFile.DataStream=new BFixedBlocksSizeStream{Type=Stream.Data, Data=new Images.FixedSizeBlocksImage(data)};

				Files.Add(outFile);
			}

			return StatusCode.OK;
		}
		/// <summary>
		/// Copies a file from another file system view into a UFD here, creating the UFD for its
		/// UIC when needed.
		/// </summary>
		public override StatusCode Put(BFile file)
		{
			// A file whose single directory is the meta or lost-and-found directory is not stored
			// as data. Meta files replace their slot and, for boot block or monitor, the stream
			// contents; lost-and-found files are accepted and dropped.
			bool isSpecialDirectory=(file.Directories.Count==1)&&(file.Directories[0].IsMetaDirectory||file.Directories[0].IsLostAndFoundDirectory);
			if(isSpecialDirectory)
			{
				if(file.Directories[0].IsMetaDirectory)
				{
					MetaFile metaFile=file as MetaFile;
					if(metaFile==null)
						throw new InvalidDataException(file.FullName);
					MyMetaFiles[(int)metaFile.Type]=metaFile;
					if(GenericHelpers.IsNotNull(metaFile.FixedDataStream))
					{
						byte[] data=metaFile.FixedDataStream.Data.ToArray();
						if(metaFile.Type==MetaFileTypes.BootBlock)
						{
							if(data.Length!=MyImage.LogicalBlockSize)
								return informator.Set(StatusCode.FileSystemFormatError, String.Format("Boot block not {0} bytes", DOS11Consts.DOS11_BLOCKSIZE));
							BootBlock.Data=new Images.FixedSizeBlocksImage(data);
						}
						else if((metaFile.Type==MetaFileTypes.Monitor)&&(this is XXDPFileSystem))
						{
							// The monitor limit here is MonitorBlocksCount, the same size Layout
							// reserves for the monitor.
							if(MyImage.NeededBlocks(data.Length)>MonitorBlocksCount())
								return informator.Set(StatusCode.FileSystemOverflow, String.Format("Monitor too big: is {0} bytes, only {1} allowed", data.Length, MonitorBlocksCount()*MyImage.LogicalBlockSize));
							Monitor.Data=new Images.FixedSizeBlocksImage(data);
						}
					}
				}
				return StatusCode.OK;
			}

			// UFD по UIC каталога; XXDP и MFD из одного блока знают только [1,1].
			string dirName="1,1";
			// Only a two-block MFD keeps several UICs. The first directory whose name is neither a
			// plain name nor [0,0] picks the target, with its brackets stripped, so "[200,200]"
			// becomes "200,200".
			if(!(this is XXDPFileSystem)&&(MFDVariety==1))
				foreach(BDirectory dir in file.Directories)
					if(UserFilesDirectory.IsNotNamedAndNotZeroZero(dir.DirectoryName))
					{
						dirName=dir.DirectoryName.TrimStart('[').TrimEnd(']');
						break;
					}
			// Remembering the count lets a newly created UFD be removed again when the file is
			// refused, so a failed Put leaves the MFD as it was.
			int dirsCount=MFD.Directories.Count;
			DOSUfd ufd=(DOSUfd)MFD.SearchOrAddDirectory(this, dirName);
			// Each UIC, [1,1] too (Layout adds it), has a group of 4 words in the one MFD2 block.
			if((MFD.Directories.Count>dirsCount)&&(MFD.Directories.Count+(MFD.Directories.Exists(d => StringHelpers.IsCIEQ(d.SimpleDirectoryName, "1,1")) ? 0 : 1)>(MyImage.LogicalBlockSize/2-1)/4))
			{
				MFD.Directories.Remove(ufd);
				return informator.Set(StatusCode.FileSystemOverflow, String.Format("Directory full, no room in the MFD for UIC {0}, file \"{1}\" refused", ufd.DirectoryName, file.FullName));
			}

			string fn1, fn2;
			WindowsFSUtils.FileNameFromHost(file.FileName, 6, 3, out fn1, out fn2);
			foreach(BFile tmpFile in ufd.Files)
				if(StringHelpers.IsCIEQ(fn1, tmpFile.Name)&&StringHelpers.IsCIEQ(fn2, tmpFile.Extension))
					return informator.Set(StatusCode.FileSystemDuplicate, "Duplicate filename "+ufd.DirectoryName+fn1+fn2);

			BFileStream stream=file.GetStream(Stream.Data);
			// A file without a data stream becomes an empty file, and Layout still gives it one
			// block.
			byte[] fileData=GenericHelpers.IsNotNull(stream) ? stream.Data.ToArray() : new byte[0];
			if(TestLayout(fileData.Length, ufd)!=StatusCode.OK)
			{
				if(MFD.Directories.Count>dirsCount)
					MFD.Directories.Remove(ufd);
				return informator.Set(StatusCode.FileSystemOverflow, String.Format("Disk full, file \"{0}\" with {1} bytes too large", file.FullName, fileData.Length));
			}

			WDateTime date=file.CreationDateTime;
			// The date is rebuilt field by field rather than shared with the source, and the
			// contiguous flag is kept only from a DOS-11 source.
			DOS11File outFile=new DOS11File(this)
					{
							Name=fn1,
							Extension=fn2,
							Version=file.Version,
							CreationDateTime=new WDateTime{Date=new WDate{Year=date.Date.Year, Month=date.Date.Month, Day=date.Date.Day}, Time=date.Time},
							IsContiguous=(file is DOS11File dosFile)&&dosFile.IsContiguous
					};
			// The protection code is copied only from DOS-11 disk or tape sources; other sources
			// keep the new file's default.
			if(file is DOS11File dosSource)
				outFile.ProtectionCode=dosSource.ProtectionCode;
			else if(file is MTDOS11File tapeSource)
				outFile.ProtectionCode=tapeSource.ProtectionCode;

			if(outFile.CreationDateTime.Date.Year<1970)
				outFile.CreationDateTime.Date.Year=1970;
			else if(outFile.CreationDateTime.Date.Year>DOS11Date.DOS11DateOverflowYear)
				outFile.CreationDateTime.Date.Year=DOS11Date.DOS11DateOverflowYear; // System limits :(

			// The file is linked into its UFD, into the UFD's file list and into Files, and all
			// three are read by Layout and RenderUFD.
			outFile.DataStream=new BFixedBlocksSizeStream{Type=Stream.Data, Data=new Images.FixedSizeBlocksImage(fileData), IsValid=true};

			outFile.Directories.Add(ufd);
			ufd.Files.Add(outFile);
			Files.Add(outFile);
			return StatusCode.OK;
		}
		/// <summary>
		/// Orders Files by the order meta file held in slot 2 of MyMetaFiles. Render sorts before
		/// Layout, so on-disk placement follows that order.
		/// </summary>
		public override void SortFiles()
		{
			FileSort.SortFiles(MyMetaFiles[2], Files);
		}
		/// <summary>
		/// Builds the whole image from the in-memory lists: layout first, then a size check, then
		/// the image is zeroed and each structure is written.
		/// </summary>
		public override StatusCode Render()
		{
			SortFiles();

			if(Layout()!=StatusCode.OK)
				return informator.ErrorCode;

			// FSBlocksCount exceeds the image when a system block of the layout lies beyond it; an
			// MFD2 at block 600, for example, needs 601 blocks and is refused on a 500-block
			// image.
			if(FSBlocksCount>BlocksCount)
				return informator.Set(StatusCode.FileSystemOverflow, String.Format("Image only {0} blocks large, filesystem needs {1}.", BlocksCount, FSBlocksCount));

			// Zeroing first matters: unused UFD slots must read as zero, because ParseUFD skips a
			// slot whose first word is 0. Free blocks and unwritten words also stay zero.
			MyImage.Bytes.Set(0);
			RenderMultiBlock(BootBlock);
			if(this is XXDPFileSystem)
				RenderMultiBlock(Monitor);
			// The bitmap is written from Bitmap.Used after Layout has flagged every block.
			// RenderUFD writes each linked file's chain links, and RenderFileData then fills the
			// data around those link words.
			RenderBitmap();
			RenderMFD();
			RenderUFD();
			for(int i=0; i<Files.Count; ++i)
				RenderFileData(Files[i]);

			return StatusCode.OK;
		}
		/// <summary>
		/// This layout needs no patching, so both Patch and UnPatch return OK.
		/// </summary>
		public override StatusCode Patch()
		{
			return StatusCode.OK;
		}
		public override StatusCode UnPatch()
		{
			return StatusCode.OK;
		}
		public override bool IsWideListingNeeded
		{
			get { return false; }
		}
		/// <summary>
		/// Writes one line per volume block: its number, its byte offset in hex and octal, and the
		/// structures that claim it. A bitmap mismatch note and a used/free total follow.
		/// </summary>
		public override void DiagDir(TextWriter stream)
		{
			StringBuilder blockUsage=new StringBuilder();
			StringBuilder info=new StringBuilder();

			stream.WriteLine(String.Format("Filesystem has {0} blocks, usage:", VolumeBlocksCount));
			// Column width is the digit count of BlocksCount, for example 4 for 2000 blocks. The
			// prefix adds 26 for the fixed text " @ 0x…… = #……..:  " so continuation lines line up
			// under the description.
			int blkDigits=(int)(Math.Ceiling(Math.Log10(BlocksCount)));
			String formatLine="{0,"+blkDigits+"}";
			string prefix=new String(' ', 26+blkDigits);

			for(UInt16 i=0; i<VolumeBlocksCount; ++i)
			{
				blockUsage.Clear();
				string bootBlock=String.Empty;
				string monitor=string.Empty;
				string mfdFile=String.Empty;
				info.Clear();
				// Boot and monitor text is held back rather than appended at once. If a UFD,
				// bitmap or file also claims the block, the held text is written first on its own
				// line, and the later claim continues on an indented line.
				if(i==BootBlock.BlkNum)
					bootBlock=" BOOTBLOCK \""+MetaFiles.Get(MetaFileTypes.BootBlock).FullName+"\"";
				else if((this is XXDPFileSystem)&&(Monitor.BlkNum<=i)&&(i<(Monitor.BlkNum+Monitor.BlkCount)))
					monitor=String.Format(" MONITOR \"{0}\" - {1}/{2}", MetaFiles.Get(MetaFileTypes.Monitor).FullName, i-Monitor.BlkNum, Monitor.BlkCount);
				else
				{
					// found starts true and is cleared by the first structure that claims the
					// block. Later categories are then skipped, so a block appears under MFD, UFD,
					// bitmap or files but not under several of these.
					bool found=true;
					for(int j=0; j<MFDBlockList.BlockNums.Count; ++j)
						if(MFDBlockList.BlockNums[j]==i)
						{
							found=false;
							mfdFile=String.Format(" MFD - {0}/{1}", j, MFDBlockList.BlockNums.Count);
						}

					if(found)
					{
						int outaddCount=0;
						foreach(DOSUfd ufd in GenericHelpers.MyCast<DOSUfd>(MFD.Directories))
						{
							DOS11BlockList uFDBlockList=ufd.UFDBlockList;
							for(int j=0; j<uFDBlockList.Count; ++j)
								if(uFDBlockList.BlockNums[j]==i)
								{
									found=false;
									if(StringHelpers.IsNotNullOrEmpty(bootBlock))
									{
										blockUsage.AppendLine(bootBlock);
										blockUsage.Append(prefix);
										bootBlock=String.Empty;
									}
									if(StringHelpers.IsNotNullOrEmpty(monitor))
									{
										blockUsage.AppendLine(monitor);
										blockUsage.Append(prefix);
										monitor=string.Empty;
									}
									if(StringHelpers.IsNotNullOrEmpty(mfdFile))
									{
										blockUsage.AppendLine(mfdFile);
										blockUsage.Append(prefix);
										mfdFile=string.Empty;
									}
									// outaddCount allows five UFD entries per line: after the
									// fifth it becomes -1, and the next entry starts a new
									// indented line. The count runs across all UFDs.
									if(outaddCount<0)
									{
										outaddCount=0;
										blockUsage.AppendLine();
										blockUsage.Append(prefix);
									}
									blockUsage.Append(String.Format(" UFD {0} - {1}/{2}", (ufd.DirectoryName+"    ").Substring(0, 9), j, uFDBlockList.Count));
									++outaddCount;
									if(outaddCount>=5)
										outaddCount=-1;
								}
						}
					}
					if(found) //-V3022
					{
						for(int j=0; j<Bitmap.BlockList.Count; ++j)
							if(Bitmap.BlockList.BlockNums[j]==i)
							{
								found=false;
								if(StringHelpers.IsNotNullOrEmpty(bootBlock))
								{
									blockUsage.AppendLine(bootBlock);
									blockUsage.Append(prefix);
									bootBlock=String.Empty;
								}
								if(StringHelpers.IsNotNullOrEmpty(monitor))
								{
									blockUsage.AppendLine(monitor);
									blockUsage.Append(prefix);
									monitor=string.Empty;
								}
								if(StringHelpers.IsNotNullOrEmpty(mfdFile))
								{
									blockUsage.AppendLine(mfdFile);
									blockUsage.Append(prefix);
									mfdFile=string.Empty;
								}
								blockUsage.Append(String.Format(" BITMAP - {0}/{1}", j, Bitmap.BlockList.Count));
							}

					}
					if(found) //-V3022
					{
						for(int j=0; j<Files.Count; ++j)
						{
							DOS11File file=Files[j];
							// Contiguous files are matched by range. For example, start 100 with 5
							// blocks covers 100..104, and block 102 prints as 3/5.
							if(file.IsContiguous)
							{
								UInt16 first=(UInt16)file.DataStream.BlkNum;
								UInt16 last=(UInt16)(file.DataStream.BlkNum+file.DataStream.BlkCount-1);
								if((file.DataStream.BlkNum<=i)&&(i<=last))
								{
									if(StringHelpers.IsNotNullOrEmpty(bootBlock))
									{
										blockUsage.AppendLine(bootBlock);
										blockUsage.Append(prefix);
										bootBlock=String.Empty;
									}
									if(StringHelpers.IsNotNullOrEmpty(monitor))
									{
										blockUsage.AppendLine(monitor);
										blockUsage.Append(prefix);
										monitor=string.Empty;
									}
									if(StringHelpers.IsNotNullOrEmpty(mfdFile))
									{
										blockUsage.AppendLine(mfdFile);
										blockUsage.Append(prefix);
										mfdFile=string.Empty;
									}
									blockUsage.Append(String.Format(" file #{0}: \"{1}\" - {2}/{3}", j, file.FullName, (i-first+1), file.DataStream.BlkCount));
								}
							}
							else
							{
								for(int k=0; k<file.BlockList.Count; ++k)
								{
									UInt16 blk=file.BlockList.BlockNums[k];
									// A stored block number may be in reverse form, so it is
									// converted to the physical block before the comparison.
									DOS11Helpers.ConvertReverseBlockNum(ref blk, fsInfo.Parent.HasReverseIO);
									if(blk==i)
									{
										if(StringHelpers.IsNotNullOrEmpty(bootBlock))
										{
											blockUsage.AppendLine(bootBlock);
											blockUsage.Append(prefix);
											bootBlock=String.Empty;
										}
										if(StringHelpers.IsNotNullOrEmpty(monitor))
										{
											blockUsage.AppendLine(monitor);
											blockUsage.Append(prefix);
											monitor=string.Empty;
										}
										if(StringHelpers.IsNotNullOrEmpty(mfdFile))
										{
											blockUsage.AppendLine(mfdFile);
											blockUsage.Append(prefix);
											mfdFile=string.Empty;
										}
										string filename="\""+file.FullName+"\"";
										blockUsage.Append(String.Format(" file #{0}: {1,-21} - {2}/{3}", j, filename, k+1, file.BlockList.Count));
									}
								}
							}
						}
					}
				}
				// Any held boot, monitor or MFD text not yet flushed is appended here, each on its
				// own line.
				if(StringHelpers.IsNotNullOrEmpty(bootBlock))
					blockUsage.Append(bootBlock);
				if(StringHelpers.IsNotNullOrEmpty(monitor))
				{
					if(StringHelpers.IsNotNullOrEmpty(bootBlock))
					{
						blockUsage.AppendLine();
						blockUsage.Append(prefix);
					}

					blockUsage.Append(monitor);
				}
				if(StringHelpers.IsNotNullOrEmpty(mfdFile))
				{
					if(StringHelpers.IsNotNullOrEmpty(bootBlock)||StringHelpers.IsNotNullOrEmpty(monitor))
					{
						blockUsage.AppendLine();
						blockUsage.Append(prefix);
					}

					blockUsage.Append(mfdFile);
				}

				// Compares the flag set while parsing structures with the bit read from the
				// on-disk bitmap, and reports any disagreement.
				bool bitvalue=Bitmap.Used[i];
				bool bitmapline=Bitmap.UsedAsBitMap[i];
				if(bitvalue!=bitmapline)
				{
					String vs=bitmapline?"USED":"NOT USED";
					blockUsage.Append(" Bitmap mismatch, marked as "+vs+"!");
				}
				UInt32 posval=(UInt32)(i*MyImage.LogicalBlockSize);
				if(bitvalue)
					stream.WriteLine(String.Format("{0} @ 0x{1:X6} = #{2,8}:  {3}", String.Format(formatLine, i), posval, Convert.ToString(posval, 8), blockUsage));
				else
				{
					// For a free block, the first word is shown as "->n" when it is a number below
					// BlocksCount.
					UInt16 free=MyImage.BlkGetWordByWordOffset(i, 0);
					if(free<BlocksCount)
						stream.WriteLine(String.Format("{0} @ 0x{1:X6} = #{2,8}:   free (->{3})", String.Format(formatLine, i), posval, Convert.ToString(posval, 8), String.Format(formatLine, free)));
					else
						stream.WriteLine(String.Format("{0} @ 0x{1:X6} = #{2,8}:   free", String.Format(formatLine, i), posval, Convert.ToString(posval, 8)));
				}
			}

			// The total comes from the bits as stored in the map blocks, not from Bitmap.Used.
			uint blkUsed=BitmapUsedBlocksCount();
			stream.WriteLine(String.Format("Blocks marked as \"used\" in bitmap: {0}. Free: {1} - {2} = {3}.\n", blkUsed, VolumeBlocksCount, blkUsed, VolumeBlocksCount-blkUsed));
		}
		/// <summary>
		/// Prints the block map, then a listing for each non-meta UFD that has a name or files,
		/// headed by today's date and followed by block and file totals.
		/// </summary>
		public override void Dir(TextWriter stream)
		{
			DiagDir(stream);

			stream.WriteLine();
			foreach(DOSUfd ufd in GenericHelpers.MyCast<DOSUfd>(MFD.Directories))
			{
				if(!ufd.IsMetaDirectory)
				{
					if(StringHelpers.IsNotNullOrEmpty(ufd.SimpleDirectoryName)||(ufd.Files.Count>0))
					{
						long blockCount=0;
						int fileCount=0;

						stream.WriteLine();
						stream.WriteLine("DIRECTORY "+ufd.DirectoryName);
						stream.WriteLine();
						stream.WriteLine(DateTime.Now.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture).ToUpperInvariant());
						stream.WriteLine();
						for(int i=0; i<ufd.Files.Count; ++i)
						{
							DOS11File file=(DOS11File)ufd.Files[i];
							// The block total adds DataStream.BlkCount, as read from the entry or
							// set by Layout, while each line comes from DirectoryEntryAsText.
							blockCount+=file.DataStream.BlkCount;
							++fileCount;
							stream.WriteLine(DirectoryEntryAsText(file)??"");
						}
						stream.WriteLine();
						stream.WriteLine(String.Format("TOTL BLKS: {0,5}", blockCount));
						stream.WriteLine(String.Format("TOTL FILES:{0,5}", fileCount));
					}
				}
			}
			stream.WriteLine();
		}
		/// <summary>
		/// The host name is the trimmed name plus the trimmed extension, which keeps its leading
		/// dot from parsing. An empty name becomes "_", and CheckSpecialNames adjusts names the
		/// host reserves.
		/// </summary>
		public override String ToHostFileName(BFile file, String streamName)
		{
			String fn=WindowsFSUtils.CheckSpecialNames(file.Name.Trim());
			String ext=file.Extension.Trim();

			if(fn.Length==0)
				fn="_";

			return fn+ext;
		}
		public override String FromHostFileName(String hostFileName, out String fileName, out String fileExtension)
		{
			return WindowsFSUtils.FileNameFromHost(hostFileName, 6, 3, out fileName, out fileExtension);
		}
		public override String[] FileOrder()
		{
			return DOS11Consts.DOS11FileOrder;
		}
		#endregion
		#region Protected
		// частный класс структуры диска.
		protected virtual DOS11FSInfo fsInfo { get; set; }

		// описание физических параметров устройства.
		protected BlockDeviceInfo deviceInfo;

		// начало и конец списков блоков распрделения.
		// также конец системного пространства - начало блоков с файлами.
		protected UInt16 PreallocatedBlockCount;
		// Фактор чередования (для совместимости).
		protected UInt16 Interleave;

		/* уточнение типа ufd, можно быть DOS_blocknum == 0.*/
		protected UInt16 MFDVariety;

		/*
		 * Адреса файлов с информацией о бэд-блоках.
		 */
		protected DiskAddr BADSectorFileSD;
		/// <summary>
		/// The bad-sector file addresses are declared here; the code shown neither reads nor writes
		/// them.
		/// </summary>
		protected DiskAddr BADSectorFileDD;

		// Сразу описываем файлы, соответствующие блокам dos
		protected BFixedBlocksSizeStream BootBlock ;
		/// <summary>
		/// Monitor holds the XXDP monitor area. It is listed, offered as a meta file and rendered
		/// only when the instance is an XXDPFileSystem.
		/// </summary>
		protected BFixedBlocksSizeStream Monitor;

		// список блоков битмапа.
		protected DOS11BitMapList Bitmap;
		// список блоков первого master file directory.
		protected DOS11BlockList MFDBlockList;

		// диагностика
		protected BlocksInfo BlockDesc;

		// Blocks the layout needs: up to its highest system block.
		protected long FSBlocksCount;

		/// <summary>
		/// A UFD together with the chain of blocks that holds its entries. UFDEntryWordCount is
		/// read from the MFD2 group while parsing and sets the entry stride in ParseUFD; rendering
		/// uses the constant word count.
		/// </summary>
		protected class DOSUfd: UserFilesDirectory
		{
			public DOS11BlockList UFDBlockList=new DOS11BlockList();
			// количество слов данных под длину 
			public int UFDEntryWordCount=DOS11Consts.DOS11_UFD_ENTRY_WORDCOUNT;

			public DOSUfd(BFileSystem parent)
					: base(parent) {}
			public DOSUfd(BFileSystem parent, UIC uic)
					: base(parent, uic) {}
			public DOSUfd(BFileSystem parent, String directoryName)
					: base(parent, directoryName) {}
		};
		/// <summary>
		/// Root whose Directories are the UFDs. After Layout, index 0 is [1,1], and RenderMFD and
		/// RenderVolumeInfo rely on that.
		/// </summary>
		protected DOSUfd MFD; // в старых системах - два блока.

		// список файлов
		protected List<DOS11File> Files;
		#endregion
		#region Protected
		#region Accessors
		/// <summary>
		/// The base Image is cast on every access, and the cast throws if it holds another kind of
		/// image.
		/// </summary>
		protected Images.FixedSizeBlocksImageOverSized MyImage
		{
			get { return (Images.FixedSizeBlocksImageOverSized)Image; }
		}

		/// <summary>
		/// Capped at 65535 because block numbers are 16-bit words; 40 MB at 512 bytes per block,
		/// for example, would give 81920 and is reported as 65535.
		/// </summary>
		protected Int64 BlocksCount
		{
			// Whole blocks only: a part block at the end of the image (RX01: 500.5 blocks) holds no DOS-11 block.
			get { return MyImage.UsableLength/MyImage.LogicalBlockSize>65535 ? 65535 : MyImage.UsableLength/MyImage.LogicalBlockSize;}
		}

		// Blocks of the volume: the image, but no more than the layout says (it may exceed the image, TU58 rows
		// say 988, or be unknown, -1).
		protected Int64 VolumeBlocksCount
		{
			// Example: a layout of 988 blocks on a 1000-block image gives 988. A layout of 0, -1
			// or more than the image gives the image's count.
			get { return (fsInfo.BlockCount>0)&&(fsInfo.BlockCount<BlocksCount) ? fsInfo.BlockCount : BlocksCount; }
		}

		#endregion

		#region Helpers
		/// <summary>
		/// Follows a chain of linked blocks from start, appending each number as stored (possibly
		/// in reverse form) to bl. A normal block keeps its link in word 0, a reversed block at
		/// word offset 0xFF. A zero link ends the chain.
		/// </summary>
		protected StatusCode GetBlockList(DOS11BlockList bl, UInt16 start)
		{
			UInt16 block0=start;
			UInt16 numchecked=0;

			bool isok;
			do
			{
				UInt16 tmpVal=block0;
				byte intraOffset=0;
				if(DOS11Helpers.ConvertReverseBlockNum(ref tmpVal, fsInfo.Parent.HasReverseIO))
					intraOffset=0xFF;

				// A number beyond the image ends the walk with an error, and bl keeps the blocks
				// read so far.
				isok=tmpVal<BlocksCount; // Блок с таким номером существует?
				if(!isok)
					break;

				bl.BlockNums.Add(block0);
				++numchecked;

				block0=MyImage.BlkGetWordByWordOffset(tmpVal, intraOffset);
			}
			while(numchecked<BlocksCount && block0!=0); // a chain longer than the volume loops

			if(isok && block0!=0)
				return informator.Set(StatusCode.FileSystemFormatError, "DOS11_blocklist_get(): block list too long or recursion");
			if(!isok)
				return informator.Set(StatusCode.FileSystemFormatError, "DOS11_blocklist_get(): block num too high");
			return StatusCode.OK;
		}

		/// <summary>
		/// Writes the links for bl: each block's link word gets the next stored number, and the
		/// last gets 0, which GetBlockList reads as the end. For example, [10,11,15] writes 10→11,
		/// 11→15 and 15→0. Only link words are touched.
		/// </summary>
		protected void SetBlockList(DOS11BlockList bl)
		{
			for(int i=0; i<bl.Count; ++i)
			{
				// A block written in reverse (TU56) keeps its link in the last word.
				UInt16 blk=bl.BlockNums[i];
				byte linkOffset=DOS11Helpers.ConvertReverseBlockNum(ref blk, fsInfo.Parent.HasReverseIO) ? (byte)0xFF : (byte)0;
				MyImage.BlkPutWordByWordOffset(blk, linkOffset, i<bl.Count-1 ? bl.BlockNums[i+1] : (UInt16)0);
			}
		}

		/// <summary>
		/// Counts set bits over the maps as written on disk, using each map's own word count from
		/// word 2; a full word 0xFFFF adds 16 at once. Bits past the volume's end are counted if
		/// they are set.
		/// </summary>
		protected UInt32 BitmapUsedBlocksCount()
		{
			UInt32 blkUsed=0;
			for(int i=0; i<Bitmap.BlockList.Count; ++i)
			{
				UInt16 blk=Bitmap.BlockList.BlockNums[i];
				UInt16 lines=MyImage.BlkGetWordByWordOffset(blk, 2);
				for(int j=0; j<lines; ++j)
				{
					UInt16 val=MyImage.BlkGetWordByWordOffset(blk, (byte)(j+4));
					if(val==0xFFFF) {blkUsed+=16; continue;}
					for(int k=0; k<16; ++k)
					{
						if((val&(1<<k))!=0)
							++blkUsed;
					}
				}
			}
			return blkUsed;
		}

		/// <summary>
		/// A zero BlockCount in the layout is taken as the whole image. Overrides may derive more
		/// fields, and a non-OK result makes the constructor report a format error.
		/// </summary>
		protected virtual StatusCode RecalcFSInfo()
		{
			if(fsInfo.BlockCount==0)
				fsInfo.BlockCount=BlocksCount;
			return StatusCode.OK;
		}

		/// <summary>
		/// A file counts as changed when any block in its BlockList is flagged in ChangedData, and
		/// the scan stops at the first hit. Only BlockList is checked, and without ChangedData
		/// every file is left unchanged.
		/// </summary>
		protected void MarkFilesAsChanged()
		{
			for(int i=0; i<Files.Count; ++i)
			{
				DOS11File file=Files[i];
				file.IsChanged=false;
				if(GenericHelpers.IsNotNull(ChangedData))
				{
					for(int j=0; !file.IsChanged&&(j<file.BlockList.Count); ++j)
					{
						UInt16 blk=file.BlockList.BlockNums[j];
						DOS11Helpers.ConvertReverseBlockNum(ref blk, fsInfo.Parent.HasReverseIO);
						if(blk<BlocksCount)
							file.IsChanged|=ChangedData.Get(blk);
						else
							informator.Error(String.Format("Block {0} in file description list too high - max num is {1}", blk, BlocksCount), null);
					}
				}
			}
		}

// Can a file of this size go into UFD ufd? Blocks are counted as Layout lays them out.
		protected StatusCode TestLayout(int dataSize, DOSUfd ufd=null)
		{
			// Counting matches Layout: contiguous files need NeededBlocks, linked files need
			// NeededLinkedBlocks because each block gives two bytes to the link, and every file
			// takes at least one block.
			UInt16 entriesPerBlock=CurrentUFDEntriesPerBlock();
			long neededblocks=0;

			for(int i=0; i<Files.Count; ++i)
			{
DOS11File f=Files[i];
long fileblocks=Math.Max(1, f.IsContiguous ? MyImage.NeededBlocks(f.DataStream.Data.Length) : MyImage.NeededLinkedBlocks(f.DataStream.Data.Length));
neededblocks+=fileblocks;
			}
			// The new file is counted as linked, whatever form it is later stored in.
			neededblocks+=Math.Max(1, MyImage.NeededLinkedBlocks(dataSize));

			// Example: 4800 volume blocks with 40 preallocated leave 4760. An MFD2 and two bitmap
			// blocks placed after block 40 bring that down to 4757.
			long availableblocks=VolumeBlocksCount-PreallocatedBlockCount;
			// MFD2 and bitmap blocks past the preallocated area (RK05: at the volume's end) are not free either.
			if((MFDVariety==1)&&(fsInfo.MFD2>=PreallocatedBlockCount)&&(fsInfo.MFD2<VolumeBlocksCount))
				--availableblocks;
			for(long blk=fsInfo.BitmapFirstBlockN; blk<fsInfo.BitmapFirstBlockN+fsInfo.BitmapsBlocksCount; ++blk)
				if((blk>=PreallocatedBlockCount)&&(blk<VolumeBlocksCount))
					--availableblocks;

			// Every UIC's UFD takes free blocks; [1,1] only those past its preallocated blocks.
			foreach(DOSUfd dir in GenericHelpers.MyCast<DOSUfd>(MFD.Directories))
				if(!dir.IsSpecialDirectory)
				{
					// UFD blocks are rounded up. With 28 entries per block (512-byte blocks,
					// 9-word entries), 29 files need 2 blocks; the target UFD counts one extra
					// entry for the new file.
					long ufdBlocks=Math.Max(1, (dir.Files.Count+(dir==ufd ? 1 : 0)+entriesPerBlock-1)/entriesPerBlock);
					// [1,1] is charged only for blocks beyond its preallocated UFD blocks; needing
					// 3 with 2 preallocated, for example, costs 1.
					neededblocks+=StringHelpers.IsCIEQ(dir.SimpleDirectoryName, "1,1") ? Math.Max(0, ufdBlocks-fsInfo.UFDBlocksCount) : ufdBlocks;
				}

			if(neededblocks>availableblocks)
				return informator.Set(StatusCode.FileSystemOverflow, "DOS11_filesystem_layout_test");
			return StatusCode.OK;
		}

		// Blocks of the XXDP monitor: from its first block up to the end of the system area (TU56: up to the MFD).
		protected long MonitorBlocksCount()
		{
			// Counts back from the end of the preallocated area, subtracting the bitmap blocks,
			// the preallocated UFD blocks, 2, and one more when an MFD2 exists. An MFD1 after the
			// monitor start cuts the count to end before it; monitor at 2 and MFD1 at 30, for
			// example, allow at most 28.
			long firstDataBlock=PreallocatedBlockCount-fsInfo.BitmapsBlocksCount-fsInfo.UFDBlocksCount-2;
			if(fsInfo.MFD2>0)
				--firstDataBlock;
			if(fsInfo.MFD1>Monitor.BlkNum)
				firstDataBlock=Math.Min(firstDataBlock, fsInfo.MFD1-Monitor.BlkNum);
			return firstDataBlock;
		}

		// Marks a system block used; a block past the image only raises FSBlocksCount.
		void LayoutSystemBlock(long blk)
		{
			// The Used flag is set only for blocks inside the image, so indexing stays within the
			// list Init sized.
			if(blk<BlocksCount)
				Bitmap.Used[(int)blk]=true;
			FSBlocksCount=Math.Max(FSBlocksCount, blk+1);
		}

		// Next block of a linked file: Interleave blocks after the previous one, forward to the end of
		// the volume, then (reverse I/O) backward as negative block numbers, then around again.
		bool LayoutLinkedBlock(ref long pos, ref bool reverse, out UInt16 blk)
		{
			// Four turns let the search run forward from pos, backward from the end, forward from
			// the first data block and once more; false means no free data block was found. The
			// block search never goes below PreallocatedBlockCount.
			for(int turn=0; turn<4; ++turn)
			{
				if(!reverse)
				{
					for(long b=pos; b<VolumeBlocksCount; ++b)
						if(!Bitmap.Used[(int)b])
						{
							Bitmap.Used[(int)b]=true;
							// Skipping Interleave blocks spaces a file's successive blocks; with
							// interleave 4, for example, a block taken at 100 makes the next
							// search start at 104.
							pos=b+Interleave;
							blk=(UInt16)b;
							return true;
						}
					// Without reverse I/O, the search wraps to the first data block instead of
					// turning backward.
					reverse=fsInfo.Parent.HasReverseIO;
					pos=reverse ? VolumeBlocksCount-1 : PreallocatedBlockCount;
				}
				else
				{
					for(long b=Math.Min(pos, VolumeBlocksCount-1); b>=PreallocatedBlockCount; --b)
						if(!Bitmap.Used[(int)b])
						{
							Bitmap.Used[(int)b]=true;
							pos=b-Interleave;
							// Reverse blocks are returned as 0x10000-b, the 16-bit negative of the
							// block number; block 700, for example, becomes 64836.
							blk=(UInt16)(0x10000-b);
							return true;
						}
					reverse=false;
					pos=PreallocatedBlockCount;
				}
			}
			blk=0;
			return false;
		}

		/// <summary>
		/// Assigns every block from scratch. It clears Used, reserves the fixed system blocks from
		/// the layout description, allocates UFD blocks, then file blocks in Files order. On
		/// failure the lists are left partly filled and the error is set in informator.
		/// </summary>
		protected StatusCode Layout()
		{
			UInt16 entriesPerBlock=CurrentUFDEntriesPerBlock();
			for(int i=0; i<BlocksCount; ++i)
				Bitmap.Used[i]=false;
			FSBlocksCount=PreallocatedBlockCount;

			// Системная область по описанию устройства.
			MFDBlockList.BlockNums.Clear();
			MFDBlockList.BlockNums.Add(fsInfo.MFD1);
			if(MFDVariety==1)
				MFDBlockList.BlockNums.Add((UInt16)fsInfo.MFD2);
			Bitmap.BlockList.BlockNums.Clear();
			for(int i=0; i<fsInfo.BitmapsBlocksCount; ++i)
				Bitmap.BlockList.BlockNums.Add((UInt16)(fsInfo.BitmapFirstBlockN+i));
			// [1,1] takes the preallocated UFD blocks and comes first in the MFD.
			DOSUfd firstUfd=(DOSUfd)MFD.SearchOrAddDirectory(this, "1,1");
			// Moving [1,1] to index 0 is what RenderMFD relies on when it writes the first UFD's
			// blocks.
			MFD.Directories.Remove(firstUfd);
			MFD.Directories.Insert(0, firstUfd);
			firstUfd.UFDBlockList.BlockNums.Clear();
			for(int i=0; i<fsInfo.UFDBlocksCount; ++i)
				firstUfd.UFDBlockList.BlockNums.Add((UInt16)(fsInfo.UFDFirstBlockN+i));

			// System blocks are reserved before any UFD or file allocation, so those allocations
			// can never take them.
			LayoutSystemBlock(BootBlock.BlkNum);
			foreach(UInt16 blk in MFDBlockList.BlockNums)
				LayoutSystemBlock(blk);
			foreach(UInt16 blk in Bitmap.BlockList.BlockNums)
				LayoutSystemBlock(blk);
			foreach(UInt16 blk in firstUfd.UFDBlockList.BlockNums)
				LayoutSystemBlock(blk);
			if(this is XXDPFileSystem)
			{
				Monitor.BlkCount=MonitorBlocksCount();
				for(long i=Monitor.BlkNum; i<Monitor.BlkNum+Monitor.BlkCount; ++i)
					LayoutSystemBlock(i);
			}

			// UFDs of the other UICs (DOS-11 only), and [1,1] past its preallocated blocks, take free blocks.
			foreach(DOSUfd ufd in GenericHelpers.MyCast<DOSUfd>(MFD.Directories))
			{
				if(ufd.IsSpecialDirectory)
					continue;
				if(ufd!=firstUfd)
					ufd.UFDBlockList.BlockNums.Clear();
				long pos=PreallocatedBlockCount;
				bool reverse=false;
				// The loop starts at the current Count, so [1,1] keeps its preallocated blocks and
				// gets more only when its files overflow them. A block found in the reverse pass
				// is treated as disk full for a UFD.
				for(int i=ufd.UFDBlockList.Count; i<Math.Max(1, (ufd.Files.Count+entriesPerBlock-1)/entriesPerBlock); ++i)
				{
					UInt16 blk;
					if(!LayoutLinkedBlock(ref pos, ref reverse, out blk)||reverse)
						return informator.Set(StatusCode.FileSystemOverflow, "Disk full, no block for UFD "+ufd.DirectoryName);
					ufd.UFDBlockList.BlockNums.Add(blk);
				}
			}

			// Файлы: непрерывные - первым подходящим участком, связные - с чередованием.
			for(int i=0; i<Files.Count; ++i)
			{
				DOS11File file=Files[i];
				file.BlockList.BlockNums.Clear();
				// First fit: scanning from the first data block, the run count restarts after each
				// used block. With 40 preallocated, block 41 used and 3 needed, for example, the
				// run found is 42..44.
				if(file.IsContiguous)
				{
					long count=Math.Max(1, MyImage.NeededBlocks(file.DataStream.Data.Length));
					long start=PreallocatedBlockCount;
					long run=0;
					for(long b=PreallocatedBlockCount; (run<count)&&(b<VolumeBlocksCount); ++b)
					{
						if(Bitmap.Used[(int)b])
						{
							run=0;
							start=b+1;
						}
						else
							++run;
					}
					if(run<count)
						return informator.Set(StatusCode.FileSystemOverflow, String.Format("Disk full, no {0} contiguous blocks for file \"{1}\"", count, file.FullName));
					for(long b=start; b<start+count; ++b)
						Bitmap.Used[(int)b]=true;
					file.DataStream.BlkNum=start;
					file.DataStream.BlkCount=count;
				}
				else
				{
					long count=Math.Max(1, MyImage.NeededLinkedBlocks(file.DataStream.Data.Length));
					long pos=PreallocatedBlockCount;
					bool reverse=false;
					for(long j=0; j<count; ++j)
					{
						UInt16 blk;
						if(!LayoutLinkedBlock(ref pos, ref reverse, out blk))
							return informator.Set(StatusCode.FileSystemOverflow, String.Format("Disk full, file \"{0}\" with {1} bytes too large", file.FullName, file.DataStream.Data.Length));
						file.BlockList.BlockNums.Add(blk);
					}
					// BlkNum of a linked file is its first stored number, which may be in reverse
					// form.
					file.DataStream.BlkNum=file.BlockList.BlockNums[0];
					file.DataStream.BlkCount=count;
				}
			}
			return StatusCode.OK;
		}
		#endregion
		#region Render
		void RenderMetaInfo(MetaFile outFile)
		{
			// Lists each file as File[i]=full name, in the current Files order.
			List<string> outline=new List<string>(Files.Count);
			for(int i=0; i<Files.Count; ++i)
			{
				DOS11File file=Files[i];
				outline.Add(String.Format("File[{0}]={1}", i, file.FullName));
			}

			outFile.TextStream=new BTextStream{Type=Stream.Text};
			outFile.TextStream.Data.Add(outline);
			outFile.TextStream.IsValid=true;
		}

		protected void RenderOrderInfo(MetaFile outFile)
		{
			// One full name per line in the current Files order; a null name gives an empty line.
			List<String> outline=new List<String>(Files.Count);
			for(int i=0; i<Files.Count; ++i)
			{
				DOS11File file=Files[i];
				outline.Add(file.FullName??"");
			}

			outFile.TextStream=new BTextStream{Type=Stream.Text};
			outFile.TextStream.Data.Add(outline);
			outFile.TextStream.IsValid=true;
		}

		/// <summary>
		/// Writes a key=value description of the layout. One commented line per file follows with
		/// its size and start block; linked files also list their physical blocks eight per line.
		/// The block usage from BlockDesc comes last.
		/// </summary>
		protected void RenderVolumeInfo(MetaFile outFile)
		{
			List<String> outline=new List<String>(Files.Count);

			outline.Add("# "+outFile.FileName+" - info about DOS11 volume on "+deviceInfo.DeviceName+" device.");
			outline.Add("# Produced by DOS11FileSystem");
			outline.Add(String.Empty);
			outline.Add("# Blocks on device");
			outline.Add(String.Format("nblockcount={0}", BlocksCount));
			if(BlocksCount!=fsInfo.BlockCount)
				outline.Add(String.Format("# But DOS11 doc says {0}", fsInfo.BlockCount));
			if(this is XXDPFileSystem)
				outline.Add(String.Format("prealloc_blocks_num={0}", fsInfo.PreallocatedBlocks));
			outline.Add(String.Format("interleave={0}", fsInfo.Interleave));
			outline.Add(String.Format("boot_block={0}", fsInfo.BootBlockN));
			if(this is XXDPFileSystem)
				outline.Add(String.Format("monitor_block={0}", fsInfo.MonitorFirstBlock));
			outline.Add(String.Empty);
			// The variety text follows the sign of MFD2, as Init does, but mfd2 is written only
			// when it is greater than zero.
			String variety=fsInfo.MFD2<0?"Var2: MFD1/2":"Var1: MFD1+MFD2";
			outline.Add("# Master File Directory "+variety);
			outline.Add(String.Format("mfd1={0}", fsInfo.MFD1));
			if(fsInfo.MFD2>0)
				outline.Add(String.Format("mfd2={0}", fsInfo.MFD2));
			outline.Add(String.Empty);
			outline.Add("# Bitmap of used blocks:");
			outline.Add(String.Format("bitmap_block_1={0}", Bitmap.BlockList.BlockNums[0]));
			outline.Add(String.Format("bitmaps_num={0}", Bitmap.BlockList.Count));
			if(this is XXDPFileSystem)
			{
				outline.Add(String.Empty);
				outline.Add("# User File Directory:");
				outline.Add(String.Format("ufd_block_1={0}", ((DOSUfd)MFD.Directories[0]).UFDBlockList.BlockNums[0]));
				outline.Add(String.Format("ufd_blocks_num={0}", fsInfo.UFDBlocksCount));
			}

			//-V:LE_SPACE:112
			int formatLeSp=13;
			// Names get 22 columns when the first file carries a directory name, and 13 otherwise.
			if((Files.Count>0)&&(Files[0].Directories.Count>0)&&StringHelpers.IsNotNullOrEmpty(Files[0].Directories[0].DirectoryName))
				formatLeSp=22;
			// Each pass first adds the previous file's pending last line, an empty line on the
			// first pass. Contiguous files leave their whole line pending, linked files their last
			// row of block numbers, and the final pending line is added after the loop.
			String outstr=String.Empty;
			for(int i=0; i<Files.Count; ++i)
			{
				outline.Add(outstr);
				outstr=String.Empty;
				DOS11File file=Files[i];
				String fname=(file.FullName+"                     ").Substring(0, formatLeSp);
				if(file.IsContiguous)
					outstr+=String.Format("# File {0,-4} {1} (C) Data {2,8}/{3} bytes, start block {4,6}/{5} @ 0x{6:X}", i, fname,
							file.DataStream.Data.Length, file.DataStream.Data.Length.Octal(9), file.DataStream.BlkNum, file.DataStream.BlkNum.Octal(6), (file.DataStream.BlkNum*(DOS11Consts.DOS11_BLOCKSIZE)));
				else
				{
					outline.Add(String.Format("{0}# File {1,-4} {2}     Data {3,8}/{4} bytes, start block {5,6}/{6} @ 0x{7:X}", outstr, i, fname,
							file.DataStream.Data.Length, file.DataStream.Data.Length.Octal(9), file.BlockList.BlockNums[0], file.BlockList.BlockNums[0].Octal(6), file.BlockList.BlockNums[0]*(DOS11Consts.DOS11_BLOCKSIZE)));
					outstr=String.Empty;
					for(int j=0; j<(file.BlockList.Count+7)/8; ++j)
					{
						// Rows of block numbers are indented 49 columns, and reverse-form numbers
						// are converted to physical blocks before printing.
						outstr+=String.Empty.PadRight(49, ' ');
						for(int k=0; k<8; ++k)
						{
							if(j*8+k>=file.BlockList.Count)
								break;
							UInt16 blockVal=file.BlockList.BlockNums[j*8+k];
							DOS11Helpers.ConvertReverseBlockNum(ref blockVal, fsInfo.Parent.HasReverseIO);
							outstr+=String.Format("{0,6}", blockVal);
						}

						if(j!=(file.BlockList.Count+7)/8-1)
						{
							outline.Add(outstr);
							outstr=String.Empty;
						}
					}
				}
			}
			outline.Add(outstr);

			outline.Add(String.Empty);
			BlockDesc.Render(outline, BadBlocks);

			outFile.TextStream=new BTextStream{Type=Stream.Text};
			outFile.TextStream.Data.Add(outline);
			outFile.TextStream.IsValid=true;
		}
		/// <summary>
		/// Writes a stream's bytes from its first block on; a stream without data leaves its blocks
		/// zero.
		/// </summary>
		protected void RenderMultiBlock(BFixedBlocksSizeStream stream)
		{
			if(GenericHelpers.IsNotNull(stream.Data))
				MyImage.BlkPutBytes(stream.BlkNum, 0, stream.Data.Bytes);
		}

		protected void RenderBitmap()
		{
			// Each map block gets its chain link, its 1-based map number in word 1, the words per
			// map in word 2 and the first map block in word 3. ParseBitmap checks words 2 and 3,
			// and bits for blocks past the volume stay 0.
			SetBlockList(Bitmap.BlockList);
			for(int i=0; i<Bitmap.BlockList.Count; ++i)
			{
				UInt16 blk=Bitmap.BlockList.BlockNums[i];
				MyImage.BlkPutWordByWordOffset(blk, 1, (UInt16)(i+1));
				MyImage.BlkPutWordByWordOffset(blk, 2, DOS11Consts.DOS11_BITMAP_WORDS_PER_MAP);
				MyImage.BlkPutWordByWordOffset(blk, 3, Bitmap.BlockList.BlockNums[0]);
				// Map i covers blocks 960*i..960*i+959, bit j of word k is block 960*i+16*k+j.
				for(int k=0; k<DOS11Consts.DOS11_BITMAP_WORDS_PER_MAP; ++k)
				{
					UInt16 word=0;
					for(int j=0; j<16; ++j)
					{
						long b=(i*DOS11Consts.DOS11_BITMAP_WORDS_PER_MAP+k)*16+j;
						if((b<VolumeBlocksCount)&&Bitmap.Used[(int)b])
							word|=(UInt16)(1<<j);
					}
					MyImage.BlkPutWordByWordOffset(blk, k+4, word);
				}
			}
		}

		/// <summary>
		/// Variety 1 writes MFD1 with the interleave, the first bitmap block and a zero-terminated
		/// list of bitmap blocks, then the UIC groups in MFD2. Variety 2 packs UFD, bitmap and
		/// volume parameters into single words of one block, which the packed-format branch of
		/// ParseMFD reads back.
		/// </summary>
		protected void RenderMFD()
		{
			SetBlockList(MFDBlockList);
			UInt16 MFD0BlockNum;

			DOSUfd firstUfd=(DOSUfd)MFD.Directories[0];
			if(MFDVariety==1)
			{
				MFD0BlockNum=MFDBlockList.BlockNums[0];
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 1, Interleave);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 2, Bitmap.BlockList.BlockNums[0]);
				int bitmaps_len=Bitmap.BlockList.Count;
				for(byte j=0; j<bitmaps_len; ++j)
					MyImage.BlkPutWordByWordOffset(MFD0BlockNum, (byte)(j+3), Bitmap.BlockList.BlockNums[j]);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, (byte)(bitmaps_len+3), 0);

				MFD0BlockNum=MFDBlockList.BlockNums[1];
				// Группа из 4 слов на каждый UFD: UIC ([1,1] = 0401), первый блок, 9, 0.
				int k=0;
				foreach(DOSUfd ufd in GenericHelpers.MyCast<DOSUfd>(MFD.Directories))
				{
					// UFDs with no blocks, such as the special directories Layout skips, get no
					// group and do not advance k.
					if(ufd.UFDBlockList.Count==0)
						continue;
					// The directory name is turned into a UIC and cast to the one word stored in
					// the group.
					MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 1+k, (UInt16)new UIC(ufd.SimpleDirectoryName));
					MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 2+k, ufd.UFDBlockList.BlockNums[0]);
					MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 3+k, DOS11Consts.DOS11_UFD_ENTRY_WORDCOUNT);
					MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 4+k, 0);
					k+=4;
				}
			}
			else if(MFDVariety==2)
			{
				MFD0BlockNum=MFDBlockList.BlockNums[0];
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 1, firstUfd.UFDBlockList.BlockNums[0]);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 2, (UInt16)firstUfd.UFDBlockList.BlockNums.Count);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 3, Bitmap.BlockList.BlockNums[0]);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 4, (UInt16)Bitmap.BlockList.BlockNums.Count);
				// Word 5 repeats the block's own number, and words 7 to 11 hold the volume size,
				// preallocated count, interleave and monitor start that ParseMFD compares with the
				// layout.
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 5, MFD0BlockNum);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 6, 0);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 7, (UInt16)VolumeBlocksCount);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 8, PreallocatedBlockCount);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 9, Interleave);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 10, 0);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 11, fsInfo.MonitorFirstBlock);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 12, 0);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 13, 0);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 14, 0);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 15, 0);
				MyImage.BlkPutWordByWordOffset(MFD0BlockNum, 16, 0);
			}
			else
				informator.Fatal("MFD variety must be 1 or 2", null);
		}

		/// <summary>
		/// For each UFD with blocks, its files' entries are written in Files order at a fixed
		/// stride, entry i going to block i/entriesPerBlock. With 28 per block, for example, entry
		/// 30 lands in the second block at word 1+2*9=19.
		/// </summary>
		protected void RenderUFD()
		{
			foreach(DOSUfd ufd in GenericHelpers.MyCast<DOSUfd>(MFD.Directories))
			{
				if(ufd.UFDBlockList.Count==0)
					continue;
				SetBlockList(ufd.UFDBlockList);

// Записать всю ufd.
				int i=0;
				foreach(DOS11File file in Files)
				{
					// A file is matched to a UFD by its first directory only.
					if(file.Directories[0]!=ufd)
						continue;
					UInt16 entriesPerBlock=CurrentUFDEntriesPerBlock();
					UInt16 blockInUFD=ufd.UFDBlockList.BlockNums[i/entriesPerBlock];
					int intraBlockOffset=1+(i%entriesPerBlock)*DOS11Consts.DOS11_UFD_ENTRY_WORDCOUNT; // Первое слово - адрес следующего блока.
					++i;
					// The name is split into two 3-character pieces, each encoded to one word by
					// Rad50Encode, and the extension takes a third word.
					String fileName=StringHelpers.MySubstring(file.Name, 0, 3);
					MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)intraBlockOffset, fileName.Rad50Encode());
					fileName=StringHelpers.MySubstring(file.Name, 3, 3);
					MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)(intraBlockOffset+1), fileName.Rad50Encode());
					MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)(intraBlockOffset+2), file.OnlyExtension.Rad50Encode());
					// Bit 15 of the date word flags a contiguous file. The encoded date must fit
					// in the other 15 bits, which ParseUFD recovers by masking.
					UInt16 contiguousFlag=file.IsContiguous ? (UInt16)0x8000 : (UInt16)0;
					MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)(intraBlockOffset+3), (UInt16)(MyDECOS11DOS11.DOS11Date.Encode(file.CreationDateTime.Date)|contiguousFlag));
					MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)(intraBlockOffset+4), 0);
					// Contiguous entries hold the start, count and last block. Linked entries hold
					// the first and last stored numbers and the count, and the file's chain links
					// are written at this point.
					if(file.IsContiguous)
					{
						MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)(intraBlockOffset+5), (UInt16)file.DataStream.BlkNum);
						MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)(intraBlockOffset+6), (UInt16)file.DataStream.BlkCount);
						MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)(intraBlockOffset+7), (UInt16)(file.DataStream.BlkNum+file.DataStream.BlkCount-1));
					}
					else
					{
						SetBlockList(file.BlockList);
						MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)(intraBlockOffset+5), file.BlockList.BlockNums[0]);
						MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)(intraBlockOffset+6), (UInt16)file.BlockList.BlockNums.Count);
						MyImage.BlkPutWordByWordOffset(blockInUFD, (byte)(intraBlockOffset+7), file.BlockList.BlockNums[file.BlockList.Count-1]);
					}
					// The protection code is one byte at the byte offset of the entry's ninth
					// word.
					MyImage[blockInUFD, (intraBlockOffset+8)*2]=file.ProtectionCode;
				}
			}
		}

		/// <summary>
		/// Contiguous data is written in one piece from the first block. Linked data goes in
		/// LogicalBlockSize-2 byte chunks, one per chain block, leaving the link word free. For
		/// example, 1000 bytes on 512-byte blocks are written as 510 then 490, and the rest is
		/// zero-padded.
		/// </summary>
		protected virtual void RenderFileData(DOS11File f)
		{
			byte[] data=f.DataStream.Data.ToArray();
			if(f.IsContiguous)
			{
				MyImage.BlkPutBytes(f.DataStream.BlkNum, 0, data);
				return;
			}
			uint filesize=(uint)data.Length;
			uint possize=0;
			for(UInt16 j=0; j<f.BlockList.Count; ++j)
			{
				UInt16 outBlock=f.BlockList.BlockNums[j];
				UInt16 cursize=(UInt16)(MyImage.LogicalBlockSize-2); // RS11 layouts have 128-byte blocks
				if(filesize<cursize)
					cursize=(UInt16)filesize;
				byte[] part=new byte[MyImage.LogicalBlockSize-2];
				Array.Copy(data, possize, part, 0, cursize);
				if(DOS11Helpers.ConvertReverseBlockNum(ref outBlock, fsInfo.Parent.HasReverseIO))
				{
					// Block written in reverse: data words from word 254 down to 0, link in word 255.
					byte[] reversed=new byte[part.Length];
					// Words are reversed end for end, but each word keeps its byte order; bytes
					// 0-1, for example, go to 508-509 of a 510-byte part.
					for(int k=0; k<part.Length; k+=2)
					{
						reversed[part.Length-2-k]=part[k];
						reversed[part.Length-1-k]=part[k+1];
					}
					MyImage.BlkPutBytes(outBlock, 0, reversed);
				}
				else
					MyImage.BlkPutBytes(outBlock, 2, part);
				possize+=cursize;
				filesize-=cursize;
			}
		}
		#endregion
		#region Parser
		protected void ParseMFD()
		{
			// The chain length from MFD1 chooses the format: two blocks mean variety 1, one block
			// means variety 2. A mismatch with the defined variety only gives a warning.
			GetBlockList(MFDBlockList, fsInfo.MFD1);
			if(MFDBlockList.Count==2)
			{
				if(MFDVariety!=1)
					informator.Warning(String.Format("MFD is 2 blocks, variety 1 expected, but variety {0} defined", MFDVariety), null);
				UInt16 block0=MFDBlockList.BlockNums[0];
				Bitmap.Used[block0]=true; //-V3106
				BlockDesc.Set(block0, "$MFD1", "", 0);
				// The interleave is taken from the disk, replacing the value Init set from the
				// layout.
				Interleave=MyImage.BlkGetWordByWordOffset(block0, 1);
				UInt16 blockOffset=0;
				UInt16 block2;
				// Bitmap block numbers are read from word 3 on until a zero word. A number beyond
				// the volume ends the list with a warning.
				do
				{
					block2=MyImage.BlkGetWordByWordOffset(block0, (byte)(blockOffset+3));
					if(block2>=VolumeBlocksCount)
					{
						informator.Warning(String.Format("Bitmap block number '{0}' too high, max {1}", block2, VolumeBlocksCount), null);
						break;
					}
					if(block2>0)
					{
						Bitmap.BlockList.BlockNums.Add(block2);
						Bitmap.Used[block2]=true;
						BlockDesc.Set(block2, "$BitMap", "", 0);
						++blockOffset;
					}
				}
				while(block2>0);
				block0=MFDBlockList.BlockNums[1];
				Bitmap.Used[block0]=true;
				BlockDesc.Set(block0, "$MFD2", "", 0);
				// UIC groups in MFD2 start at word 1, right after its link word.
				GetUFDs(block0, 1);
			}
			else if(MFDBlockList.Count==1)
			{
				if(MFDVariety!=2)
					informator.Warning(String.Format("MFD is 1 blocks, variety 2 expected, but variety {0} defined", MFDVariety), null);
				UInt16 block0=MFDBlockList.BlockNums[0];
				Bitmap.Used[block0]=true; //-V3106
				BlockDesc.Set(block0, "$MFD1/2", "", 0);
				// This branch matches a block whose link word is 0, whose word 1 holds the [1,1]
				// code 0401 octal and whose word 4 is 0. The UFD chain then starts at word 2, and
				// the bitmap and other parameters come from the layout description.
				if(MyImage.BlkGetWordByWordOffset(block0, 0)==0&&
						MyImage.BlkGetWordByWordOffset(block0, 1)==("00401").Octal()&&
						MyImage.BlkGetWordByWordOffset(block0, 4)==0)
				{
					GetUFD(MyImage.BlkGetWordByWordOffset(block0, 2));
					DOSUfd tDir=(DOSUfd)MFD.Directories[0];
					if(fsInfo.UFDBlocksCount!=tDir.UFDBlockList.Count)
						informator.Warning(String.Format("UFD block count is {0}, but {1} in fsInfo", tDir.UFDBlockList.Count, fsInfo.UFDBlocksCount), null);

					GetBlockList(Bitmap.BlockList, fsInfo.BitmapFirstBlockN);
					if(fsInfo.BitmapsBlocksCount!=Bitmap.BlockList.Count)
						informator.Warning(String.Format("Bitmap block count is {0}, but {1} in fsInfo", Bitmap.BlockList.Count, fsInfo.BitmapsBlocksCount), null);
					for(int i=0; i<Bitmap.BlockList.Count; ++i)
					{
						Bitmap.Used[Bitmap.BlockList.BlockNums[i]]=true;
						BlockDesc.Set(Bitmap.BlockList.BlockNums[i], "$BitMap", "", 0);
					}

					PreallocatedBlockCount=fsInfo.PreallocatedBlocks;
					Interleave=fsInfo.Interleave;
					Monitor.BlkNum=fsInfo.MonitorFirstBlock;
				}
				else
				{
					// Otherwise the block is read in the packed format that RenderMFD writes for
					// variety 2, and each word is compared with the layout description. The disk
					// values win for the preallocated count, interleave and monitor start.
					UInt16 blockval=MyImage.BlkGetWordByWordOffset(block0, 1);
					if(blockval!=0)
					{
						GetUFD(blockval);
						UInt16 blockvalb2=MyImage.BlkGetWordByWordOffset(block0, 2);
						DOSUfd tDir=(DOSUfd)MFD.Directories[0];
						if(blockvalb2!=tDir.UFDBlockList.Count)
							informator.Warning(String.Format("UFD block count is {0}, but {1} in MFD1/2", tDir.UFDBlockList.Count, blockvalb2), null); //-V525
						blockval=MyImage.BlkGetWordByWordOffset(block0, 3);
						GetBlockList(Bitmap.BlockList, blockval);
						for(int i=0; i<Bitmap.BlockList.Count; ++i)
						{
							Bitmap.Used[Bitmap.BlockList.BlockNums[i]]=true;
							BlockDesc.Set(Bitmap.BlockList.BlockNums[i], "$BitMap", "", 0);
						}
						blockvalb2=MyImage.BlkGetWordByWordOffset(block0, 4);
						if(blockvalb2!=Bitmap.BlockList.Count)
							informator.Warning(String.Format("Bitmap block count is {0}, but {1} in MFD1/2", Bitmap.BlockList.Count, blockvalb2), null);
						blockvalb2=MyImage.BlkGetWordByWordOffset(block0, 7);
						if(blockvalb2!=VolumeBlocksCount)
							informator.Warning(String.Format("Device blockcount is {0} in fsInfo, but {1} in MFD1/2", VolumeBlocksCount, blockvalb2), null);
						blockvalb2=PreallocatedBlockCount=MyImage.BlkGetWordByWordOffset(block0, 8);
						if(blockvalb2!=fsInfo.PreallocatedBlocks)
							informator.Warning(String.Format("Device preallocated blocks are {0} in fsInfo, but {1} in MFD1/2", fsInfo.PreallocatedBlocks, blockvalb2), null);
						Interleave=MyImage.BlkGetWordByWordOffset(block0, 9);
						if(Interleave!=fsInfo.Interleave)
							informator.Warning(String.Format("Device interleave is {0} in fsInfo, but {1} in MFD1/2", fsInfo.Interleave, Interleave), null);
						blockvalb2=MyImage.BlkGetWordByWordOffset(block0, 11);
						Monitor.BlkNum=blockvalb2;
						if(blockvalb2!=fsInfo.MonitorFirstBlock)
							informator.Warning(String.Format("Monitor core start is {0} in fsInfo, but {1} in MFD1/2", fsInfo.MonitorFirstBlock, blockvalb2), null);
					}
					else
					{
						// With a zero UFD pointer, the UFD and bitmap chains are followed from the
						// block numbers in the layout description instead.
						informator.Error("No MFD block found, trying access to file system with fsInfo info", null);
						GetUFD(0);
						DOSUfd tDir=(DOSUfd)MFD.Directories[0];
						tDir.UFDBlockList=new DOS11BlockList();
						GetBlockList(tDir.UFDBlockList, fsInfo.UFDFirstBlockN);
						for(int i=0; i<tDir.UFDBlockList.Count; ++i)
						{
							Bitmap.Used[tDir.UFDBlockList.BlockNums[i]]=true;
							BlockDesc.Set(tDir.UFDBlockList.BlockNums[i], "$UFD", "", 0);
						}
						if(fsInfo.UFDBlocksCount!=tDir.UFDBlockList.Count)
							informator.Warning(String.Format("UFD block count is {0}, but {1} in fsInfo", tDir.UFDBlockList.Count, fsInfo.UFDBlocksCount), null);

						GetBlockList(Bitmap.BlockList, fsInfo.BitmapFirstBlockN);
						for(int i=0; i<Bitmap.BlockList.Count; ++i)
						{
							Bitmap.Used[Bitmap.BlockList.BlockNums[i]]=true;
							BlockDesc.Set(Bitmap.BlockList.BlockNums[i], "$BitMap", "", 0);
						}
						if(fsInfo.BitmapsBlocksCount!=Bitmap.BlockList.Count)
							informator.Warning(String.Format("Bitmap block count is {0}, but {1} in fsInfo", Bitmap.BlockList.Count, fsInfo.BitmapsBlocksCount), null);

						PreallocatedBlockCount=fsInfo.PreallocatedBlocks;
						Interleave=fsInfo.Interleave;
						Monitor.BlkNum=fsInfo.MonitorFirstBlock;
					}
				}
				// The monitor is taken to fill the area from its start to the end of the
				// preallocated blocks.
				Monitor.BlkCount=(UInt16)(PreallocatedBlockCount-Monitor.BlkNum);
				informator.Warning("Position of bad block file not yet evaluated", null);
			}
			else
				informator.Fatal("Invalid block count in MFD: "+MFDBlockList.Count, null);
		}

		/// <summary>
		/// Reads 4-word groups (UIC, first UFD block, entry word count, one skipped word) until a
		/// zero UIC. Each group adds a UFD and flags its chain used; a zero first block gives an
		/// empty UFD.
		/// </summary>
		protected void GetUFDs(UInt16 mfdBlkNr, int startOffset=1)
		{
			UInt16 uicCode;
			while((uicCode=MyImage.BlkGetWordByWordOffset(mfdBlkNr, startOffset++))!=0)
			{
				UInt16 ufdBlkNr=MyImage.BlkGetWordByWordOffset(mfdBlkNr, startOffset++);
				DOSUfd userufd=new DOSUfd(this, new UIC(uicCode))
				{
						UFDEntryWordCount=MyImage.BlkGetWordByWordOffset(mfdBlkNr, startOffset++)
				};
				MFD.Directories.Add(userufd);
				startOffset++;
				DOS11BlockList ufd2=userufd.UFDBlockList;

				if(ufdBlkNr!=0)
				{
					GetBlockList(ufd2, ufdBlkNr);
				}
				for(int j=0; j<ufd2.Count; ++j)
				{
					Bitmap.Used[ufd2.BlockNums[j]]=true;
					BlockDesc.Set(ufd2.BlockNums[j], "$UFD", "", 0);
				}
			}
		}

		/// <summary>
		/// Single-UFD form: creates a [1,1] UFD, reads its chain and flags it used. Callers then
		/// take it from MFD.Directories[0].
		/// </summary>
		protected void GetUFD(UInt16 blknr)
		{
			DOSUfd userufd=new DOSUfd(this, new UIC(1, 1));
			MFD.Directories.Add(userufd);
			DOS11BlockList ufd2=userufd.UFDBlockList;
			if(blknr!=0)
			{
				GetBlockList(ufd2, blknr);
			}
			for(int j=0; j<ufd2.Count; ++j)
			{
				Bitmap.Used[ufd2.BlockNums[j]]=true;
				BlockDesc.Set(ufd2.BlockNums[j], "$UFD", "", 0);
			}
		}

		/// <summary>
		/// Reads the on-disk bits into UsedAsBitMap in map order and stops at the volume's end. A
		/// map is accepted with word count 0 and start 0, or with at most the maximum count and
		/// start equal to the first map block; a zero count is read as a full map.
		/// </summary>
		protected void ParseBitmap()
		{
			long bitmapEnd=VolumeBlocksCount;
			UInt16 bitmapBits=0;
			for(int i=0; i<Bitmap.BlockList.Count; ++i)
			{
				UInt16 bitmapBlock=Bitmap.BlockList.BlockNums[i];
				UInt16 wordCount=MyImage.BlkGetWordByWordOffset(bitmapBlock, 2);
				UInt16 startBlock=MyImage.BlkGetWordByWordOffset(bitmapBlock, 3);
				if(!((wordCount==0&&startBlock==0)||(wordCount<=DOS11Consts.DOS11_BITMAP_WORDS_PER_MAP&&startBlock==Bitmap.BlockList.BlockNums[0])))
				{
					if(wordCount>DOS11Consts.DOS11_BITMAP_WORDS_PER_MAP)
					{
						informator.Error(String.Format("Map word count {0} at BitMap block {1} greater when BITMAP_WORDS_PER_MAP:{2}", wordCount, bitmapBlock, DOS11Consts.DOS11_BITMAP_WORDS_PER_MAP), null);
					}
					if(startBlock!=Bitmap.BlockList.BlockNums[0])
					{
						informator.Error(String.Format("Map Start block num {0} at BitMap block {1} not equal Map Start block num from MFD :{2}", startBlock, bitmapBlock, Bitmap.BlockList.BlockNums[0]), null);
					}
					informator.Error(String.Format("BitMap block {0} ignored", bitmapBlock), null);
					// A rejected map still advances the bit position by a whole map, so the maps
					// after it stay aligned with their blocks.
					bitmapBits+=DOS11Consts.DOS11_BITMAP_WORDS_PER_MAP*16;
				}
				else
				{
					if(wordCount==0)
						wordCount=DOS11Consts.DOS11_BITMAP_WORDS_PER_MAP;
					for(UInt32 j=0; j<wordCount; ++j)
					{
						UInt16 bitmapWord=MyImage.BlkGetWordByWordOffset(bitmapBlock, (byte)(j+4));
						for(UInt32 k=0; k<16; ++k)
						{
							if(bitmapBits>=bitmapEnd)
								break;
							Bitmap.UsedAsBitMap[bitmapBits]=((bitmapWord&(1<<(int)k))!=0);
							++bitmapBits;
						}
						if(bitmapBits>=bitmapEnd)
							break;
					}
				}
				if(bitmapBits>=bitmapEnd)
					break;
			}
		}

		/// <summary>
		/// Records the stream's place and takes the bytes of blockCount blocks from start out of
		/// the image.
		/// </summary>
		protected void ParseStream(BFixedBlocksSizeStream stream, Int64 start, Int64 blockCount)
		{
			stream.BlkCount=blockCount;
			stream.BlkNum=start;
			stream.Data=MyImage[new MyRange(start, start+blockCount)];
		}

		protected UInt16 CurrentUFDEntriesPerBlock()
		{
			// Example: (512-2)/9 is 56, halved to 28 entries per 512-byte block, counting entry
			// size in words.
			return (UInt16)(((MyImage.LogicalBlockSize-2)/DOS11Consts.DOS11_UFD_ENTRY_WORDCOUNT)/2); // Слово длины и нулевые пропуски в значащих данных.
		}

		/// <summary>
		/// Scans every entry slot of every UFD block, treating a zero first name word as an empty
		/// slot. Each entry becomes a DOS11File linked into its UFD and into Files, and its blocks
		/// are flagged used.
		/// </summary>
		protected StatusCode ParseUFD()
		{
			UInt16 entriesPerBlock=CurrentUFDEntriesPerBlock();
			foreach(DOSUfd ufd in GenericHelpers.MyCast<DOSUfd>(MFD.Directories))
			{
				DOS11BlockList userFileDirList=ufd.UFDBlockList;
				for(UInt16 i=0; i<userFileDirList.Count; ++i)
				{
					UInt16 blockN=userFileDirList.BlockNums[i];
					for(UInt32 j=0; j<entriesPerBlock; ++j)
					{
						// The stride is the UFD's own entry word count from the MFD, while the
						// number of slots per block comes from the constant word count.
						byte offset=(byte)(1+j*ufd.UFDEntryWordCount);
						UInt16 word=MyImage.BlkGetWordByWordOffset(blockN, offset);
						if(word==0)
							continue;
						DOS11File outFile=new DOS11File(this){IsChanged=false, IsFixed=false, Name=word.Rad50Decode()};
						word=MyImage.BlkGetWordByWordOffset(blockN, (byte)(offset+1));
						outFile.Name+=word.Rad50Decode();
						outFile.Name=outFile.Name.TrimEnd();
						word=MyImage.BlkGetWordByWordOffset(blockN, (byte)(offset+2));
						outFile.Extension="."+word.Rad50Decode().Trim();

						word=MyImage.BlkGetWordByWordOffset(blockN, (byte)(offset+3));
						// Bit 15 is the contiguous flag, and the lower 15 bits are the encoded
						// date.
						outFile.IsContiguous=((word&0x8000)!=0);
						outFile.CreationDateTime.Date=MyDECOS11DOS11.DOS11Date.Decode((UInt16)(word&0x7FFF), informator);

						word=MyImage.BlkGetWordByWordOffset(blockN, (byte)(offset+7));
						outFile.ProtectionCode=MyImage[blockN, (offset+8)*2]; //-V2007
						// CheckDoubles runs before the file joins the UFD, so it compares against
						// the entries already read.
						BFileSystem.CheckDoubles(ufd, outFile);
						outFile.Directories.Add(ufd);
						ufd.Files.Add(outFile);
						Files.Add(outFile);
						outFile.DataStream=new BFixedBlocksSizeStream{Type=Stream.Data};

						word=MyImage.BlkGetWordByWordOffset(blockN, (byte)(offset+5));
						if(outFile.IsContiguous)
						{
							outFile.DataStream.BlkNum=word;
							outFile.DataStream.BlkCount=MyImage.BlkGetWordByWordOffset(blockN, (byte)(offset+6));
							// Each contiguous block is flagged in turn; the first number past the
							// image stops the flagging with an error.
							for(int k=0; k<outFile.DataStream.BlkCount; ++k)
							{
								UInt16 block=(UInt16)(outFile.DataStream.BlkNum+k);
								DOS11Helpers.ConvertReverseBlockNum(ref block, fsInfo.Parent.HasReverseIO);
								if(block>=BlocksCount)
								{
									informator.Error(String.Format("DOS11 UFD read: file {0}: block {1} too high - max num is {2}", outFile.FullName, block, BlocksCount), null);
									break;
								}
								Bitmap.Used[block]=true;
								BlockDesc.Set(block, outFile.FullName, "", 0);
							}
						}
						else
						{
							// A failed chain walk keeps the blocks read so far. The count word
							// from the entry is only compared with the chain length.
							if(GetBlockList(outFile.BlockList, word)!=StatusCode.OK)
							{
								informator.Error("DOS11 UFD read: file "+outFile.FullName+": error getting block list.", null);
							}
							outFile.DataStream.BlkCount=MyImage.BlkGetWordByWordOffset(blockN, (byte)(offset+6));
							for(int k=0; k<outFile.BlockList.Count; ++k)
							{
								UInt16 block=outFile.BlockList.BlockNums[k];
								DOS11Helpers.ConvertReverseBlockNum(ref block, fsInfo.Parent.HasReverseIO);
								Bitmap.Used[block]=true;
								BlockDesc.Set(block, outFile.FullName, "", 0);
							}
							if(outFile.DataStream.BlkCount!=outFile.BlockList.Count)
							{
								informator.Warning(String.Format("DOS11 UFD read: file {0}: saved file size is {1}, blocklist len is {2}.", outFile.FullName, outFile.DataStream.BlkCount, outFile.BlockList.Count), null);
							}
						}
					}
				}
			}
			return StatusCode.OK;
		}

		/// <summary>
		/// Contiguous data is the block range taken as one piece. Linked data gathers
		/// LogicalBlockSize-2 bytes from each chain block, skipping the link word, so its length is
		/// a whole number of blocks; 3 blocks of 512, for example, give 1530 bytes.
		/// </summary>
		protected void ParseFileData(DOS11File f)
		{
			if(GenericHelpers.IsNotNull(f.DataStream.Data))
				f.DataStream.Data=null;

			if(f.IsContiguous)
			{
				f.DataStream.Data=MyImage[new MyRange(f.DataStream.BlkNum, f.DataStream.BlkNum+f.DataStream.BlkCount)];
			}
			else
			{
				long blkSize=MyImage.LogicalBlockSize-2;
				long bytes=f.BlockList.Count*blkSize;
				f.DataStream.Data=new Images.FixedSizeBlocksImage(bytes);
				f.DataStream.Data.Bytes.Set(0);

				long localPos=0;
				for(UInt16 j=0; j<f.BlockList.Count; ++j)
				{
					UInt16 outBlock=f.BlockList.BlockNums[j];
					bool reverse=DOS11Helpers.ConvertReverseBlockNum(ref outBlock, fsInfo.Parent.HasReverseIO);

					for(byte k=0; k<blkSize/2; ++k)
					{
						if(reverse)
						{
							// Reverse blocks are read back end for end, undoing RenderFileData's
							// word reversal: the word at byte 508 of a 512-byte block becomes the
							// first.
							f.DataStream.Data.Bytes[localPos+k*2]=MyImage[outBlock, 2+blkSize-2-2-k*2];
							f.DataStream.Data.Bytes[localPos+k*2+1]=MyImage[outBlock, 2+blkSize-2-2-k*2+1];
						}
						else
						{
							f.DataStream.Data.Bytes[localPos+k*2]=MyImage[outBlock, 2+k*2];
							f.DataStream.Data.Bytes[localPos+k*2+1]=MyImage[outBlock, 2+k*2+1];
						}
					}

					localPos+=blkSize;
				}
			}
			f.DataStream.IsValid=true;
		}

		/// <summary>
		/// A free block with its first and last words, each raw and converted from reverse form,
		/// used by CheckLostFiles to rebuild chains.
		/// </summary>
		class BlockDescr
		{
			public UInt16 BlockNum;
			public UInt16 BlockNumAt0;
			public UInt16 BlockNumAt0Fixed;
			public UInt16 BlockNumAt255;
			public UInt16 BlockNumAt255Fixed;
			public Int64 UsableBlocksCount;

			public bool IsBlockNumAt0Good { get { return BlockNumAt0Fixed<UsableBlocksCount; } }
			public bool IsBlockNumAt255Good { get { return BlockNumAt0Fixed<UsableBlocksCount; } }
		}
		protected void CheckLostFiles()
		{
			List<BlockDescr> unusedBlocks=new List<BlockDescr>();
			for(UInt16 i=0; i<BlocksCount; ++i)
			{
				if(!Bitmap.Used[i])
				{
					UInt16 at0=MyImage.BlkGetWordByWordOffset(i, 0);
					UInt16 at0Fixed=at0;
					DOS11Helpers.ConvertReverseBlockNum(ref at0Fixed, fsInfo.Parent.HasReverseIO);
					UInt16 at255=MyImage.BlkGetWordByWordOffset(i, MyImage.LogicalBlockSize/2-1); // last word, also of 128-byte blocks (RS11)
					UInt16 at255Fixed=at255;
					DOS11Helpers.ConvertReverseBlockNum(ref at255Fixed, fsInfo.Parent.HasReverseIO);
					unusedBlocks.Add(new BlockDescr()
					{
						BlockNum=i,
						BlockNumAt0=at0,
						BlockNumAt0Fixed=at0Fixed,
						BlockNumAt255=at255,
						BlockNumAt255Fixed=at255Fixed,
						UsableBlocksCount=BlocksCount
					});
				}
			}

			DOSUfd lafDir=null;
			List<DOS11BlockList> freeBlockLists=new List<DOS11BlockList>();
			List<DOS11BlockList> freeBlockListsInst=new List<DOS11BlockList>();
			int pos=0;
			// pos walks unusedBlocks, and any removal restarts the scan at 0. The loop ends when
			// the list is empty or pos passes its end, leaving the blocks with no usable first
			// word for the run pass.
			while(unusedBlocks.Count>0)
			{
				BlockDescr descr=unusedBlocks[pos];
				bool linkAtWord0=true;
				UInt16 block=descr.BlockNum;
				UInt16 instance=descr.BlockNum;
				bool found=false;
				for(int k=0; (!found)&&(k<freeBlockLists.Count); ++k)
				{
					DOS11BlockList freeList=freeBlockLists[k];
					for(int j=0; (!found)&&(j<freeList.Count); ++j)
						if(freeList.BlockNums[j]==block)
							found=true;
				}
				if(!found)
				{
					DOS11BlockList outbl=null;
					DOS11BlockList outblinst=null;
					// Only a nonzero first word that converts to a number below BlocksCount starts
					// a chain.
					if(descr.IsBlockNumAt0Good&&descr.BlockNumAt0!=0) // Варианты - в конце может быть 0,  или -
					{
						outbl=new DOS11BlockList();
						outblinst=new DOS11BlockList();

						outbl.BlockNums.Add(block);
						outblinst.BlockNums.Add(block);

						unusedBlocks.RemoveAt(pos);
						block=descr.BlockNumAt0Fixed;
						instance=descr.BlockNumAt0;

						linkAtWord0=true;
						// The walk stops at a block already in this chain, at a block that is not
						// free, or when it joins a stored chain.
						while(block!=0)
						{
							found=false;
							for(int k=0; (!found)&&(k<outbl.Count); ++k)
								found=outbl.BlockNums[k]==block;
							if(!found)
							{
								found=false;
								for(int k=0; (!found)&&(k<unusedBlocks.Count); ++k)
								{
									found=unusedBlocks[k].BlockNum==block;
									if(found)
									{
										descr=unusedBlocks[k];
										unusedBlocks.RemoveAt(k);
									}
								}

								if(found)
								{
									found=false; // Нашли - и все, включаем в текущую цепочку
									for(int k=0; (!found)&&(k<freeBlockLists.Count); ++k)
									{
										// Reaching the head of a stored chain inserts the current
										// chain in front of it in order, so a chain first found
										// from its middle is joined to its earlier part.
										if(block==freeBlockLists[k].BlockNums[0])
										{
											found=true;
											for(int j=0; j<outbl.Count; ++j)
											{
												freeBlockLists[k].BlockNums.Insert(j, outbl.BlockNums[j]);
												freeBlockListsInst[k].BlockNums.Insert(j, outblinst.BlockNums[j]);
											}
											outbl=null;
											outblinst=null;
											block=0;
										}
									}
									if(!found)
									{
										outbl.BlockNums.Add(block);
										outblinst.BlockNums.Add(instance);
										if(linkAtWord0)
										{
											block=descr.BlockNumAt0;
											instance=descr.BlockNumAt0;
										}
										else
										{
											block=descr.BlockNumAt255;
											instance=descr.BlockNumAt255;
										}
										// After each step, the link side is chosen by whether the
										// new number is in reverse form: a reverse block's link is
										// read from its last word.
										linkAtWord0=!DOS11Helpers.ConvertReverseBlockNum(ref block, fsInfo.Parent.HasReverseIO);
									}
								}
								else
									block=0;
							}
							else
								block=0;
						}
					}
					else
					{
						++pos;
						if(pos>=unusedBlocks.Count)
							break;
					}

					if(GenericHelpers.IsNotNull(outbl))
					{
						freeBlockLists.Add(outbl);
						freeBlockListsInst.Add(outblinst);
						pos=0;
					}
				}
				else
				{
					unusedBlocks.RemoveAt(pos);
					pos=0;
				}
			}

			for(int u=0; u<freeBlockListsInst.Count; ++u)
			{
				DOS11BlockList bl=freeBlockListsInst[u];
				if(GenericHelpers.IsNotNull(bl))
				{
					if(lafDir==null)
						lafDir=(DOSUfd)MFD.SearchOrAddDirectory(this, "@LostAndFound@");

//Есть некоторая вероятность длины блоков, не совпадающей с длиной файла и выходящей за EOF.
					DOS11File outFile=new DOS11File(this)
					{
						IsChanged=false, IsFixed=false, IsPermanent=false,
								Extension=".LAF", CreationDateTime=WDateTime.Now,
								DataStream=new BFixedBlocksSizeStream{Type=Stream.Data}
					};
					if(bl.Count>1)
					{
						// Chains of two or more blocks become linked files named L plus the first
						// block. A single block becomes a one-block contiguous file named C plus
						// its number.
						outFile.Name="L"+bl.BlockNums[0];
						outFile.IsContiguous=false;
						outFile.BlockList=bl;
					}
					else
					{
						outFile.Name="C"+bl.BlockNums[0];
						outFile.IsContiguous=true;
						outFile.DataStream.BlkNum=bl.BlockNums[0];
					}
					outFile.DataStream.BlkCount=(UInt16)(bl.Count);

					ParseFileData(outFile);
					if(!ArrayHelpers.IsArrayEqual(outFile.DataStream.Data.Bytes, 0))
					{
						BFileSystem.CheckDoubles(lafDir, outFile);
						outFile.Directories.Add(lafDir);
						lafDir.Files.Add(outFile);
						Files.Add(outFile);
					}
				}
			}
			// Runs of consecutive numbers: remaining blocks 100, 101, 102 and 110, for example,
			// give C100 with 3 blocks and C110 with 1. The loop runs one step past the end with 0,
			// so the last run is flushed.
			if(unusedBlocks.Count>0)
			{
				int firstDiscont=0;
				int i=1;
				UInt16 expected=unusedBlocks[firstDiscont].BlockNum;
				expected++;
				for(; i<unusedBlocks.Count+1; ++i)
				{
					int tBlockNum=0;
					if(i<unusedBlocks.Count)
						tBlockNum=unusedBlocks[i].BlockNum;
					if(tBlockNum!=expected)
					{
						UInt16 currentBlock=unusedBlocks[firstDiscont].BlockNum;
//Есть некоторая вероятность длины блоков, не совпадающей с длиной файла и выходящей за EOF.
						DOS11File outFile=new DOS11File(this) //-V612
						{
							IsChanged=false, IsFixed=false, IsPermanent=false,
									Name="C"+currentBlock,
									Extension=".LAF", CreationDateTime=WDateTime.Now,
									IsContiguous=true, DataStream=new BFixedBlocksSizeStream{Type=Stream.Data}
						};
						outFile.DataStream.BlkNum=currentBlock;
						outFile.DataStream.BlkCount=(UInt16)(i-firstDiscont);

						ParseFileData(outFile);
						if(!ArrayHelpers.IsArrayEqual(outFile.DataStream.Data.Bytes, 0))
						{
							// Only a found file makes the lost-and-found directory.
							if(lafDir==null)
								lafDir=(DOSUfd)MFD.SearchOrAddDirectory(this, "@LostAndFound@");
							BFileSystem.CheckDoubles(lafDir, outFile);
							outFile.Directories.Add(lafDir);
							lafDir.Files.Add(outFile);
							Files.Add(outFile);
						}

						if(i<unusedBlocks.Count)
						{
							firstDiscont=i;
							expected=unusedBlocks[firstDiscont].BlockNum;
							++expected;
						}
					}
					else
						++expected;
				}
			}
		}

		#endregion
		#endregion
		#region Protected
		/// <summary>
		/// Linked files show their chain length, contiguous ones their stored count followed by C.
		/// The protection code is shown as three octal digits.
		/// </summary>
		protected virtual string DirectoryEntryAsText(DOS11File f)
		{
			if(!f.IsContiguous)
				return String.Format("{0,-6}{1,-4}{2,6}  {3,11} <{4}>", f.Name, f.Extension, f.BlockList.Count, f.CreationDateTime.Date.DisplayDate, f.ProtectionCode.Octal(3));
			return String.Format("{0,-6}{1,-4}{2,6}C {3,11} <{4}>", f.Name, f.Extension, f.DataStream.BlkCount, f.CreationDateTime.Date.DisplayDate, f.ProtectionCode.Octal(3));
		}
		#endregion
	};
}
