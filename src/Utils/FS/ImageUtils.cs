/*
 * Turns command-line options, or lines of '@' command files, into disk and tape image jobs:
 * packing a host directory into an image, unpacking an image into a directory, converting between
 * devices or file systems, squeezing an image and listing its directory. Main sets up the code
 * page, logger and option parser, then ParseCommandLine walks the options strictly left to right.
 * State set by earlier options (image size, error-log mode, bad blocks, a pending -from or -to
 * half) carries over to later ones. Each operation echoes its own option text into a shared
 * StringBuilder, hands it to HostImage and clears it. Parse errors print a message and end the
 * process with exit code 1.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Globalization;

using Ru.RenleRen.Attributes.CommonAttributes;
using Ru.RenleRen.Common.Devices;
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Support.Std;
using Ru.RenleRen.Support.CLI;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Windows.WindowsFS;

namespace Ru.RenleRen.Utils.FS
{
    /// <summary>
    /// Static entry class; all of its state lives in static fields, so one process runs one command
    /// line plus any nested command files.
    /// </summary>
    public class ImageUtils
    {
        /// <summary>
        /// Operation words accepted by the parser; each value carries its option word and any
        /// synonyms in attributes.
        /// </summary>
        private enum Command
        {
            [CommandName("help")]
            [Synonyms("?")]
            Help,
            [CommandName("errlog")]
            Errlog,
            [CommandName("size")]
            Size,
            [CommandName("pack")]
            [Synonyms("pk")]
            Pack,
            [CommandName("unpack")]
            [Synonyms("up")]
            UnPack,
            [CommandName("from")]
            From,
            [CommandName("to")]
            To,
            [CommandName("squeeze")]
            Squeeze,
            [CommandName("directory")]
            Directory
        }

        /// <summary>
        /// Names of the values that options take; a declared synonym is accepted as well as the
        /// name.
        /// </summary>
        private enum Arguments
        {
            [ArgumentName("Size")]
            Size,
            [ArgumentName("DirName")]
            [Synonyms("directoryname")]
            DirName,
            [ArgumentName("FileName")]
            FileName,
            [ArgumentName("DeviceType")]
            DeviceType,
            [ArgumentName("Sections")]
            Sections,
            [ArgumentName("FileSystem")]
            FileSystem
        }

        //
        // version does NOT include the file extensions !
        //
        public const string Version = "v5.1.0 beta";

        /// <summary>
        /// Name of the running executable, reused in the version banner, the help synopsis and the
        /// example line.
        /// </summary>
        private static readonly string ProgName = Process.GetCurrentProcess().ProcessName;

        public static readonly string FullVersion = ProgName + " - Support for disk images of DEC drives " + Version
            + "\n(compile 18.09.2024 on 00:00(+04)";

        public const string Copyright =
@"(c) 2022-2024 Datahand <dev@imagetools.example
Based on code and ideas of Erik Lund's TU58fs";

        // adjust to your liking
        private const uint ArgMenuLineWidth = 132;
        /// <summary>
        /// Sample line shown at the end of the help text.
        /// </summary>
        private static readonly string Examples = ProgName + " -unpack C:\\RT11\\image.dsk C:\\RT11\\ImageUnpacked rt11";

        /// <summary>
        /// Created in Main and filled by DefineOptions; every parsing method reads from it, so
        /// neither step can be skipped.
        /// </summary>
        private static Options<Command, Arguments> CmdParser;

        /// <summary>
        /// Device used when no device token is given for -from, -to or the image side of an
        /// operation.
        /// </summary>
        private static readonly DeviceInfo defaultDevice = (DeviceInfo)DevicesDescription.DevicesInfo.Search<Device>(Device.Disk);

        /// <summary>
        /// Accumulates the option text of the operation being built, such as ` -unpack "img" "dir"
        /// rt11`; it is passed to HostImage as a command label and cleared after each conversion.
        /// </summary>
        private static readonly StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Stack of full paths of the command files being read, innermost last; CheckFile uses it
        /// to refuse a file that includes itself directly or indirectly.
        /// </summary>
        private static readonly List<string> files = new List<string>();

        /// <summary>
        /// Suffixes handed to HostImage with each operation; -from/-to picks one of the last two by
        /// file-system presence.
        /// </summary>
        private const string suffixPack = ".Pack";
        private const string suffixUnpack = ".UnPack";
        private const string suffixSqueeze = ".Squeeze";
        private const string suffixDir = ".Dir";
        private const string suffixDv = ".FromDvToDv";
        private const string suffixFs = ".FromFsToFs";

        /// <summary>
        /// Order in which the optional trailing values are read; the tokens are later classified by
        /// their content, not by slot, so a device, section schema and file system may appear in
        /// any order.
        /// </summary>
        private static readonly Arguments[] argNames = new Arguments[]
        {
            Arguments.DeviceType,
            Arguments.Sections,
            Arguments.FileSystem,
        };

        /// <summary>
        /// Bad-block list from an -errlog file, kept across later operations until another log
        /// replaces it.
        /// </summary>
        private static BadBlockInfo[] badBlocks = null;
        /// <summary>
        /// Text that marks the header row of the track-table error log; it is blanked out so that
        /// the header's columns line up with the next row.
        /// </summary>
        private const string trackHeader = "Tracks ->";
        /// <summary>
        /// Start of the row that ends the track table in that log.
        /// </summary>
        private const string lastLine = "Good sectors:";

        /// <summary>
        /// OEM code page of the system locale, used to decode command files.
        /// </summary>
        private static int codePage;
        private static ILogger logger = null;
        private static IInformator informator = null;

        public static void Main(string[] args)
        {
            // koi8-r and the OEM code page of command files come from the code-pages provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Command files are read with this OEM code page, so the code-pages provider
            // registered above must be in place first.
            codePage = CultureInfo.GetCultureInfo(WindowsHelpers.GetSystemDefaultLCID()).TextInfo.OEMCodePage;
            logger = new Logger(true);
            informator = new ErrorInfo(logger);
            // Option matching here is case-sensitive.
            CmdParser = new Options<ImageUtils.Command, ImageUtils.Arguments>(true) { IsCaseIgnored = false };
            // Options must be defined before any argument is parsed.
            DefineOptions();
            ExecuteCommand(args);
        }

        private static void ExecuteCommand(string[] args)
        {
            // A lone argument starting with '@' names a command file; for "@jobs" the file name is
            // "jobs".
            if (args.Length == 1 && args[0][0] == '@')
            {
                ParseCommandFile(args[0][1..]);
            }
            else
                ParseCommandLine(args);
        }

        /// <summary>
        /// Reads a command file and runs each logical line as a full command line, in order.
        /// </summary>
        private static void ParseCommandFile(string icfName)
        {
            string icfNameOrg = icfName;
            string cmdFileName = icfName;
            // If the name is not found and its extension is not .cmd, ".cmd" is appended and the
            // lookup retried: "jobs" falls back to "jobs.cmd".
            bool isFileExists = File.Exists(cmdFileName);
            if (!isFileExists && Path.GetExtension(cmdFileName).IsCINE(".cmd"))
            {
                cmdFileName += ".cmd";
                isFileExists = File.Exists(cmdFileName);
            }

            // A missing file ends the process through Error in the else branch below.
            if (isFileExists)
            {
                // CheckFile pushes the full path onto the include stack only when no loop is found,
                // so the pop below stays balanced with that push.
                if (CheckFile(cmdFileName)) // endless recursion check
                {
                    // Lines are decoded with the system OEM code page recorded in Main.
                    string[] contents = File.ReadAllLines(cmdFileName, Encoding.GetEncoding(codePage));
                    bool isEmpty = true;
                    bool proceedNextLine = false;
                    string strBuffer = string.Empty;
                    // Lines starting with ';' are skipped, even in the middle of a continued
                    // command.
                    for (int i = 0; i < contents.Length; i++)
                    {
                        string line = contents[i];
                        if (line.IsNullOrEmpty() || line[0] != ';')
                        {
                            // An empty line is appended only while a continuation is pending; it
                            // then ends the command because the buffer no longer ends in '&'.
                            if (proceedNextLine || line.IsNotNullOrEmpty())
                            {
                                // Every piece is prefixed with a space, so "-pack dir &" followed
                                // by "img.dsk rt11" is joined to "-pack dir   img.dsk rt11" after
                                // the '&' is cut and the result trimmed.
                                strBuffer += " " + line;

                                // A trailing '&' continues the command on the next line; it is
                                // removed before the join.
                                if (strBuffer[^1] == '&')
                                {
                                    strBuffer = strBuffer[0..^1];
                                    proceedNextLine = true;
                                }
                                else
                                {
                                    strBuffer = strBuffer.Trim();
                                    if (strBuffer.IsNotNullOrEmpty())
                                    {
                                        isEmpty = false;
                                        // The joined text is split into arguments the way a
                                        // command line would be, then run through the same
                                        // dispatcher, so settings such as -size apply only within
                                        // that line.
                                        string[] args = CommandLineSegments.SegmentCommandLine(strBuffer);
                                        if (args.Length > 0)
                                        {
                                            proceedNextLine = false;
                                            ExecuteCommand(args);
                                            strBuffer = string.Empty;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Pops the entry CheckFile pushed, so sibling files can include the same file
                    // again later.
                    files.RemoveAt(files.Count - 1);

                    // Only when every line is blank or a ';' comment.
                    if (isEmpty)
                        Error($"File {cmdFileName} is empty");
                }
            }
            else
            {
                // A differing name means ".cmd" was appended, so both tried names are reported.
                if (cmdFileName.IsCINE(icfNameOrg))
                    Error($"No {icfNameOrg} no {cmdFileName} file exists");
                else
                    Error($"File {cmdFileName} does not exists");
            }
        }

        /// <summary>
        /// Reports a loop when the resolved full path is already on the include stack and prints
        /// the stack with the repeated entry marked. The path is pushed only when no loop is found.
        /// </summary>
        private static bool CheckFile(string fileName)
        {
            bool isValid = true;
            // Full path comparison, case-insensitive, so "a.cmd" and ".\A.CMD" count as the same
            // file.
            string actual = new FileInfo(fileName).FullName;
            // Every earlier entry is checked; a match prints the whole stack with ">>>" at the
            // repeated file and the new path last.
            for (int i = 0; i < files.Count; i++)
            {
                if (files[i].IsCIEQ(actual))
                {
                    informator.Error($"Direct of indirect reference from {actual} to {actual} exists");
                    for (int j = 0; j < files.Count; j++)
                    {
                        string j_string = j == i ? ">>>" : "   ";
                        informator.Error($"  {j_string}{files[j]}");
                    }
                    informator.Error($"  >>>{actual}");
                    isValid = false;
                }
            }
            // The path goes onto the stack only when no loop was found, matching the pop in
            // ParseCommandFile.
            if (isValid)
                files.Add(actual);
            return isValid;
        }

        /// <summary>
        /// Runs the options of one command line in order, keeping the state that later options
        /// depend on.
        /// </summary>
        private static void ParseCommandLine(string[] argv)
        {
            // Help prints the usage and ends the process, so nothing below runs for an empty line.
            if (argv.Length < 1)
            {
                Help();
            }
            OptionsStatus status;

            // data for image
            int imageSize = 0;

            // data for pack\unpack image
            bool isDefferedLog = false;

            // data for dir, from\to image
            bool isFromProceeded = false;
            // A -from and a -to pair up in either order: the first records its half, the second
            // runs the conversion, and both halves are then reset.
            HostFileDescription fromHostFile = new HostFileDescription(string.Empty, defaultDevice, SectionSchemas.None);
            SectionsFilter[] fromSectionsFilters = new SectionsFilter[0];

            bool isToProceeded = false;
            HostFileDescription toHostFile = new HostFileDescription(string.Empty, defaultDevice, SectionSchemas.None);
            SectionsFilter[] toSectionsFilters = new SectionsFilter[0];

            // Walks the options until the parser reports EOF or an error; each case pulls its own
            // values from the parser.
            status = CmdParser.GetFirst(argv);
            while (status == OptionsStatus.OK)
            {
                OptionsStatus optStat;
                switch (CmdParser.CurrentOption)
                {
                    case ImageUtils.Command.Help:
                        Help();
                        break;
                    case ImageUtils.Command.Errlog:
                        // The file name is optional here; an empty one selects deferred mode,
                        // where the log is looked up next to the image later.
                        optStat = CmdParser.GetArg(Arguments.FileName, out string errorLogFileName);
                        if (optStat != OptionsStatus.OK && optStat != OptionsStatus.EOF)
                            OptionError();
                        // With a name given, the log is parsed at once and its bad blocks stay in
                        // effect for later operations.
                        isDefferedLog = errorLogFileName.IsNullOrEmpty();
                        if (!isDefferedLog)
                            badBlocks = ParseErrFile(errorLogFileName);
                        break;
                    case ImageUtils.Command.Size:
                        if (CmdParser.GetArg(Arguments.Size, out string optArg) != OptionsStatus.OK)
                            OptionError();

                        // "STD" in any case resets to the device's standard size, which is stored as 0.
                        if (optArg.IsCIEQ("STD"))
                        {
                            // 0 means no override, which CheckPossibleSize accepts without checks.
                            imageSize = 0;
                        }
                        else
                        {
                            int mult = 1;
                            // Size suffixes multiply the number: "10K" gives 10240 and "10M" gives
                            // 10485760. A product past Int32.MaxValue is refused as illegal.
                            if (optArg[^1].ToUpper() == 'K')
                            {
                                mult = 1024;
                                optArg = optArg[0..^1];
                            }
                            else if (optArg[^1].ToUpper() == 'M')
                            {
                                mult = 1024 * 1024;
                                optArg = optArg[0..^1];
                            }
                            if (Int32.TryParse(optArg, out imageSize) && imageSize <= Int32.MaxValue / mult)
                                imageSize *= mult;
                            else
                                OptionError("<size> illegal");
                        }
                        break;
                    case ImageUtils.Command.Pack:
                        // The size is not reset here, so it also applies to later -pack commands
                        // on the same line.
                        MakePack(imageSize);
                        break;
                    case ImageUtils.Command.UnPack:
                        // The shared bad-block field is passed by reference so that a deferred log
                        // read for this image replaces it.
                        MakeUnpack(isDefferedLog, ref badBlocks);
                        imageSize = 0;
                        break;
                    case ImageUtils.Command.From:
                        // If -to already came earlier, MakeFrom runs the conversion and the state
                        // below is reset for the next pair.
                        isFromProceeded = MakeFrom(isToProceeded, isDefferedLog, fromHostFile, ref badBlocks, ref fromSectionsFilters, toHostFile, toSectionsFilters);
                        if (isToProceeded)
                        {
                            imageSize = 0;
                            isDefferedLog = false;
                            isFromProceeded = false;
                            fromHostFile.Clear();

                            isToProceeded = false;
                            toHostFile.Clear();
                        }
                        break;
                    case ImageUtils.Command.To:
                        // Mirror of the -from case: a -to that follows a recorded -from triggers
                        // the conversion.
                        isToProceeded = MakeTo(isFromProceeded, imageSize, fromHostFile, badBlocks, fromSectionsFilters, toHostFile, ref toSectionsFilters);
                        if (isFromProceeded)
                        {
                            imageSize = 0;
                            isDefferedLog = false;
                            isFromProceeded = false;
                            fromHostFile.Clear();

                            isToProceeded = false;
                            toHostFile.Clear();
                        }
                        break;
                    case ImageUtils.Command.Squeeze:
                        MakeSqueeze();
                        break;
                    case ImageUtils.Command.Directory:
                        MakeDir();
                        break;
                }
                // Any status other than OK ends the loop; EOF is the normal end.
                status = CmdParser.GetNext();
            }
            // A wrong count of values gets the syntax help; any other parser status prints only
            // the parser's error text.
            if (status == OptionsStatus.TooFewArguments || status == OptionsStatus.TooManyArguments)
            {
                OptionError();
            }
            else if (status != OptionsStatus.EOF)
            {
                Error();
            }
        }

        /// <summary>
        /// Echoes a value quoted, e.g. ` "C:\dir"`, so names with spaces stay readable in the
        /// command label.
        /// </summary>
        private static void AddWithDelimiters(string s)
        {
            sb.Append(' ');
            sb.Append('"');
            sb.Append(s);
            sb.Append('"');
        }

        /// <summary>
        /// Packs a host directory into an image; values come in the order directory, then image
        /// file.
        /// </summary>
        private static void MakePack(int imageSize)
        {
            sb.Append(" -pack");
            // Both names are required; OptionError ends the process when either is missing.
            if (CmdParser.GetArg(Arguments.DirName, out string hostDirName) != OptionsStatus.OK)
            {
                OptionError();
            }
            if (CmdParser.GetArg(Arguments.FileName, out string hostFileName) != OptionsStatus.OK)
            {
                OptionError();
            }

            AddWithDelimiters(hostDirName);
            AddWithDelimiters(hostFileName);

            // The source side is a host directory, described by the Path device with the Path
            // schema and the Windows file system.
            DeviceInfo deviceInfoSrc = (DeviceInfo)DevicesDescription.DevicesInfo.Search(Device.Path), deviceInfoTgt;
            SectionSchemas sectionSchema;
            SectionsFilter[] sectionFilters;
            FileSystem fileSystem;
            // object for the image file via fsHost interface
            (deviceInfoTgt, sectionSchema, sectionFilters, fileSystem) = GetDeviceSchemaSectionAndFileSystem(true, string.Empty, nameof(MakePack));

            // Rejects a forced size the target device cannot take, before any file is written.
            CheckPossibleSize(imageSize, deviceInfoTgt);

            SectionsFilter[] sectionsFiltersDummy = new SectionsFilter[0];
            // host directory with the emulated RT11-fs as source files (prepared by extract)
            HostFileDescription hostFileDescriptionSrc = new HostFileDescription(hostDirName, deviceInfoSrc, SectionSchemas.Path,
                FileSystem.WinFS);
            // host image file, in RT11 format as target (created in fsHost below)
            HostFileDescription hostFileDescriptionTgt = new HostFileDescription(hostFileName, deviceInfoTgt, sectionSchema,
                fileSystem);
            // 0 leaves the size to the device; a positive value forces the image data size in
            // bytes.
            hostFileDescriptionTgt.ForcedDataSize = imageSize;

            string cmd = sb.ToString();
            // No bad blocks are passed, and the directory side has no section filters.
            HostImage.ConvertImage(informator, logger, cmd, suffixPack, hostFileDescriptionSrc, null, sectionsFiltersDummy, hostFileDescriptionTgt, sectionFilters);

            sb.Clear();
        }

        /// <summary>
        /// Unpacks an image file into a host directory; values come in the order image file, then
        /// directory, the reverse of -pack.
        /// </summary>
        private static void MakeUnpack(bool isDefferedLog, ref BadBlockInfo[] badBlocks)
        {
            sb.Append(" -unpack");
            if (CmdParser.GetArg(Arguments.FileName, out string hostFileName) != OptionsStatus.OK)
            {
                OptionError();
            }
            if (CmdParser.GetArg(Arguments.DirName, out string hostDirName) != OptionsStatus.OK)
            {
                OptionError();
            }

            AddWithDelimiters(hostFileName);
            AddWithDelimiters(hostDirName);

            SectionSchemas sectionSchema;
            SectionsFilter[] sectionFilters;
            FileSystem fileSystem;
            (DeviceInfo deviceInfoSrc, sectionSchema, sectionFilters, fileSystem) = GetDeviceSchemaSectionAndFileSystem(true, string.Empty, nameof(MakeUnpack));

            // The image must already exist before any log lookup or conversion.
            if (!File.Exists(hostFileName))
            {
                informator.Fatal($"file {hostFileName} does not exists");
            }
            // In deferred mode the log is looked up beside this image, so it can differ for each
            // -unpack.
            if (isDefferedLog)
            {
                badBlocks = ProceedLogIfDeffered(hostFileName);
            }

            // The target is a host directory on the Path device, using the Windows file system.
            DeviceInfo deviceInfoTgt = (DeviceInfo)DevicesDescription.DevicesInfo.Search(Device.Path);
            SectionsFilter[] sectionsFiltersDummy = new SectionsFilter[0];
            // host image file, in RT11 format: fsWindows reads from this
            HostFileDescription hostFileDescriptionSrc = new HostFileDescription(hostFileName, deviceInfoSrc, sectionSchema,
                fileSystem);
            // host directory with the emulated RT11-fs as target (will be created later in extract)
            HostFileDescription hostFileDescriptionTgt = new HostFileDescription(hostDirName, deviceInfoTgt, SectionSchemas.Path,
                FileSystem.WinFS);

            string cmd = sb.ToString();
            // Bad blocks go with the image side, so the conversion knows which blocks of the
            // source were unreadable.
            HostImage.ConvertImage(informator, logger, cmd, suffixUnpack, hostFileDescriptionSrc, badBlocks, sectionFilters, hostFileDescriptionTgt, sectionsFiltersDummy);

            sb.Clear();
        }

        /// <summary>
        /// Records the source half of a conversion; the file name, device, schema and default file
        /// system are written into fromHostFile, and the filters go back by reference.
        /// </summary>
        private static bool MakeFrom(bool isToProceeded, bool isDefferedLog, HostFileDescription fromHostFile, ref BadBlockInfo[] badBlocks, ref SectionsFilter[] fromSectionsFilters, HostFileDescription toHostFile, SectionsFilter[] toSectionsFilters)
        {
            bool isProceeded = false;
            sb.Append(" -from");
            // The parser writes the name straight into the description's field.
            if (CmdParser.GetArg(Arguments.FileName, out fromHostFile.FileName) != OptionsStatus.OK)
            {
                OptionError();
            }

            AddWithDelimiters(fromHostFile.FileName);

            (fromHostFile.DeviceInfo, fromHostFile.Schema, fromSectionsFilters, fromHostFile.DefaultFileSystem)
                = GetDeviceSchemaSectionAndFileSystem(false, string.Empty, nameof(MakeFrom));

            // Returned to the caller as "a source is recorded".
            isProceeded = true;
            if (isDefferedLog)
            {
                badBlocks = ProceedLogIfDeffered(fromHostFile.FileName);
            }
            // With -to already given, both halves are complete and the conversion runs now.
            if (isToProceeded)
            {
                ConvertImage(fromHostFile, badBlocks, fromSectionsFilters, toHostFile, toSectionsFilters);
            }
            return isProceeded;
        }

        /// <summary>
        /// Records the target half of a conversion; it mirrors MakeFrom and carries the -size
        /// override.
        /// </summary>
        private static bool MakeTo(bool isFromProceeded, int imageSize, HostFileDescription fromHostFile, BadBlockInfo[] badBlocks, SectionsFilter[] fromSectionsFilters, HostFileDescription toHostFile, ref SectionsFilter[] toSectionsFilters)
        {
            bool isProceeded = false;
            sb.Append(" -to");
            if (CmdParser.GetArg(Arguments.FileName, out toHostFile.FileName) != OptionsStatus.OK)
            {
                OptionError();
            }

            AddWithDelimiters(toHostFile.FileName);

            (toHostFile.DeviceInfo, toHostFile.Schema, toSectionsFilters, toHostFile.DefaultFileSystem)
                = GetDeviceSchemaSectionAndFileSystem(false, string.Empty, nameof(MakeTo));
            // Copied from the current -size, so a -size placed before -to takes effect.
            toHostFile.ForcedDataSize = imageSize;

            isProceeded = true;
            // With -from already given, the conversion runs now; the bad blocks recorded with
            // -from apply to the source.
            if (isFromProceeded)
            {
                ConvertImage(fromHostFile, badBlocks, fromSectionsFilters, toHostFile, toSectionsFilters);
            }
            return isProceeded;
        }

        /// <summary>
        /// Squeezes an image file system in place: one description serves as both source and
        /// target.
        /// </summary>
        private static void MakeSqueeze()
        {
            sb.Append(" -squeeze");
            if (CmdParser.GetArg(Arguments.FileName, out string hostFileName) != OptionsStatus.OK)
            {
                OptionError();
            }

            AddWithDelimiters(hostFileName);

            (DeviceInfo deviceInfo, SectionSchemas schema, SectionsFilter[] sectionsFilters, FileSystem fileSystemType)
                = GetDeviceSchemaSectionAndFileSystem(true, string.Empty, nameof(MakeSqueeze));

            // Without a name nothing runs, and the echoed text stays in the buffer.
            if (hostFileName.IsNotNullOrEmpty())
            {
                HostFileDescription srcHostFile = new HostFileDescription(hostFileName, deviceInfo, schema, fileSystemType);
                string cmd = sb.ToString();
                // The same file and filters are passed on both sides.
                HostImage.ConvertImage(informator, logger, cmd, suffixSqueeze, srcHostFile, null, sectionsFilters, srcHostFile, sectionsFilters);

                sb.Clear();
            }
        }

        /// <summary>
        /// Lists an image directory without converting it.
        /// </summary>
        private static void MakeDir()
        {
            sb.Append(" -dir");
            if (CmdParser.GetArg(Arguments.FileName, out string arg) != OptionsStatus.OK)
            {
                OptionError();
            }

            AddWithDelimiters(arg);

            (DeviceInfo deviceInfo, SectionSchemas schema, SectionsFilter[] sectionsFilters, FileSystem fileSystemType)
                = GetDeviceSchemaSectionAndFileSystem(true, string.Empty, nameof(MakeDir));

            if (arg.IsNotNullOrEmpty())
            {
                string cmd = sb.ToString();
                informator.Info($"make: {cmd}");
                HostFileDescription hostFileDescription = new HostFileDescription(arg, deviceInfo, schema, fileSystemType);

                informator.Info($"'{arg}' proceeding...");
                // The image is opened with the currently loaded bad blocks; the error code is read
                // right after the constructor to see whether opening succeeded.
                HostImage hostimage = new HostImage(informator, hostFileDescription, false, false, badBlocks);
                if (informator.ErrorCode != StatusCode.OK)
                {
                    informator.Fatal($"HostFileOpen failed");
                }

                // The echoed command text and the dir suffix go to the listing.
                hostimage.Dir(sectionsFilters, cmd, arg, suffixDir);
                hostimage.Destroy();

                sb.Clear();
            }
        }

        /// <summary>
        /// Reads up to three optional trailing values and sorts each into a device, a section
        /// schema or a file system; isFSMustBe makes a missing file system an error, and fsMess
        /// names the caller in messages.
        /// </summary>
        private static (DeviceInfo deviceInfo, SectionSchemas sectionSchema, SectionsFilter[] sectionFilters, FileSystem fs) GetDeviceSchemaSectionAndFileSystem(bool isFSMustBe, string devMess = "", string fsMess = "")
        {
            SectionsFilter[] sectionFilterArray = null;
            // for devices like XXDP drives 
            bool[] isAssignableArray = null;

            // Slots fill from the front; the first EOF marks the end of the given values.
            string[] devNumAndFs = new string[argNames.Length];
            for (int i = 0; i < argNames.Length; i++)
            {
                // Each value given is echoed into the command label after a space.
                switch (CmdParser.GetArg(argNames[i], out devNumAndFs[i]))
                {
                    case OptionsStatus.OK:
                        sb.Append(' ');
                        sb.Append(devNumAndFs[i]);
                        continue;
                    case OptionsStatus.EOF:
                        break;
                    default:
                        OptionError();
                        break;
                }
                // Clears the slot that got no value, so the loop below stops there.
                devNumAndFs[i] = null;
                break;
            }

            bool isDeviceAlreadySpecified = false;
            DeviceInfo deviceInfo = defaultDevice;

            SectionSchemas sectionSchema = SectionSchemas.None;
            bool isSectionAlreadySpecified = false;
            string sectionSpecification = string.Empty;

            bool isFileSystemAlreadySpecified = false;
            FileSystem fileSystemType = FileSystem.NONE;

            // Each token is tried as a device, then as a section schema (only if it holds '['),
            // then as a file system; a token that fits none, or repeats a kind already set, ends
            // the process.
            for (int i = 0; i < devNumAndFs.Length && devNumAndFs[i].IsNotNull(); ++i)
            {
                string devNumAndFsI = devNumAndFs[i];
                // A token naming a device counts only when no device was chosen yet, and it is not
                // tested further.
                if (!isDeviceAlreadySpecified)
                {
                    DeviceInfo dI = DevicesDescription.DevicesInfo.Search(devNumAndFsI) as DeviceInfo;
                    if (dI.IsNotNull())
                    {
                        deviceInfo = dI;
                        isDeviceAlreadySpecified = true;
                        continue;
                    }
                }
                else
                {
                    // A second device token is an error even when the first device is already in
                    // place.
                    DeviceInfo dI = DevicesDescription.DevicesInfo.Search(devNumAndFsI) as DeviceInfo;
                    if (dI.IsNotNull())
                    {
                        OptionError($"Device {deviceInfo.DeviceName} already specified '{devNumAndFsI}'");
                    }
                }

                // section schema specified ?
                if (devNumAndFsI.Contains("["))
                {
                    // A schema token such as "name[param]" is parsed in full; on success it is
                    // remembered for later duplicate messages.
                    if (!isSectionAlreadySpecified)
                    {
                        (isSectionAlreadySpecified, string sectionError, sectionSchema, sectionFilterArray, isAssignableArray)
                            = GetSectionRanges(devNumAndFsI);
                        if (isSectionAlreadySpecified)
                        {
                            sectionSpecification = devNumAndFsI;
                            continue;
                        }
                        OptionError(sectionError);
                    }
                    else
                    {
                        OptionError($"Section {sectionSpecification} already specified '{devNumAndFsI}'");
                    }
                }

                // The first token that reached here must be a file system; an unknown name ends
                // the process.
                if (!isFileSystemAlreadySpecified)
                {
                    isFileSystemAlreadySpecified = EnumHelpers.ToEnumValue(devNumAndFsI, out fileSystemType);
                    if (!isFileSystemAlreadySpecified)
                    {
                        OptionError($"Unknown {fsMess} file system '{devNumAndFsI}'");
                    }
                    continue;
                }

                // Anything left over duplicates the file system, so the message also says whether
                // the extra token is even a valid file system.
                bool isSecondTryFS = EnumHelpers.ToEnumValue(devNumAndFsI, out FileSystem ft);
                OptionError($"File system {fileSystemType.GetName()} already specified '{devNumAndFsI}'");
                if (!isSecondTryFS)
                {
                    OptionError($"And unknown {fsMess} file system '{devNumAndFsI}'");
                }

                OptionError($"Unknown argument '{devNumAndFsI}'");
            }

            // Section filters marked assignable take the file system given on the command line;
            // for them a missing file system is an error when isFSMustBe is set.
            if (isAssignableArray.IsNotNull()) // RT11 XXDP one more hack
            {
                for (int i = 0; i < isAssignableArray.Length; i++)
                {
                    if (isAssignableArray[i])
                    {
                        if (isFSMustBe && fileSystemType == FileSystem.NONE)
                        {
                            OptionError("No filesystem type specified.");
                        }
                        // Writes into the filter array returned by GetSectionRanges, so the caller
                        // receives the updated filters.
                        sectionFilterArray[i].FileSystem = fileSystemType;
                    }
                }
            }
            else if (isFSMustBe && fileSystemType == FileSystem.NONE)
            {
                OptionError("No filesystem type specified.");
            }

            // Without a section token the schema stays None and the filters stay null.
            return (deviceInfo, sectionSchema, sectionFilterArray, fileSystemType);
        }

        /// <summary>
        /// Parses a "schema[sections]" token into the schema value, the section filters and their
        /// assignable flags; the first element reports success.
        /// </summary>
        private static (bool, string, SectionSchemas, SectionsFilter[], bool[]) GetSectionRanges(string arg)
        {
            bool isSectionAlreadySpecified = false;

            // for devices like XXDP drives 
            SectionsFilter[] sectionFilterArray = null;
            bool[] isAssignableArray = null;

            string sectionSpecification = string.Empty;

            // --- temp split the param '[' to check Section syntax
            (string schemaToken, string sectionsSpecification) = GetArgWithParam(arg, "Section schema syntax error");

            // The part before '[' must name a schema value; the bracket content goes to
            // SectionHelpers.
            if (EnumHelpers.ToEnumValue(schemaToken, out SectionSchemas sectionSchema))
            {
                (isSectionAlreadySpecified, sectionSpecification, sectionFilterArray, isAssignableArray)
                    = SectionHelpers.GetSectionFilters(sectionsSpecification);
                // On failure the second element holds the error text, which is shown before the
                // process ends.
                if (!isSectionAlreadySpecified)
                {
                    OptionError(sectionSpecification);
                }
            }
            else
            {
                OptionError($"Section schema does not supported '{schemaToken}'");
            }

            return (isSectionAlreadySpecified, sectionSpecification, sectionSchema, sectionFilterArray, isAssignableArray);
        }

        /// <summary>
        /// Splits "name[param]" into ("name", "param") and "name" into ("name", null).
        /// </summary>
        private static (string, string) GetArgWithParam(string val, string mess)
        {
            // split the param '[' to check syntax
            string[] vals = val.Split('[');
            // More than one '[' or a missing final ']' ends the process: "a[b[c]" and "a[b" are
            // both refused.
            if (vals.Length > 2 || (vals.Length == 2 && !vals[1].EndsWith(']')))
            {
                OptionError($"{mess} '{val}', must be in format 'name' or 'name[param]'");
            }
            if (vals.Length == 2) { vals[1] = vals[1][0..^1]; } // get rid of last ']'
            // Only the last ']' is cut, so "a[b]c]" yields the parameter "b]c".
            return (vals[0], vals.Length == 2 ? vals[1] : null);
        }

        /// <summary>
        /// Validates a forced image size in bytes against the target device; 0 skips all checks.
        /// </summary>
        private static void CheckPossibleSize(int imageSize, DeviceInfo deviceInfo)
        {
            // The device must be one of the two block-size types, or the process ends.
            if (imageSize != 0)
            {
                // imageSize allways in bytes
                if (deviceInfo.Type != DeviceType.FixedBlockSize && deviceInfo.Type != DeviceType.VariableBlockSize)
                {
                    OptionError("--size specification allowed only for random or sequential devices.");
                }
                // A non-TU58 block device with a fixed BlockCount cannot be resized, and
                // MaxBlockCount caps the size.
                if (deviceInfo.Device != Device.TU58)
                {
                    if (deviceInfo is BlockDeviceInfo deviceInfoBlock)
                    {
                        if (deviceInfoBlock.BlockCount != 0)
                        {
                            OptionError("--size specification allowed only for devices with variable size.");
                        }
                        if (deviceInfoBlock.MaxBlockCount != 0)
                        {
                            // The cap is MaxBlockCount * BlockSize; e.g. 20480 blocks of 512 bytes
                            // allow at most 10485760 bytes.
                            int maximumSize = deviceInfoBlock.MaxBlockCount * deviceInfoBlock.BlockSize;
                            if (imageSize > maximumSize)
                            {
                                OptionError($"--size specification '{imageSize}' for '{deviceInfo.DeviceName}' too big, max allowed {maximumSize}");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In deferred error-log mode, finds the log beside an image: for "C:\img\disk.dsk" it
        /// tries "C:\img\disk.LOG" first, then "C:\img\disk.MAP".
        /// </summary>
        private static BadBlockInfo[] ProceedLogIfDeffered(string fileName)
        {
            BadBlockInfo[] badBlocks = null;
            string pathName = Path.GetDirectoryName(fileName);
            string shortFileName = Path.GetFileNameWithoutExtension(fileName);

            string badFileName = Path.Combine(pathName, shortFileName + ".LOG"); // try '*.LOG
            if (File.Exists(badFileName))
            {
                badBlocks = ParseErrFile(badFileName);
            }
            else
            {
                string mapFileName = Path.Combine(pathName, shortFileName + ".MAP"); // try '*.MAP
                if (File.Exists(mapFileName))
                {
                    badBlocks = ParseErrFile(mapFileName);
                }
                else
                {
                    // Neither file found ends the process.
                    OptionError($"--errorlog file {badFileName} or {mapFileName} not found");
                }
            }
            return badBlocks;
        }

        /// <summary>
        /// Loads an error log and turns it into bad-block entries; the format is chosen from the
        /// file content, not from its name.
        /// </summary>
        private static BadBlockInfo[] ParseErrFile(string errFileName)
        {
            BadBlockInfo[] badBlocks = null;
            // Any exception thrown while reading or parsing the log, such as a short line in the
            // track table, is reported through OptionError, which ends the process.
            try
            {
                if (File.Exists(errFileName))
                {
                    string[] contents = File.ReadAllLines(errFileName);

                    bool isParsed = false;
                    // Check header for FluxEngine
                    if (CheckErrFileFluxEngineFormat(contents))
                    {
                        // The track-table check runs first; the single-line map format is tried
                        // only when it fails.
                        isParsed = ParseErrFileFromFluxEngine(contents, out badBlocks);
                    }
                    else if (CheckErrFileFromKoshkaFormat(contents))
                    {
                        isParsed = ParseErrFileFromKoshka(contents, out badBlocks);
                    }

                    // Also covers a file that matches neither format.
                    if (!isParsed)
                    {
                        OptionError($"File '{errFileName}' has unknown format");
                    }
                }
                else
                {
                    OptionError($"File '{errFileName}' not found");
                }
            }
            catch (Exception e)
            {
                OptionError($"Exception '{e.Message}'");
            }

            return badBlocks;
        }

        /// <summary>
        /// The track-table format is recognised by the header marker in the first line, ignoring
        /// case.
        /// </summary>
        private static bool CheckErrFileFluxEngineFormat(string[] contents)
        {
            return contents[0].ToLower().Contains(trackHeader.ToLower());
        }

        /// <summary>
        /// Reads a track table: the header rows give column positions, each data row holds a head
        /// and sector number followed by one flag character per track, and any flag other than '.'
        /// marks a bad sector.
        /// </summary>
        private static bool ParseErrFileFromFluxEngine(string[] contents, out BadBlockInfo[] badBlocks)
        {
            // 'Tracks ->' replace for header alignment ('Tracks -> xx .. xx')
            //             'Tracks          xx .. xx'
            bool isParsed = true;
            badBlocks = null;
            // The marker is blanked with spaces of the same length, so the track digits keep their
            // columns.
            contents[0] = contents[0].Replace(trackHeader, new string(' ', trackHeader.Length));

            // get positions in data lines
            string line = contents[1];
            // Column positions come from the second row: the head number starts at the first 'H',
            // runs up to the next '.', and the sector number lies from the next 'S' up to the
            // following space.
            int headNHeader = 0;
            for (; line[headNHeader].ToUpper() != 'H'; headNHeader++) ;
            int headNStart = headNHeader;
            for (; line[headNStart] != '.'; headNStart++) ;
            int headNEnd = headNStart;
            for (; line[headNEnd].ToUpper() != 'S'; headNEnd++) ;
            int sectorNHeader = headNEnd;
            for (; line[sectorNHeader].ToUpper() != ' '; sectorNHeader++) ;
            // Track flags begin one column after that space.
            int sectorTrackNEntryStart = sectorNHeader + 1;

            // The first data row supplies the lowest head and sector numbers.
            int headNMin = Convert.ToInt32(contents[2][headNHeader..headNStart]);
            int headNMax = 0;
            // Calculate fluent params
            int sectorNMin = Convert.ToInt32(contents[2][headNEnd..sectorNHeader]);
            int sectorNMax = 0;

            // The table ends at the row starting with the "Good sectors:" text; the row above it
            // gives the highest head and sector numbers.
            int lastLineNumber = 0;
            for (int i = 2; i < contents.Length; i++)
            {
                if (contents[i][0..lastLine.Length].IsCIEQ(lastLine))
                {
                    headNMax = Convert.ToInt32(contents[i - 1][headNHeader..headNStart]);
                    sectorNMax = Convert.ToInt32(contents[i - 1][headNEnd..sectorNHeader]);

                    lastLineNumber = i;
                    break;
                }
            }

            // Track numbers are printed vertically: tens digits in the header row, units in the
            // row below.
            string trackTensRow = contents[0][sectorTrackNEntryStart..];
            string trackUnitsRow = contents[1][sectorTrackNEntryStart..];

            int trackTens = 0;
            if (trackTensRow[0] != ' ')
                trackTens = Convert.ToInt32(trackTensRow[0].ToString());
            int trackNMin = trackTens * 10 + Convert.ToInt32(trackUnitsRow[0].ToString());
            for (int ii = 0; ii < trackUnitsRow.Length; ii++)
            {
                if (ii < trackTensRow.Length && trackTensRow[ii] != ' ')
                    trackTens = Convert.ToInt32(trackTensRow[ii].ToString());
            }

            List<BadBlockInfo> listOfBadBlocks = new List<BadBlockInfo>();
            // Without the end row, or with sector numbers running backwards, the file does not
            // count as this format.
            if (lastLineNumber > 0 && sectorNMax >= sectorNMin)
            {
                for (int i = 2; i < lastLineNumber; i++)
                {
                    int sectorN = Convert.ToInt32(contents[i][headNEnd..sectorNHeader]);
                    int headN = Convert.ToInt32(contents[i][headNHeader..headNStart]);

                    string strFlag = contents[i][sectorTrackNEntryStart..];

                    for (int ii = 0; ii < strFlag.Length; ii++)
                    {
                        if (strFlag[ii] != '.')
                        {
                            // Linear block number in track, head, sector order; e.g. with first
                            // track 0, heads 0..1 and sectors 1..9, track 3 head 1 sector 5 gives
                            // ((3-0)*2 + 1)*9 + (5-1) = 67.
                            int blockN = ((ii - trackNMin) * (headNMax - headNMin + 1) + (headN - headNMin))
                                        * (sectorNMax - sectorNMin + 1) + (sectorN - sectorNMin);
                            BadBlockInfo bad = new BadBlockInfo
                            {
                                BlockN = blockN,
                                TrackN = ii,
                                HeadN = headN,
                                SectorN = sectorN
                            };
                            listOfBadBlocks.Add(bad);
                        }
                    }
                }
                // The result stays null when no bad sector was found.
                if (listOfBadBlocks.Count > 0)
                {
                    badBlocks = listOfBadBlocks.ToArray();
                }
            }
            else
            {
                isParsed = false;
            }

            return isParsed;        // flag: File is valid, but not corrupted
        }

        /// <summary>
        /// A file with exactly one line is taken as a per-block flag map.
        /// </summary>
        private static bool CheckErrFileFromKoshkaFormat(string[] contents)
        {
            return contents.Length == 1;
        }

        /// <summary>
        /// Each character of the single line stands for one block in order; any character other
        /// than '3' marks that block as bad.
        /// </summary>
        private static bool ParseErrFileFromKoshka(string[] contents, out BadBlockInfo[] badBlocks)
        {
            // read from the linux software Koshka
            // a simple map with flags "blocks are valid" on the first line
            bool isParsed = true;
            badBlocks = null;

            List<BadBlockInfo> listOfBadBlocks = new List<BadBlockInfo>();
            for (int i = 0; i < contents[0].Length; i++)
            {
                // Only the block number is known here, so track, head and sector are set to -1.
                if (contents[0][i] != '3')
                {
                    BadBlockInfo bad = new BadBlockInfo
                    {
                        BlockN = i,
                        TrackN = -1,
                        HeadN = -1,
                        SectorN = -1
                    };
                    listOfBadBlocks.Add(bad);
                }
            }
            // Unlike the track-table parser, an empty array is returned when every block is good.
            badBlocks = listOfBadBlocks.ToArray();

            return isParsed;        // flag: File is valid, but not corrupted
        }

        /// <summary>
        /// Runs a paired -from/-to conversion using the text echoed by both halves, then clears it
        /// for the next operation.
        /// </summary>
        private static void ConvertImage(HostFileDescription fromHostFile, BadBlockInfo[] badBlocks, SectionsFilter[] fromSectionsFilters, HostFileDescription toHostFile, SectionsFilter[] toSectionsFilters)
        {
            // A device-to-device copy is chosen when the first section filters on both sides have
            // no file system, or when neither side has a default file system; otherwise the
            // file-system suffix is used.
            string suffix = (fromSectionsFilters.IsNotNullOrEmpty() && fromSectionsFilters[0].FileSystem == FileSystem.NONE
                && toSectionsFilters.IsNotNullOrEmpty() && toSectionsFilters[0].FileSystem == FileSystem.NONE)
                || (fromHostFile.DefaultFileSystem == FileSystem.NONE && toHostFile.DefaultFileSystem == FileSystem.NONE) ? suffixDv : suffixFs;
            // The target size is checked here because -to may be given before -size has been
            // validated for the target device.
            CheckPossibleSize((int)toHostFile.ForcedDataSize, toHostFile.DeviceInfo);
            HostImage.ConvertImage(informator, logger, sb.ToString(), suffix, fromHostFile, badBlocks, fromSectionsFilters, toHostFile, toSectionsFilters);
            sb.Clear();
        }

        /// <summary>
        /// Reports a command-file or general error and ends the process with exit code 1.
        /// </summary>
        private static void Error(string mess)
        {
            Console.WriteLine("Error while parsing commandline:");
            Console.WriteLine("  " + mess);
            Environment.Exit(1);
        }

        /// <summary>
        /// Same, but shows the parser's own error text.
        /// </summary>
        private static void Error()
        {
            Console.WriteLine("Error while parsing commandline:");
            Console.WriteLine("  " + CmdParser.CurrErrorText);
            Environment.Exit(1);
        }

        /// <summary>
        /// Registers each command with its required values, its optional trailing values and its
        /// help text; the device list in the texts is built from the device table at run time.
        /// </summary>
        private static void DefineOptions()
        {
            CmdParser.DefineOption(Command.Help, null, null, null,
                "Print help.");

            CmdParser.DefineOption(
              Command.Errlog,
              null,
              new Arguments[]
              {
                Arguments.FileName,
              },
                  null,
              "The name of the file with information about read errors"
            );

            CmdParser.DefineOption(
              Command.Size,
              new Arguments[] { Arguments.Size }, null,    // 1 named args
              null, // No positional word
              "Override size of TU58 imagefile. \n" +
              "<size> is number of bytes; suffix \"K\": * 1024, suffix \"M\": * K * K.\n" +
              "Smaller images are enlarged, greater are trunc'd if possible.\n" +
              "Devices and file system try to adapt.\n" +
              "Works for XXDP non-boot-tapes, and RT-11 with patched DD.SYS driver.\n" +
              "\"--size std\" clears overriden size.",
              "10M",
              "image is 10 Megabytes = RL02 sized."
            );

            CmdParser.DefineOption(
              Command.Pack,
              new Arguments[]
              {
                Arguments.DirName,
                Arguments.FileName
              },
              new Arguments[]
              {
                Arguments.DeviceType,
                Arguments.Sections,
                Arguments.FileSystem
              },
              null, // No positional word
              "Read files from a directory and pack into binary disk/tape image\n" +
              "<DeviceType> can specify a different device geometry for the image,\n" +
              "allowed: " + DevicesDescription.DevicesInfo.GetListOfDevice() + "\n" +
              "<Sections> can specify sections and its schema,\n" +
              "<FileSystem> specify file system for the image"
            );

            CmdParser.DefineOption(
              Command.UnPack,
              new Arguments[]
              {
                Arguments.FileName,
                Arguments.DirName
              },
              new Arguments[]
              {
                Arguments.DeviceType,
                Arguments.Sections,
                Arguments.FileSystem
              },
              null, // No positional word
              "Read a binary disk/tape image, and extract files into directory\n" +
              "<DeviceType> can specify a different device geometry for the image,\n" +
              "allowed: " + DevicesDescription.DevicesInfo.GetListOfDevice() + "\n" +
              "<Sections> can specify sections and its schema,\n" +
              "<FileSystem> specify file system for the image"
            );

            CmdParser.DefineOption(
              Command.From,
              new Arguments[]
              {
                Arguments.FileName,
              },
              new Arguments[]
              {
                Arguments.DeviceType,
                Arguments.Sections,
                Arguments.FileSystem
              },
              null, // No positional word
              "Convert image from one device type to another device type - From part\n" +
              "<DeviceType> can specify a different device geometry for the image,\n" +
              "allowed: " + DevicesDescription.DevicesInfo.GetListOfDevice() + "\n" +
              "<Sections> can specify sections and its schema,\n" +
              "<FileSystem> can specify a different FS for the image"
            );

            CmdParser.DefineOption(
              Command.To,
              new Arguments[]
              {
                Arguments.FileName,
              },
              new Arguments[]
              {
                Arguments.DeviceType,
                Arguments.Sections,
                Arguments.FileSystem
              },
              null, // No positional word
              "Convert image from one device type to another device type - To part\n" +
              "<DeviceType> can specify a different device geometry for the image,\n" +
              "allowed: " + DevicesDescription.DevicesInfo.GetListOfDevice() + "\n" +
              "<Sections> can specify sections and its schema,\n" +
              "<FileSystem> can specify a different FS for the image"
            );

            CmdParser.DefineOption(
             Command.Squeeze,
             new Arguments[]
             {
                Arguments.FileName,
             },
             new Arguments[]
             {
                Arguments.DeviceType,
                Arguments.Sections,
                Arguments.FileSystem
             },
             null, // No positional word
             "Squeeze device file system\n" +
             "<DeviceType> can specify a different device geometry for the image,\n" +
             "allowed: " + DevicesDescription.DevicesInfo.GetListOfDevice() + "\n" +
             "<Sections> can specify sections and its schema,\n" +
             "<FileSystem> specify a different FS for the image"
           );

            CmdParser.DefineOption(
              Command.Directory,
              new Arguments[]
              {
                Arguments.FileName,
              },
              new Arguments[]
              {
                Arguments.DeviceType,
                Arguments.Sections,
                Arguments.FileSystem
              },
              null, // No positional word
              "Show device file system directory\n" +
              "<DeviceType> can specify a different device geometry for the image,\n" +
              "allowed: " + DevicesDescription.DevicesInfo.GetListOfDevice() + "\n" +
              "<Sections> can specify sections and its schema,\n" +
              "<FileSystem> specify a different FS for the image"
            );
        }

        /// <summary>
        /// Prints the given message, or the parser's error text when none is given, followed by the
        /// option syntax, then exits with code 1.
        /// </summary>
        private static void OptionError(string errText = null)
        {
            Console.WriteLine("Error while parsing commandline option:");
            Console.WriteLine();
            if (errText.IsNotNullOrEmpty()) { Console.WriteLine(errText); } else { Console.WriteLine("  " + CmdParser.CurrErrorText); }
            Console.WriteLine();
            Console.WriteLine("Syntax:  ");
            // The syntax block is printed 36 columns narrower than the help text, at 96 columns.
            CmdParser.HelpOption(Console.Out, ArgMenuLineWidth - 36, 10);
            Environment.Exit(1);
        }

        /// <summary>
        /// Prints the version banner, the synopsis of all options and an example, then exits.
        /// </summary>
        private static void Help()
        {
            Console.WriteLine();
            Console.WriteLine("NAME");
            Console.WriteLine();
            Console.WriteLine(ImageUtils.FullVersion);
            Console.WriteLine();
            Console.WriteLine(Copyright);

            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("SYNOPSIS");
            Console.WriteLine();
            Console.WriteLine("Command line options are processed strictly left-to-right.");
            Console.WriteLine();

            CmdParser.Help(Console.Out, ArgMenuLineWidth, ProgName);

            Console.WriteLine();
            Console.WriteLine("EXAMPLES");
            Console.WriteLine();
            Console.WriteLine(Examples);

            // Exits with code 1 even when help was asked for, so nothing after -help on the line
            // runs.
            Environment.Exit(1);
        }
    }
}
