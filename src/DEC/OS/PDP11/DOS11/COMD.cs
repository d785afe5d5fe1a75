namespace Ru.RenleRen.DEC.OS.PDP11.DOS11 {
    using System;

    /// <summary>
    /// Descriptor of one module of a core image library. CILHeader only holds a list of them and
    /// nothing reads or fills it, so no fields are defined yet.
    /// </summary>
    [Serializable]
    public class COMD {
    }
}
