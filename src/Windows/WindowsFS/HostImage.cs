/*
 * Opens a host file or folder as a disk image made of numbered sections, puts file systems on
 * those sections, saves them back, writes directory listings to log files and converts one image
 * into another. The constructor runs Connect, which checks the storage, builds and sizes the
 * section list, creates missing storage, loads the whole file into Data and then gives each
 * section its own Data through FillSections. Mount puts a file system over one section's Data, and
 * Save or SaveSection writes sections back. ConvertImage opens a source and a target, lines up
 * their sections with FilterSections and EnsureSections, and runs SectionConvert on each pair,
 * which copies files or raw blocks and appends a listing to a log.
 */
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static System.IO.Path;
using WFSU_ = Ru.RenleRen.Windows.WindowsFSUtils.Utils;
using BadBlockInfos = Ru.RenleRen.Common.FS.BadBlockInfo[];
using static Ru.RenleRen.Common.Devices.SectionHelpers;

namespace Ru.RenleRen.Windows.WindowsFS
{
	/// <summary>
	/// One host image held in memory. IsOpened is true only when Connect finished with no error
	/// reported to the informator.
	/// </summary>
	public class HostImage
	{
		/// <summary>
		/// Ending added to every log file name that GetFileNameForLog builds.
		/// </summary>
		public const string MyLogSuffix = ".MyLog.txt";

		private readonly IInformator informator;
		/// <summary>
		/// Set by MakeChecks during construction and not changed afterwards. It decides whether
		/// Connect creates the storage or loads it, and whether Mount parses existing content or
		/// renders an empty file system.
		/// </summary>
		private bool							isStorageExists;
		/// <summary>
		/// The sections of the image. Connect fills the list, and EnsureSections may later add
		/// entries to it. FilterSections, SectionConvert and Dir look sections up by Index, so the
		/// list position and the Index can differ.
		/// </summary>
		private List<SectionDescription>	sections;

		/// <summary>
		/// Passed on to every file system that Mount creates.
		/// </summary>
		private BadBlockInfos					badBlocks;
		/// <summary>
		/// Holds the bytes of the whole host file for block devices. It is built once in
		/// GetDataFromFile, and ReadSection then builds each section's Data over the whole-file
		/// buffer when the section fits inside it.
		/// </summary>
		private BlocksImage						Data;
		/// <summary>
		/// Holds one flag per block of the host file and is passed to each file system Mount
		/// creates. For a folder section without a file system, ReadSection replaces it with one
		/// flag per block of that section.
		/// </summary>
		public BoolArray						ChangedBlocks;

		public HostFileDescription HostFileDescription { get; private set; }
		public DeviceInfo DeviceInfo => HostFileDescription.DeviceInfo;

		/// <summary>
		/// The sum of all section sizes. CheckSizes also fills a zero UsableSize from
		/// ForcedDataSize, so reading this property can change the sections.
		/// </summary>
		public long FullSize => CheckSizes(0);
		public bool IsOpened { get; private set; } = false;
		public bool IsReadonly { get; private set; } = false;
		public bool IsChanged { get; set; } = false;
		/// <summary>
		/// Decided from the section list as it stands now, so it can change after EnsureSections
		/// adds sections.
		/// </summary>
		public bool IsMultiSections => SectionHelpers.IsMultiSections(sections);

        /// <summary>
        /// For an unsupported device type this reports Fatal and skips Connect, which leaves the
        /// section list unset.
        /// </summary>
        public HostImage(IInformator pInformator, HostFileDescription pHostFileDescription, bool isCreationAllowed, bool isReadOnly, BadBlockInfos pBadBlocks)
		{
			this.informator = pInformator;
			if( pHostFileDescription.DeviceInfo.Type != DeviceType.NotSupported )
			{
				// These are set before Connect because MakeChecks reads IsReadonly to decide
				// whether a missing or read-only file is accepted.
				IsOpened		= false;
				IsReadonly		= isReadOnly;
				IsChanged		= false;
				ChangedBlocks	= null;
				badBlocks		= pBadBlocks;
				Connect(pHostFileDescription, isCreationAllowed);
			}
			else
				informator.Fatal($"HostImage: unknown device type");
		}

		/// <summary>
		/// Mounts every section in list order from its own FileSystem. It stops at the first status
		/// that is not OK and returns that status. With no sections it returns OK.
		/// </summary>
		public StatusCode Mount(bool isSaveConent, bool pIsDDMayBePatched)
		{
			var result = StatusCode.OK;
			for(int idx = 0; idx < sections.Count; idx++ )
			{
				result = Mount(idx, isSaveConent, pIsDDMayBePatched);
				if( result != StatusCode.OK )
					break;
			}
			return result;
		}

		/// <summary>
		/// Uses the file system recorded in the section description.
		/// </summary>
		public StatusCode Mount(int sectionIdx, bool isSaveConent, bool pIsDDMayBePatched) => Mount(sectionIdx, sections[sectionIdx].FileSystem, isSaveConent, pIsDDMayBePatched);
		/// <summary>
		/// Creates a file system over the section's Data with the shared ChangedBlocks and
		/// bad-block list. It parses existing content only when the storage existed at construction
		/// and isSaveConent is true. In every other case it renders an empty file system, which
		/// replaces what the section held in memory.
		/// </summary>
		public StatusCode Mount(int sectionIdx, FileSystem fileSystem, bool isSaveConent, bool pIsDDMayBePatched)
		{
			var result = StatusCode.OK;
			var section	= sections[sectionIdx];
			// In a folder image holding several sections, each section lives in its own entry
			// inside the folder, so the file system gets that entry's path. Otherwise it gets the
			// host path itself.
			var diskImageName = DeviceInfo.Device == Device.Path && SectionHelpers.IsMultiSectionsForWinFS(sections) ? Combine(HostFileDescription.FileName, SectionHelpers.GetSectionNameForWinFS(section)) : HostFileDescription.FileName;
			// Kept on the section so that SaveSection can build its temporary file system with the
			// same setting.
			section.IsDDMayBePatched = pIsDDMayBePatched;
			section.FS = FSUtils.CreateFS(informator, diskImageName, HostFileDescription.DeviceInfo, fileSystem, section.Data, IsReadonly, ChangedBlocks, badBlocks, pIsDDMayBePatched);
			if( isStorageExists && isSaveConent )
			{
				result = section.FS.Parse();
				if( result != StatusCode.OK )
					informator.Error($"Parse failed");
			}
			else
			{
				// Render builds an empty file system over section.Data. On failure the
				// informator's current error code is kept, and only the message is replaced.
				result = section.FS.Render();
				if( result == StatusCode.OK )
					informator.Info($"initialize empty { section.FS.FileSystem.GetName() } file system on \"{ diskImageName }\"");
				else
					informator.Set(informator.ErrorCode, $"Creating empty file system");
			}
			return result;
		}

		public BlocksImage GetDataForSection(int idx) => sections[idx].Data;
		public BFileSystem GetFSForSection(int idx) => sections[idx].FS;

		/// <summary>
		/// Writes every section back, to fileName when one is given and to the host path otherwise.
		/// SaveSection reports failures through the informator, and this method returns OK once the
		/// loop ends.
		/// </summary>
		public StatusCode Save(string fileName = null)
		{
			bool isOnlySectionInRequest = !IsMultiSections;
			for( int idx = 0; idx < sections.Count; idx++ )
				SaveSection(isOnlySectionInRequest, idx, fileName);
			return StatusCode.OK;
		}

		/// <summary>
		/// Clears and drops the host description and resets the flags. DeviceInfo reads through
		/// HostFileDescription, so this should be the last call made on the instance.
		/// </summary>
		public void Destroy()
		{
			HostFileDescription.Clear();
			HostFileDescription = null;

			IsOpened = false;
			IsReadonly = false;
			IsChanged = false;
			ChangedBlocks = null;
		}

		/// <summary>
		/// The log name is the host path, then a suffix naming the sections when more than one is
		/// involved or only some were selected, then suffix and MyLogSuffix. With a single section
		/// and no filter this gives "&lt;host path&gt;&lt;suffix&gt;.MyLog.txt".
		/// </summary>
		public string GetFileNameForLog(bool isMultiSections, List<FilteredSections> filteredSections, string suffix)
		{
			string additionalSuffix = string.Empty;
			// Comparing the counts catches a filter that picks only part of the image, even when
			// that part is a single section.
			if(isMultiSections || sections.Count != filteredSections.Count)
				additionalSuffix = SectionHelpers.GetAllSectionsSuffix(filteredSections, HostFileDescription.Schema);
			return HostFileDescription.FileName + additionalSuffix + suffix + MyLogSuffix;
		}
		
