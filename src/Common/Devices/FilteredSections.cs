/*
 * Pairs a section's index and name with its file system; SectionHelpers builds output suffixes
 * from Index and Name.
 */
using Ru.RenleRen.Common.FS;
using System;

namespace Ru.RenleRen.Common.Devices
{
    public class FilteredSections
    {
        public int Index;
        public string Name;
        public FileSystem FileSystem;

        public FilteredSections(int index, string name, FileSystem fileSystem)
        {
            Index = index;
            Name = name;
            FileSystem = fileSystem;
        }
    }
}
