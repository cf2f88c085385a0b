using System;
using System.IO;
using System.Threading;
using GartaRix.Common;
using WelsaRix.Common;
using WelsaRix.FaxServer;
using WelsaRix.FaxServer.Imaging;

namespace WelsaRix.Example
{
    /// <summary>
    /// FaxExample GartaRix|FaxBack NUMBER DOCUMENT [ADDRESS ACCOUNT USER PASSWORD]: starts the
    /// driver (GartaRix defaults to the enrolled device of the GartaRix configuration), prints its
    /// modules and channels, converts the document into a fax image, sends it, and prints the
    /// result and the faxes received into "received".
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            FaxDriver driver = new FaxDriver((FaxDriverType)Enum.Parse(typeof(FaxDriverType), args[0], true));
            GartaRixConfiguration config = new GartaRixConfiguration();
            config.Load(null);
            string servicePath = Path.GetFullPath("received");
            Directory.CreateDirectory(servicePath);

            driver.ServicePath = servicePath;
            driver.SendEvent = (channel, job) => Console.WriteLine("channel {0}: sent to {1}: {2}, {3} pages", channel, job.Number, job.Result, job.Pages);
            driver.ReceiveEvent = (channel, fax) => Console.WriteLine("channel {0}: received from {1}: {2}, {3} pages", channel, fax.CallingNumber, fax.File, fax.Pages);

            int started = args.Length > 6 ? driver.Start(args[3], args[4], args[5], args[6])
                : driver.Start(config.Service.Url, config.Service.Account, config.Service.User, config.Service.Password);
            if (started != 0)
            {
                Console.WriteLine("{0} did not start: {1}", driver.DriverModuleName, started);
                return 1;
            }

            Console.WriteLine("{0}: {1} modules, {2} channels", driver.DriverModuleName, driver.GetModuleCount(), driver.GetChannelCount());
            for (int module = 0; module < driver.GetModuleCount(); module++)
            {
                FaxModule faxModule = new FaxModule(driver, module);
                Console.WriteLine("module {0}: {1} channels", faxModule.Module, faxModule.Channels);
            }

            string image = Path.Combine(servicePath, Path.GetFileName(args[2]) + ".tif");
            Console.WriteLine("{0}: {1} pages", image, new FaxDocumentServer().ConvertDocument(args[2], image));

            FaxJob faxJob = new FaxJob { Number = args[1], File = image };
            Console.WriteLine("result: {0}", driver.SendFax(0, ref faxJob, true));

            Thread.Sleep(2000);
            driver.Stop();
            return faxJob.Result == GartaRix.MsFax.Service.AppCode.FaxResult.Success ? 0 : 1;
        }
    }
}
