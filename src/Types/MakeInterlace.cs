namespace Ru.RenleRen.Types {
    /// <summary>
    /// Maps a logical block number to its physical block on a device of maxBlkNum blocks.
    /// </summary>
    public delegate long MakeInterlace(long blkNum, long maxBlkNum);
}
