/*
 * Parses section selection strings into SectionsFilter arrays, lays a file out as a list of
 * sections under one of several schemas, and builds names for sections. GetSections and
 * CloneSections create SectionDescription objects and pass each one to FillSectionInfo, which
 * dispatches by schema to FillDU or to one of three CF layouts. The CF layouts end in CommonCF,
 * which clips a section to the file end or, only when an image is being created, lets it lie past
 * the end. GetRequiredFileSize, the furthest section end, drives the loop in GetSections. Sizes
 * are built from 512-byte blocks, with 32 MiB and 1 GiB section units.
 */
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Support.Interfaces;
using System.Collections.Generic;
using System.Linq;
using Ru.RenleRen.Helpers;
using System;
using System.IO;
using Ru.RenleRen.Common.FS.Images;

namespace Ru.RenleRen.Common.Devices
{
    public static class SectionHelpers
    {
        private const string allSectionName = "all";
        public const string SectionDeviceSuffix = "$$ection$";

        /// <summary>
        /// Sizes in bytes: one block is 512, S1Mb is 2048 blocks (1,048,576), S32Mb is 33,554,432
        /// and SOneGB is 32 × 32 MiB = 1,073,741,824.
        /// </summary>
        private const long S1Block = 512;
        private const long S1Mb = S1Block * 2048;
        private const long S32Mb = S1Mb * 32; 
        private const long SOneGB = S32Mb * 32;

        /// <summary>
        /// A 32 MiB section keeps its last block out of its usable size, giving 33,553,920 usable
        /// bytes of 33,554,432.
        /// </summary>
        private const long S32MbMinus1Block = S32Mb - S1Block;

        private const long duSectionFullSize = S32Mb;
        private const long duSectionUsableSize = S32MbMinus1Block;

        private const long cfMBSectionFullSize = S32Mb;
        private const long cfMBSectionUsableSize = S32MbMinus1Block;
        private const long cf1GBSectionFullSize = SOneGB;

        /// <summary>
        /// 2 GiB is the amount of remaining file that the CF2x and CFbx layouts require before they
        /// step over another 1 GiB section.
        /// </summary>
        private const long cf2GBSectionFullSize = cf1GBSectionFullSize * 2;

        /// <summary>
        /// Cap on how many 1 GiB sections CF2x and CFbx step over before they split the rest; CFbx
        /// raises it to nine when there is no 32 MiB area.
        /// </summary>
        private const int max1GSchemaNum = 8;

        /// <summary>
        /// Parses a comma-separated list in which each item is a section or range with an optional
        /// ':' file system. For "1..3,boot" the first filter has indexes 1 to 3 and empty names,
        /// and the second has indexes -1, both names "boot", file system NONE and notSetFileSystems
        /// true. Parsing stops at the first bad item with status false and the error text; that
        /// filter and every later one stay null in the returned array.
        /// </summary>
        public static (bool status, string errorMessage, SectionsFilter[] sectionsFilters, bool[] notSetFileSystems) GetSectionFilters(
            this string sectionsFilters)
        {
            var sections = sectionsFilters.Split(',');
            bool status = true;
            string errorMessage = string.Empty;
            var filters = new SectionsFilter[sections.Length];
            var notSetFileSystems = new bool[sections.Length];
            for (int i = 0; i < sections.Length; i++)
            {
                var section = sections[i];
                var sectionAndFS = section.Split(':');
                // More than one ':' in an item is rejected.
                status = sectionAndFS.Length <= 2;
                if (!status) {
                    errorMessage = "Section '" + section + "' not supported";
                    break;
                }

                FileSystem fs = FileSystem.NONE;
                if (sectionAndFS.Length == 2 && sectionAndFS[1].IsNotNullOrEmpty()) {
                    // A file system text that does not parse ends parsing with status false.
                    status = sectionAndFS[1].ToEnumValue(out fs);
                    if (!status) {
                        errorMessage = "Section file system not supported '" + sectionAndFS[1] + "'";
                        break;
                    }
                }

                // Only an item with no ':' at all is marked, so "2:" keeps NONE but counts as set.
                notSetFileSystems[i] = sectionAndFS.Length == 1;
                section = sectionAndFS[0];
                
                // An empty item or "all" in any letter case selects every section and keeps
                // indexes -1 and names empty.
                var isAll = section.IsCIEQ(allSectionName) || section.IsNullOrEmpty();
                int fromIndex = -1;
                string fromName = string.Empty;
                int toIndex = -1;
                string toName = string.Empty;
                if (!isAll)
                {
                    // Each end is an index if int.TryParse accepts it and a name otherwise; more
                    // than one ".." is rejected.
                    var fromTo = section.Split(new string[] { "..", }, StringSplitOptions.None);
                    status = fromTo.Length <= 2;
                    if (!status)
                    {
                        errorMessage = "Sections range not supported '" + section + "'";
                        break;
                    }

                    var fromAndTo = fromTo[0];
                    if (int.TryParse(fromAndTo, out var index))
                    {
                        fromIndex = index;
                    }
                    else
                    {
                        fromName = fromAndTo;
                    }

                    // A single value gives a one-section range with both ends equal. In a range
                    // only the parsed kind at the far end is replaced, so "a..5" gives fromName
                    // "a", toIndex 5 and toName still "a".
                    toIndex = fromIndex;
                    toName = fromName;
                    if (fromTo.Length == 2)
                    {
                        fromAndTo = fromTo[1];
                        if (int.TryParse(fromAndTo, out index))
                        {
                            toIndex = index;
                        }
                        else
                        {
                            toName = fromAndTo;
                        }
                    }
                }

                filters[i] = new SectionsFilter(isAll, fromIndex, fromName, toIndex, toName, fs);
            }

            return (status, errorMessage, filters, notSetFileSystems);
        }

