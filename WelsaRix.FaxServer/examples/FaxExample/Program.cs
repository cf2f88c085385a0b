/*
 * Exercises one fax driver end to end as a console program. The type argument picks the driver.
 * The native kind is wired with callbacks and a board file, the service kind with event delegates
 * and credentials, and both report through PrintSent and PrintReceived. After a successful start
 * it lists the modules, converts the document to a TIFF in the received folder and sends that TIFF
 * on channel 0, waiting for the result. The exit code is 0 only for FaxResult.Success.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using GartaRix.Common;
using GartaRix.MsFax.Service.AppCode;
using WelsaRix.Common;
using FaxReceive = WelsaRix.Common.FaxReceive;
using WelsaRix.FaxServer;
using WelsaRix.FaxServer.Imaging;

namespace WelsaRix.Example
{
    /// <summary>
    /// FaxExample TYPE NUMBER DOCUMENT [ADDRESS ACCOUNT USER PASSWORD]: starts the driver (a board
    /// from FaxBoard.config beside the program; GartaRix defaults to the enrolled device of the
    /// GartaRix configuration), prints its
    /// modules and channels, converts the document into a fax image, sends it, and prints the
    /// result and the faxes received into "received".
    /// </summary>
    static class Program
    {
        // The board drivers call these from native code, so they stay referenced.
        private static LogCallback _logCallback;
        private static SendCallback _sendCallback;
        private static ReceiveCallback _receiveCallback;

        static int Main(string[] args)
        {
            // Case-insensitive, so "faxback" selects FaxBack; an unknown name throws.
            FaxDriver driver = new FaxDriver((FaxDriverType)Enum.Parse(typeof(FaxDriverType), args[0], true));
            GartaRixConfiguration config = new GartaRixConfiguration();
            config.Load(null);
            // Resolved against the current directory, not the program's directory, unlike
            // FaxBoard.config.
            string servicePath = Path.GetFullPath("received");
            Directory.CreateDirectory(servicePath);

            int started;
            if (driver.IsNativeDriver)
            {
                driver.SetLogCallback(_logCallback = (level, message) => Console.WriteLine("{0}: {1}", level, message));
                // The native driver hands over a pointer, which PtrToStructure copies into a
                // managed FaxJob.
                driver.SetSendCallback(_sendCallback = (channel, job) => PrintSent(channel, (FaxJob)Marshal.PtrToStructure(job, typeof(FaxJob))));
                driver.SetReceiveCallback(_receiveCallback = PrintReceived);
                started = driver.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FaxBoard.config"), servicePath);
            }
            else
            {
                driver.ServicePath = servicePath;
                driver.SendEvent = PrintSent;
                driver.ReceiveEvent = PrintReceived;
                // Credentials come from the command line only when all seven arguments are given;
                // with three to six, the configuration's values are used and any extra arguments
                // are ignored.
                started = args.Length > 6 ? driver.Start(args[3], args[4], args[5], args[6])
                    : driver.Start(config.Service.Url, config.Service.Account, config.Service.User, config.Service.Password);
            }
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

            // "letter.pdf" becomes received/letter.pdf.tif.
            string image = Path.Combine(servicePath, Path.GetFileName(args[2]) + ".tif");
            Console.WriteLine("{0}: {1} pages", image, new FaxDocumentServer().ConvertDocument(args[2], image));

            FaxJob faxJob = new FaxJob { Number = args[1], File = image };
            FaxResult result;
            if (driver.IsNativeDriver)
            {
                // Copies the job into unmanaged memory laid out as FaxJob for the native call,
                // then frees it once SendFax returns.
                IntPtr job = Marshal.AllocHGlobal(Marshal.SizeOf(faxJob));
                Marshal.StructureToPtr(faxJob, job, false);
                result = (FaxResult)driver.SendFax(0, job, 1);
                Marshal.FreeHGlobal(job);
            }
            else
            {
                // With wait true this returns only once the driver's Poll has ended the job.
                result = driver.SendFax(0, ref faxJob, true);
            }
            Console.WriteLine("result: {0}", result);

            // Leaves two seconds for further callbacks to print before the driver is stopped.
            Thread.Sleep(2000);
            driver.Stop();
            return result == FaxResult.Success ? 0 : 1;
        }

        private static void PrintSent(int channel, FaxJob job)
        {
            Console.WriteLine("channel {0}: sent to {1}: {2}, {3} pages", channel, job.Number, job.Result, job.Pages);
        }

        private static void PrintReceived(int channel, FaxReceive fax)
        {
            Console.WriteLine("channel {0}: received from {1}: {2}, {3} pages", channel, fax.CallingNumber, fax.File, fax.Pages);
        }
    }
}
