using GartaRix.MsFax.Service.AppCode;
using WelsaRix.Common;

namespace WelsaRix.Services
{
    /// <summary>
    /// What the GartaRix and FaxBack drivers share.
    /// </summary>
    public abstract class ServiceDriver
    {
        public FaxSendEvent SendEvent;
        public FaxReceiveEvent ReceiveEvent;
        public string ServicePath;
        public string ServiceDependencies { get { return "Tcpip"; } }
        public int Channels { get { return 0; } }
        public int Modules { get { return 0; } }
        public int ActiveChannels { get { return 0; } }
        public int Utilization { get { return 0; } }
        public int Start(string serviceAddress, string account, string user, string password) { return 1; }
        public int Stop() { return 0; }
        public void Suspend() { }
        public void Resume() { }
        public FaxResult SendFax(int channel, ref FaxJob faxJob, bool wait) { return FaxResult.NotImplemented; }
        public int CancelFax(int channel) { return 0; }
        public int GetChannelInfo(int channel, ref ChannelInfo info) { return 0; }
        public int SetChannelInfo(int channel, ChannelInfo info, StatusCallback statusCallback) { return 0; }
        public int GetModuleInfo(int module, ref ModuleInfo info) { return 0; }
    }

    public class GartaRixDriver : ServiceDriver
    {
    }

    public class FaxBackDriver : ServiceDriver
    {
    }
}