		/// <summary>
		/// Appends a listing of the selected sections to the log file. A section whose filter names
		/// a file system is mounted, parsing existing content, and then listed. A section without
		/// one is listed only by its Index and name, plus its offset, usable size and size on
		/// fixed-block devices.
		/// </summary>
		public void Dir(SectionsFilter[] dirSectionsFilters, string command, string dirImageFileName, string suffixDir)
		{
			bool isSectionsInRequest = dirSectionsFilters.IsNotNullOrEmpty();
			var (isSectionsExists, filteredDirSectionIndexes) = FilterSections(dirSectionsFilters);
			if( !isSectionsExists )
				informator.Fatal($"Requested sections not found in '{ dirImageFileName }'");
			// This decides only the log file name. The section headers below follow
			// IsMultiSections of the image itself.
			bool isMultiSections = SectionHelpers.IsMultiSections(dirSectionsFilters);

			using TextWriter tw = CreateTWAndWritePrefix( GetFileNameForLog(isMultiSections, filteredDirSectionIndexes, suffixDir), command, IsMultiSections );
			for( int idx = 0; idx < filteredDirSectionIndexes.Count; ++idx )
			{
				FilteredSections filteredDirSectionIndex = filteredDirSectionIndexes[idx];
				// The list holds the sections in any order and with gaps, so a section is found by
				// its Index.
				int dirSectionIdx = sections.FindIndex(x => x.Index == filteredDirSectionIndex.Index);
				SectionDescription dirSectionDescription = sections[dirSectionIdx];
				string name = dirSectionDescription.Name.IsNotNullOrEmpty() ? $" ['{ dirSectionDescription.Name }']" : string.Empty;
				string extLog = IsMultiSections ? string.Format("'{0}'{1} ", dirSectionDescription.Index, name) : string.Empty;
				// Mount receives the filter's file system rather than the section's own, so a
				// section can be read as any file system the filter names.
				if( filteredDirSectionIndex.FileSystem != FileSystem.NONE )
				{
					informator.Info($"'{ dirImageFileName }' { extLog }directory show...");
					if( Mount(dirSectionIdx, filteredDirSectionIndex.FileSystem, true, false) == StatusCode.OK )
					{
						Dir(tw, isSectionsInRequest, dirSectionIdx);
						// The mounted file system is released once its listing has been written,
						// so listing several sections does not keep them all mounted.
						dirSectionDescription.FS?.Destroy();
					}
				}
				else
				{
					informator.Info($"'{ dirImageFileName }' { extLog }info show...");
					tw.WriteLine(string.Format("Section '{0}'{1}", dirSectionDescription.Index, name));
					if( DeviceInfo.Type == DeviceType.FixedBlockSize )
					{
						// Writes the same three values in decimal and then in hexadecimal,
						// separated by colons.
						tw.WriteLine(string.Format("  {0}:{1}:{2}", dirSectionDescription.Offset, dirSectionDescription.UsableSize, dirSectionDescription.Size));
						tw.WriteLine(string.Format("  {0:X}:{1:X}:{2:X}", dirSectionDescription.Offset, dirSectionDescription.UsableSize, dirSectionDescription.Size));
					}
				}
			}
			tw.Close();
		}
		
		/// <summary>
		/// Writes one section's listing to tw. A header with the Index and name is written only
		/// when sections were requested. A section with no mounted file system gets a one-line note
		/// instead of a listing.
		/// </summary>
		public void Dir(TextWriter tw, bool isSectionsInRequest, int idx)
		{
			string name = sections[idx].Name.IsNotNullOrEmpty() ? $" ('{ sections[idx].Name }')" : string.Empty;
			if( sections[idx].FS.IsNotNull() )
			{
				if( isSectionsInRequest )
				{
					tw.WriteLine(string.Format("Section '{0}'{1}", sections[idx].Index, name));
					tw.WriteLine("");
				}
				sections[idx].FS.Dir(tw);
			}
			else
			{
				if(isSectionsInRequest)
					tw.WriteLine($"Section '{ sections[idx].Index }'{ name } is none fs image");
				else
					tw.WriteLine($"Nothing to say :)");
			}
			tw.WriteLine("");
		}

		/// <summary>
		/// Opens fileName for appending with UTF-16 encoding. If the file already existed, a blank
		/// line separates the new entry from the old one. A non-empty command is written as the
		/// three lines "#", "#&lt;command&gt;" and "#". In both cases exactly one blank line then
		/// follows the header. With an empty command, the only line written is the blank line
		/// requested by isSkipOneLine.
		/// </summary>
		public static TextWriter CreateTWAndWritePrefix(string fileName, string command, bool isSkipOneLine)
		{
			bool isExists = File.Exists(fileName);
			TextWriter tw = new StreamWriter(fileName, true, Encoding.Unicode);
			if(isExists)
				tw.WriteLine();
			if( command.IsNotNullOrEmpty() )
			{
				// The WriteLine('#') calls take the char overload, so each of these writes a
				// single "#" line.
				tw.WriteLine('#'); tw.Write('#'); tw.WriteLine(command); tw.WriteLine('#');
				if( !isSkipOneLine )
					tw.WriteLine();
			}
			if( isSkipOneLine )
				tw.WriteLine();
			return tw;
		}

