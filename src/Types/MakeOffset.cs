namespace Ru.RenleRen.Types {
    /// <summary>
    /// Maps a linear byte offset to its interleaved position.
    /// </summary>
    public delegate long MakeOffset(long offset);
}