        /// <summary>
        /// Copies the filters for path storage: with a single filter both indexes become 0, and
        /// each filter whose file system is not NONE takes defaultFS, while NONE stays NONE. Names
        /// and IsAll are copied as they are.
        /// </summary>
        public static SectionsFilter[] ForPathFS(this SectionsFilter[] inFilters, FileSystem defaultFS = FileSystem.WinFS)
        {
            var res = new SectionsFilter[inFilters.Length];
            var onlyOneSection = inFilters.Length == 1;
            for (int i = 0; i < inFilters.Length; i++)
            {
                var inFilter = inFilters[i];
                var fromIndex = onlyOneSection ? 0 : inFilter.FromIndex;
                var toIndex = onlyOneSection ? 0 : inFilter.ToIndex;
                res[i] = new SectionsFilter(inFilter.IsAll, fromIndex, inFilter.FromName, toIndex, inFilter.ToName, inFilter.FileSystem == FileSystem.NONE ? FileSystem.NONE : defaultFS);
            }

            return res;
        }

        /// <summary>
        /// A section that cannot be placed under the schema sets the status to false, and an empty
        /// list is returned.
        /// </summary>
        public static (bool status, List<SectionDescription> sectionDescriptions) CloneSections(
            this SectionSchemas schema, List<SectionDescription> sectionDescriptions, long fileSize, bool isCreateImage, FileSystem defaultFileSystem)
        {
            var status = true;
            var sections = new List<SectionDescription>();
            for (var i = 0; i < sectionDescriptions.Count; i++)
            {
                var newSection = sectionDescriptions[i].Clone(defaultFileSystem);
                // Path keeps sections at offset 0; FillSectionInfo has no case for Path, so the
                // cloned sizes are kept and the fill reports success.
                if (schema == SectionSchemas.Path)
                {
                    newSection.Offset = 0;
                }
                // Combined with &=, so every section is still filled after one fails.
                status &= FillSectionInfo(newSection, schema, fileSize, isCreateImage);
                sections.Add(newSection);
            }

            var sectionsRes = new List<SectionDescription>();
            if (status)
            {
                sectionsRes = sections;
            }

            return (status, sectionsRes);
        }

        /// <summary>
        /// Creates sections 0, 1, 2 and so on until the furthest section end reaches fileSize, or
        /// stops at the first section the schema cannot place and returns false with the sections
        /// made so far. A fileSize of 0 or less gives an empty list and true. DU with an 80 MiB
        /// file: sections 0 and 1 get 32 MiB each, section 2 at 64 MiB gets the remaining 16 MiB,
        /// the end reaches 80 MiB and the loop stops.
        /// </summary>
        public static (bool status, List<SectionDescription> sections) GetSections(this SectionSchemas schema, long fileSize, bool isCreateImage, FileSystem defaultFileSystem)
        {
            var status = true;
            var sections = new List<SectionDescription>();
            if (fileSize > 0)
            {
                var currIndex = 0;
                do
                {
                    var section = new SectionDescription(currIndex, string.Empty, defaultFileSystem);
                    status = FillSectionInfo(section, schema, fileSize, isCreateImage);
                    if (!status)
                    {
                        break;
                    }

                    sections.Add(section);
                    currIndex++;
                } while (sections.GetRequiredFileSize() < fileSize);
            }

            return (status, sections);
        }

