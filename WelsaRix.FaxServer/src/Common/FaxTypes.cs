using System.Runtime.InteropServices;
using GartaRix.MsFax.Service.AppCode;

namespace WelsaRix.Common
{
    public enum FaxDriverType
    {
        Brooktrout,
        Eicon,
        GartaRix,
        FaxBack
    }

    /// <summary>
    /// Reports a channel's state as it changes; registered with SetChannelInfo.
    /// </summary>
    public delegate void StatusCallback(int channel, FaxState state);

    /// <summary>
    /// Raised by the service drivers when a send ends, with the job and its result.
    /// </summary>
    public delegate void FaxSendEvent(int channel, FaxJob faxJob);

    /// <summary>
    /// Raised by the service drivers for each fax received, with its file under ServicePath.
    /// </summary>
    public delegate void FaxReceiveEvent(int channel, FaxReceive faxReceive);

    /// <summary>
    /// The layouts below are shared with the native board drivers, so their field order and sizes
    /// must match the drivers' structures exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class FaxJob
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Number;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string File;

        public int Pages;
        public FaxResult Result;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class ChannelInfo
    {
        public int Channel;
        public int Module;
        public FaxState State;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Number;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class ModuleInfo
    {
        public int Module;
        public int Channels;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class FaxReceive
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string CallingNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string File;

        public int Pages;
    }

    /// <summary>
    /// One channel of a module (FaxModule.FaxChannels).
    /// </summary>
    public class FaxChannel
    {
    }
}
