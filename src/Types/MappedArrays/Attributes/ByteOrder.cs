namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// Order of bytes in a word and of words in a double word of mapped data.
    /// </summary>
    public enum ByteOrder {
        /// <summary>PDP-11 order: low byte first, and low word first in a double word.</summary>
        LittleByteEndian,
        /// <summary>High byte first.</summary>
        BigByteEndian,
        /// <summary>Low byte first in each word, but the high word first in a double word.</summary>
        BigWordEndian,
        /// <summary>Like LittleByteEndian, but the value may start at an odd offset.</summary>
        LittleByteEndianNoWordAlignment
    }
}
