using System;
using System.Linq.Expressions;

namespace Ru.RenleRen.Types {
    [Serializable]
    public readonly struct MyIndex : IEquatable<MyIndex> {
        private readonly long _value;

        /// <summary>
        /// Construct an MyIndex using a value and indicating if the index is from the start or from the end.
        /// </summary>
        public MyIndex(long value, bool fromEnd = false) {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), "value must be non-negative");

            // A from-end index is stored as its bitwise complement, so it is always negative and 0
            // from the end (the end) becomes -1; the sign alone tells the two kinds apart.
            if (fromEnd)
                _value = ~value;
            else
                _value = value;
        }

        /// <summary>
        /// Takes the raw encoded value without checks, so callers must pass an already complemented
        /// value for from-end indices.
        /// </summary>
        private MyIndex(long value) => _value = value;

        public static MyIndex Start => new MyIndex(0);

        /// <summary>
        /// Encoded -1 is the complement of 0, meaning zero elements from the end, the exclusive end
        /// of a collection.
        /// </summary>
        public static MyIndex End => new MyIndex(-1);

        public static MyIndex FromStart(long value) {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), "value must be non-negative");

            return new MyIndex(value);
        }

        public static MyIndex FromEnd(int value) {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), "value must be non-negative");

            return new MyIndex(~value);
        }

        /// <summary>
        /// Returns the index value.
        /// </summary>
        public long Value {
            get {
                // Undoes the complement for from-end indices, so ^3 (stored as -4) reports 3.
                if (_value < 0)
                    return ~_value;
                else
                    return _value;
            }
        }

        /// <summary>
        /// Indicates whether the index is from the start or the end.
        /// </summary>
        public bool IsFromEnd => _value < 0;

        /// <summary>
        /// Calculate the offset from the start using the giving collection length.
        /// </summary>
        public long GetOffset(long length) {
            // For a from-end index the stored value is -(n+1), so adding length+1 gives length-n;
            // with length 10, ^3 is stored as -4 and yields offset 7.
            long offset = _value;

            if (IsFromEnd)
                offset += length + 1;

            return offset;
        }

        public override bool Equals(object? value) {
            if (value is MyIndex index)
                return _value == index._value;
            return false;
        }

        /// <inheritdoc />
        public bool Equals(MyIndex other) => _value == other._value;

        /// <summary>
        /// Truncates to 32 bits, so indices that differ only above bit 31 share a hash code;
        /// equality still compares the full value.
        /// </summary>
        public override int GetHashCode() => (int)_value;

        /// <summary>
        /// Converts a long value to an MyIndex value counted from the start.
        /// </summary>
        public static implicit operator MyIndex(long value) => FromStart(value);

        public override string ToString() {
            // The cast only affects formatting; Value is never negative here, so the output
            // matches the plain number.
            if (IsFromEnd)
                return '^' + ((ulong)Value).ToString();
            else
                return ((ulong)Value).ToString();
        }
    }

    [Serializable]
    public readonly struct MyRange : IEquatable<MyRange> {
        /// <summary>Represent the inclusive start index of the MyRange.</summary>
        public MyIndex Start { get; }

        /// <summary>Represent the exclusive end index of the MyRange.</summary>
        public MyIndex End { get; }

        public MyRange(MyIndex start, MyIndex end) => (Start, End) = (start, end);

        public override bool Equals(object? value) =>
            value is MyRange r &&
            r.Start.Equals(Start) &&
            r.End.Equals(End);

        public bool Equals(MyRange other) => other.Start.Equals(Start) && other.End.Equals(End);

        public override int GetHashCode() => Start.GetHashCode() * 31 + End.GetHashCode();

        public override string ToString() => Start.ToString() + ".." + End.ToString();

        /// <summary>Create a MyRange object starting from start index to the end of the collection.</summary>
        public static MyRange StartAt(MyIndex start) => new MyRange(start, MyIndex.End);

        /// <summary>Create a MyRange object starting from first element to the end.</summary>
        public static MyRange EndAt(MyIndex end) => new MyRange(MyIndex.Start, end);

        /// <summary>Create a MyRange object starting from first element in the collection to the end of the collection.</summary>
        public static MyRange All => new MyRange(MyIndex.Start, MyIndex.End);

        /// <summary>Calculate the start offset and length of range object using a collection length.</summary>
        /// <remarks>For performance reason, we don't validate the input length parameter against negative values.
        /// It is expected Range will be used with collections which always have non negative length/count.
        /// We validate the Range is bounded by the length or not, and both start and end are counted from the start
        /// of the collection. For example "2..3" means a range starts at the second element and ends at the third element.
        /// </remarks>
        /// <param name="length">The length of the collection that the range will be used with. length has to be a positive value.</param>
        public (long Offset, long Length) GetOffsetAndLength(int length) {
            long start;
            MyIndex startIndex = Start;
            // From-end start is measured back from length, so ^2 over length 10 gives start 8.
            if (startIndex.IsFromEnd)
                start = length - startIndex.Value;
            else
                start = startIndex.Value;

            long end;
            MyIndex endIndex = End;
            if (endIndex.IsFromEnd)
                end = length - endIndex.Value;
            else
                end = endIndex.Value;

            // Casting to uint turns negatives into huge values, so one comparison rejects both
            // negative and too-large bounds; offsets are compared only in their low 32 bits.
            if ((uint)end > (uint)length || (uint)start > (uint)end)
                throw new ArgumentOutOfRangeException(nameof(length));

            // Returns the length as end minus start, so 2..5 over any length of at least 5 gives
            // (2, 3).
            return (start, end - start);
        }
    }
}
