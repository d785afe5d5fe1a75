using Ru.RenleRen.Attributes.CommonAttributes;

namespace Ru.RenleRen.Common.Devices
{
    /// <summary>
    /// How a container is divided into sections; the Name is typed before the section list, as in
    /// du[0-3], and ends the names of the log files.
    /// </summary>
    public enum SectionSchemas
    {
        None = 0,
        [Name("path")]
        Path,
        [Name("tape")]
        Tape,
        [Name("du")]
        DU,
        [Name("cf10")]
        CF10,
        [Name("cf11")]
        CF11,
        [Name("cf12")]
        CF12,
        [Name("cf20")]
        CF20,
        [Name("cf21")]
        CF21,
        [Name("cf22")]
        CF22,
        [Name("cfb0")]
        CFb0,
        [Name("cfb1")]
        CFb1,
        [Name("cfb2")]
        CFb2,
    }
}
