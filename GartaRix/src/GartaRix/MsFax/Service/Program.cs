/*
 * Runs FaxListener as a Windows service, or in the foreground when started with "/console" and
 * console input is available, stopping it after Enter is pressed.
 */
namespace GartaRix.MsFax.Service {
    using System;
    using System.IO;
    using System.ServiceProcess;

    static class Program {

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args) {

            if (Console.In != StreamReader.Null && args.Length > 0 && args[0] == "/console") {
                FaxListener service = new FaxListener();
                service.OnStartConsole(args);
                Console.ReadLine();
                service.Stop();
            } else {
                ServiceBase.Run(new ServiceBase[] { new FaxListener() });
            }

        }
    }
}