		/// <summary>
		/// Copies the selected sections of fromHostFile into toHostFile. The source is opened
		/// read-only with creation forbidden. The target is opened writable with creation allowed
		/// and without bad blocks. The idx-th selected source section goes into the idx-th selected
		/// target section, so the target must select at least as many sections as the source. The
		/// method also sets ForcedDataSize and Schema on toHostFile.
		/// </summary>
		public static void ConvertImage(IInformator informator, ILogger logger, string command, string suffix, HostFileDescription fromHostFile, BadBlockInfos badBlocks, SectionsFilter[] fromSectionsFilters, HostFileDescription toHostFile, SectionsFilter[] toSectionsFilters)
		{
			informator.Info($"make: { command }");
			// Several sections are accepted only on devices that can be containers, and a section
			// filter needs a schema to place the sections.
			if( fromSectionsFilters.IsMultiSections() && !fromHostFile.DeviceInfo.CanBeContainer )
				informator.Error($"{ fromHostFile.DeviceInfo.DeviceName } can't use sections", command);
			else if( toSectionsFilters.IsMultiSections() && !toHostFile.DeviceInfo.CanBeContainer )
				informator.Error($"{ toHostFile.DeviceInfo.DeviceName } can't use sections", command);
			else
			{
				if( fromSectionsFilters.IsNotNullOrEmpty() && fromHostFile.Schema == SectionSchemas.None )
					informator.Fatal($"For -from is not specified schema");
				if( toSectionsFilters.IsNotNullOrEmpty() && toHostFile.Schema == SectionSchemas.None )
					informator.Fatal($"For -to is not specified schema");

				informator.Info($"'{ fromHostFile.FileName }' start proceeding...");
				HostImage hostImageFrom = new HostImage(informator, fromHostFile, false, true, badBlocks);
				if( informator.ErrorCode != StatusCode.OK )
					informator.Fatal($"Opening '{ fromHostFile.FileName }' image file failed");

				// The target size is chosen in order: the explicit ForcedDataSize, then the source
				// file's size, then the sum of the source's section sizes. A device of another kind
				// that has a standard size keeps its own.
				bool isSourceSized = toHostFile.DeviceInfo.Device == fromHostFile.DeviceInfo.Device || !(toHostFile.DeviceInfo is BlockDeviceInfo { BlockCount: > 0 });
				if( toHostFile.ForcedDataSize == 0 && isSourceSized )
					toHostFile.ForcedDataSize = hostImageFrom.HostFileDescription.FileSize;
				// This fallback applies only when the source file size was zero. For example, a
				// new folder source reports a size of 0, so the size is taken from the sum of its
				// section sizes.
				if( toHostFile.ForcedDataSize == 0 && isSourceSized )
					toHostFile.ForcedDataSize = hostImageFrom.FullSize;
				// With no source filter every section is taken with its own file system. With a
				// filter, the filter's file system is used, and WinFS replaces it on folder
				// sources.
				var (fromIsSectionsExists, fromFilteredSectionIndexes) = hostImageFrom.FilterSections(fromSectionsFilters);
				if( fromIsSectionsExists )
				{
					// A target without a schema that mirrors several sections takes the source's
					// schema, when its device has it, so each section keeps its offset.
					if( toHostFile.Schema == SectionSchemas.None && fromFilteredSectionIndexes.Count > 1 && Array.IndexOf(toHostFile.DeviceInfo.SectionSchemas, fromHostFile.Schema) >= 0 )
						toHostFile.Schema = fromHostFile.Schema;
					informator.Info($"'{ toHostFile.FileName }' start proceeding...");
					// Connect runs inside this constructor, so the target file or folder is
					// created here when it is missing.
					HostImage hostImageTo = new HostImage(informator, toHostFile, true, false, null);
					if( informator.ErrorCode != StatusCode.OK )
						informator.Fatal($"Opening '{ toHostFile.FileName }' image file failed");

					List<FilteredSections> toFilteredSectionIndexes;
					// A target filter that selects specific sections decides which target sections
					// exist. An absent filter, or a single "all" filter, makes the target mirror
					// the source's selected indices instead.
					if( toSectionsFilters.IsNotNullOrEmpty() && (toSectionsFilters.Length > 1 || !toSectionsFilters[0].IsAll) )
					{
						// EnsureSections adds the missing sections, fills any gaps in the index
						// range, and resizes the target before FilterSections reads the section
						// list.
						hostImageTo.EnsureSections(toSectionsFilters);
						(fromIsSectionsExists, toFilteredSectionIndexes) = hostImageTo.FilterSections(toSectionsFilters);
					}
					else
					{
						hostImageTo.EnsureSections(fromFilteredSectionIndexes);
						(fromIsSectionsExists, toFilteredSectionIndexes) = hostImageTo.FilterSections(fromSectionsFilters);
					}

					// From here this flag holds the target's result.
					if( fromIsSectionsExists )
					{
						if(fromFilteredSectionIndexes.Count <= toFilteredSectionIndexes.Count)
						{
							// For a folder target, the log name and section list come from the
							// source. SectionConvert also lists a WinFS target through its source.
							SectionsFilter[] sectionsFilters = hostImageTo.DeviceInfo.Device != Device.Path ? toSectionsFilters : fromSectionsFilters;
							HostImage dirHostImage = hostImageTo.DeviceInfo.Device != Device.Path ? hostImageTo : hostImageFrom;
							List<FilteredSections> filteredSectionIndexes = hostImageTo.DeviceInfo.Device != Device.Path ? toFilteredSectionIndexes : fromFilteredSectionIndexes;

							// CreateTWAndWritePrefix adds an extra blank line after the header
							// whenever source sections were selected.
							bool isMultiSections = sectionsFilters.IsMultiSections();
							using TextWriter tw = CreateTWAndWritePrefix(dirHostImage.GetFileNameForLog(isMultiSections, filteredSectionIndexes, suffix), command, fromFilteredSectionIndexes.IsNotNullOrEmpty());
							bool isSectionsInRequest = fromSectionsFilters.IsNotNullOrEmpty() || toSectionsFilters.IsNotNullOrEmpty();
							// A target that mirrors one section takes it in the folder itself; sections
							// named for the target are saved where Mount puts them.
							bool isOnlySectionInRequest = toSectionsFilters.IsMultiSections() ? !SectionHelpers.IsMultiSectionsForWinFS(hostImageTo.sections) : !fromFilteredSectionIndexes.IsMultiSections();
							// Each iteration pairs the source and target entries at the same
							// position in the two filtered lists. Any extra target entries are
							// left untouched.
							for( int idx = 0; idx < fromFilteredSectionIndexes.Count; ++idx )
								SectionConvert(informator, logger, tw, isSectionsInRequest, isOnlySectionInRequest, idx, fromFilteredSectionIndexes, hostImageFrom, toFilteredSectionIndexes, hostImageTo);
							tw.Close();
						}
						else
						{
							informator.Fatal($"-from ({fromFilteredSectionIndexes.Count} sections) .. -to ({toFilteredSectionIndexes.Count} sections) - unsupported scenario - 'from' sections count must be less or equal 'to' sections count");
						}
					}
					else
						informator.Fatal($"Requested sections not found in '{ toHostFile.FileName }'");

					// Both images are destroyed once all sections have been converted and saved.
					hostImageTo.Destroy();
				}
				else
					informator.Fatal($"Requested sections not found in '{ fromHostFile.FileName }'");

				hostImageFrom.Destroy();
			}
		}

		/// <summary>
		/// Checks that the storage can be opened with the requested rights and sets
		/// isStorageExists. It returns the file length only for an existing container file. Folders
		/// and new storage return 0, and Connect then falls back to other sizes. A failed check
		/// sets HostFileError on the informator and returns 0.
		/// </summary>
		private long MakeChecks(HostFileDescription pHostFileDescription, bool isCreationAllowed)
		{
			long fileSize = 0;
			if( pHostFileDescription.DeviceInfo.Type == DeviceType.NotSupported )
				informator.Set(StatusCode.HostFileError, "Unknown device type - unsupported");
			else
			{
				// Every device except Path is stored in a single file, and a Path device is stored
				// in a folder.
				bool isContainer = pHostFileDescription.DeviceInfo.Device != Device.Path;
				isStorageExists = isContainer ? File.Exists(pHostFileDescription.FileName) : Directory.Exists(pHostFileDescription.FileName);
				if(isStorageExists || isCreationAllowed)
				{
					// Missing storage can be created only for a writable image, because a
					// read-only image has nothing to read.
					if(isStorageExists || !IsReadonly )
					{
						if( !isContainer || !isStorageExists )
							informator.Set(StatusCode.OK);
						else
						{
							FileInfo fileInfo = null;
							try {
								fileInfo = new FileInfo( pHostFileDescription.FileName );
							} catch {
								informator.Set(StatusCode.HostFileError, $"Connect can't get info \"{ pHostFileDescription.FileName }\"");
							}
							if( fileInfo != null )
							{
								// A file marked read-only on disk can be opened only as a
								// read-only image.
								if(IsReadonly || !fileInfo.IsReadOnly)
								{
									fileSize = fileInfo.Length;
									informator.Set(StatusCode.OK);
								}
								else
									informator.Set(StatusCode.HostFileError, $"readonly={ IsReadonly }, while file \"{ pHostFileDescription.FileName }\" readonly={ fileInfo.IsReadOnly }");
							}
						}
					}
					else
						informator.Set(StatusCode.HostFileError, $"readonly={ IsReadonly }, but file \"{ pHostFileDescription.FileName }\" does not exists");
				}
				else
					informator.Set(StatusCode.HostFileError, $"Connect: file \"{ pHostFileDescription.FileName }\" does not exists and creation does not allowed");
			}
			return fileSize;
		}