        /// <summary>
        /// Sets Offset, Size and UsableSize for one section by schema. The CF schemas differ only
        /// in cfBound, the number of 32 MiB sections before the 1 GiB ones: 0 for x0, 32 for x1 and
        /// 64 for x2, passed on through goto case. Schemas without a case leave the section as it
        /// is and return true.
        /// </summary>
        public static bool FillSectionInfo(this SectionDescription section, SectionSchemas schema, long fileSize, bool isCreateImage)
        {
            var status = true;
            var sectionIndex = section.Index;
            // A negative index makes every DU and CF fill return false.
            var isNumeric = sectionIndex >= 0;
            var cfBound = 0;
            switch (schema)
            {
                // None treats the whole file as one section; with fileSize 0 the sizes are left
                // unchanged and the call still succeeds.
                case SectionSchemas.None:
                {
                    if (fileSize != 0)
                    {
                        section.UsableSize = fileSize;
                        section.Size = fileSize;
                    }
                    break;
                }
                case SectionSchemas.DU:
                {
                    status = FillDU(section, fileSize, isCreateImage, isNumeric, sectionIndex);
                    break;
                }
                case SectionSchemas.Tape:
                {
                    throw new NotImplementedException("SectionHelpers.FillSectionInfo TAPE!!");
                }
                case SectionSchemas.CF12:
                {
                    cfBound = 64;
                    goto case SectionSchemas.CF10;
                }
                case SectionSchemas.CF11:
                {
                    cfBound = 32;
                    goto case SectionSchemas.CF10;
                }
                case SectionSchemas.CF10:
                {
                    status = FillCF1x(section, fileSize, isCreateImage, isNumeric, sectionIndex, cfBound);
                    break;
                }
                case SectionSchemas.CF22:
                {
                    cfBound = 64;
                    goto case SectionSchemas.CF20;
                }
                case SectionSchemas.CF21:
                {
                    cfBound = 32;
                    goto case SectionSchemas.CF20;
                }
                case SectionSchemas.CF20:
                {
                    status = FillCF2x(section, fileSize, isCreateImage, isNumeric, sectionIndex, cfBound);
                    break;
                }
                case SectionSchemas.CFb2:
                {
                    cfBound = 64;
                    goto case SectionSchemas.CFb0;
                }
                case SectionSchemas.CFb1:
                {
                    cfBound = 32;
                    goto case SectionSchemas.CFb0;
                }
                case SectionSchemas.CFb0:
                {
                    status = FillCFbx(section, fileSize, isCreateImage, isNumeric, sectionIndex, cfBound);
                    break;
                }
            }

            return status;
        }

        public static long GetRequiredFileSize(this IEnumerable<SectionDescription> sections)
        {
            // The furthest end (Offset + Size) over all sections, 0 for an empty sequence;
            // sections may leave gaps, so this is a maximum and not a sum.
            long fileSize = 0;
            foreach (var section in sections)
            {
                if (fileSize < section.Offset + section.Size)
                {
                    fileSize = section.Offset + section.Size;
                }
            }
            return fileSize;
        }

        public static bool IsMultiSections(this SectionsFilter[] sectionsFilters)
        {
            // True when there are several filters or the only one selects particular sections
            // instead of all; null or empty gives false.
            return sectionsFilters.IsNotNullOrEmpty() && (sectionsFilters.Length > 1 || !sectionsFilters[0].IsAll);
        }

        public static bool IsMultiSections(this List<SectionDescription> sections)
        {
            // A single section counts as multi when its index is above 0 or it has a name; unlike
            // IsMultiSectionsForWinFS, a negative index alone does not count.
            return sections.IsNotNullOrEmpty() && (sections.Count > 1 || sections[0].Index > 0 ||
                                                   sections[0].Name.IsNotNullOrEmpty());
        }

        public static bool IsMultiSections(this List<FilteredSections> sections)
        {
            return sections.IsNotNullOrEmpty() && (sections.Count > 1 || !sections[0].IsNotNull());
        }

        public static bool IsMultiSectionsForWinFS(this List<SectionDescription> sections)
        {
            // Throws on an empty list; a nonzero index or a name gives the one section the
            // subfolder it is stored in.
            return sections.Count > 1 || sections[0].Index != 0 || sections[0].Name.IsNotNullOrEmpty();
        }

