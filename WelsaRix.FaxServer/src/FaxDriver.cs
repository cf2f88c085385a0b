/*
 * Routes every fax operation to one of four drivers, chosen once when the object is built and kept
 * in _driverType, which nothing changes afterwards. Each method switches on that value. Brooktrout
 * and Eicon calls go to static DllImport members of the nested classes, so all FaxDriver objects
 * of one native type share that DLL's state. GartaRix and FaxBack calls go to the one managed
 * instance made in the constructor. Some members apply to only one kind of driver and throw for
 * the other, so IsNativeDriver tells a caller which Start and SendFax overloads and which callback
 * setters it may use.
 */
using System.Runtime.InteropServices;
using GartaRix.MsFax.Service.AppCode;
using WelsaRix.Common;
using WelsaRix.Services;

namespace WelsaRix.FaxServer
{
    /// <summary>
    /// Gives one interface over four fax drivers. Brooktrout and Eicon are static native DLL calls,
    /// while GartaRix and FaxBack are managed driver instances. Only the field matching the chosen
    /// driver type is ever created.
    /// </summary>
    public class FaxDriver
    {
        /// <summary>
        /// Shared text for every ArgumentException thrown here, whether the type is unknown or the
        /// member does not apply to the current driver.
        /// </summary>
        private const string InvalidDriverExceptionMsg = "Invalid or unsupported driver specified.";

        /// <summary>
        /// Written only by the constructor, which throws for any value other than the four handled
        /// types. So a throwing default branch below can only be hit by a member that doesn't serve
        /// the current type, such as the wrong Start overload.
        /// </summary>
        private FaxDriverType _driverType;
        /// <summary>
        /// Set only when _driverType is GartaRix and null otherwise. Every use sits under the
        /// GartaRix case, so the null value is never read.
        /// </summary>
        private GartaRixDriver _gartarix;
        /// <summary>
        /// Set only when _driverType is FaxBack and null otherwise, guarded in the same way as
        /// _gartarix.
        /// </summary>
        private FaxBackDriver _faxback;

        #region Properties

