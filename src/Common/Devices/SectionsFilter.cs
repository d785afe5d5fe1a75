/*
 * Holds one parsed section selection: either every section (IsAll) or a range whose ends are each
 * an index or a name, plus an optional file system. Clone copies the name strings through
 * string.Clone, which returns the same instance, so a null name would throw there.
 */
using Ru.RenleRen.Common.FS;
using Ru.RenleRen.Support.Interfaces;

namespace Ru.RenleRen.Common.Devices
{
    public class SectionsFilter
    {
        public bool IsAll;
        public int FromIndex;
        public int ToIndex;
        public string FromName;
        public string ToName;
        public FileSystem FileSystem;

        public SectionsFilter(bool isAll, int fromIndex, string fromName, int toIndex, string toName, FileSystem fileSystem)
        {
            IsAll = isAll;
            FromIndex = fromIndex;
            ToIndex = toIndex;
            FromName = fromName;
            ToName = toName;
            FileSystem = fileSystem;
        }

        public SectionsFilter Clone()
        {
            return
                new SectionsFilter(IsAll, FromIndex, (string) FromName.Clone(), ToIndex, (string) ToName.Clone(),
                    FileSystem);
        }

        public static SectionsFilter[] Clone(SectionsFilter[] sectionsFilters)
        {
            var res = new SectionsFilter[sectionsFilters.Length];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = sectionsFilters[i].Clone();
            }

            return res;
        }
    }
}
