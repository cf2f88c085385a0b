/*
 * Holds one module's number and channel count, fetched once from a FaxDriver when the object is
 * built, plus a channel list this class never fills.
 */
using System.Collections.Generic;
using WelsaRix.Common;

namespace WelsaRix.FaxServer
{
    public class FaxModule
    {
        private ModuleInfo moduleInfo = new ModuleInfo();
        
        public List<FaxChannel> FaxChannels = new List<FaxChannel>();

        public FaxModule(FaxDriver faxDriver, int module)
        {
            faxDriver.GetModuleInfo(module, ref moduleInfo);
        }

        public int Module
        {
            get { return moduleInfo.Module; }
        }
        public int Channels
        {
            get { return moduleInfo.Channels; }
        }
    }
}