        public FaxDriverType FaxDriverType
        {
            get { return _driverType; }
        }
        /// <summary>
        /// This setter, like ReceiveEvent and ServicePath below, applies only to the GartaRix and
        /// FaxBack drivers. For Brooktrout and Eicon the value is silently dropped.
        /// </summary>
        public FaxSendEvent SendEvent
        {
            set
            {
                switch (_driverType)
                {
                    case FaxDriverType.GartaRix:
                        _gartarix.SendEvent = value;
                        break;
                    case FaxDriverType.FaxBack:
                        _faxback.SendEvent = value;
                        break;
                }
            }
        }
        /// <summary>
        /// Forwarded only to the managed drivers, like SendEvent; for the native types the setter
        /// returns without doing anything.
        /// </summary>
        public FaxReceiveEvent ReceiveEvent
        {
            set
            {
                switch (_driverType)
                {
                    case FaxDriverType.GartaRix:
                        _gartarix.ReceiveEvent = value;
                        break;
                    case FaxDriverType.FaxBack:
                        _faxback.ReceiveEvent = value;
                        break;
                }
            }
        }
        /// <summary>
        /// The managed drivers get their service path through this setter. The native drivers get
        /// theirs as the second argument of Start(configPath, servicePath).
        /// </summary>
        public string ServicePath
        {
            set
            {
                switch (_driverType)
                {
                    case FaxDriverType.GartaRix:
                        _gartarix.ServicePath = value;
                        break;
                    case FaxDriverType.FaxBack:
                        _faxback.ServicePath = value;
                        break;
                }
            }
        }
        /// <summary>
        /// The native names come from each nested class's GetDriverModuleName, which returns the
        /// same file name its DllImport attributes load. The managed names are literals here.
        /// </summary>
        public string DriverModuleName
        {
            get
            {
                switch (_driverType)
                {
                    case FaxDriverType.Brooktrout:
                        return Brooktrout.GetDriverModuleName();
                    case FaxDriverType.Eicon:
                        return Eicon.GetDriverModuleName();
                    case FaxDriverType.GartaRix:
                        return "FaxDriver.GartaRix.dll";
                    case FaxDriverType.FaxBack:
                        return "FaxDriver.FaxBack.dll";
                    default:
                        throw new System.ArgumentException(InvalidDriverExceptionMsg);
                }
            }
        }
        /// <summary>
        /// True exactly for the two types whose calls go through DllImport. Those types need the
        /// two-string Start, the IntPtr SendFax and the Set*Callback methods; the other two need
        /// the four-string Start and the FaxJob SendFax.
        /// </summary>
        public bool IsNativeDriver
        {
            get
            {
                switch (_driverType)
                {
                    case FaxDriverType.Brooktrout:
                    case FaxDriverType.Eicon:
                        return true;
                    default:
                        return false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Only the managed types need an object here. The native functions are static, so those
        /// cases only record the type. Any other value throws before the object is usable, so an
        /// instance always holds one of the four types.
        /// </summary>
        public FaxDriver(FaxDriverType driverType)
        {
            _driverType = driverType;
            switch (_driverType)
            {
                case FaxDriverType.GartaRix:
                    _gartarix = new GartaRixDriver();
                    break;
                case FaxDriverType.FaxBack:
                    _faxback = new FaxBackDriver();
                    break;
                case FaxDriverType.Brooktrout:
                case FaxDriverType.Eicon:
                    break;
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }

        /// <summary>
        /// This overload is for the native drivers only, which take config and service paths.
        /// Calling it with GartaRix or FaxBack throws ArgumentException.
        /// </summary>
        public int Start(string configPath, string servicePath)
        {
            // For GartaRix and FaxBack the default branch throws; those types must use the
            // four-argument overload.
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.Start(configPath, servicePath);
                case FaxDriverType.Eicon:
                    return Eicon.Start(configPath, servicePath);
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// The managed drivers take a service address and credentials instead of file paths, and
        /// the int result is passed through unchanged. Brooktrout and Eicon throw here.
        /// </summary>
        public int Start(string serviceAddress, string account, string user, string password)
        {
            switch (_driverType)
            {
                case FaxDriverType.GartaRix:
                    return _gartarix.Start(serviceAddress, account, user, password);
                case FaxDriverType.FaxBack:
                    return _faxback.Start(serviceAddress, account, user, password);
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Unlike Start, Stop has one form that works for all four types.
        /// </summary>
        public int Stop()
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.Stop();
                case FaxDriverType.Eicon:
                    return Eicon.Stop();
                case FaxDriverType.GartaRix:
                    return _gartarix.Stop();
                case FaxDriverType.FaxBack:
                    return _faxback.Stop();
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// The Eicon class imports no Suspend, so for Eicon this method does nothing. There is no
        /// default branch, so it never throws.
        /// </summary>
        public void Suspend()
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    Brooktrout.Suspend();
                    break;
                case FaxDriverType.GartaRix:
                    _gartarix.Suspend();
                    break;
                case FaxDriverType.FaxBack:
                    _faxback.Suspend();
                    break;
            }
        }
        /// <summary>
        /// As with Suspend, the Eicon case is absent and the call returns without effect for it.
        /// </summary>
        public void Resume()
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    Brooktrout.Resume();
                    break;
                case FaxDriverType.GartaRix:
                    _gartarix.Resume();
                    break;
                case FaxDriverType.FaxBack:
                    _faxback.Resume();
                    break;
            }
        }
        /// <summary>
        /// For the native drivers the string is marshalled from the DLL's return value. For the
        /// managed drivers it is read from the ServiceDependencies property.
        /// </summary>
        public string GetServiceDependencies()
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.GetServiceDependencies();
                case FaxDriverType.Eicon:
                    return Eicon.GetServiceDependencies();
                case FaxDriverType.GartaRix:
                    return _gartarix.ServiceDependencies;
                case FaxDriverType.FaxBack:
                    return _faxback.ServiceDependencies;
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Only the native drivers take callbacks through these setters; GartaRix and FaxBack
        /// throw. Those two report through the SendEvent and ReceiveEvent properties instead.
        /// </summary>
        public void SetLogCallback(LogCallback logCallback)
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    Brooktrout.SetLogCallback(logCallback);
                    break;
                case FaxDriverType.Eicon:
                    Eicon.SetLogCallback(logCallback);
                    break;
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Same split as SetLogCallback: native types forward the delegate to the DLL, managed
        /// types throw.
        /// </summary>
        public void SetSendCallback(SendCallback sendCallback)
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    Brooktrout.SetSendCallback(sendCallback);
                    break;
                case FaxDriverType.Eicon:
                    Eicon.SetSendCallback(sendCallback);
                    break;
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Same split as SetLogCallback: native types forward the delegate to the DLL, managed
        /// types throw.
        /// </summary>
        public void SetReceiveCallback(ReceiveCallback receiveCallback)
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    Brooktrout.SetReceiveCallback(receiveCallback);
                    break;
                case FaxDriverType.Eicon:
                    Eicon.SetReceiveCallback(receiveCallback);
                    break;
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// For the native drivers the counts below come from DLL calls. For GartaRix and FaxBack
        /// they come from properties on the driver instance.
        /// </summary>
        public int GetChannelCount()
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.GetChannelCount();
                case FaxDriverType.Eicon:
                    return Eicon.GetChannelCount();
                case FaxDriverType.GartaRix:
                    return _gartarix.Channels;
                case FaxDriverType.FaxBack:
                    return _faxback.Channels;
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Same dispatch as GetChannelCount. FaxModule's constructor takes one module index and
        /// reads that module's info through GetModuleInfo.
        /// </summary>
        public int GetModuleCount()
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.GetModuleCount();
                case FaxDriverType.Eicon:
                    return Eicon.GetModuleCount();
                case FaxDriverType.GartaRix:
                    return _gartarix.Modules;
                case FaxDriverType.FaxBack:
                    return _faxback.Modules;
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Same dispatch as GetChannelCount, reading ActiveChannels on the managed drivers.
        /// </summary>
        public int GetActiveChannelCount()
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.GetActiveChannelCount();
                case FaxDriverType.Eicon:
                    return Eicon.GetActiveChannelCount();
                case FaxDriverType.GartaRix:
                    return _gartarix.ActiveChannels;
                case FaxDriverType.FaxBack:
                    return _faxback.ActiveChannels;
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Same dispatch as GetChannelCount; the value is passed through as the driver reports it.
        /// </summary>
        public int GetDriverUtilization()
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.GetDriverUtilization();
                case FaxDriverType.Eicon:
                    return Eicon.GetDriverUtilization();
                case FaxDriverType.GartaRix:
                    return _gartarix.Utilization;
                case FaxDriverType.FaxBack:
                    return _faxback.Utilization;
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Native form of the send: the job is an unmanaged pointer and the wait flag is an int. It
        /// is valid only for Brooktrout and Eicon; the managed types throw and must use the FaxJob
        /// overload.
        /// </summary>
        public int SendFax(int channel, System.IntPtr faxJob, int wait)
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.SendFax(channel, faxJob, wait);
                case FaxDriverType.Eicon:
                    return Eicon.SendFax(channel, faxJob, wait);
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// This is the managed send, taking the job by ref and a bool wait flag. It is valid only
        /// for GartaRix and FaxBack.
        /// </summary>
        public FaxResult SendFax(int channel, ref FaxJob faxJob, bool wait)
        {
            switch (_driverType)
            {
                case FaxDriverType.GartaRix:
                    return _gartarix.SendFax(channel, ref faxJob, wait);
                case FaxDriverType.FaxBack:
                    return _faxback.SendFax(channel, ref faxJob, wait);
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Cancels by channel index on any of the four types and returns the driver's int result
        /// unchanged.
        /// </summary>
        public int CancelFax(int channel)
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.CancelFax(channel);
                case FaxDriverType.Eicon:
                    return Eicon.CancelFax(channel);
                case FaxDriverType.GartaRix:
                    return _gartarix.CancelFax(channel);
                case FaxDriverType.FaxBack:
                    return _faxback.CancelFax(channel);
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// The managed drivers get info by ref, so they can replace the caller's value. The native
        /// imports receive info as a plain argument marked [In, Out] in their declarations.
        /// </summary>
        public int GetChannelInfo(int channel, ref ChannelInfo info)
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.GetChannelInfo(channel, info);
                case FaxDriverType.Eicon:
                    return Eicon.GetChannelInfo(channel, info);
                case FaxDriverType.GartaRix:
                    return _gartarix.GetChannelInfo(channel, ref info);
                case FaxDriverType.FaxBack:
                    return _faxback.GetChannelInfo(channel, ref info);
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Each driver receives the status callback with the channel settings. The info is passed
        /// on by value to every driver, even though the caller supplies it by ref.
        /// </summary>
        public int SetChannelInfo(int channel, ref ChannelInfo info, StatusCallback statusCallback)
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.SetChannelInfo(channel, info, statusCallback);
                case FaxDriverType.Eicon:
                    return Eicon.SetChannelInfo(channel, info, statusCallback);
                case FaxDriverType.GartaRix:
                    return _gartarix.SetChannelInfo(channel, info, statusCallback);
                case FaxDriverType.FaxBack:
                    return _faxback.SetChannelInfo(channel, info, statusCallback);
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }
        /// <summary>
        /// Called by FaxModule's constructor. It uses the same split as GetChannelInfo: by ref for
        /// the managed drivers, and a plain argument for the native imports.
        /// </summary>
        public int GetModuleInfo(int module, ref ModuleInfo info)
        {
            switch (_driverType)
            {
                case FaxDriverType.Brooktrout:
                    return Brooktrout.GetModuleInfo(module, info);
                case FaxDriverType.Eicon:
                    return Eicon.GetModuleInfo(module, info);
                case FaxDriverType.GartaRix:
                    return _gartarix.GetModuleInfo(module, ref info);
                case FaxDriverType.FaxBack:
                    return _faxback.GetModuleInfo(module, ref info);
                default:
                    throw new System.ArgumentException(InvalidDriverExceptionMsg);
            }
        }

        #region DLL Imports (Brooktrout, Eicon)

        /// <summary>
        /// Each extern binds by name to an export of FaxDriver.Brooktrout.dll. The DLL is loaded on
        /// the first call, so constructing a FaxDriver does not load it, and a missing file shows
        /// up only then as a DllNotFoundException.
        /// </summary>
        private class Brooktrout
        {
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int Start(string configPath, string servicePath);
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int Stop();
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern void Suspend();
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern void Resume();
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern string GetServiceDependencies();
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern void SetLogCallback(LogCallback logCallback);
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern void SetSendCallback(SendCallback sendCallback);
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern void SetReceiveCallback(ReceiveCallback receiveCallback);
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int GetChannelCount();
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int GetModuleCount();
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int GetActiveChannelCount();
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int GetDriverUtilization();
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int SendFax(int channel, System.IntPtr faxJob, int wait);
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int CancelFax(int channel);
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int GetChannelInfo(int channel, [In, Out] ChannelInfo info);
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int SetChannelInfo(int channel, ChannelInfo info, StatusCallback statusCallback);
            [DllImport("FaxDriver.Brooktrout.dll")]
            public static extern int GetModuleInfo(int module, ModuleInfo info);
            /// <summary>
            /// This must stay equal to the file name in the DllImport attributes above, since
            /// DriverModuleName reports it as the module in use.
            /// </summary>
            public static string GetDriverModuleName()
            {
                return "FaxDriver.Brooktrout.dll";
            }
        }
        /// <summary>
        /// Binds the same exports from FaxDriver.Eicon.dll, except Suspend and Resume. That is why
        /// the outer Suspend and Resume skip the Eicon case.
        /// </summary>
        private class Eicon
        {
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int Start(string configPath, string servicePath);
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int Stop();
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern string GetServiceDependencies();
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern void SetLogCallback(LogCallback logCallback);
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern void SetSendCallback(SendCallback sendCallback);
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern void SetReceiveCallback(ReceiveCallback receiveCallback);
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int GetChannelCount();
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int GetModuleCount();
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int GetActiveChannelCount();
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int GetDriverUtilization();
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int SendFax(int channel, System.IntPtr faxJob, int wait);
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int CancelFax(int channel);
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int GetChannelInfo(int channel, [In, Out] ChannelInfo info);
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int SetChannelInfo(int channel, ChannelInfo info, StatusCallback statusCallback);
            [DllImport("FaxDriver.Eicon.dll")]
            public static extern int GetModuleInfo(int module, ModuleInfo info);
            /// <summary>
            /// This must match the DllImport file name used throughout this class.
            /// </summary>
            public static string GetDriverModuleName()
            {
                return "FaxDriver.Eicon.dll";
            }
        }

        #endregion
    }
}
