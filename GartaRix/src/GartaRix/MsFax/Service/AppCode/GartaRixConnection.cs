/*
 * Wraps the fax web API over HTTP basic authentication, and defines the FaxStatus and FaxReceive
 * results it returns. Each API method builds a relative path, passes it through GetUrl and
 * Request, then parses the XML reply with XmlDocument into those result objects. Request records
 * the last status code and the last successful body in instance fields, so one instance should
 * serve one call at a time. Outgoing and received faxes are checked with GetPageCount, read from
 * disk, base64-encoded and posted as form fields. The higher-level methods catch their failures
 * and report them as null, zero, an empty list or a FaxResult.Error status instead of throwing.
 */
namespace GartaRix.MsFax.Service.AppCode {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Web;
    using System.Xml;
    using log4net;

    public class GartaRixConnection {

        /// <summary>
        /// Only PostReceivedFax writes to this log; the other methods report errors on the console.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(GartaRixConnection));
        /// <summary>
        /// Holds ServiceUnavailable until the first response arrives, then the status of the latest
        /// response.
        /// </summary>
        private HttpStatusCode _statusCode = HttpStatusCode.ServiceUnavailable;
        private string _auth = null;
        /// <summary>
        /// Body of the latest 2xx response; it is not cleared between calls.
        /// </summary>
        private string _response;
        /// <summary>
        /// Request timeout in seconds; 0 or less leaves the HttpWebRequest default.
        /// </summary>
        private int _timeout = 0;
        /// <summary>
        /// Base API address, read once from the GartaRixApiUrl app setting, with a built-in default
        /// when the setting is absent.
        /// </summary>
        private static readonly string GARTARIX_API_URL = ConfigurationManager.AppSettings["GartaRixApiUrl"] ?? "https://api.cloudfax.example/web/api";

        public GartaRixConnection() {}

        public GartaRixConnection(string user, string password) {
            SetCredentials(user, password);
        }

        public HttpStatusCode StatusCode {
            get { return _statusCode; }
        }

        public string ServiceAddress {
            get { return GARTARIX_API_URL; }
        }

        public int Timeout {
            get { return _timeout; }
            set { _timeout = value; }
        }

        public string Response {
            get { return _response; }
        }

        /// <summary>
        /// Stores the Basic auth token as base64 of "user:password" in ASCII: user "u" and password
        /// "p" give "dTpw". A null password counts as empty, giving "u:", and a null or empty user
        /// clears the token.
        /// </summary>
        public void SetCredentials(string user, string password) {
            if (String.IsNullOrEmpty(user)) {
                _auth = null;
            } else {
                if (password == null) password = "";
                _auth = Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
            }
        }

        /// <summary>
        /// Either form gives one slash: "account?a=status" and "/account?a=status" both become
        /// GARTARIX_API_URL + "/account?a=status". An empty string throws IndexOutOfRangeException.
        /// </summary>
        public string GetUrl(string url) {
            if (url[0] != '/') return GARTARIX_API_URL + "/" + url;
            return GARTARIX_API_URL + url;
        }

