/*
 * Plain holder for a track, sector, cylinder and block number.
 */
namespace Ru.RenleRen.Common.Devices
{
    public class DiskAddr
    {
        public int Track;
        public int Sector;
        public int Cylinder;
        public int BlockNo;
    }
}