        /// <summary>
        /// For index 5 named "boot" this gives "$$ection$.005.boot"; an unnamed index 12 gives
        /// "$$ection$.012".
        /// </summary>
        public static string GetSectionNameForWinFS(this SectionDescription section) =>
            SectionDeviceSuffix + "." + section.Index.ToString("000") +
            (section.Name.IsNotNullOrEmpty() ? "." + section.Name : string.Empty);

        /// <summary>
        /// The first section gets the schema name and its own suffix; later ones collapse runs of
        /// consecutive indexes into ".." plus the run's last suffix. Indexes 0, 1, 2, 5 give "." +
        /// schema name + ".s000..s002.s005", and 0, 2, 3 end in ".s000.s002..s003". An empty list
        /// throws at the first index.
        /// </summary>
        public static string GetAllSectionsSuffix(this List<FilteredSections> sections, SectionSchemas schema)
        {
            var res = string.Empty;
            res += GetSectionSuffix(sections[0], schema);
            if (sections.Count > 1)
            {
                var isSequentialIndexes = false;
                var isSequentialIndexesIndex = 0;
                var currIndex = sections[0].Index;
                // currIndex tracks the previous entry, so a run continues only while each index is
                // exactly one more than the one before.
                for (int i = 1; i < sections.Count; i++)
                {
                    if (currIndex + 1 == sections[i].Index)
                    {
                        isSequentialIndexes = true;
                        isSequentialIndexesIndex = i;
                    }
                    else
                    {
                        // A gap first closes any open run by writing its last member, then writes
                        // the current section in full.
                        if (isSequentialIndexes)
                        {
                            res += ".";
                            res += GetSectionSuffix(sections[isSequentialIndexesIndex], SectionSchemas.None);
                            isSequentialIndexes = false;
                        }
                        res += GetSectionSuffix(sections[i], SectionSchemas.None);
                    }

                    currIndex = sections[i].Index;
                }
                // A run still open at the end of the list is closed the same way.
                if (isSequentialIndexes)
                {
                    res += ".";
                    res += GetSectionSuffix(sections[isSequentialIndexesIndex], SectionSchemas.None);
                }
            }

            return res;
        }

        /// <summary>
        /// Places section n at n × 32 MiB. A section wholly inside the file gets 32 MiB with one
        /// block less usable, one cut by the file end gets the rest with all of it usable, and one
        /// past the end succeeds only when an image is being created. For a 40 MiB file, section 1
        /// gets 8 MiB and section 2 fails unless an image is being created.
        /// </summary>
        private static bool FillDU(SectionDescription section, long fileSize, bool isCreateImage, bool isNumeric, int sectionIndex)
        {
            var status = false;
            if (isNumeric)
            {
                section.Offset = sectionIndex * duSectionFullSize;
                // Uses <=, so a section ending exactly at the file end counts as full, unlike in
                // CommonCF.
                if (section.Offset + duSectionFullSize <= fileSize)
                {
                    // has enough bytes for full section
                    section.Size = duSectionFullSize;
                    section.UsableSize = duSectionUsableSize;
                    status = true;
                }
                else if (  // has some bytes for this section
                    section.Offset < fileSize)
                {
                    section.Size = fileSize - section.Offset;
                    section.UsableSize = section.Size;
                    status = true;
                }
                else if (isCreateImage)
                {
                    // create new virtual file system
                    section.Size = duSectionFullSize;
                    section.UsableSize = duSectionUsableSize;
                    status = true;
                }
            }

            return status;
        }

        /// <summary>
        /// The first cfBound sections are 32 MiB each, and later ones are 1 GiB each, placed after
        /// the 32 MiB area with no reserved block. With cfBound 32, section 34 starts at 32 × 32
        /// MiB + 2 × 1 GiB = 3 GiB and spans 1 GiB.
        /// </summary>
        private static bool FillCF1x(SectionDescription section, long fileSize, bool isCreateImage, bool isNumeric, int sectionIndex, int cfBound)
        {
            var status = false;
            if (isNumeric)
            {
                var baseOffset = Math.Min(sectionIndex, cfBound) * cfMBSectionFullSize;
                var fullSize =
                    (sectionIndex < cfBound ? cfMBSectionFullSize : cf1GBSectionFullSize);
                var usableSize =
                    (sectionIndex < cfBound ? cfMBSectionUsableSize : cf1GBSectionFullSize);
                if (sectionIndex >= cfBound)
                {
                    sectionIndex -= cfBound;
                    baseOffset += sectionIndex * cf1GBSectionFullSize;
                }

                status = CommonCF(section, isCreateImage, fileSize, baseOffset, fullSize, usableSize);
            }

            return status;
        }