		/// <summary>
		/// Builds one section for each entry of a host folder from the entry's name. "X.5" gives
		/// Index 5 with an empty name, and "X.5.boot" gives Index 5 named "boot". Files become raw
		/// sections sized by their length, and subfolders become WinFS sections of size 0. One
		/// badly formed name, or an Index outside 0 to 999, empties the whole list and sets an
		/// error. If every entry is badly formed, the list comes back empty with no error.
		/// </summary>
		private List<SectionDescription> GetPathSectionDescription(string dirName)
		{
			// The path is forced to end in exactly one separator, so the prefix removal below can
			// compare on a fixed length n.
			dirName = $"{dirName.TrimEnd(DirectorySeparatorChar)}{DirectorySeparatorChar.ToString()}";
			var n = dirName.Length;
			List<SectionDescription> sectionDescriptions = new List<SectionDescription>();
			var isBadFormat = false;

			var entries = Directory.GetFileSystemEntries(dirName);
			var hasErrors = false;
			var entry = String.Empty;
            var badFormatName = String.Empty;
			var invalidSectionNumber = false;
			var invalidFormatName = String.Empty;
			foreach (var path in entries)
			{
				entry = path;
				var sPath = entry;
				// The folder prefix is removed without regard to case. An entry that does not
				// start with the prefix keeps its full path.
				if (sPath.Length > n && sPath.Substring(0, n).IsCIEQ(dirName))
					sPath = sPath.Substring(n, sPath.Length - n);
				var ext = GetExtension(sPath); // bbb or 999
				var name = GetFileNameWithoutExtension(sPath); // dddddd.nnn or dddddd
				string sectionName;
				if (ext.IsNullOrEmpty()) // empty
				{
					if (!isBadFormat)
						badFormatName = path;
					isBadFormat = true;
					continue;
				}
				// Drops the leading dot that GetExtension returns.
				ext = ext.Substring(1, ext.Length - 1);
				if (Int32.TryParse(ext, out int number)) // 999 without name
					sectionName = string.Empty;
				else // 999.bbb
				{
					sectionName = ext;
					ext = GetExtension(name); // 999 or empty
					if (ext.IsNullOrEmpty()) // empty
					{
						if (!isBadFormat)
							badFormatName = path;
						isBadFormat = true;
						continue;
					}
					ext = ext.Substring(1, ext.Length - 1); // 999 or badFormat
					if (!Int32.TryParse(ext, out number)) // badFormat
					{
						if (!isBadFormat)
							badFormatName = path;
						isBadFormat = true;
						continue;
					}
				}
				// Negative numbers parse, for example "X.-3", so they are rejected here along with
				// numbers above 999.
				if( number < 0 || number > 999 )
				{
					if (!invalidSectionNumber)
						invalidFormatName = path;
					invalidSectionNumber = true;
					continue;
				}
				// Only files are measured. A subfolder keeps size 0 because its content is read as
				// a file system and not as raw bytes.
				var isFile = File.Exists(path);
				UInt64 sectionSize = 0;
				UInt64 dataSize = 0;

				if (isFile)
				{
					try
					{
						var fileInfo = new FileInfo(path);
						sectionSize = (UInt64)fileInfo.Length;
						dataSize = sectionSize;
					}
					catch
					{
						hasErrors = true;
						break;
					}
				}

				// Two entries can carry the same Index, for example "X.5" and "Y.5". FillSections
				// reads only the first of them.
				sectionDescriptions.Add(new SectionDescription(number, sectionName, isFile ? FileSystem.NONE : FileSystem.WinFS)
				{
					UsableSize = (long)dataSize,
					Size = (long)sectionSize,
				});
			}

			if( !hasErrors )
			{
				if(sectionDescriptions.Count > 0)
				{
					// A bad name clears the list only when at least one good entry was found. With
					// no good entries, the list is already empty and Connect uses a single default
					// section.
					if(isBadFormat)
					{
						sectionDescriptions = new List<SectionDescription>();
						informator.Set(StatusCode.HostFileError, $"Invalid name '{ badFormatName }' for section name in WinFS. Shablon - $$ection$.<sectionNum>[.<sectionName>], where secionNum - 0..999");
					}
					else if(invalidSectionNumber)
					{
						sectionDescriptions = new List<SectionDescription>();
						informator.Set(StatusCode.HostFileError, $"Invalid name '{ invalidFormatName }' for section name in WinFS. Shablon - $$ection$.<sectionNum>[.<sectionName>], where secionNum - 0..999");
					}
				}
			}
			else
			{
				sectionDescriptions = new List<SectionDescription>();
				informator.Set(StatusCode.HostFileError, $"Error while try get info about '{entry}'");
			}
			// Folder entries come in no fixed order; EnsureContiguousSections needs the list
			// ascending by Index.
			sectionDescriptions.Sort((a, b) => a.Index.CompareTo(b.Index));
			return sectionDescriptions;
		}

		/// <summary>
		/// Builds the whole in-memory image. It runs checks, chooses a size, builds and sizes the
		/// sections, creates missing storage, loads the data and slices it into sections. Each step
		/// after the checks runs only while the informator reports no error, and IsOpened records
		/// the final state.
		/// </summary>
		private void Connect(HostFileDescription pHostFileDescription, bool isCreationAllowed)
		{
			// The size is chosen in this order: the existing file length, then ForcedDataSize when
			// it is non-zero, then the description's FileSize. For example, an existing
			// 819200-byte file with ForcedDataSize 0 gives 819200.
			long reqFileSize = MakeChecks(pHostFileDescription, isCreationAllowed);
			if(pHostFileDescription.ForcedDataSize != 0)
				reqFileSize = pHostFileDescription.ForcedDataSize;
			if(reqFileSize == 0)
				reqFileSize = pHostFileDescription.FileSize;

			// From this line on, the instance reads and changes only its own HostFileDescription,
			// not pHostFileDescription.
			HostFileDescription = pHostFileDescription.CloneHostFileDescription();
			// A device that cannot be a container always becomes one section covering the whole
			// requested size.
			if(pHostFileDescription.DeviceInfo.CanBeContainer)
			{
				if(DeviceInfo is BlockDeviceInfo)
				{
					(var result, sections) = SectionHelpers.GetSections(HostFileDescription.Schema, reqFileSize, isCreationAllowed, HostFileDescription.DefaultFileSystem);
					if(!result)
						throw new System.Exception($"HostImage.Connect");
				}
				else if(pHostFileDescription.DeviceInfo is RecordDeviceInfo)
					sections = new List<SectionDescription>(1) { new SectionDescription(0, string.Empty, HostFileDescription.DefaultFileSystem) };
				else if(pHostFileDescription.DeviceInfo is PathDeviceInfo)
				{
					if(isStorageExists)
					{
						// An existing folder with no usable entries, or with an error, falls back
						// to one section with the default file system.
						sections = GetPathSectionDescription(HostFileDescription.FileName);
						if(sections.Count == 0)
							sections = new List<SectionDescription>(1) { new SectionDescription(0, string.Empty, HostFileDescription.DefaultFileSystem) };
					}
					else
						sections = new List<SectionDescription>(1) { new SectionDescription(0, string.Empty, HostFileDescription.DefaultFileSystem) };
				}
			}
			else
			{
				sections = new List<SectionDescription>(1) { new SectionDescription(0, string.Empty, HostFileDescription.DefaultFileSystem) { Offset = 0, Size = reqFileSize, UsableSize = reqFileSize, } };
			}

			if(informator.IsNoError)
			{
				// For fixed-block devices the file is then grown to the sum of the section sizes
				// when that sum is larger. Variable-block devices keep the requested size.
				HostFileDescription.FileSize = reqFileSize;
				if(HostFileDescription.DeviceInfo.Type != DeviceType.NotApplicable)
				{
					long size = 0;
					if( HostFileDescription.DeviceInfo.Type == DeviceType.FixedBlockSize )
						size = CheckSizes(size);
					else if( HostFileDescription.DeviceInfo.Type != DeviceType.VariableBlockSize )
						informator.Fatal($"New device type {HostFileDescription.DeviceInfo.Type} - not implemented!!!");
					if( informator.IsNoError && HostFileDescription.FileSize < size )
						HostFileDescription.FileSize = size;
				}
			}

			if(informator.IsNoError)
			{
				// New storage is created first so that GetDataFromFile has a file to work with.
				// New storage is then not read, so the image starts as changed.
				if(!isStorageExists)
					CreateNewImage();
				GetDataFromFile(isStorageExists);
				FillSections();
			}

			IsOpened = informator.IsNoError;
		}

