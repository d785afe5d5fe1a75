/*
 * Provides large, sliceable arrays and 16-bit word views over bytes. LongArray<T> stores elements
 * in one array or in ChunkSize chunks, and SmartArray<T> either owns a LongArray or is a view that
 * adds its range start to each index and passes it to its parent, so nested views reach one
 * storage. WordSmartArray reads and writes words over bytes in a chosen byte order, and swaps
 * bytes in views whose order differs from the parent's. MappedToByteArray pairs a byte view and a
 * word view over one byte array, and LongArrayReadWrite moves LongArray<byte> contents to and from
 * files, either directly through GetBase segments or reordered by a MakeOffset mapping.
 */
using System;
using System.Buffers.Binary;
using System.Linq.Expressions;

using Ru.RenleRen.Helpers;
using Ru.RenleRen.Support.Converters;
using Ru.RenleRen.Support.Interfaces;
using Ru.RenleRen.Support.SupportLibs;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.Types {
    /// <summary>
    /// Both views write into the same backing bytes, so a change made through Bytes is seen through
    /// Words and the other way round.
    /// </summary>
    [Serializable]
    public class MappedToByteArray {
        public readonly IArray<byte> Bytes;
        public readonly WordSmartArray Words;

        /// <summary>
        /// The array that the range setter writes into and that the (range, byteOrder) indexer
        /// slices.
        /// </summary>
        private readonly IArray<byte> array;
        public MappedToByteArray(IArray<byte> array, ByteOrder byteOrder = ByteOrder.LittleByteEndian) {
            Bytes = new SmartArray<byte>(array);
            Words = new WordSmartArray(array, byteOrder);
            this.array = array;
        }

        /// <summary>
        /// Builds a view that shares the source's storage. Bytes is a SmartArray view of the range,
        /// and Words is a view of the source's Words over the same byte range in byteOrder, so its
        /// words read byte-swapped when byteOrder differs from the source's.
        /// </summary>
        public MappedToByteArray(MappedToByteArray array, MyRange range, ByteOrder byteOrder = ByteOrder.LittleByteEndian) {
            Bytes = array.Bytes[range];
            Words = array.Words[range, byteOrder];
            // A view made from a range keeps its range of bytes as its backing array.
            this.array = Bytes;
        }

        /// <summary>
        /// Reading returns a view over the range that shares this object's storage, with
        /// little-endian words, since the range constructor is called without a byte order.
        /// </summary>
        public MappedToByteArray this[MyRange pRange] {
            get {
                return new MappedToByteArray(this, pRange);
            }
            set {
                // Copies the range's length from the start of the source into the range given.
                IArray<byte> target = array[pRange];
                for (long i = 0; i < target.Length; i++)
                    target[i] = value.Bytes[i];
            }
        }
        /// <summary>
        /// Unlike the one-argument indexer, the result's word view reads the range's bytes directly
        /// in byteOrder instead of going through this object's Words, so no swapping against this
        /// object's order takes place.
        /// </summary>
        public MappedToByteArray this[MyRange pRange, ByteOrder byteOrder] {
            get {
                return new MappedToByteArray(array[pRange], byteOrder);
            }
        }
    }

    public static class SmartArrayHelpers {
        /// <summary>
        /// Encoding used by ToBytes to turn strings into bytes.
        /// </summary>
        private static readonly System.Text.Encoding koi8r = System.Text.Encoding.GetEncoding("koi8-r");

        /// <summary>
        /// Copies count elements starting at idx into a new owning SmartArray, so later changes to
        /// either array do not reach the other.
        /// </summary>
        public static IArray<byte> GetBytes(this IArray<byte> arr, long idx, long count) {
            SmartArray<byte> result = new SmartArray<byte>(count);
            for (long i = 0; i < count; i++)
                result[i] = arr[idx + i];
            return result;
        }
        /// <summary>
        /// Builds count words from byte pairs, low byte first, and rejects an odd idx with
        /// ArgumentException. Word i comes from bytes idx + 2i and idx + 2i + 1, so bytes 0x34 then
        /// 0x12 give 0x1234.
        /// </summary>
        public static IArray<ushort> GetWords(this IArray<byte> arr, long idx, long count) {
            if (idx.IsOdd())
                throw new ArgumentException("Odd index");
            SmartArray<ushort> result = new SmartArray<ushort>(count);
            for (long i = 0; i < count; i++)
                result[i] = (ushort)(arr[(idx + i * 2) + 1] * 256 + arr[(idx + i * 2)]);
            return result;
        }
        /// <summary>
        /// Leaves the result null unless IsNotNull holds for s; otherwise the string is encoded
        /// with KOI8-R and the bytes are wrapped in a new SmartArray.
        /// </summary>
        public static IArray<byte> ToBytes(this string s) {
            IArray<byte> result = null;
            if (s.IsNotNull())
                result = new SmartArray<byte>(koi8r.GetBytes(s));
            return result;
        }
    }

    /// <summary>
    /// Every constructor sets exactly one of Iam and Parent. An owning array keeps its elements in
    /// Iam, while a view keeps Parent and adds MyRange.Start.Value to each index before handing it
    /// on. Views of views chain, so a write at any level lands in the storage at the root of the
    /// chain.
    /// </summary>
    [Serializable]
    public class SmartArray<T> : IArray<T> {
        protected readonly IArray<T> Parent;
        protected readonly LongArray<T> Iam;
        /// <summary>
        /// For a view, Start is the offset into Parent and End only bounds Length; owning arrays
        /// set it to 0..size and index Iam directly.
        /// </summary>
        protected readonly MyRange MyRange;

        public SmartArray(long size) {
            Iam = new LongArray<T>(size);
            Parent = null;
            MyRange = new MyRange(0, size);
        }
        public SmartArray(LongArray<T> pArray) {
            Iam = pArray ?? throw new ArgumentNullException(nameof(pArray));
            Parent = null;
            MyRange = new MyRange(0, pArray.Length);
        }
        /// <summary>
        /// LongArray wraps pArray without copying it, so writes through this array change the
        /// caller's array.
        /// </summary>
        public SmartArray(T[] pArray) {
            if (pArray.IsNull()) {
                throw new ArgumentNullException(nameof(pArray));
            } else {
                Iam = new LongArray<T>(pArray);
                Parent = null;
                MyRange = new MyRange(0, pArray.Length);
            }
        }
        /// <summary>
        /// A view of the whole parent. End is fixed to the parent's length at this moment, so
        /// Length does not follow later changes in the parent's length.
        /// </summary>
        public SmartArray(IArray<T> pArray) {
            Iam = null;
            Parent = pArray ?? throw new ArgumentNullException(nameof(pArray));
            MyRange = new MyRange(0, pArray.Length);
        }
        /// <summary>
        /// Indexes of this view start at pRange.Start.Value in the parent; pRange.End only affects
        /// Length.
        /// </summary>
        public SmartArray(IArray<T> pArray, MyRange pRange) {
            Iam = null;
            Parent = pArray ?? throw new ArgumentNullException(nameof(pArray));
            MyRange = pRange;
        }

        /// <summary>
        /// idx is not checked against this view's Length; it is shifted and passed on, so only the
        /// root storage bounds it. Example: a view starting at 10, over a view starting at 4, over
        /// an owning array maps idx 2 to 12 in the middle view and to 16 in the owning array.
        /// </summary>
        public virtual T this[long idx] {
            get {
                if (Parent.IsNotNull())
                    return Parent[MyRange.Start.Value + idx];
                else if (Iam.IsNotNull())
                    return Iam[idx];
                else
                    throw new NullReferenceException("SmartArray<" + typeof(T).Name + ">.this[long idx].get Iam is null - check implementation!");
            }
            set {
                if (Parent.IsNotNull())
                    Parent[MyRange.Start.Value + idx] = value;
                else if (Iam.IsNotNull())
                    Iam[idx] = value;
                else
                    throw new NullReferenceException("SmartArray<" + typeof(T).Name + ">.this[long idx].set Iam is null - check implementation!");
            }
        }

        /// <summary>
        /// The view is built over this object, not over Parent, so its Start adds to this object's
        /// own offset. When writing, for a view with Start 4 and pRange 2..5, the three elements
        /// value[0..2] go to Parent[6..8].
        /// </summary>
        public virtual SmartArray<T> this[MyRange pRange] {
            get {
                return new SmartArray<T>(this, pRange);
            }
            set {
                // Copies the range's length from the start of the source into the range, so the
                // source must hold at least that many.
                long length = this[pRange].Length;
                if (Parent.IsNotNull()) {
                    for (long i = 0; i < length; i++)
                        Parent[MyRange.Start.Value + pRange.Start.Value + i] = value[i];
                } else if (Iam.IsNotNull()) {
                    for (long i = 0; i < length; i++)
                        Iam[pRange.Start.Value + i] = value[i];
                } else
                    throw new NullReferenceException("SmartArray<" + typeof(T).Name + ">.this[MyRange pRange].set Iam is null - check implementation!");
            }
        }

        /// <summary>
        /// Same as the public range indexer, so the same view and copy rules hold when the array is
        /// used through IArray&lt;T&gt;.
        /// </summary>
        IArray<T> IArray<T>.this[MyRange pRange] {
            get {
                return new SmartArray<T>(this, pRange);
            }
            set {
                long length = this[pRange].Length;
                if (Parent.IsNotNull()) {
                    for (long i = 0; i < length; i++)
                        Parent[MyRange.Start.Value + pRange.Start.Value + i] = value[i];
                } else if (Iam.IsNotNull()) {
                    for (long i = 0; i < length; i++)
                        Iam[pRange.Start.Value + i] = value[i];
                } else
                    throw new NullReferenceException("SmartArray<" + typeof(T).Name + ">.IArray.this[MyRange pRange].set Iam is null - check implementation!");
            }
        }

        /// <summary>
        /// Fills the Length elements of this array, or of this view only, through the indexer.
        /// </summary>
        public void Set(T val) {
            for (long i = 0; i < Length; i++)
                this[i] = val;
        }
        /// <summary>
        /// Fills len elements from offset; neither value is checked against Length.
        /// </summary>
        public void Set(long offset, long len, T val) {
            for (long i = 0; i < len; i++)
                this[offset + i] = val;
        }
        /// <summary>
        /// Copies the elements into a new array, so later writes here do not reach the result.
        /// </summary>
        public T[] ToArray() {
            return ToArray(0, Length);
        }
        public LongArray<T> ToLongArray() {
            return ToLongArray(0, Length);
        }
        public T[] ToArray(long offset, long count) {
            T[] result = new T[count];
            for (long i = 0; i < count; i++)
                result[i] = this[offset + i];
            return result;
        }
        public LongArray<T> ToLongArray(long offset, long count) {
            LongArray<T> result = new LongArray<T>(count);
            for (long i = 0; i < count; i++)
                result[i] = this[offset + i];
            return result;
        }

        /// <summary>
        /// Copies the whole source from its index 0, subject to the clamping in the four-argument
        /// overload.
        /// </summary>
        public void Put(long toffset, T[] source) {
            Put(toffset, source, 0, source.Length);
        }
        public void Put(long toffset, LongArray<T> source) {
            Put(toffset, source, 0, source.Length);
        }
        public void Put(long toffset, IArray<T> source) {
            Put(toffset, source, 0, source.Length);
        }
        /// <summary>
        /// A len of 0 means the whole source. len is then clamped to this array's Length, to the
        /// source length, to the room after toffset and to what is left after soffset. Example:
        /// with Length 10, source length 8, toffset 6, soffset 2 and len 0, len becomes 8, then 10
        /// - 6 = 4, and source[2..5] is copied to this[6..9]. A toffset past the end makes len
        /// negative, and nothing is copied.
        /// </summary>
        public void Put(long toffset, T[] source, long soffset, long len = 0) {
            if (len == 0)
                len = source.Length;
            if (len > Length)
                len = Length;
            if (len > source.Length)
                len = source.Length;
            if (toffset + len > Length)
                len = Length - toffset;
            if (soffset + len > source.Length)
                len = source.Length - soffset;
            for (long i = 0; i < len; i++)
                this[toffset + i] = source[soffset + i];
        }
        /// <summary>
        /// Same clamping as the T[] overload, with a LongArray source.
        /// </summary>
        public void Put(long toffset, LongArray<T> source, long soffset, long len = 0) {
            if (len == 0)
                len = source.Length;
            if (len > Length)
                len = Length;
            if (len > source.Length)
                len = source.Length;
            if (toffset + len > Length)
                len = Length - toffset;
            if (soffset + len > source.Length)
                len = source.Length - soffset;
            for (long i = 0; i < len; i++)
                this[toffset + i] = source[soffset + i];
        }
        /// <summary>
        /// Same clamping with any IArray source, read through its indexer.
        /// </summary>
        public void Put(long toffset, IArray<T> source, long soffset, long len = 0) {
            if (len == 0)
                len = source.Length;
            if (len > Length)
                len = Length;
            if (len > source.Length)
                len = source.Length;
            if (toffset + len > Length)
                len = Length - toffset;
            if (soffset + len > source.Length)
                len = source.Length - soffset;
            for (long i = 0; i < len; i++)
                this[toffset + i] = source[soffset + i];
        }

        /// <summary>
        /// A view's length is End.Value - Start.Value, except that when End.IsFromEnd it runs to
        /// the parent's current Length. A view 3..^0 over 10 elements has length 7.
        /// </summary>
        public virtual long Length {
            get {
                if (Parent.IsNotNull()) {
                    return (MyRange.End.IsFromEnd ? Parent.Length: MyRange.End.Value) - MyRange.Start.Value;
                } else if (Iam.IsNotNull()) {
                    return Iam.Length;
                } else
                    throw new NullReferenceException("SmartArray<" + typeof(T).Name + ">.Length Iam is null - check implementation!");
            }
        }

        /// <summary>
        /// Returns where this view starts in the outermost SmartArray's storage and how many
        /// elements it covers. It adds each level's Start while walking up the Parent chain, and a
        /// parent that is some other IArray counts as starting at 0. Example: a view at 2 of length
        /// 3, over a view at 4, over an owner gives (6, 3).
        /// </summary>
        private (long From, long Count) GetMyBaseRange() {
            long myBaseFrom;
            long myBaseCount;
            if (Parent.IsNull()) {
                myBaseFrom = 0;
                if (Iam.IsNotNull())
                    myBaseCount = Iam.Length;
                else
                    throw new NullReferenceException("SmartArray<" + typeof(T).Name + ">.GetMyBaseRange Iam is null - check implementation!");
            } else {
                (myBaseFrom, myBaseCount) = Parent is SmartArray<T> parent ? parent.GetMyBaseRange() : (0L, Parent.Length);
                myBaseFrom += MyRange.Start.Value;
                myBaseCount = Length;
            }
            return (myBaseFrom, myBaseCount);
        }
        /// <summary>
        /// Returns the LongArray at the root of the Parent chain by asking each parent in turn
        /// through IArray.GetBaseArray.
        /// </summary>
        public LongArray<T> GetBaseArray() {
            if (Parent.IsNull())
                return Iam;
            else
                return Parent.GetBaseArray();
        }
        /// <summary>
        /// Gives the raw T[] segments behind this array, for bulk access without the indexer. A
        /// view asks the root LongArray for the segments that cover its base range, while an owner
        /// returns all its chunks. A null root array gives a null result.
        /// </summary>
        public (T[], int Offset, int Length)[] GetBase() {
            (T[], int Offset, int Length)[] result;
            if (Parent.IsNotNull()) {
                (long myBaseFrom, long myBaseCount) = GetMyBaseRange();
                result = GetBaseArray()?.GetBase(myBaseFrom, myBaseCount);
            } else if (Iam.IsNotNull()) {
                result = Iam.GetBase();
            } else
                throw new NullReferenceException("SmartArray<" + typeof(T).Name + ">.GetMyBaseRange Iam is null - check implementation!");
            return result;
        }
    }

    /// <summary>
    /// Word i occupies bytes 2i and 2i + 1. An owner keeps those bytes in Iam and orders them by
    /// byteOrder; a view keeps Parent and a byte range, and maps word idx to the parent's word
    /// Start / 2 + idx.
    /// </summary>
    [Serializable]
    public class WordSmartArray : IArray<ushort> {
        private readonly IArray<byte> Iam;
        private readonly WordSmartArray Parent;
        private readonly MyRange MyRange;
        /// <summary>
        /// Set only by the constructors, and compared with Parent.byteOrder on each access to
        /// decide whether to swap bytes.
        /// </summary>
        private ByteOrder byteOrder;

        /// <summary>
        /// With neither Iam nor Parent set, Length and both indexers throw NullReferenceException.
        /// </summary>
        public WordSmartArray(ByteOrder byteOrder) {
            Iam = null;
            Parent = null;
            this.byteOrder = byteOrder;
        }
        /// <summary>
        /// size is in bytes, so an odd size is rounded up to whole words: 5 bytes give 3 words.
        /// </summary>
        public WordSmartArray(long size, ByteOrder byteOrder) {
            Iam = new SmartArray<byte>(size);
            Parent = null;
            this.byteOrder = byteOrder;
        }
        public WordSmartArray(byte[] array, ByteOrder byteOrder) {
            Iam = new SmartArray<byte>(array);
            Parent = null;
            this.byteOrder = byteOrder;
        }
        /// <summary>
        /// Uses array itself as storage, so words written here change it.
        /// </summary>
        public WordSmartArray(IArray<byte> array, ByteOrder byteOrder) {
            Iam = array;
            Parent = null;
            this.byteOrder = byteOrder;
        }
        /// <summary>
        /// Views the whole parent in byteOrder; words read with their bytes swapped when that order
        /// differs from the parent's.
        /// </summary>
        public WordSmartArray(WordSmartArray array, ByteOrder byteOrder) {
            Iam = null;
            Parent = array;
            // The range is in bytes, as in the other view constructor.
            MyRange = new MyRange(0, array.Length * 2);
            this.byteOrder = byteOrder;
        }
        /// <summary>
        /// range is in bytes, and an odd Start rounds down: with Start 5, word idx 0 reads the
        /// parent's word 2.
        /// </summary>
        public WordSmartArray(WordSmartArray array, MyRange range, ByteOrder byteOrder) {
            Iam = null;
            Parent = array;
            MyRange = range;
            this.byteOrder = byteOrder;
        }
        /// <summary>
        /// Example: an owner in little-endian order that holds bytes 0x34 and 0x12 at word 0 reads
        /// 0x1234, and a big-endian view over it returns that word byte-swapped, as 0x3412.
        /// </summary>
        public ushort this[long idx] {
            get {
                // A view in the other byte order than its parent's swaps the bytes of the word.
                if (Parent.IsNotNull())
                    return byteOrder == Parent.byteOrder ? Parent[MyRange.Start.Value / 2 + idx] : BinaryPrimitives.ReverseEndianness(Parent[MyRange.Start.Value / 2 + idx]);
                else if (Iam.IsNotNull()) {
                    if (byteOrder == ByteOrder.BigByteEndian)
                        return BytesWordsGenericHelpers.GetBEWord(Iam, idx * 2);
                    else
                        return BytesWordsGenericHelpers.GetLEWord(Iam, idx * 2);
                } else
                    throw new NullReferenceException("WordSmartArray>.this[long idx].get Iam is null - check implementation!");
            }
            // A value written through a view in the other byte order is swapped before it is
            // stored, so reading it back through the same view returns it unchanged.
            set {
                if (Parent.IsNotNull())
                    Parent[MyRange.Start.Value / 2 + idx] = byteOrder == Parent.byteOrder ? value : BinaryPrimitives.ReverseEndianness(value);
                else if (Iam.IsNotNull()) {
                    if (byteOrder == ByteOrder.BigByteEndian)
                        BytesWordsGenericHelpers.PutBEWord(Iam, idx * 2, value);
                    else
                        BytesWordsGenericHelpers.PutLEWord(Iam, idx * 2, value);
                } else
                    throw new NullReferenceException("WordSmartArray>.this[long idx].set Iam is null - check implementation!");
            }
        }

        public WordSmartArray this[MyRange pRange] {
            get {
                return new WordSmartArray(this, pRange, byteOrder);
            }
            set {
                // The range is in bytes; the words of the range are copied from the start of the
                // source.
                long length = this[pRange].Length;
                // Goes through this object's own indexer, so the view's offset and any byte swap
                // apply to each word.
                if (Parent.IsNotNull()) {
                    for (long i = 0; i < length; i++)
                        this[pRange.Start.Value / 2 + i] = value[i];
                } else if (Iam.IsNotNull()) {
                    // Writes straight into Iam at byte (Start / 2 + i) * 2. pRange 4..8 has length
                    // (8 - 4 + 1) / 2 = 2, so words 2 and 3, which are bytes 4 to 7, are set from
                    // value[0] and value[1].
                    for (long i = 0; i < length; i++) {
                        if (byteOrder == ByteOrder.BigByteEndian)
                            BytesWordsGenericHelpers.PutBEWord(Iam, (pRange.Start.Value / 2 + i) * 2, value[i]);
                        else
                            BytesWordsGenericHelpers.PutLEWord(Iam, (pRange.Start.Value / 2 + i) * 2, value[i]);
                    }
                } else
                    throw new NullReferenceException("WordSmartArray>.this[MyRange pRange].set Iam is null - check implementation!");
            }
        }
        /// <summary>
        /// Like the one-argument range indexer, but the view has its own byteOrder, so each word's
        /// bytes are swapped when that order differs from this object's.
        /// </summary>
        public WordSmartArray this[MyRange pRange, ByteOrder byteOrder] {
            get {
                return new WordSmartArray(this, pRange, byteOrder);
            }
        }
        IArray<ushort> IArray<ushort>.this[MyRange range] {
            get {
                throw new NotImplementedException("WordSmartArray.indexerGet");
            }
            set {
                throw new NotImplementedException("WordSmartArray.indexerSet");
            }
        }
        /// <summary>
        /// Worked examples: a view over 4..8 has 2 words and a view over 4..9 has 3, while an owner
        /// of 5 bytes has 3.
        /// </summary>
        public virtual long Length {
            get {
                if (Parent.IsNotNull()) {
                    return (MyRange.End.Value - MyRange.Start.Value + 1) / 2;
                } else if (Iam.IsNotNull()) {
                    return (Iam.Length + 1) / 2;
                } else
                    throw new NullReferenceException("WordSmartArray>.Length Iam is null - check implementation!");
            }
        }

        /// <summary>
        /// Copies words through the indexer, so the view's offset and byte order are applied.
        /// </summary>
        public ushort[] ToArray() {
            return ToArray(0, Length);
        }
        public LongArray<ushort> ToLongArray() {
            return ToLongArray(0, Length);
        }
        public ushort[] ToArray(long offset, long count) {
            ushort[] result = new ushort[count];
            for (long i = 0; i < count; i++)
                result[i] = this[offset + i];
            return result;
        }
        public LongArray<ushort> ToLongArray(long offset, long count) {
            LongArray<ushort> result = new LongArray<ushort>(count);
            for (long i = 0; i < count; i++)
                result[i] = this[offset + i];
            return result;
        }

        public LongArray<ushort> GetBaseArray() {
            throw new NotImplementedException("WordSmartArray.GetBaseArray");
        }
        public (ushort[], int Offset, int Length)[] GetBase() {
            throw new NotImplementedException("WordSmartArray.GetBase");
        }
    }

    /// <summary>
    /// idx counts bytes, not words, so it may be odd and consecutive indexes overlap: idx 3 reads
    /// bytes 3 and 4, low byte first. Writing 0xABCD stores 0xCD at idx and 0xAB at idx + 1.
    /// </summary>
    public class WordMappedSmartArray {
        private readonly SmartArray<byte> array;

        public WordMappedSmartArray(SmartArray<byte> pArray) {
            array = pArray ?? throw new ArgumentNullException(nameof(pArray));
        }
        public ushort this[long idx] {
            get {
                return (ushort)((array[idx + 1] << 8) | array[idx]);
            }
            set {
                array[idx + 1] = (byte)(value >> 8);
                array[idx] = (byte)(value & 0xFF);
            }
        }
    }

    /// <summary>
    /// Holds counts up to long size by splitting elements over arrays of at most ChunkSize
    /// elements. A count that fits in one chunk uses the single array Iam1; otherwise IamM holds
    /// the chunks.
    /// </summary>
    [Serializable]
    public class LongArray<T> {
        /// <summary>
        /// 0x4000_0000 is 1,073,741,824 elements per chunk.
        /// </summary>
        public const long ChunkSize = 0x4000_0000;
        private readonly bool IsOneArray;
        private readonly int ChunkCount;
        private readonly long LastChunkSize;
        private readonly long IamLength;
        private readonly T[] Iam1;
        private readonly T[][] IamM;
        /// <summary>
        /// ChunkCount rounds up, and only the last chunk is shorter. A size of 2 * ChunkSize + 5
        /// gives three chunks, the last of 5 elements, while exactly 2 * ChunkSize gives two full
        /// chunks, since LastChunkSize is 0. A size of 0 gives no chunks and an empty IamM.
        /// </summary>
        public LongArray(long size) {
            ChunkCount = (int)((size + ChunkSize - 1) / ChunkSize);
            LastChunkSize = size % ChunkSize;
            IsOneArray = ChunkCount == 1;
            if (IsOneArray) {
                Iam1 = new T[size];
            } else {
                int count = LastChunkSize == 0 ? ChunkCount: ChunkCount - 1;
                IamM = new T[ChunkCount][];
                for (int i = 0; i < count; i++)
                    IamM[i] = new T[ChunkSize];
                if (LastChunkSize > 0)
                    IamM[ChunkCount - 1] = new T[LastChunkSize];
            }
            IamLength = size;
        }
        /// <summary>
        /// Takes pArray as the single chunk without copying it.
        /// </summary>
        public LongArray(T[] pArray) {
            IsOneArray = true;
            ChunkCount = 1;
            LastChunkSize = pArray.Length;
            IamLength = pArray.Length;
            Iam1 = pArray ?? throw new ArgumentNullException(nameof(pArray));
        }
        /// <summary>
        /// In chunked form, idx ChunkSize + 7 lands in chunk 1 at offset 7.
        /// </summary>
        public T this[long idx] {
            get {
                if (IsOneArray) {
                    return Iam1[idx];
                }
                int chunkIndex  = (int)(idx / ChunkSize);
                int chunkCOffset = (int)(idx % ChunkSize);
                return IamM[chunkIndex][chunkCOffset];
            }
            set {
                if (IsOneArray) {
                    Iam1[idx] = value;
                    return;
                }
                int chunkIndex = (int)(idx / ChunkSize);
                int chunkCOffset = (int)(idx % ChunkSize);
                IamM[chunkIndex][chunkCOffset] = value;
            }
        }
        public long Length => IamLength;

        /// <summary>
        /// Returns (array, offset, length) segments covering elements from through from + length -
        /// 1, and falls back to GetBase when they cover everything. The chunks are walked in order,
        /// the walk stops once a chunk begins past the last element, and each overlapping chunk
        /// gives its overlap. Example: from ChunkSize - 2 with length 5 gives (chunk 0, ChunkSize -
        /// 2, 2) and (chunk 1, 0, 3).
        /// </summary>
        public (T[] array, int offset, int length)[] GetBase(long from, long length) {
            if (from == 0 && length == IamLength) {
                return GetBase();
            }
            (T[], int, int)[] result;
            if (IsOneArray) {
                result = new (T[] array, int offset, int length)[1];
                result[0] = (Iam1, (int)from, (int)length);
            } else {
                long to = from + length - 1;
                var res = new System.Collections.Generic.List<(T[] array, int offset, int length)>();
                long offset = 0;
                for (int i = 0; i < ChunkCount; i++) {
                    if (to < offset)
                        break;
                    long chunkLastOffset = offset + IamM[i].Length - 1;
                    if (chunkLastOffset >= from) {
                        (T[], int, int) r = (IamM[i], 0, IamM[i].Length);
                        if (offset <= from)
                            r.Item2 = (int)(from - offset);
                        long overlapFrom = from;
                        if (from < offset)
                            overlapFrom = offset;
                        long overlapTo = to;
                        if (chunkLastOffset < to)
                            overlapTo = chunkLastOffset;
                        r.Item3 = (int)(overlapTo - overlapFrom + 1);
                        res.Add(r);
                    }
                    offset += IamM[i].Length;
                }
                result = res.ToArray();
            }
            return result;
        }
        /// <summary>
        /// Returns the single array with IamLength, or each chunk whole.
        /// </summary>
        public (T[] array, int offset, int length)[] GetBase() {
            (T[], int, int)[] result;
            if (IsOneArray) {
                result = new (T[] array, int offset, int length)[1];
                result[0] = (Iam1, 0, (int)IamLength);
            } else {
                result = new (T[] array, int offset, int length)[ChunkCount];
                for (int i = 0; i < ChunkCount; i++) {
                    result[i] = (IamM[i], 0,  IamM[i].Length);
                }
            }
            return result;
        }
    }

    public static class LongArrayReadWrite {
        /// <summary>
        /// Opens path read-only, sharing it with other readers, and returns the count from the
        /// extension overload.
        /// </summary>
        public static long Read(string path, LongArray<byte> array, long offset, long length, bool isInterlaced = false, MakeOffset makeOffset = null) {
            using (System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
                using (System.IO.BinaryReader br = new System.IO.BinaryReader(fileStream)) {
                    long bytesRead = br.Read(array, offset, length, isInterlaced, makeOffset);
                    br.Close();
                    fileStream.Close();
                    return bytesRead;
                }
            }
        }
        /// <summary>
        /// offset is both the file position to seek to and the first array index filled, so the
        /// bytes land at the same positions they hold in the file.
        /// </summary>
        public static long Read(this System.IO.BinaryReader br, LongArray<byte> array, long offset, long length, bool isInterlaced = false, MakeOffset makeOffset = null) {
            long totalRead = 0;
            long mustRead = 0;
            _ = br.BaseStream.Seek(offset, System.IO.SeekOrigin.Begin);
            if (isInterlaced) {
                // For interleaved input, length bytes are read into a buffer, and array[offset +
                // i] is taken from the buffer position that makeOffset(i) gives for each i.
                if (length < LongArray<byte>.ChunkSize) {
                    byte[] raw = new byte[length];
                    totalRead = br.Read(raw, 0, (int)length);
                    // As below, a file shorter than length still counts as a full read.
                    mustRead = Math.Min(length, br.BaseStream.Length - offset);
                    for (long i = 0; i < length; i++) {
                        // makeOffset maps each index of the range to its position in the raw
                        // buffer; positions beyond what was allocated read as zero.
                        long rawOffset = makeOffset(i);
                        byte value = rawOffset < (long)raw.Length ? raw[rawOffset] : (byte)0;
                        array[offset + i] = value;
                    }
                } else {
                    // makeOffset may take a byte from another chunk, so the raw bytes are read
                    // whole into chunks first and then mapped as above.
                    LongArray<byte> raw = new LongArray<byte>(length);
                    (byte[] array, int offset, int length)[] b = raw.GetBase();
                    // Reads the file into raw chunk by chunk, each read filling one segment from
                    // GetBase.
                    foreach ((byte[] array, int offset, int length) item in b) {
                        totalRead += br.Read(item.array, item.offset, item.length);
                    }
                    for (long i = 0; i < length; i++) {
                        long rawOffset = makeOffset(i);
                        array[offset + i] = rawOffset < length ? raw[rawOffset] : (byte)0;
                    }
                }
            } else {
                (byte[] array, int offset, int length)[] base2 = array.GetBase(offset, length);
                totalRead = 0;
                mustRead = 0;
                // Plain input is read straight into the array's own segments for the range, with
                // no intermediate buffer.
                for (int i = 0; i < base2.Length; i++) {
                    // length2 is what the file can still supply for this segment: the segment
                    // length, or fewer near the end of the stream.
                    long length2 = br.BaseStream.Length < (br.BaseStream.Position + base2[i].length) ? br.BaseStream.Length - br.BaseStream.Position: base2[i].length;
                    totalRead += br.Read(base2[i].array, base2[i].offset, base2[i].length);
                    mustRead = mustRead + length2;
                }
            }
            // Example: a plain read of 20 bytes at offset 90 from a 100-byte file reads 10,
            // mustRead is also 10, and 20 is returned.
            if (totalRead == mustRead)
                totalRead = length;
            return totalRead;
        }
        /// <summary>
        /// Opens or creates path for writing without truncating it, sharing it with readers, so
        /// bytes outside the written range keep their values.
        /// </summary>
        public static void Write(string path, long fileOffset, LongArray<byte> array, long offset, long length, bool isInterlaced = false, MakeOffset makeOffset = null) {
            using (System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.Read)) {
                using (System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fileStream)) {
                    Write(bw, fileOffset, array, offset, length, isInterlaced, makeOffset);
                    bw.Close();
                    fileStream.Close();
                }
            }
        }
        /// <summary>
        /// Unlike Read, fileOffset sets the file position and offset sets the first array element,
        /// so bytes can be written somewhere other than where they sit in the array.
        /// </summary>
        public static void Write(System.IO.BinaryWriter bw, long fileOffset, LongArray<byte> array, long offset, long length, bool isInterlaced = false, MakeOffset makeOffset = null) {
            // The file is grown first when it ends before fileOffset + length; it is never
            // shortened here.
            if (bw.BaseStream.Length < (fileOffset + length)) {
                bw.BaseStream.SetLength(fileOffset + length);
            }
            _ = bw.BaseStream.Seek(fileOffset, System.IO.SeekOrigin.Begin);
            if (isInterlaced) {
                // Positions of the buffer that no index maps to stay zero and are written as such.
                // The whole buffer is then written in one call.
                if (length < LongArray<byte>.ChunkSize) {
                    byte[] target = new byte[length];
                    for (long i = 0; i < length; i++) {
                        // makeOffset moves each byte of the range to its place in the interleaved
                        // output buffer.
                        long targetOffset = makeOffset(i);
                        target[targetOffset] = array[offset + i];
                    }
                    bw.Write(target, 0, target.Length);
                } else {
                    // makeOffset may move a byte into another chunk, so the whole output is built
                    // in chunks first and then written.
                    LongArray<byte> target = new LongArray<byte>(length);
                    for (long i = 0; i < length; i++) {
                        long targetOffset = makeOffset(i);
                        target[targetOffset] = array[offset + i];
                    }
                    (byte[] array, int offset, int length)[] base2 = target.GetBase();
                    // Writes the chunks in order, so the file receives the output buffer
                    // unchanged.
                    foreach ((byte[] array, int offset, int length) item in base2) {
                        bw.Write(item.array, item.offset, item.length);
                    }
                }
            } else { // Not Interlaced - Plane
                (byte[] array, int offset, int length)[] base2 = array.GetBase(offset, length);
                // Plain output writes the array's own segments for the range in order, without
                // copying them first.
                for (int i = 0; i < base2.Length; i++) {
                    bw.Write(base2[i].array, base2[i].offset, base2[i].length);
                }
            }
        }
    }
}
