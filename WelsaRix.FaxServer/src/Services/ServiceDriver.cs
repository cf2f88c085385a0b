/*
 * Runs the shared channel logic behind the GartaRix and FaxBack drivers. SendFax reserves an idle
 * channel, calls the derived Send and records the returned id. The timer that Start creates calls
 * Poll every 250 ms; Poll asks GetStatus about each recorded job and ends the finished ones, then
 * downloads unread faxes onto free channels. The per-channel arrays _jobs, _jobIds and _states are
 * the shared state, changed under a lock on _jobs. Results reach callers through the job's Result
 * field, SendEvent, ReceiveEvent and the per-channel status callbacks.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GartaRix.MsFax.Service.AppCode;
using WelsaRix.Common;
using FaxReceive = WelsaRix.Common.FaxReceive;

namespace WelsaRix.Services
{
    /// <summary>
    /// What the GartaRix and FaxBack drivers share: one module of channels, each carrying at most
    /// one fax in flight. A timer follows the faxes sent and fetches the faxes that reach the
    /// service; the derived driver only talks to its service.
    /// </summary>
    public abstract class ServiceDriver
    {
        /// <summary>
        /// Fixes the channel count for every array here and for Channels and GetModuleInfo.
        /// </summary>
        private const int ChannelCount = 4;
        /// <summary>
        /// Milliseconds between polls; SendFax's wait loop sleeps a fifth of it, 50 ms.
        /// </summary>
        private const int PollInterval = 250;

        public FaxSendEvent SendEvent;
        public FaxReceiveEvent ReceiveEvent;
        /// <summary>
        /// While ServicePath or ReceiveEvent is null, Poll never fetches incoming faxes.
        /// </summary>
        public string ServicePath;

        /// <summary>
        /// A channel's entry is set only while a sent fax is being followed; the array also serves
        /// as the lock object for channel state.
        /// </summary>
        private readonly FaxJob[] _jobs = new FaxJob[ChannelCount];
        private readonly string[] _jobIds = new string[ChannelCount];
        private readonly FaxState[] _states = new FaxState[ChannelCount];
        private readonly StatusCallback[] _statusCallbacks = new StatusCallback[ChannelCount];
        private readonly object _pollLock = new object();
        private Timer _timer;
        private bool _suspended;

        public string ServiceDependencies
        {
            get { return "Tcpip"; }
        }
        public int Channels
        {
            get { return ChannelCount; }
        }
        public int Modules
        {
            get { return 1; }
        }
        public int ActiveChannels
        {
            get
            {
                lock (_jobs)
                {
                    int active = 0;
                    foreach (FaxState state in _states)
                        if (state != FaxState.Idle) active++;
                    return active;
                }
            }
        }
        /// <summary>
        /// The share of channels in use, in percent.
        /// </summary>
        public int Utilization
        {
            // Three busy channels give 3 * 100 / 4 = 75; integer division rounds down.
            get { return ActiveChannels * 100 / ChannelCount; }
        }

        protected abstract bool Connect(string serviceAddress, string account, string user, string password);
        /// <summary>
        /// Sends the job's file (its Pages counted) to its number; returns the service's id of the
        /// fax, or null with the job's result set.
        /// </summary>
        protected abstract string Send(FaxJob faxJob);
        protected abstract FaxResult GetStatus(string id, out int pagesDelivered);
        protected abstract bool Cancel(string id);
        protected abstract List<(string Id, string CallingNumber, int Pages)> GetUnreadFaxes();
        protected abstract byte[] GetFax(string id);
        protected abstract void MarkFaxReceived(string id);

        /// <summary>
        /// Returns non-zero when the service refuses the credentials or cannot be reached.
        /// </summary>
        public int Start(string serviceAddress, string account, string user, string password)
        {
            if (!Connect(serviceAddress, account, user, password))
                return (int)FaxResult.Unauthorized;

            // The first poll comes after 250 ms, then one every 250 ms on a thread-pool thread.
            _timer = new Timer(state => Poll(), null, PollInterval, PollInterval);
            return 0;
        }
        public int Stop()
        {
            // Jobs still in _jobs stay recorded but are no longer followed.
            if (_timer != null)
                _timer.Dispose();
            _timer = null;
            return 0;
        }
        /// <summary>
        /// While suspended no fax is sent or fetched; faxes in flight are still followed.
        /// </summary>
        public void Suspend()
        {
            _suspended = true;
        }
        public void Resume()
        {
            _suspended = false;
        }

        public FaxResult SendFax(int channel, ref FaxJob faxJob, bool wait)
        {
            if (channel < 0 || channel >= ChannelCount)
                return faxJob.Result = FaxResult.InvalidChannel;
            // A page count of 0 is taken as an unreadable or missing file.
            faxJob.Pages = GartaRixConnection.GetPageCount(faxJob.File);
            if (faxJob.Pages == 0)
                return faxJob.Result = FaxResult.InvalidOrMissingFile;

            lock (_jobs)
            {
                // Setting Sending under the lock reserves the channel, so a second SendFax on it
                // gets ChannelUnavailable.
                if (_suspended || _states[channel] != FaxState.Idle)
                    return faxJob.Result = FaxResult.ChannelUnavailable;
                SetState(channel, FaxState.Sending);
            }

            // Called outside the lock, so a slow service does not hold up other channels or Poll.
            string id = Send(faxJob);
            lock (_jobs)
            {
                if (id == null)
                {
                    // A refused send frees the channel and returns the result that Send put on the
                    // job.
                    SetState(channel, FaxState.Idle);
                    return faxJob.Result;
                }
                // The state stays Sending until Poll or CancelFax ends the job.
                faxJob.Result = FaxResult.InProgress;
                _jobs[channel] = faxJob;
                _jobIds[channel] = id;
            }

            // Poll sets Result on this same object, which ends the loop.
            while (wait && faxJob.Result == FaxResult.InProgress)
                Thread.Sleep(PollInterval / 5);
            return faxJob.Result;
        }

        public int CancelFax(int channel)
        {
            if (channel < 0 || channel >= ChannelCount)
                return (int)FaxResult.InvalidChannel;

            FaxJob faxJob;
            lock (_jobs)
            {
                faxJob = _jobs[channel];
                // Cancel runs while the lock is held; if the service refuses, the job stays
                // followed.
                if (faxJob == null || !Cancel(_jobIds[channel]))
                    return (int)FaxResult.NothingToCancel;
                _jobs[channel] = null;
                faxJob.Result = FaxResult.Cancelled;
                SetState(channel, FaxState.Idle);
            }
            RaiseSendEvent(channel, faxJob);
            return 0;
        }

        public int GetChannelInfo(int channel, ref ChannelInfo info)
        {
            if (channel < 0 || channel >= ChannelCount)
                return (int)FaxResult.InvalidChannel;

            // Number is left as the caller passed it.
            info.Channel = channel;
            info.Module = 0;
            info.State = _states[channel];
            return 0;
        }
        /// <summary>
        /// Registers the callback that is told each state the channel goes through.
        /// </summary>
        public int SetChannelInfo(int channel, ChannelInfo info, StatusCallback statusCallback)
        {
            if (channel < 0 || channel >= ChannelCount)
                return (int)FaxResult.InvalidChannel;

            // Info is not read; only the callback is kept, replacing any earlier one.
            _statusCallbacks[channel] = statusCallback;
            return 0;
        }
        public int GetModuleInfo(int module, ref ModuleInfo info)
        {
            if (module != 0)
                return (int)FaxResult.InvalidParameter;

            info.Module = module;
            info.Channels = ChannelCount;
            return 0;
        }

        private void SetState(int channel, FaxState state)
        {
            _states[channel] = state;
            // Every caller in this class holds the _jobs lock, so the callback runs under that
            // lock, on whatever thread changed the state.
            StatusCallback statusCallback = _statusCallbacks[channel];
            if (statusCallback != null)
                statusCallback(channel, state);
        }

        private void RaiseSendEvent(int channel, FaxJob faxJob)
        {
            FaxSendEvent sendEvent = SendEvent;
            if (sendEvent != null)
                sendEvent(channel, faxJob);
        }

        /// <summary>
        /// Ends the faxes that the service has finished, then fetches the faxes that reached it,
        /// each on an idle channel, into ServicePath.
        /// </summary>
        private void Poll()
        {
            // Skips a tick while the previous Poll still runs, since the timer does not wait for
            // it.
            if (!Monitor.TryEnter(_pollLock))
                return;
            try
            {
                for (int channel = 0; channel < ChannelCount; channel++)
                {
                    FaxJob faxJob = _jobs[channel];
                    if (faxJob == null)
                        continue;

                    int pagesDelivered;
                    // Queried without the lock, so the job may be cancelled meanwhile.
                    FaxResult result = GetStatus(_jobIds[channel], out pagesDelivered);
                    if (result == FaxResult.InProgress)
                        continue;

                    lock (_jobs)
                    {
                        // If CancelFax ended this job while GetStatus ran, the slot no longer
                        // holds it and the stale result is dropped.
                        if (_jobs[channel] != faxJob)
                            continue;
                        _jobs[channel] = null;
                        // Pages now holds the pages delivered, replacing the count that SendFax
                        // set.
                        faxJob.Pages = pagesDelivered;
                        faxJob.Result = result;
                        SetState(channel, FaxState.Idle);
                    }
                    RaiseSendEvent(channel, faxJob);
                }

                // Finished jobs are ended even while suspended; only fetching stops.
                if (_suspended || ReceiveEvent == null || ServicePath == null)
                    return;

                foreach (var fax in GetUnreadFaxes())
                {
                    int channel;
                    lock (_jobs)
                    {
                        // Each fax takes the lowest idle channel; with none idle, the rest wait
                        // for a later poll, still unread on the service.
                        channel = System.Array.IndexOf(_states, FaxState.Idle);
                        if (channel < 0)
                            return;
                        SetState(channel, FaxState.Receiving);
                    }

                    FaxReceive faxReceive = new FaxReceive();
                    faxReceive.CallingNumber = fax.CallingNumber;
                    faxReceive.Pages = fax.Pages;
                    faxReceive.File = Path.Combine(ServicePath, fax.Id + ".tif");
                    try
                    {
                        // The fax is marked received only after its file is written, so a failed
                        // download leaves it unread for the next poll.
                        File.WriteAllBytes(faxReceive.File, GetFax(fax.Id));
                        MarkFaxReceived(fax.Id);
                    }
                    finally
                    {
                        // The channel is freed even when the download throws; the exception then
                        // ends this round.
                        lock (_jobs)
                            SetState(channel, FaxState.Idle);
                    }
                    // Raised after the channel is idle again, with the file already on disk.
                    ReceiveEvent(channel, faxReceive);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure in a round is only logged; the next tick starts afresh.
                System.Console.WriteLine("driver poll exception: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(_pollLock);
            }
        }
    }
}
