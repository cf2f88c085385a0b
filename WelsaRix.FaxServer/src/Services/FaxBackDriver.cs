/*
 * Implements ServiceDriver's service calls as HTTP requests to one base address, each on a fresh
 * WebClient carrying the Basic header that Connect builds. Connect and Cancel turn a WebException
 * into false, and Send turns it into a null id with Result set to Error. GetStatus,
 * GetUnreadFaxes, GetFax and MarkFaxReceived let exceptions through to ServiceDriver.Poll, which
 * logs them and ends that round.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using GartaRix.MsFax.Service.AppCode;
using WelsaRix.Common;

namespace WelsaRix.Services
{
    /// <summary>
    /// Drives a FaxBack server over HTTP: Basic credentials "account/user:password", plain-text
    /// answers (a job id, "result pages" for a status, one "id caller pages" line per unread fax).
    /// </summary>
    public class FaxBackDriver : ServiceDriver
    {
        private string _serviceAddress;
        private string _auth;

        private byte[] Call(string method, string path, byte[] body)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = _auth;
                string url = _serviceAddress + "/" + path;
                // A null body means a GET through DownloadData, whatever method says; any body,
                // even an empty one, goes through UploadData with that method.
                return body == null ? client.DownloadData(url) : client.UploadData(url, method, body);
            }
        }

        private string CallText(string method, string path, byte[] body)
        {
            // Trimmed so that a trailing newline does not spoil comparisons such as the "OK"
            // check.
            return Encoding.UTF8.GetString(Call(method, path, body)).Trim();
        }

        protected override bool Connect(string serviceAddress, string account, string user, string password)
        {
            // A trailing slash is dropped because Call adds its own.
            _serviceAddress = serviceAddress.TrimEnd('/');
            _auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(account + "/" + user + ":" + password));
            try
            {
                return CallText("GET", "login", null) == "OK";
            }
            catch (WebException)
            {
                return false;
            }
        }

        protected override string Send(FaxJob faxJob)
        {
            try
            {
                // An empty answer becomes an empty id, not null, so SendFax still follows it.
                return CallText("POST", "send?number=" + Uri.EscapeDataString(faxJob.Number) + "&pages=" + faxJob.Pages,
                    File.ReadAllBytes(faxJob.File));
            }
            catch (WebException)
            {
                faxJob.Result = FaxResult.Error;
                return null;
            }
        }

        protected override FaxResult GetStatus(string id, out int pagesDelivered)
        {
            // For "5 3", pagesDelivered is 3 and the result is the FaxResult whose value is 5.
            string[] status = CallText("GET", "status?id=" + id, null).Split(' ');
            pagesDelivered = int.Parse(status[1]);
            return (FaxResult)int.Parse(status[0]);
        }

        protected override bool Cancel(string id)
        {
            try
            {
                return CallText("POST", "cancel?id=" + id, new byte[0]) == "OK";
            }
            catch (WebException)
            {
                return false;
            }
        }

        protected override List<(string Id, string CallingNumber, int Pages)> GetUnreadFaxes()
        {
            // "17 100 2" gives ("17", "100", 2); blank lines are dropped, and a line with fewer
            // than three fields throws.
            return CallText("GET", "inbox", null).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim().Split(' ')).Select(fax => (fax[0], fax[1], int.Parse(fax[2]))).ToList();
        }

        protected override byte[] GetFax(string id)
        {
            return Call("GET", "fax?id=" + id, null);
        }

        protected override void MarkFaxReceived(string id)
        {
            Call("POST", "received?id=" + id, new byte[0]);
        }
    }
}