		/// <summary>
		/// Fixes each section's UsableSize and Size in whole blocks and returns the larger of
		/// reqFileSize and the sum of all section sizes. Both values are first counted in blocks of
		/// the device's block size. A zero UsableSize takes ForcedDataSize, and a zero maximum
		/// takes the usable count. It throws when the usable count exceeds the maximum and reports
		/// an error when either count is not positive.
		/// </summary>
		private long CheckSizes(long reqFileSize)
		{
			BlockDeviceInfo blockDeviceInfo = DeviceInfo as BlockDeviceInfo;
			bool isContainer = HostFileDescription.DeviceInfo.CanBeContainer;
			long sumSectionSize = 0;

			for(int idx = 0; idx < sections.Count; idx++)
			{
				var sectionDescription = sections[idx];

				// This lets an explicit forced size give the size of a section that was created
				// without one.
				if( sectionDescription.UsableSize == 0 )
					sectionDescription.UsableSize = HostFileDescription.ForcedDataSize;

				long blockCount = FixedSizeBlocksImage.NeededBlocks(sectionDescription.UsableSize, HostFileDescription.DeviceInfo.BlockSize);
				long maxBlockCount = FixedSizeBlocksImage.NeededBlocks(sectionDescription.Size, HostFileDescription.DeviceInfo.BlockSize);
				if(blockDeviceInfo.IsNotNull())
				{
					// Devices with a standard geometry snap the counts to it. For example, with
					// BlockCount 800 and MaxBlockCount 840, an image of 840 blocks becomes usable
					// 800 of 840, and an image of 800 blocks becomes usable 800 of 840 as well.
					if(blockDeviceInfo.BlockCount != 0 || blockDeviceInfo.BadBlockCount != 0)
					{
						// A container always takes the device's counts. A single image keeps the
						// count its own size gives whenever that count is non-zero.
						if(isContainer || blockCount == 0)
							blockCount = blockDeviceInfo.BlockCount;
						// A CP/M volume keeps its parameters off the disk, so a shorter image is
						// held as the whole disk, its usable size marking the image's end.
						if(isContainer || maxBlockCount == 0 || sectionDescription.FileSystem == FileSystem.CPM && maxBlockCount < blockDeviceInfo.MaxBlockCount)
							maxBlockCount = blockDeviceInfo.MaxBlockCount;

						// These two lines make either standard length map to the same usable and
						// maximum pair.
						if(blockCount == blockDeviceInfo.MaxBlockCount)
							blockCount = blockDeviceInfo.BlockCount;
						if(maxBlockCount == blockDeviceInfo.BlockCount)
							maxBlockCount = blockDeviceInfo.MaxBlockCount;

						sectionDescription.UsableSize = blockCount * blockDeviceInfo.BlockSize;
						sectionDescription.Size = maxBlockCount * blockDeviceInfo.BlockSize;
					}
				}

				// Without a known maximum, the section is exactly as long as its usable part.
				if(maxBlockCount == 0)
				{
					maxBlockCount = blockCount;
					sectionDescription.Size = maxBlockCount * HostFileDescription.DeviceInfo.BlockSize;
				}

				if(blockCount <= 0 || maxBlockCount <= 0 || blockCount > maxBlockCount)
				{
					if(blockCount > maxBlockCount)
						throw new System.Exception($"blockCount ({blockCount}) > maxBlockCount ({maxBlockCount})");
					informator.Set(StatusCode.HostFileError, $"Size of image not setted - ForcedDataSize = '{sectionDescription.UsableSize}', device block count '{blockCount}', max block count '{maxBlockCount}'");
				}

				// The sizes are summed without regard to Offset, so the result matches the file
				// length only when sections follow each other without gaps.
				sumSectionSize += sectionDescription.Size;
				if(reqFileSize < sumSectionSize)
					reqFileSize = sumSectionSize;
			}

			return reqFileSize;
		}

