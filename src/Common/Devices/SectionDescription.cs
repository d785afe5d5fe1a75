/*
 * Holds one section's placement in an image (Offset, Size, UsableSize), which
 * SectionHelpers.FillSectionInfo fills in, along with the block data and file system object loaded
 * for it. The constructor records the original name and file system so that Clean can restore them
 * and drop the layout and loaded state. Both Clone overloads copy identity and layout only,
 * leaving Data and FS null and IsInFileExists true.
 */
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Common.FS.Images;
using Ru.RenleRen.Support.Interfaces;
using System;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.Common.Devices
{
    public class SectionDescription
    {
        public int Index;
        public string Name;
        public FileSystem FileSystem;
        public bool IsInFileExists;
        public long Offset;
        public long UsableSize;
        public long Size;
        public bool IsDDMayBePatched;
        public BlocksImage Data;
        public BFileSystem FS;
        /// <summary>
        /// Set only in the constructor, so a clone's restore point is the name and file system it
        /// was cloned with, not those of its source.
        /// </summary>
        private readonly string savedSectionName;
        private readonly FileSystem savedFileSystem;
        
        public SectionDescription(int sectionIndex, string sectionName, FileSystem fileSystem)
        {
            Index = sectionIndex;
            Name = sectionName;
            FileSystem = fileSystem;
            IsInFileExists = true;
            savedSectionName = sectionName;
            savedFileSystem = fileSystem;
        }

        public void Clean()
        {
            Name = savedSectionName;
            FileSystem = savedFileSystem;
            Offset = 0;
            UsableSize = 0;
            Size = 0;
            Data = null;
            // FS is destroyed before the reference is dropped; IsInFileExists and IsDDMayBePatched
            // are left as they are.
            if (FS.IsNotNull())
            {
                this.FS.Destroy();
                this.FS = null;
            }
        }
        public SectionDescription Clone() =>
            new SectionDescription(Index, Name, FileSystem)
            {
                Offset = Offset,
                UsableSize = UsableSize,
                Size = Size,
                IsDDMayBePatched = IsDDMayBePatched
            };

        public SectionDescription Clone(FileSystem fileSystem) =>
            new SectionDescription(Index, Name, fileSystem)
            {
                Offset = Offset,
                UsableSize = UsableSize,
                Size = Size,
                IsDDMayBePatched = IsDDMayBePatched
            };
    }
}
