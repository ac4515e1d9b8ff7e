using System;

namespace GarvaTo
{
    /// <summary>
    /// Facts about the host that the jump to the bootloader depends on
    /// </summary>
    static class Bootloader
    {
        /// <summary>
        /// Windows 7 and below (NT below 6.2) need the USB cable cycled after the jump
        /// </summary>
        public static bool IsWindowsSevenOrBellow()
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version < new Version(6, 2);
        }
    }
}