        /// <summary>
        /// Returns the body of any success status; for 204 No Content that is an empty string.
        /// </summary>
        public string Request(string url, string method, object postData) {
            // The relative path is made absolute first, so callers pass forms like "outbox" or
            // "status?id=...".
            url = GetUrl(url);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

            // HttpWebRequest.Timeout is in milliseconds, so a Timeout of 30 becomes 30000.
            if (_timeout > 0) req.Timeout = _timeout * 1000;
            // The token from SetCredentials is sent on every request.
            req.Headers.Add("Authorization", "Basic " + _auth);
            // Upper-casing lets callers pass "post" or "Post"; only POST requests can carry a
            // body.
            req.Method = method.ToUpper();

            // Other methods, and a POST with null data, send no body.
            if (req.Method == "POST" && postData != null) {

                byte[] postBuffer = null;

                // The body type is chosen by exact runtime type, so subclasses of Hashtable,
                // XmlDocument or MemoryStream match none of these branches.
                if (postData.GetType() == typeof(Hashtable)) {
                    Hashtable data = (Hashtable)postData;
                    StringBuilder sb = new StringBuilder();

                    // Each pair becomes key=encoded value followed by "&", so {ids: "a b"} gives
                    // "ids=a+b&". Keys are not encoded, and Hashtable order is not defined, so
                    // field order can vary.
                    foreach (DictionaryEntry d in data) {
                        sb.Append(d.Key.ToString() + "=" + HttpUtility.UrlEncode(d.Value.ToString()) + "&");
                    }

                    postBuffer = Encoding.UTF8.GetBytes(sb.ToString());
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.ContentLength = postBuffer.Length;
                } else if (postData.GetType() == typeof(XmlDocument)) {
                    XmlDocument doc = (XmlDocument)postData;
                    postBuffer = Encoding.UTF8.GetBytes(doc.InnerXml);
                    req.ContentType = "text/xml";
                    req.ContentLength = postBuffer.Length;
                } else if (postData.GetType() == typeof(MemoryStream)) {
                    MemoryStream ms = (MemoryStream)postData;
                    ms.Seek(0, SeekOrigin.Begin);
                    postBuffer = ms.ToArray();
                    req.ContentType = "text/xml";
                    req.ContentLength = postBuffer.Length;
                }

                // This static setting applies to the whole process. It stops the client from
                // sending Expect: 100-continue and waiting for the server before it sends the
                // body.
                ServicePointManager.Expect100Continue = false;

                using (Stream postStream = req.GetRequestStream()) {
                    postStream.Write(postBuffer, 0, postBuffer.Length);
                    postStream.Close();
                }
            }

            // HttpWebRequest throws WebException for 4xx and 5xx replies, so those leave Request
            // by exception and never reach the status check below.
            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

            _statusCode = resp.StatusCode;

            using (Stream respStream = resp.GetResponseStream()) {
                // Only 2xx bodies are read, since integer division maps 200 to 299 onto 2; for
                // example, 204 / 100 = 2.
                if ((int)resp.StatusCode / 100 == 2) {
                    using (StreamReader reader = new StreamReader(respStream, Encoding.UTF8)) {
                        _response = reader.ReadToEnd();
                        reader.Close();
                    }
                }

                respStream.Close();
            }

            resp.Close();

            return _response;
        }

        public string Request(string url, string method) {
            return Request(url, method, null);
        }

        /// <summary>
        ///  Request the account status/state 
        /// </summary>
        /// <returns></returns>
        public string GetAccountStatus() {
            try {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(Request("account?a=status", "GET"));
                // A missing Status element makes node null, and the resulting exception, like any
                // request or XML error, ends in the catch and returns null.
                XmlNode node = xml.SelectSingleNode("/GartaRixResponse/AccountStatus/Status");

                return node.InnerText;

            } catch (Exception ex) {
                Console.WriteLine("exception: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Send a fax
        /// </summary>
        /// <param name="number">Number to send the fax to</param>
        /// <param name="file">File to send (TIFF format)</param>
        /// <param name="localId">Your local id</param>
        /// <param name="callerId">Caller id to send with the fax</param>
        /// <param name="tag">Tag to associate with this fax</param>
        /// <returns></returns>
        public FaxStatus SendFax(string number, string file, string localId, string callerId, string tag) {
            FaxStatus status = new FaxStatus();
            // A page count of 0 means the file could not be opened as an image, so the call stops
            // before reading or sending anything.
            int pageCount = GetPageCount(file);

            if (pageCount == 0) {
                status.Result = FaxResult.InvalidOrMissingFile;
                return status;
            }

            // get the image file as an array of bytes
            byte[] imageFile;

            try {
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read)) {
                    imageFile = new byte[fs.Length];
                    // The whole file is read in one call into a buffer sized from its length.
                    fs.Read(imageFile, 0, (int)fs.Length);
                    fs.Close();
                }
            } catch {
                status.Result = FaxResult.FileError;
                return status;
            }

            // set up the  arguments to send the fax
            Hashtable args = new Hashtable();
            args.Add("DialNumber", number);
            // The image travels as a base64 form field, about a third larger than the file.
            args.Add("FaxImage", Convert.ToBase64String(imageFile));
            args.Add("TotalPages", pageCount.ToString());

            if (!String.IsNullOrEmpty(localId))
                args.Add("LocalId", localId);

            if (!String.IsNullOrEmpty(callerId))
                args.Add("CallerId", callerId);

            if (!String.IsNullOrEmpty(tag))
                args.Add("Tag", tag);

            // Only the whole hours of the local UTC offset are sent: +05:30 gives "5" and -03:30
            // gives "-3".
            TimeSpan tsUTCOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);

            args.Add("TimeZoneOffset", tsUTCOffset.Hours.ToString());

            // Preset so that a failed request, bad XML or a reply without a FaxStatus element all
            // return Error with an empty JobId.
            status.Result = FaxResult.Error;

            try {
                string reply = Request("outbox", "POST", args);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply);

                // FaxStatus is looked for as a direct child of the root element, whatever the root
                // is named.
                XmlNode node = doc.DocumentElement.SelectSingleNode("FaxStatus");

                if (node != null) {
                    status.Result = (FaxResult)Int32.Parse(node["FaxResult"].InnerText);
                    status.JobId = Guid.Parse(node["JobId"].InnerText);
                }

                Console.WriteLine(reply);

            } catch (Exception ex) {
                Console.WriteLine("send fax exception: " + ex.Message);
            }