        /// <summary>
        /// Like FillCF1x for the 32 MiB area and the first 1 GiB sections. Once at most 2 GiB of
        /// the file is left, or eight 1 GiB sections have been stepped over, the rest is cut into
        /// five sections: two halves, 1 MiB, one block and one block. With cfBound 0 and a file of
        /// 3 GiB + 1 MiB + 1024 bytes, sections 0 and 1 are 1 GiB each, sections 2 and 3 are 512
        /// MiB at 2 GiB and 2.5 GiB, section 4 is 1 MiB at 3 GiB, and sections 5 and 6 are one
        /// block each, the last ending at the file end.
        /// </summary>
        private static bool FillCF2x(SectionDescription section, long fileSize, bool isCreateImage, bool isNumeric, int sectionIndex, int cfBound)
        {
            var status = false;
            if (isNumeric)
            {
                var baseOffset = Math.Min(sectionIndex, cfBound) * cfMBSectionFullSize;
                var fullSize =
                    (sectionIndex < cfBound ? cfMBSectionFullSize : cf1GBSectionFullSize);
                var usableSize =
                    (sectionIndex < cfBound ? cfMBSectionUsableSize : cf1GBSectionFullSize);
                int int1GbSections = max1GSchemaNum;
                if (sectionIndex >= cfBound)
                {
                    sectionIndex -= cfBound;
                    long int1GNum = 0;
                    var restSize = fileSize - baseOffset;
                    // Each pass moves forward by one 1 GiB section while the wanted section lies
                    // further on, the cap is not reached and more than 2 GiB remains, so int1GNum
                    // counts the full sections passed.
                    while (int1GNum < sectionIndex &&
                           (int1GNum  < int1GbSections &&
                            restSize > cf2GBSectionFullSize))
                        // max 8 section (8*1Gb=8Gb) of CF and exist enough bytes (>2Gb) in file
                    {
                        int1GNum++;
                        restSize -= cf1GBSectionFullSize;
                        baseOffset += cf1GBSectionFullSize;
                    }

                    if (int1GNum >= int1GbSections ||
                        restSize < cf2GBSectionFullSize)
                    {
                        // Space left for the two halves after 1 MiB and two blocks are reserved at
                        // the end; subSectionSize is half of it in blocks, rounded down, so any
                        // odd block goes to the second half.
                        var sectionSize = (restSize - S1Mb - S1Block - S1Block);
                        var subSectionSize = sectionSize / S1Block / 2;
                        // Reached also when fewer than 8 full GiB fit; the case is chosen from
                        // the number of 1 GiB sections stepped over.
                        switch (sectionIndex - int1GNum)
                        {
                            case 0:
                            {
                                fullSize = subSectionSize * S1Block;
                                usableSize = fullSize;
                                break;
                            }
                            case 1:
                            {
                                baseOffset += subSectionSize * S1Block;
                                fullSize = sectionSize - subSectionSize * S1Block;
                                usableSize = fullSize;
                                break;
                            }
                            case 2:
                            {
                                baseOffset += sectionSize;
                                fullSize = S1Mb;
                                usableSize = fullSize;
                                break;
                            }
                            case 3:
                            {
                                baseOffset += sectionSize + S1Mb;
                                fullSize = S1Block;
                                usableSize = fullSize;
                                break;
                            }
                            default:
                            {
                                baseOffset += sectionSize + S1Mb + S1Block;
                                fullSize = S1Block;
                                usableSize = fullSize;
                                break;
                            }
                        }
                    }
                }

                status = CommonCF(section, isCreateImage, fileSize, baseOffset, fullSize, usableSize);
            }

            return status;
        }