		/// <summary>
		/// Creates missing storage on disk. Block devices get a new file, and NotApplicable devices
		/// get a folder. A fixed-block file is set to FileSize bytes at once, and a variable-block
		/// file starts empty. Any exception sets HostFileError. Other device types do nothing.
		/// </summary>
		private void CreateNewImage()
		{
			bool isValidDeviceType =
				HostFileDescription.DeviceInfo.Type == DeviceType.FixedBlockSize ||
				HostFileDescription.DeviceInfo.Type == DeviceType.VariableBlockSize ||
				HostFileDescription.DeviceInfo.Type == DeviceType.NotApplicable;

			bool isDirectoryDeviceType = HostFileDescription.DeviceInfo.Type == DeviceType.NotApplicable;
			bool isBlockDeviceType =
				HostFileDescription.DeviceInfo.Type == DeviceType.FixedBlockSize ||
				HostFileDescription.DeviceInfo.Type == DeviceType.VariableBlockSize;

			if( isValidDeviceType )
			{
				try
				{
					if( isBlockDeviceType )
					{
						if(!File.Exists(HostFileDescription.FileName))
						{
							long size = HostFileDescription.DeviceInfo.Type == DeviceType.FixedBlockSize ? HostFileDescription.FileSize : 0;
							using FileStream fileStream = new FileStream(HostFileDescription.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
							if( size > 0 )
								fileStream.SetLength(size);
							fileStream.Close();
							informator.Info($"Zero'd new image on '{ HostFileDescription.FileName }'");
						}
					}
					else if( isDirectoryDeviceType )
					{
						if(!Directory.Exists(HostFileDescription.FileName)) // It working automatically...
							Directory.CreateDirectory(HostFileDescription.FileName);
						informator.Info($"New directory for '{ HostFileDescription.FileName }'");
					}
					else
						throw new System.NotImplementedException($"HostImage.CreateNewImage");

					// Marks the image as changed because its storage is new and holds no saved
					// content yet.
					if(informator.IsNoError)
						IsChanged = true;
				}
				catch
				{
					informator.Set(StatusCode.HostFileError, $"Connect: '{HostFileDescription.FileName}' - error while creation");
				}
			}
		}

		/// <summary>
		/// Makes sure Data exists and, when withRead is true, fills it from the whole host file. A
		/// read that returns fewer than FileSize bytes counts as a failure. Every exception is
		/// reported as HostFileError rather than thrown.
		/// </summary>
		private void GetDataFromFile(bool withRead)
		{
			try
			{
				// Data is built only once, so a second call reuses the buffer and its block setup.
				if(Data.IsNull())
				{
					if( HostFileDescription.DeviceInfo.Type == DeviceType.FixedBlockSize )
					{
						FixedSizeBlocksImage dataOfTotalFile = new FixedSizeBlocksImage(HostFileDescription.FileSize);
						dataOfTotalFile.SetBlockSize(HostFileDescription.DeviceInfo.BlockSize, HostFileDescription.DeviceInfo.ToPhysical);
						// There is one flag per whole block of the file. For example, 819200 bytes
						// with 512-byte blocks give 1600 flags.
						ChangedBlocks = new BoolArray(HostFileDescription.FileSize / HostFileDescription.DeviceInfo.BlockSize);
						Data = dataOfTotalFile;
					}
                    else if( HostFileDescription.DeviceInfo.Type == DeviceType.VariableBlockSize )
                        Data = new VariableSizeBlocksImage();
                }
				bool isNeedToLoad = HostFileDescription.DeviceInfo.Type == DeviceType.FixedBlockSize || HostFileDescription.DeviceInfo.Type == DeviceType.VariableBlockSize;
				if( isNeedToLoad )
				{
					if( withRead && Data.Load(HostFileDescription.FileName, 0, HostFileDescription.FileSize) != HostFileDescription.FileSize )
						throw new System.IO.IOException($"'{HostFileDescription.FileName}' read error");
					// An image that was not read from disk counts as changed.
					IsChanged = !withRead;
				}
            }
			catch( System.Exception e )
			{
				informator.Set(StatusCode.HostFileError, $"FillSections cannot open '{HostFileDescription.FileName}': '{e.Message}'");
			}
		}

		/// <summary>
		/// Turns section filters into a list of existing sections, each with the file system to
		/// use. Ranges come from numbers or from names looked up with GetNamedSectionIndex, and a
		/// reversed range is swapped. If any index in a range is missing, or a name is unknown, the
		/// flag is false and the list comes back empty. For example, sections 0, 1 and 3 with a
		/// filter of 0..3 fail on index 2. With no filters, every section is returned with its own
		/// file system.
		/// </summary>
		private (bool isSectionsExists, List<FilteredSections> filteredSectionIndexes) FilterSections(SectionsFilter[] sectionsFilters)
		{
			var isSectionsExists = true;
			var filteredSectionIndexes = new List<FilteredSections>();
			if( sectionsFilters.IsNotNullOrEmpty() )
			{
				var tmpFilteredSectionIndexes = new List<FilteredSections>();
				for( int idx = 0; idx < sectionsFilters.Length; ++idx )
				{
					SectionsFilter sectionsFilter = sectionsFilters[idx];
					// A filter without a file system selects raw copying. On a folder image any
					// named file system becomes WinFS.
					FileSystem fileSystem = sectionsFilter.FileSystem != FileSystem.NONE ? (DeviceInfo.Device == Device.Path ? FileSystem.WinFS : sectionsFilter.FileSystem) : FileSystem.NONE;

					// Filters are not merged, so overlapping filters add the same section more
					// than once.
					if(sectionsFilter.IsAll)
					{
						for(int indexSection = 0; indexSection < sections.Count; indexSection++)
						{
							var section = sections[indexSection];
							tmpFilteredSectionIndexes.Add(new FilteredSections(section.Index, section.Name, fileSystem));
						}
					}
					else
					{
						var fromIdx = sectionsFilter.FromIndex;
						if(fromIdx == -1)
							fromIdx = GetNamedSectionIndex(sectionsFilter.FromName);
						var toIdx = sectionsFilter.ToIndex;
						if(toIdx == -1)
							toIdx = GetNamedSectionIndex(sectionsFilter.ToName);
						if(fromIdx > toIdx)
						{
							var tmpIdx = toIdx;
							toIdx = fromIdx;
							fromIdx = tmpIdx;
						}
						if(fromIdx != -1 && toIdx != -1)
						{
							// An index in the range with no matching section, or an unknown name,
							// clears the flag.
							for(var indexSection = fromIdx; indexSection <= toIdx; indexSection++)
							{
								isSectionsExists &= sections.Exists(x => x.Index == indexSection);
								for(var indexSectionIndex = 0; indexSectionIndex < sections.Count; indexSectionIndex++)
								{
									if(sections[indexSectionIndex].Index == indexSection)
									{
										SectionDescription section = sections[indexSectionIndex];
										tmpFilteredSectionIndexes.Add(new FilteredSections(section.Index, section.Name, fileSystem));
										break;
									}
								}
							}
						}
						else
							isSectionsExists = false;
					}
				}
				// The list is replaced only on success. A failed filter returns an empty list
				// together with the false flag.
				if( isSectionsExists )
					filteredSectionIndexes = tmpFilteredSectionIndexes;
			}
			else
			{
				filteredSectionIndexes = new List<FilteredSections>();
				for( int indexSection = 0; indexSection < sections.Count; ++indexSection )
				{
					var section = sections[indexSection];
					filteredSectionIndexes.Add(new FilteredSections(section.Index, section.Name, section.FileSystem));
				}
			}
			return (isSectionsExists, filteredSectionIndexes);
		}

		/// <summary>
		/// Makes the target have a section for each Index in the list, in ascending order. A listed
		/// section with file system NONE turns an existing section into a raw section. A missing
		/// Index is created with the default file system, or with NONE when the entry has no file
		/// system, and its place comes from the schema. When a section was added, the gaps are
		/// filled and block devices are resized and sliced again.
		/// </summary>
		private void EnsureSections(List<FilteredSections> filteredSectionIndexes)
		{
			bool needToCheckSizes = false;
			for(int index = 0; index < filteredSectionIndexes.Count; index++)
			{
				var filteredIndex = filteredSectionIndexes[index];
				int i;
				for(i = 0; i < sections.Count; i++)
				{
					if(sections[i].Index == filteredIndex.Index)
					{
						// A listed entry with a file system leaves the existing section's file
						// system as it is.
						if( filteredIndex.FileSystem != FileSystem.NONE )
							break;
						sections[i].FileSystem = FileSystem.NONE;
						break;
					}
				}
				if(i >= sections.Count)
				{
					FileSystem fileSystem = filteredIndex.FileSystem != FileSystem.NONE ? HostFileDescription.DefaultFileSystem : FileSystem.NONE;
					var sectionDescription = new SectionDescription(filteredIndex.Index, string.Empty, fileSystem);
					// FillSectionInfo places the section according to the schema. When it fails,
					// the method throws instead of reporting through the informator.
					if(SectionHelpers.FillSectionInfo(sectionDescription, HostFileDescription.Schema, 0, true))
					{
						// The new section is inserted before the first higher Index, which keeps
						// the list ascending for EnsureContiguousSections below.
						int at = sections.FindIndex(x => x.Index > filteredIndex.Index);
						sections.Insert(at < 0 ? sections.Count : at, sectionDescription);
						needToCheckSizes = true;
					}
					else
						throw new System.Exception($"!!!!!! EnsureSections");
				}
			}
			if(needToCheckSizes)
			{
				EnsureContiguousSections();
				if(HostFileDescription.DeviceInfo is BlockDeviceInfo)
				{
					var sectionsSize = CheckSizes(0);
					if(HostFileDescription.FileSize < sectionsSize)
						HostFileDescription.FileSize = sectionsSize;
					// FillSections skips any fixed-block section that already has Data, so only
					// the new sections get a buffer here. FileSize is not enlarged by this call: a
					// section beyond the current end gets a separate buffer with IsInFileExists
					// false.
					FillSections();
				}
			}
		}

		/// <summary>
		/// Does the same as the list overload, but reads numeric or named ranges from filters. A
		/// null or empty array, and "all" filters, add nothing.
		/// </summary>
		private void EnsureSections(SectionsFilter[] sectionsFilters)
		{
			if (sectionsFilters.IsNotNullOrEmpty())
			{
				bool needToCheckSizes = false;
				for(int idx = 0; idx < sectionsFilters.Length; ++idx)
				{
					SectionsFilter sectionsFilter = sectionsFilters[idx];
					if(!sectionsFilter.IsAll)
					{
						var fromIdx = sectionsFilter.FromIndex;
						if(fromIdx == -1)
							fromIdx = GetNamedSectionIndex(sectionsFilter.FromName);
						var toIdx = sectionsFilter.ToIndex;
						if(toIdx == -1)
							toIdx = GetNamedSectionIndex(sectionsFilter.ToName);
						if(fromIdx > toIdx)
						{
							var tmpIdx = toIdx;
							toIdx = fromIdx;
							fromIdx = tmpIdx;
						}
						if(fromIdx != -1 && toIdx != -1)
						{
							for(var indexSection = fromIdx; indexSection <= toIdx; indexSection++)
							{
								int i;
								for(i = 0; i < sections.Count; i++)
								{
									if(sections[i].Index == indexSection)
									{
										// A filter with a file system leaves existing sections
										// alone. A filter without one marks each section in its
										// range as raw.
										if( sectionsFilter.FileSystem != FileSystem.NONE )
											break;
										sections[i].FileSystem = FileSystem.NONE;
										break;
									}
								}
								if(i >= sections.Count)
								{
									needToCheckSizes = true;
									FileSystem fileSystem = sectionsFilter.FileSystem != FileSystem.NONE ? HostFileDescription.DefaultFileSystem : FileSystem.NONE;
									var sectionDescription = new SectionDescription(indexSection, string.Empty, fileSystem);
									if(SectionHelpers.FillSectionInfo(sectionDescription, HostFileDescription.Schema, 0, true))
									{
										// Inserts before the first higher Index, or appends at the
										// end, which keeps the list ascending.
										for(i = 0; i < sections.Count; i++)
										{
											if(sections[i].Index > indexSection)
											{
												sections.Insert(i, sectionDescription);
												break;
											}
										}
										if(i >= sections.Count)
											sections.Add(sectionDescription);
									}
									else
										throw new System.Exception($"!!!!!! EnsureSections");
								}
							}
						}
					}
				}
				if(needToCheckSizes)
				{
					EnsureContiguousSections();
					if(HostFileDescription.DeviceInfo is BlockDeviceInfo)
					{
						var sectionsSize = CheckSizes(0);
						if(HostFileDescription.FileSize < sectionsSize)
							HostFileDescription.FileSize = sectionsSize;
						FillSections();
					}
				}
			}
		}

		/// <summary>
		/// Fills gaps so that the list holds each Index from 0 upwards, adding raw sections placed
		/// by the schema. The list must already be ascending. For example, 0 and 2 become 0, 1 and
		/// 2. The inserted entry takes position i, so the next pass checks the shifted original
		/// entry against the next expected Index.
		/// </summary>
		private void EnsureContiguousSections()
		{
			int currentIdx = -1;
			for(int i = 0; i < sections.Count; i++)
			{
				currentIdx++;
				if(currentIdx != sections[i].Index)
				{
					FileSystem fileSystem = FileSystem.NONE;
					var sectionDescription = new SectionDescription(currentIdx, string.Empty, fileSystem);
					if(SectionHelpers.FillSectionInfo(sectionDescription, HostFileDescription.Schema, 0, true))
					{
						sections.Insert( i, sectionDescription);
					}
					else
						throw new System.Exception($"!!!!!! EnsureSections");
				}
			}
		}

		/// <summary>
		/// Returns the Index of the section whose name matches with IsCSEQ, or -1 when none
		/// matches. An empty name means the first section in the list.
		/// </summary>
		private int GetNamedSectionIndex(string name)
		{
			var idx = -1;
			if (name.IsNotNullOrEmpty())
			{
				var namedSection = sections.Select(x => x.Name.IsCSEQ(name));
				if(namedSection.IsNotNull())
					idx = namedSection.Index;
			}
			else
				idx = sections[0].Index;
			return idx;
		}

		/// <summary>
		/// Calls ReadSection for each section in list order, once per Index. The flag array is
		/// sized by the highest Index, and a second entry with the same Index is skipped. For
		/// example, indices 0, 2 and 2 give an array of length 3, and the last entry is not read.
		/// </summary>
		private void FillSections()
		{
			int maxIndex = sections.Count > 0 ? sections[0].Index : 0;
			for(int indexSection = 1; indexSection < sections.Count; indexSection++)
				maxIndex = System.Math.Max(maxIndex, sections[indexSection].Index);
			bool[] readedSectionIndex = new bool[maxIndex + 1];

			for(int indexSection = 0; indexSection < sections.Count; indexSection++)
			{
				int index = sections[indexSection].Index;
				if(!readedSectionIndex[index])
				{
					ReadSection(indexSection);
					readedSectionIndex[index] = true;
				}
			}
		}

		/// <summary>
		/// Gives one section its Data and returns the number of bytes that section covers. A
		/// fixed-block section is built over the whole-file buffer when it fits, and gets its own
		/// zeroed buffer otherwise. A variable-block section shares the whole Data. A raw folder
		/// section is read from its own file. A size that matches neither UsableSize nor Size sets
		/// HostFileError.
		/// </summary>
		private long ReadSection(int idx)
		{
			bool isOnlySectionInRequest = !IsMultiSections;

			var section = sections[idx];
			long readedSize = section.Size;

			var path = string.Empty;
			bool isMakeWinDir = HostFileDescription.DeviceInfo.Device == Device.Path && section.FileSystem == FileSystem.NONE;
			try
			{
				if(isMakeWinDir)
					path = ModifyPathForWinFS(isOnlySectionInRequest, idx, HostFileDescription.FileName);

				if(HostFileDescription.DeviceInfo.Type == DeviceType.FixedBlockSize)
				{
					if(section.Data.IsNull())
					{
						// Example: Offset 0 and Size 819200 fit in an 819200-byte file, so the
						// section uses the range 0 to 819200 of the file's bytes.
						if( section.Offset + section.Size <= Data.Length )
						{
							section.Data = new FixedSizeBlocksImageOverSized(
								new SmartArray<byte>((Data as FixedSizeBlocksImage).Bytes, new MyRange(section.Offset, section.Offset + section.Size)),
								section.UsableSize	);
							// SaveSection reads this flag to choose the offset the bytes are taken
							// from.
							section.IsInFileExists = true;
						}
						else
						{
							section.Data = new FixedSizeBlocksImageOverSized(section.UsableSize, section.Size);
							section.IsInFileExists = false;
						}

						var deviceInfo = DeviceInfo as BlockDeviceInfo;
						// The physical mapping is applied to a section's blocks only when the host
						// file is itself that section. Container sections get no mapping.
						if(deviceInfo.CanBeContainer)
							(section.Data as FixedSizeBlocksImage).SetBlockSize(deviceInfo.BlockSize, null);
						else
							(section.Data as FixedSizeBlocksImage).SetBlockSize(deviceInfo.BlockSize, deviceInfo.ToPhysical);
						readedSize = section.Size;
					}
				}
				else if(HostFileDescription.DeviceInfo.Type == DeviceType.VariableBlockSize)
				{
					section.Data = Data as VariableSizeBlocksImage;
					readedSize = section.Size;
				}
				else if(HostFileDescription.DeviceInfo.Device == Device.Path && section.FileSystem == FileSystem.NONE)
				{
					var pathDeviceInfo = DeviceInfo as PathDeviceInfo;
					var fInfo = new System.IO.FileInfo(path);
					// Storage that existed at construction must already hold this section's file.
					if(isStorageExists && !fInfo.Exists)
						throw new System.Exception($"HostImage.ReadSection - check implementation!");
					// This replaces the ChangedBlocks built for the whole file with one sized for
					// this section.
					ChangedBlocks = new BoolArray(section.Size / HostFileDescription.DeviceInfo.BlockSize);
					if( isStorageExists )
					{
						var size = fInfo.Length;
						section.Offset = 0;
						section.UsableSize = size;
						section.Size = size;
						section.Data = new FixedSizeBlocksImage(new LongArray<byte>(size));
						(section.Data as FixedSizeBlocksImage).SetBlockSize(pathDeviceInfo.BlockSize, pathDeviceInfo.ToPhysical);
						readedSize = section.Data.Load(path, section.Offset, section.Size);
					}
				}

				// Either size counts as a full read, because Size can be larger than the usable
				// part.
				if(readedSize == section.UsableSize || readedSize == section.Size)
					IsChanged = false;
				else
					informator.Set(StatusCode.HostFileError, $"{nameof(ReadSection)} cannot read {section.Size} bytes from \"{path}\"");
			}
			catch( System.Exception e )
			{
				informator.Set(StatusCode.HostFileError, $"{nameof(ReadSection)} cannot read '{path}': '{e.Message}'");
			}
			return readedSize;
		}

		/// <summary>
		/// Writes one section to fileName, or to the host path when fileName is not given. On a
		/// folder device, the section's own entry path is used. Without a mounted file system, the
		/// raw Data is saved. An image-based file system is saved through its Data, and a
		/// path-based one saves itself. Every failure returns HostFileError through the informator.
		/// </summary>
		private StatusCode SaveSection(bool isOnlySectionInRequest, int idx, string fileName = null)
		{
			if(fileName.IsNullOrEmpty())
				fileName = HostFileDescription.FileName;
			SectionDescription section = sections[idx];
			string pathToSectionFileForWinFS = fileName;
			if(DeviceInfo.Device == Device.Path)
				pathToSectionFileForWinFS = ModifyPathForWinFS(isOnlySectionInRequest, idx, fileName);

			try
			{
				if(section.FS.IsNull())
				{
					// A section built over the whole-file buffer starts at its Offset within that
					// buffer. A section with its own buffer starts at 0.
					long offsetFrom = section.IsInFileExists ? section.Offset : 0;
					WFSU_.WipeDirectory(pathToSectionFileForWinFS);
					section.Data.Save(pathToSectionFileForWinFS, section.Offset, offsetFrom, section.Size);
				}
				else
				{
					if( section.FS is ImageBasedFileSystem )
					{
						try
						{
							BFileSystem childFs = null;
							// A second file system over the same Data calls UnPatch before saving
							// and Patch afterwards. The file therefore gets the bytes as they are
							// after UnPatch, and the memory gets Patch applied again.
							if(section.FS.FileSystem != FileSystem.NONE)
							{
								childFs = FSUtils.CreateFS(informator, pathToSectionFileForWinFS, HostFileDescription.DeviceInfo, section.FS.FileSystem, section.Data, IsReadonly, null, null, section.IsDDMayBePatched);
								childFs.Parse();
								childFs.UnPatch();
							}
							long offsetFrom = section.IsInFileExists ? section.Offset : 0;
							WFSU_.WipeDirectory(pathToSectionFileForWinFS);
							section.Data.Save(pathToSectionFileForWinFS, section.Offset, offsetFrom, section.Size);
							if(section.FS.FileSystem != FileSystem.NONE)
							{
								childFs.Patch();
								childFs.Destroy();
							}
						}
						catch(Exception)
						{
							return informator.Set(StatusCode.HostFileError, $"Save cannot open \"{HostFileDescription.FileName}\"");
						}
					}
					else if( section.FS is PathBasedFileSystem pathBasedFileSystem)
					{
						// Any existing file at the target path is removed first, so the path-based
						// save starts from a clean location.
						if(File.Exists(pathToSectionFileForWinFS))
							File.Delete(pathToSectionFileForWinFS);
						pathBasedFileSystem.Save(pathToSectionFileForWinFS);
					}
					else
					{
                        return informator.Set(StatusCode.HostFileError, $"Unimplemented file system type - {section.FS.GetType()}");
					}
				}
			}
			catch(Exception)
			{
				return informator.Set(StatusCode.HostFileError, $"Save cannot open \"{HostFileDescription.FileName}\"");
			}
			return StatusCode.OK;
		}

		/// <summary>
		/// Converts the pair at position filteredSectionIndex of the two filtered lists. When both
		/// sides have a file system, files are copied through the file systems, the target is
		/// rendered and saved, and a listing is written. When both are raw, the physical bytes are
		/// copied. A pair where only one side has a file system matches neither branch, and nothing
		/// is copied.
		/// </summary>
		private static void SectionConvert(IInformator informator, ILogger logger, TextWriter tw, bool isSectionsInRequest, bool isOnlySectionInRequest, int filteredSectionIndex, List<FilteredSections> filteredFromSectionIndexes, HostImage fromHostImage, List<FilteredSections> filteredToSectionIndexes, HostImage toHostImage)
		{
			// Sections are found by their Index, as the lists may hold them in any order and with gaps.
			int fromSectionIndex = fromHostImage.sections.FindIndex(x => x.Index == filteredFromSectionIndexes[filteredSectionIndex].Index);
			FileSystem fromFileSystem = filteredFromSectionIndexes[filteredSectionIndex].FileSystem;
			int toSectionIndex = toHostImage.sections.FindIndex(x => x.Index == filteredToSectionIndexes[filteredSectionIndex].Index);
			FileSystem toFileSystem = filteredToSectionIndexes[filteredSectionIndex].FileSystem;
			var fromSectionName = fromHostImage.sections[fromSectionIndex].Name.IsNotNullOrEmpty() ? fromHostImage.sections[fromSectionIndex].Name : fromHostImage.sections[fromSectionIndex].Index.ToString();
			var toSectionName = toHostImage.sections[toSectionIndex].Name.IsNotNullOrEmpty() ? toHostImage.sections[toSectionIndex].Name : toHostImage.sections[toSectionIndex].Index.ToString();
			var fromSection = fromHostImage.sections.IsMultiSections() ? $"[{fromSectionName}]" : string.Empty;
			var toSection = toHostImage.sections.IsMultiSections() ? $"[{toSectionName}]" : string.Empty;
			var extFromLog = $"'{fromHostImage.HostFileDescription.FileName}{fromSection}'";
			var extToLog = $"'{toHostImage.HostFileDescription.FileName}{toSection}'";
			var timeStart = System.DateTime.Now;
			if( fromFileSystem != FileSystem.NONE && toFileSystem != FileSystem.NONE )
			{
				informator.Info($"{extFromLog} mounting...");
				if( fromHostImage.Mount(fromSectionIndex, fromFileSystem, true, false) == StatusCode.OK )
				{
					informator.Info($"{extToLog} mounting...");
					// isSaveConent false renders an empty target file system, so the copy starts
					// from empty content.
					if( toHostImage.Mount(toSectionIndex, toFileSystem, false, false) == StatusCode.OK )
					{
						informator.Info($"Converting...");
						// Meta files sit at the negative indices from MetaFiles.FirstMetaFileIndex, so
						// they are copied with the ordinary files. The target file system rebuilds
						// its own metadata in the Render call below. The files of a host folder
						// without an order meta file go in the target's own file order.
						BFileSystem fromFS = fromHostImage.sections[fromSectionIndex].FS;
						// names stays empty, and the copy uses index order, unless the source is a
						// WinFileSystem with no order meta file. For example, with names [b, a]
						// and a target order that sorts them as [a, b], position 0 takes source
						// index 1.
						string[] names = new string[fromFS is WinFileSystem && fromFS.Get(-(int)MetaFileTypes.OrderInfo).IsNull() ? fromFS.FilesCount : 0];
						for(int i = 0; i < names.Length; i++)
							names[i] = fromFS.Get(i).FullNameWithDoubleCount;
						// The names are sorted in a copy, so the source indices can still be found
						// by position in names.
						string[] sortedNames = (string[])names.Clone();
						FileSort.SortFileNames(sortedNames, toHostImage.sections[toSectionIndex].FS.FileOrder());
						for(int idxFile = MetaFiles.FirstMetaFileIndex; idxFile < fromHostImage.sections[fromSectionIndex].FS.FilesCount; idxFile++)
						{
							// Meta files at negative indices are always taken at their own index.
							BFile file = fromFS.Get(idxFile < 0 || names.Length == 0 ? idxFile : Array.IndexOf(names, sortedNames[idxFile]));
							if(file.IsNotNull())
								toHostImage.sections[toSectionIndex].FS.Put(file);
						}
						if( toHostImage.sections[toSectionIndex].FS.Render() != StatusCode.OK )
							informator.Fatal("File system rendering failed");

						toHostImage.SaveSection(isOnlySectionInRequest, toSectionIndex);
						// A WinFS target is listed through its source section. Any other target is
						// listed by reading back the file that was just written.
						HostImage dirHostImage = toHostImage.sections[toSectionIndex].FileSystem == FileSystem.WinFS ? fromHostImage : toHostImage;
						int dirSectionIndex = toHostImage.sections[toSectionIndex].FileSystem == FileSystem.WinFS ? fromSectionIndex : toSectionIndex;

						DirFromFile(informator, tw, isSectionsInRequest, dirHostImage, dirSectionIndex);
						var timeStop = System.DateTime.Now;
						var elapsed = timeStop - timeStart;
						logger.Log($"        Files from \"{ fromHostImage.HostFileDescription.FileName }\" were written to \"{ toHostImage.HostFileDescription.FileName }\".");
						logger.Log($"        {elapsed}");
					}
				}
			}
			else if( fromFileSystem == FileSystem.NONE && toFileSystem == FileSystem.NONE )
			{
				informator.Info($"{extFromLog} proceeding...");
				// A raw section of a folder source may not have Data yet, so it is read from its
				// file first.
				if(fromHostImage.DeviceInfo.Device == Device.Path && fromHostImage.sections[fromSectionIndex].Data.IsNull())
				{
					fromHostImage.ReadSection(fromSectionIndex);
				}

				// Takes all physical blocks of the source, so the bytes are copied as stored,
				// without the logical block mapping.
				LongArray<byte> fromPhysicalBytes = (fromHostImage.sections[fromSectionIndex].Data as FixedSizeBlocksImage).BlkGetLongPhysicalBlocks(0L, (fromHostImage.sections[fromSectionIndex].Data as FixedSizeBlocksImage).PhysicalBlocksCount);

				informator.Info($"{extToLog} proceeding...");
				informator.Info($"Converting proceeding...");
				// A folder target takes a new image of exactly the source bytes. Any other target
				// receives the bytes in its existing buffer, up to its own physical block count.
				if(toHostImage.DeviceInfo.Device == Device.Path)
					toHostImage.sections[toSectionIndex].Data = new FixedSizeBlocksImage(fromPhysicalBytes);
				else
					(toHostImage.sections[toSectionIndex].Data as FixedSizeBlocksImage).BlkPutLongPhysicalBlocks(fromPhysicalBytes, 0, (toHostImage.sections[toSectionIndex].Data as FixedSizeBlocksImage).PhysicalBlocksCount);
				toHostImage.SaveSection(isOnlySectionInRequest, toSectionIndex);

				DirFromFile(informator, tw, isSectionsInRequest, toHostImage, toSectionIndex);
			}
		}

		/// <summary>
		/// Writes the listing of one section. When the section has a mounted file system, the saved
		/// file is opened again read-only, parsed and listed, and the read-back image is then
		/// destroyed. Otherwise the section is listed from memory.
		/// </summary>
		private static void DirFromFile(IInformator informator, TextWriter tw, bool isSectionsInRequest, HostImage forDir, int dirIdx)
		{
			if( forDir.sections[dirIdx].FS.IsNotNull() )
			{
				var hostFileDescription = forDir.HostFileDescription.CloneHostFileDescription();
				// Clearing the forced size makes the read-back image take its size from the file
				// on disk.
				hostFileDescription.ForcedDataSize = 0;
				var hostImageRead = new HostImage(informator, hostFileDescription, false, true, null);
				// Without a schema the written image is plain: the section written is its section 0.
				int readIdx = hostFileDescription.Schema == SectionSchemas.None ? 0 : dirIdx;
				hostImageRead.Mount(readIdx, forDir.sections[dirIdx].FS.FileSystem, true, false);
				hostImageRead.Dir(tw, isSectionsInRequest, readIdx);
				hostImageRead.Destroy();
			}
			else
				forDir.Dir(tw, isSectionsInRequest, dirIdx);
		}

		/// <summary>
		/// Returns the path of a section inside a folder image. A raw section is a file named by
		/// GetSectionNameForWinFS inside the folder, and the folder is created when missing. A
		/// WinFS section is a subfolder with that name, unless it is the only section, in which
		/// case the folder itself is used. Any other file system throws.
		/// </summary>
		private string ModifyPathForWinFS(bool isOnlySectionInRequest, int idx, string path)
		{
			SectionDescription section = sections[idx];
			if( section.FileSystem == FileSystem.NONE )
			{
				if(!Directory.Exists(path))
					Directory.CreateDirectory(path);
				path = Combine(path, SectionHelpers.GetSectionNameForWinFS(section));
			}
			else if (section.FileSystem == FileSystem.WinFS)
			{
				path = !isOnlySectionInRequest ? Combine(path, SectionHelpers.GetSectionNameForWinFS(section)) : path;
			}
			else
				throw new System.NotImplementedException($"HostImage.ModifyPathForWinFS: No {FileSystem.NONE}, no {FileSystem.WinFS} FS!");
			return path;
		}
	}
}
