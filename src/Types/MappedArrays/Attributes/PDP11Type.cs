namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// How the bytes of a mapped member are read: as they are, or as Radix-50 words. ByDescription
    /// lets the Map text decide and never reaches the mapper.
    /// </summary>
    public enum PDP11Type {
        Plain,
        Radix50,
        ByDescription
    }
}