        /// <summary>
        /// Steps over 1 GiB sections as FillCF2x does, up to nine when cfBound is 0, but cuts the
        /// rest of the file into just two sections. The first takes half the remainder in blocks
        /// plus 512 MiB, or 1 GiB when cfBound is 64. The second starts right after it and takes
        /// what is left. A remainder of 1.5 GiB with cfBound 0 gives 1280 MiB and then 256 MiB.
        /// </summary>
        private static bool FillCFbx(SectionDescription section, long fileSize, bool isCreateImage, bool isNumeric, int sectionIndex, int cfBound)
        {
            var status = false;
            if (isNumeric)
            {
                var baseOffset = Math.Min(sectionIndex, cfBound) * cfMBSectionFullSize;
                var fullSize =
                    (sectionIndex < cfBound ? cfMBSectionFullSize : cf1GBSectionFullSize);
                var usableSize =
                    (sectionIndex < cfBound ? cfMBSectionUsableSize : cf1GBSectionFullSize);
                int int1GbSections = max1GSchemaNum;
                if (cfBound == 0)
                {
                    int1GbSections++;
                }
                if (sectionIndex >= cfBound)
                {
                    sectionIndex -= cfBound;
                    long int1GNum = 0;
                    var restSize = fileSize - baseOffset;
                    while (int1GNum < sectionIndex &&
                           (int1GNum  < int1GbSections &&
                            restSize > cf2GBSectionFullSize))
                        // max 8 section (8*1Gb=8Gb) of CF and exist enough bytes (>2Gb) in file
                    {
                        int1GNum++;
                        restSize -= cf1GBSectionFullSize;
                        baseOffset += cf1GBSectionFullSize;
                    }

                    if (int1GNum >= int1GbSections ||
                        restSize < cf2GBSectionFullSize)
                    {
                        var subSectionSize = restSize / S1Block / 2;
                        // Any index past the first of the two, not only the next one, gets the
                        // second section.
                        if (sectionIndex == int1GNum)
                        {
                            fullSize = subSectionSize * S1Block;
                            fullSize += 512 * 1024 * 1024; // two segments 256Mb each
                            if (cfBound == 64)
                            {
                                fullSize += 512 * 1024 * 1024;
                            }
                            usableSize = fullSize;
                        }
                        else
                        {
                            baseOffset += subSectionSize * S1Block;
                            baseOffset += 512 * 1024 * 1024; // two segments 256Mb each
                            if (cfBound == 64)
                            {
                                baseOffset += 512 * 1024 * 1024;
                            }
                            fullSize = restSize - subSectionSize * S1Block;
                            fullSize -= 512 * 1024 * 1024; // two segments 256Mb each, for free space
                            if (cfBound == 64)
                            {
                                fullSize -= 512 * 1024 * 1024;
                            }
                            usableSize = fullSize;
                        }
                    }
                }

                status = CommonCF(section, isCreateImage, fileSize, baseOffset, fullSize, usableSize);
            }

            return status;
        }

        /// <summary>
        /// Applies a computed layout. A section ending before the file end gets fullSize and
        /// usableSize, one starting inside the file gets the rest with all of it usable, and one at
        /// or past the end succeeds only when an image is being created.
        /// </summary>
        private static bool CommonCF(SectionDescription section, bool isCreateImage, long fileSize, long baseOffset, long fullSize, long usableSize)
        {
            var status = false;
            section.Offset = baseOffset;
            // Strict <, so a section ending exactly at the file end takes the next branch: its
            // Size is the same, but UsableSize equals it.
            if (section.Offset + fullSize < fileSize)
            {
                section.Size = fullSize;
                section.UsableSize = usableSize;
                status = true;
            }
            else if (section.Offset < fileSize)
            {
                section.Size = fileSize - section.Offset;
                section.UsableSize = section.Size;
                status = true;
            }
            else if (isCreateImage)
            {
                // create new virtual file system
                section.Size = fullSize;
                section.UsableSize = usableSize;
                status = true;
            }

            return status;
        }

        /// <summary>
        /// Builds "." plus the schema name (left out for None), then "." plus the name, or ".s"
        /// plus the index padded to three digits; an unnamed index 7 gives ".s007", and indexes
        /// over 999 keep all their digits.
        /// </summary>
        private static string GetSectionSuffix(this FilteredSections section, SectionSchemas schema)
        {
            var sectionTypeName = string.Empty;
            var sectionSuffixName = string.Empty;
            if (schema != SectionSchemas.None)
            {
                sectionTypeName = "."+schema.GetName();
            }

            if (section.Name.IsNotNullOrEmpty())
            {
                sectionSuffixName += "."+section.Name;
            }
            else
            {
                sectionSuffixName = ".s" + section.Index.ToString().PadLeft(3,'0');
            }

            return sectionTypeName + sectionSuffixName;
        }
    }
}
