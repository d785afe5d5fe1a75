/*
 * Presents a MappedToByteArray as a byte array: the indexer hands each read and write straight to
 * the base MappedArray, and ToArray copies the first Count bytes into a new byte[].
 */
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    public class ByteMappedArray : MappedArray<byte> {
        public ByteMappedArray(MappedToByteArray data) : base(data) {
        }
        public override byte this[long idx] {
            get {
                return base[idx];
            }
            set {
                base[idx] = value;
            }
        }
        public byte[] ToArray() {
            byte[] result = new byte[Count];
            for (long i = 0; i < Count; i++)
                result[i] = this[i];
            return result;
        }
    }
}
