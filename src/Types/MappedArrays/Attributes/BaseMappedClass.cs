using System;
using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.Types.MappedArrays.Attributes {
    /// <summary>
    /// Base of the classes whose properties read and write their bytes in place through MapperHelpers.
    /// MapperHelpers finds the fields below by name, so they keep these names and stay non-public.
    /// </summary>
    [Serializable]
    public abstract class BaseMappedClass {
        /// <summary>The whole buffer the object lies in.</summary>
        protected MappedToByteArray _Data;
        /// <summary>Where the object starts in _Data.</summary>
        protected long _BaseOffset;
        /// <summary>The mapped object or array this one was read from; "?NAME" sizes are looked up along it.</summary>
        protected BaseMappedClass _Parent;

        /// <summary>
        /// A derived parameterless constructor gets its own buffer from MapperHelpers.TwoWayMapper.
        /// </summary>
        protected BaseMappedClass() {
        }
        protected BaseMappedClass(MappedToByteArray data, long baseOffset) {
            _Data = data;
            _BaseOffset = baseOffset;
        }

        /// <summary>
        /// Called by MapperHelpers after it sets _Parent of an object it returns. The object is a view
        /// on its parent's bytes, so writes already reach the parent and nothing is copied.
        /// </summary>
        protected static void UpdateParent(BaseMappedClass obj) {
        }

        /// <summary>
        /// A copy of the object's bytes, as long as its mapped layout.
        /// </summary>
        public SmartArray<byte> ToArray() {
            long length = GetType().GetTypeLength();
            SmartArray<byte> result = new SmartArray<byte>(length);
            for (long i = 0; i < length; i++)
                result[i] = _Data.Bytes[_BaseOffset + i];
            return result;
        }
    }
}
