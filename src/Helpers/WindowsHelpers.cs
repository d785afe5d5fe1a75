using System.Globalization;

namespace Ru.RenleRen.Helpers
{
    /// <summary>
    /// Settings of the host system.
    /// </summary>
    public static class WindowsHelpers
    {
        /// <summary>
        /// The locale the system runs in, portable: there is no kernel32 call outside Windows.
        /// </summary>
        public static int GetSystemDefaultLCID()
        {
            return CultureInfo.InstalledUICulture.LCID;
        }
    }
}