            return status;
        }

        public int GetPendingFaxes() {
            int val = 0;

            try {
                // 0 is returned both when nothing is pending and on any failure, so callers cannot
                // tell the two apart.
                string reply = Request("outbox?a=pending", "GET");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply);
                XmlNodeList pendingNodes = doc.GetElementsByTagName("PendingFaxes");

                if (pendingNodes != null && pendingNodes.Count > 0) {
                    val = Int32.Parse(pendingNodes[0].InnerText);
                }

            } catch (Exception ex) {
                Console.WriteLine("exception: " + ex.Message);
            }

            return val;
        }

        public FaxStatus GetFaxStatus(Guid id) {
            try {
                // null means a failed request, a reply without FaxStatus, or a FaxStatus that
                // GetFaxStatusNode could not parse.
                string reply = Request("status?id=" + id.ToString(), "GET");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply);

                XmlNode node = doc.DocumentElement.SelectSingleNode("FaxStatus");

                if (node != null) {
                    return GetFaxStatusNode(node);
                }

            } catch (Exception ex) {
                Console.WriteLine("status exception: " + ex.Message);
            }

            return null;
        }
        
        public List<FaxStatus> GetFaxStatus(List<Guid> ids) {
            try {
                StringBuilder sb = new StringBuilder();

                // Ids are joined with commas, so two ids give "id1,id2", posted as the single
                // field ids; an empty list posts an empty value.
                foreach (Guid g in ids) {
                    if (sb.Length > 0) sb.Append(",");
                    sb.Append(g.ToString());
                }

                Hashtable ho = new Hashtable();
                ho.Add("ids", sb.ToString());

                string reply = Request("status", "POST", ho);
                List<FaxStatus> list = new List<FaxStatus>();
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply);
                XmlNodeList nodes = doc.DocumentElement.SelectNodes("FaxStatus");

                if (nodes != null) {
                    foreach (XmlNode node in nodes) {
                        // An entry that fails to parse is added as null, so the list can hold
                        // nulls and still match the reply's count.
                        list.Add(GetFaxStatusNode(node));
                    }
                }

                return list;

            } catch (Exception ex) {
                Console.WriteLine("status exception: " + ex.Message);
            }

            // Returns null, not an empty list, when the request or XML load fails.
            return null;
        }

        /// <summary>
        /// Return the unread fax count
        /// </summary>
        /// <returns></returns>
        public int GetUnreadFaxCount() {
            int val = 0;

            try {
                // Same rule as GetPendingFaxes: 0 covers both no unread faxes and any failure.
                string reply = Request("inbox?a=unread", "GET");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply);
                XmlNodeList unreadNodes = doc.GetElementsByTagName("UnreadFaxes");

                if (unreadNodes != null && unreadNodes.Count > 0) {
                    val = Int32.Parse(unreadNodes[0].InnerText);
                }

            } catch (Exception ex) {
                Console.WriteLine("exception: " + ex.Message);
            }

            return val;
        }

        public List<FaxReceive> GetUnreadFaxList() {
            List<FaxReceive> flist = new List<FaxReceive>();

            try {
                // List entries come without the image; a failed request gives an empty list, and
                // entries that fail to parse appear as null.
                string reply = Request("inbox?a=list", "GET");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply);
                XmlNodeList frNodes = doc.DocumentElement.SelectNodes("FaxReceive");

                if (frNodes != null) {
                    foreach (XmlNode node in frNodes) {
                        flist.Add(GetFaxReceiveNode(node, false));
                    }
                }

            } catch (Exception ex) {
                Console.WriteLine("exception: " + ex.Message);
            }

            return flist;
        }

        /// <summary>
        /// Return a received fax object
        /// </summary>
        /// <param name="id">Id of fax to return</param>
        /// <returns></returns>
        public FaxReceive GetFax(Guid id) {
            FaxReceive fr = null;

            try {
                string reply = Request("inbox?a=get&id=" + id.ToString(), "GET");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply);
                XmlNode node = doc.DocumentElement.SelectSingleNode("FaxReceive");

                if (node != null) {
                    // Unlike the list, the single fetch decodes the base64 image into FaxImage.
                    fr = GetFaxReceiveNode(node, true);
                }

            } catch (Exception ex) {
                Console.WriteLine("exception: " + ex.Message);
            }

            return fr;
        }

        /// <summary>
        /// Mark the fax as 'received'
        /// </summary>
        /// <param name="id">Id to mark as received</param>
        public void MarkFaxReceived(Guid id) {
            try {
                // This GET changes state on the server; its reply body is ignored and errors are
                // only printed.
                Request("inbox?a=received&id=" + id.ToString(), "GET");

            } catch (Exception ex) {
                Console.WriteLine("exception: " + ex.Message);
            }
        }

        /// <summary>
        /// FaxImage here is a path to the image file, which is checked, read and sent as base64 in
        /// the same way as SendFax.
        /// </summary>
        public FaxStatus PostReceivedFax(string CalledNumber, string CallingNumber, string ConnectSpeed,
                        string ConnectTime, string FaxImage, string PagesReceived, string RemoteId, string ReferredId) {
            FaxStatus status = new FaxStatus();
            int pageCount = GetPageCount(FaxImage);

            if (pageCount == 0) {
                status.Result = FaxResult.InvalidOrMissingFile;
                return status;
            }

            // get the image file as an array of bytes
            byte[] imageFile;

            try {
                using (FileStream fs = new FileStream(FaxImage, FileMode.Open, FileAccess.Read)) {
                    imageFile = new byte[fs.Length];
                    fs.Read(imageFile, 0, (int)fs.Length);
                    fs.Close();
                }
            } catch {
                status.Result = FaxResult.FileError;
                return status;
            }

            // set up the arguments to post the received fax
            Hashtable args = new Hashtable();
            // Hashtable accepts null values, but Request calls ToString on each one, so a null
            // among these fields throws there, is caught below, and yields Error.
            args.Add("CalledNumber", CalledNumber);
            args.Add("CallingNumber", CallingNumber);
            args.Add("ConnectSpeed", ConnectSpeed);
            args.Add("ConnectTime", ConnectTime);
            args.Add("FaxImage", Convert.ToBase64String(imageFile));
            args.Add("PagesReceived", PagesReceived);
            args.Add("RemoteId", RemoteId);

            if (!string.IsNullOrEmpty(ReferredId)) {
                args.Add("ReferredId", ReferredId);
            }

            // Always reported as 0 to the API, whatever the local result was.
            args.Add("FaxResult", "0");

            status.Result = FaxResult.Error;

            try {
                string reply = Request("inbox", "POST", args);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(reply);

                XmlNode node = doc.DocumentElement.SelectSingleNode("FaxStatus");

                if (node != null) {
                    status.Result = (FaxResult)Int32.Parse(node["FaxResult"].InnerText);
                    status.JobId = Guid.Parse(node["JobId"].InnerText);
                }
            } catch (Exception ex) {
                Console.WriteLine("PostFileException:" + ex.Message);
                log.Info("PostFileException:" + ex.Message);
            }

            return status;
        }

        /// <summary>
        /// Parse an XML node and return a FaxStatus
        /// </summary>
        /// <param name="node">FaxStatus xml node</param>
        /// <returns></returns>
        private FaxStatus GetFaxStatusNode(XmlNode node) {
            try {
                FaxStatus status = new FaxStatus();
                // A missing element or an unparsable value makes the whole node return null, never
                // a partly filled status.
                status.Result = (FaxResult)Int32.Parse(node["FaxResult"].InnerText);
                status.State = (FaxState)Int32.Parse(node["State"].InnerText);
                status.ConnectSpeed = Int32.Parse(node["ConnectSpeed"].InnerText);
                status.ConnectTime = Int32.Parse(node["ConnectTime"].InnerText);
                status.PagesDelivered = Int32.Parse(node["PagesDelivered"].InnerText);
                status.RemoteId = node["RemoteId"].InnerText;
                status.JobId = Guid.Parse(node["JobId"].InnerText);

                // CompletedOn is read only for finished jobs; for InProgress it keeps
                // DateTime.MinValue.
                if (status.Result != FaxResult.InProgress) {
                    // DateTime.Parse uses the current culture, so the reply's date has to parse
                    // under the service's locale.
                    status.CompletedOn = DateTime.Parse(node["CompletedOn"].InnerText);
                }

                return status;

            } catch { }

            return null;
        }

        /// <summary>
        /// Parse an XML node and return a FaxReceive object
        /// </summary>
        /// <param name="node">FaxReceive xml node</param>
        /// <param name="faxImage">Bool to indiciate whether to return the image as well</param>
        /// <returns></returns>
        private FaxReceive GetFaxReceiveNode(XmlNode node, bool faxImage) {
            // Same all-or-nothing rule as GetFaxStatusNode: any missing or bad element returns
            // null.
            try {
                FaxReceive fr = new FaxReceive();
                fr.Result = (FaxResult)Int32.Parse(node["FaxResult"].InnerText);
                fr.JobId = Guid.Parse(node["JobId"].InnerText);
                fr.CalledNumber = node["CalledNumber"].InnerText;
                fr.CallingNumber = node["CallingNumber"].InnerText;
                fr.RemoteId = node["RemoteId"].InnerText;
                fr.PagesReceived = Int32.Parse(node["PagesReceived"].InnerText);
                fr.ConnectTime = Int32.Parse(node["ConnectTime"].InnerText);
                fr.ConnectSpeed = Int32.Parse(node["ConnectSpeed"].InnerText);
                fr.ReceivedOn = DateTime.Parse(node["ReceivedOn"].InnerText);

                if (faxImage) {
                    // The FaxImage element is required only when faxImage is true.
                    fr.FaxImage = Convert.FromBase64String(node["FaxImage"].InnerText);
                }

                return fr;

            } catch { }

            return null;
        }

        /// <summary>
        /// Return the page count of an image file
        /// </summary>
        /// <param name="imageFile">Image file (Tiff format)</param>
        /// <returns></returns>
        public static int GetPageCount(string imageFile) {
            // Returns 0 for a missing file, a non-image file or any other load failure; a
            // three-page TIFF returns 3.
            int pageCount = 0;

            try {
                // The bitmap is disposed before the caller opens the same file for reading.
                using (Bitmap bm = (Bitmap)Bitmap.FromFile(imageFile)) {
                    pageCount = bm.GetFrameCount(FrameDimension.Page);
                }
            } catch { }

            return pageCount;
        }
    }

    /// <summary>
    /// Received fax as parsed by GetFaxReceiveNode; FaxImage stays null unless the fax was fetched
    /// with GetFax.
    /// </summary>
    public class FaxReceive {
        public FaxResult Result { get; set; }
        public Guid JobId { get; set; }
        public string CalledNumber { get; set; }
        public string CallingNumber { get; set; }
        public string RemoteId { get; set; }
        public int PagesReceived { get; set; }
        public int ConnectTime { get; set; }
        public int ConnectSpeed { get; set; }
        public DateTime ReceivedOn { get; set; }
        public byte[] FaxImage { get; set; }
    }

    /// <summary>
    /// Outcome of a fax job: SendFax and PostReceivedFax set only Result and JobId, while
    /// GetFaxStatusNode also fills in the delivery details.
    /// </summary>
    public class FaxStatus {
        public FaxResult Result { get; set; }
        public FaxState State { get; set; }
        public Guid JobId { get; set; }
        public int PagesDelivered { get; set; }
        public int ConnectTime { get; set; }
        public int ConnectSpeed { get; set; }
        public string RemoteId { get; set; }
        public string Tag { get; set; }
        public DateTime CompletedOn { get; set; }
    }
}
