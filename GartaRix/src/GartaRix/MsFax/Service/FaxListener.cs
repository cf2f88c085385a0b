/*
 * Starts by loading the configuration, building one GartaRixConnection from its user and password,
 * and posting whatever is already queued. A one-minute timer then repeats that posting, and the
 * local fax server is watched for new archive entries. Each incoming fax is copied into the
 * program's directory, handed to ReceiveHandler with its data, and the queue is posted at once.
 * _queueLock serializes every use of the handler, since the timer and the fax server call in on
 * their own threads.
 */
namespace GartaRix.MsFax.Service {
    using System;
    using System.IO;
    using System.ServiceProcess;
    using System.Timers;
    using FAXCOMEXLib;
    using GartaRix.Common;
    using GartaRix.MsFax.Service.AppCode;
    using log4net;

    /// <summary>
    /// Listens to the local Windows Fax Service for incoming faxes, writes each one into xfax with
    /// its data and posts it to the hosted fax API with the device credentials that enrollment
    /// saved. What stays queued in xfax is posted again at start and on a timer.
    /// </summary>
    public class FaxListener : ServiceBase {

        private static readonly ILog log = LogManager.GetLogger(typeof(FaxListener));
        /// <summary>
        /// Milliseconds for System.Timers.Timer, so one minute between retries.
        /// </summary>
        private const double RetryInterval = 60 * 1000;

        private readonly object _queueLock = new object();
        private GartaRixConnection _connection;
        private ReceiveHandler _handler;
        private FaxServer _faxServer;
        private Timer _retryTimer;

        public FaxListener() {
            ServiceName = "GartaRix MsFax";
        }

        /// <summary>
        /// Lets a console host run the same start-up, since OnStart is protected.
        /// </summary>
        public void OnStartConsole(string[] args) {
            OnStart(args);
        }

        protected override void OnStart(string[] args) {
            GartaRixConfiguration config = new GartaRixConfiguration();
            config.Load(null);
            _connection = new GartaRixConnection(config.Service.User, config.Service.Password);
            _handler = new ReceiveHandler();

            // Posts faxes left in xfax before new ones can arrive.
            ProcessQueue();
            _retryTimer = new Timer(RetryInterval);
            _retryTimer.Elapsed += (sender, e) => ProcessQueue();
            _retryTimer.Start();

            _faxServer = new FaxServer();
            // An empty server name selects the fax service of this machine.
            _faxServer.Connect("");
            _faxServer.OnIncomingMessageAdded += OnIncomingMessageAdded;
            _faxServer.ListenToServerEvents(FAX_SERVER_EVENTS_TYPE_ENUM.fsetIN_ARCHIVE);
            Console.WriteLine("Listening for incoming faxes");
            log.Info("Listening for incoming faxes");
        }

        protected override void OnStop() {
            // Assumes OnStart ran; before it these fields are null.
            _retryTimer.Stop();
            _faxServer.OnIncomingMessageAdded -= OnIncomingMessageAdded;
            _faxServer.Disconnect();
        }

        private void OnIncomingMessageAdded(FaxServer pFaxServer, string bstrMessageId) {
            try {
                IFaxIncomingMessage message = pFaxServer.Folders.IncomingArchive.GetMessage(bstrMessageId);
                string tiff = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, message.Id + ".tif");
                message.CopyTiff(tiff);
                // Whole seconds between transmission start and end, truncated: 45.7 s gives "45".
                string connectTime = ((int)(message.TransmissionEnd - message.TransmissionStart).TotalSeconds).ToString();

                // Held so that a timer-driven ProcessQueue does not read xfax while this fax is
                // being written.
                lock (_queueLock) {
                    _handler.FaxXmlWriter(message.RoutingInformation, message.CallerId, "0", connectTime, tiff,
                        message.Pages.ToString(), message.TSID, message.Id, "0");
                }
                ProcessQueue();
            } catch (Exception ex) {
                Console.WriteLine("IncomingMessageException:" + ex.Message);
                log.Info("IncomingMessageException:" + ex.Message);
            }
        }

        /// <summary>
        /// Posts every fax queued in xfax; ReceiveHandler archives what the API accepted.
        /// </summary>
        private void ProcessQueue() {
            lock (_queueLock) {
                string xFaxDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xfax");
                if (!Directory.Exists(xFaxDir)) return;

                foreach (string file in Directory.GetFiles(xFaxDir, "*.tif")) {
                    _handler.ProcessQueue(_connection, file);
                }
            }
        }
    }
}
