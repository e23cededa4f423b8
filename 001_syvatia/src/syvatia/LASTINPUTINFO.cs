using System.Runtime.InteropServices;

namespace syvatia
{
    /// <summary>
    /// user32's LASTINPUTINFO: dwTime is the tick count of the last input event.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
