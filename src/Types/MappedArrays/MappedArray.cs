using System;
using Ru.RenleRen.Helpers;
using Ru.RenleRen.Types.MappedArrays.Attributes;

namespace Ru.RenleRen.Types.MappedArrays {
    /// <summary>
    /// Array of T elements laid over mapped bytes. MapperHelpers reads the element type from the
    /// base type of the instance, so only classes derived directly from this one are used.
    /// </summary>
    [Serializable]
    public abstract class MappedArray<T> : BaseMappedClass {
        protected MappedArray(MappedToByteArray data, long baseOffset = 0) : base(data, baseOffset) {
        }
        public virtual T this[long idx] {
            get {
                return MapperHelpers.GetValue(this, idx);
            }
            set {
                MapperHelpers.SetValue(this, idx, value);
            }
        }
        /// <summary>
        /// Number of whole elements in the data.
        /// </summary>
        public long Count {
            get {
                long elementLength = typeof(T).GetTypeLength();
                var fullLength = Attribute.GetCustomAttribute(typeof(T), typeof(FullLengthAttribute)) as FullLengthAttribute;
                if (fullLength != null)
                    elementLength = fullLength.SizeInBytes;
                return _Data.Bytes.Length / elementLength;
            }
        }
    }
}
