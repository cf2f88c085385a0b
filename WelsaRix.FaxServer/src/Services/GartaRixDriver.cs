/*
 * Maps ServiceDriver's calls onto GartaRixConnection, turning its Guid job ids into strings and
 * back. Cancel always succeeds, so CancelFax just stops following the job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GartaRix.MsFax.Service.AppCode;
using WelsaRix.Common;

namespace WelsaRix.Services
{
    /// <summary>
    /// Drives the hosted fax API through GartaRixConnection, whose address is its own setting.
    /// The API has no cancel call, so a cancelled fax is only no longer followed.
    /// </summary>
    public class GartaRixDriver : ServiceDriver
    {
        private GartaRixConnection _connection;

        protected override bool Connect(string serviceAddress, string account, string user, string password)
        {
            // The address and account are not used; only the user and password reach the
            // connection.
            _connection = new GartaRixConnection(user, password);
            return _connection.GetAccountStatus() != null;
        }

        protected override string Send(FaxJob faxJob)
        {
            FaxStatus status = _connection.SendFax(faxJob.Number, faxJob.File, null, null, null);
            faxJob.Result = status.Result;
            // Any result other than InProgress ends the send at once, and SendFax frees the
            // channel.
            return status.Result == FaxResult.InProgress ? status.JobId.ToString() : null;
        }

        protected override FaxResult GetStatus(string id, out int pagesDelivered)
        {
            FaxStatus status = _connection.GetFaxStatus(Guid.Parse(id));
            // No status yet counts as still in progress, so Poll asks again on the next tick.
            pagesDelivered = status == null ? 0 : status.PagesDelivered;
            return status == null ? FaxResult.InProgress : status.Result;
        }

        protected override bool Cancel(string id)
        {
            return true;
        }

        protected override List<(string Id, string CallingNumber, int Pages)> GetUnreadFaxes()
        {
            // Null entries are skipped; the Guid id becomes the string later passed to GetFax and
            // MarkFaxReceived.
            return _connection.GetUnreadFaxList().Where(fax => fax != null)
                .Select(fax => (fax.JobId.ToString(), fax.CallingNumber, fax.PagesReceived)).ToList();
        }

        protected override byte[] GetFax(string id)
        {
            return _connection.GetFax(Guid.Parse(id)).FaxImage;
        }

        protected override void MarkFaxReceived(string id)
        {
            _connection.MarkFaxReceived(Guid.Parse(id));
        }
    }
}
