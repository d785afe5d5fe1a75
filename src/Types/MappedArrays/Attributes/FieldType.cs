namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// Unit of the size in a Map description: .BLKB and .BLKC count bytes (or elements), .BLKW words.
    /// </summary>
    public enum FieldType {
        Byte,
        Word
    }
}
