// Stand-in for three hosts that cannot be had here, all in memory on 127.0.0.1: the GartaRix REST
// API (device enrollment, /rest/), the hosted fax web API (/web/api/) and the FaxBack server
// (/faxback/). Sent faxes "transmit" for PageMs per page, then succeed.
// Start: StandInServer.exe [--port 8731] --token T [--token T2 ...] [--faxback ACCOUNT/USER:PASSWORD ...]
namespace StandInServer
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;

    /// <summary>
    /// The server, for use in-process; it accepts the enrollment tokens and FaxBack accounts
    /// ("ACCOUNT/USER:PASSWORD") it was created with.
    /// </summary>
    public class Server : IDisposable
    {
        public const int PageMs = 300;
        /// <summary>The line speed reported for sent faxes.</summary>
        public const int LineSpeed = 14400;

        private class Job
        {
            public Guid Id = Guid.NewGuid();
            public int Pages;
            public DateTime Start = DateTime.Now;
            public DateTime? Cancelled;
            public NameValueCollection F;
            public byte[] Image;
            public bool Read;
            public DateTime Done => Cancelled ?? Start.AddMilliseconds(Pages * PageMs);
            public int Result => Cancelled != null ? 23 : DateTime.Now < Done ? 2 : 0;
            public int Delivered => Result == 0 ? Pages : 0;
        }

        /// <summary>A device or FaxBack account: its secret and its faxes.</summary>
        private class Box
        {
            public string Secret, Status = "Active";
            public Dictionary<Guid, Job> Out = new Dictionary<Guid, Job>(), In = new Dictionary<Guid, Job>();
        }

        private readonly int _port;
        private readonly HashSet<string> _tokens;
        private readonly Dictionary<string, Box> _devices = new Dictionary<string, Box>(), _faxBack = new Dictionary<string, Box>();
        private HttpListener _listener;

        public Server(int port, IEnumerable<string> tokens, IEnumerable<string> faxBackAccounts)
        {
            _port = port;
            _tokens = new HashSet<string>(tokens);
            foreach (string a in faxBackAccounts)
            {
                int i = a.IndexOf(':');
                _faxBack[a.Substring(0, i)] = new Box { Secret = a.Substring(i + 1) };
            }
        }

        public string Prefix => "http://127.0.0.1:" + _port + "/";

        public void Start()
        {
            HttpListener l = _listener = new HttpListener();
            l.Prefixes.Add(Prefix);
            l.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = l.GetContext();
                        ThreadPool.QueueUserWorkItem(s => Handle(c));
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        public void Dispose() => Stop();

        private void Handle(HttpListenerContext c)
        {
            object r;
            try
            {
                HttpListenerRequest q = c.Request;
                MemoryStream ms = new MemoryStream();
                q.InputStream.CopyTo(ms);
                string path = q.Url.AbsolutePath;
                lock (_devices)
                {
                    r = path == "/rest/devices/enrollment" && q.HttpMethod == "POST" ? Enrol(q, ms.ToArray())
                        : path.StartsWith("/web/api/") ? Web(q, path.Substring(9), ms.ToArray())
                        : path.StartsWith("/faxback/") ? FaxBack(q, path.Substring(9), ms.ToArray()) : 404;
                }
            }
            catch
            {
                r = 400;
            }
            try
            {
                c.Response.StatusCode = r as int? ?? 200;
                byte[] body = r as byte[] ?? (r is int ? new byte[0] : Encoding.UTF8.GetBytes(r.ToString()));
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
            catch { }
        }

        /// <summary>The account of the request's Basic credentials "name:secret", or null.</summary>
        private static Box Auth(HttpListenerRequest q, Dictionary<string, Box> boxes)
        {
            try
            {
                string s = Encoding.ASCII.GetString(Convert.FromBase64String(q.Headers["Authorization"].Substring(6)));
                int i = s.IndexOf(':');
                return i > 0 && boxes.TryGetValue(s.Substring(0, i), out Box b) && b.Secret == s.Substring(i + 1) ? b : null;
            }
            catch
            {
                return null;
            }
        }

        private static Job Add(Dictionary<Guid, Job> faxes, string pages, NameValueCollection f, byte[] image)
        {
            Job j = new Job { Pages = int.Parse(pages), F = f, Image = image };
            faxes[j.Id] = j;
            return j;
        }

        private static Job Find(Dictionary<Guid, Job> faxes, string id)
        {
            return Guid.TryParse(id, out Guid g) && faxes.TryGetValue(g, out Job j) ? j : null;
        }

        /// <summary>
        /// A form body. Not HttpUtility: under Mono, System.Web swaps the configuration system, and
        /// appSettings read afterwards in a non-default AppDomain (as in tests) come back null.
        /// </summary>
        private static NameValueCollection Form(byte[] data)
        {
            NameValueCollection f = new NameValueCollection();
            foreach (string p in Encoding.UTF8.GetString(data).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = (p + "=").Split('=');
                f[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
            }
            return f;
        }

        private object Enrol(HttpListenerRequest q, byte[] data)
        {
            string h = q.Headers["Authorization"] ?? "";
            if (!h.StartsWith("Bearer ") || !_tokens.Contains(h.Substring(7))) return 401;
            string id = (string)XDocument.Load(new MemoryStream(data)).Root.Element("Id");
            if (!_devices.TryGetValue(id, out Box b)) _devices[id] = b = new Box();
            b.Secret = Guid.NewGuid().ToString("N");
            return new XElement("DeviceEnrollmentResult", new XElement("DeviceToken", b.Secret));
        }

        private object Web(HttpListenerRequest q, string op, byte[] data)
        {
            Box b = Auth(q, _devices);
            if (b == null) return 401;
            string a = q.QueryString["a"], id = q.QueryString["id"], call = op + (q.HttpMethod == "POST" ? "+" : "?" + a);
            NameValueCollection f = Form(data);
            XElement r = new XElement("GartaRixResponse");
            Job j;
            switch (call)
            {
                case "account?status":
                    r.Add(new XElement("AccountStatus", new XElement("Status", b.Status)));
                    break;
                case "outbox+":
                case "inbox+":
                    j = Add(op == "inbox" ? b.In : b.Out, f[op == "inbox" ? "PagesReceived" : "TotalPages"], f, Convert.FromBase64String(f["FaxImage"]));
                    r.Add(new XElement("FaxStatus", new XElement("FaxResult", op == "inbox" ? 0 : j.Result), new XElement("JobId", j.Id)));
                    break;
                case "outbox?pending":
                    r.Add(new XElement("PendingFaxes", b.Out.Values.Count(x => x.Result == 2)));
                    break;
                case "status?":
                case "status+":
                    foreach (string s in (id ?? f["ids"]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        j = Find(b.Out, s);
                        int res = j?.Result ?? 103;
                        r.Add(new XElement("FaxStatus", new XElement("FaxResult", res), new XElement("State", res == 2 ? 5 : 0),
                            new XElement("ConnectSpeed", j == null ? 0 : LineSpeed),
                            new XElement("ConnectTime", j == null ? 0 : (int)((res == 2 ? DateTime.Now : j.Done) - j.Start).TotalSeconds),
                            new XElement("PagesDelivered", j?.Delivered ?? 0), new XElement("RemoteId", j?.F["DialNumber"]), new XElement("JobId", s),
                            res == 2 ? null : new XElement("CompletedOn", (j?.Done ?? DateTime.Now).ToString("o"))));
                    }
                    break;
                case "inbox?unread":
                    r.Add(new XElement("UnreadFaxes", b.In.Values.Count(x => !x.Read)));
                    break;
                case "inbox?list":
                case "inbox?get":
                    foreach (Job x in a == "list" ? b.In.Values.Where(x => !x.Read) : new[] { Find(b.In, id) }.Where(x => x != null))
                    {
                        XElement e = new XElement("FaxReceive", new XElement("FaxResult", x.F["FaxResult"]), new XElement("JobId", x.Id));
                        foreach (string k in new[] { "CalledNumber", "CallingNumber", "RemoteId", "PagesReceived", "ConnectTime", "ConnectSpeed" })
                            e.Add(new XElement(k, x.F[k]));
                        e.Add(new XElement("ReceivedOn", x.Start.ToString("o")), a == "get" ? new XElement("FaxImage", Convert.ToBase64String(x.Image)) : null);
                        r.Add(e);
                    }
                    break;
                case "inbox?received":
                    if ((j = Find(b.In, id)) != null) j.Read = true;
                    break;
                default:
                    return 404;
            }
            return r;
        }

        private object FaxBack(HttpListenerRequest q, string op, byte[] data)
        {
            Box b = Auth(q, _faxBack);
            if (b == null) return 401;
            NameValueCollection p = q.QueryString;
            bool post = q.HttpMethod == "POST";
            Job j = Find(op == "status" || op == "cancel" ? b.Out : b.In, p["id"]);
            switch (op)
            {
                case "login":
                    return "OK";
                case "send":
                    return post ? Add(b.Out, p["pages"], p, data).Id.ToString() : (object)404;
                case "status":
                    return j == null ? "103 0" : j.Result + " " + j.Delivered;
                case "cancel":
                    if (j == null || j.Result != 2) return 404;
                    j.Cancelled = DateTime.Now;
                    return "OK";
                case "inbox":
                    return post ? Add(b.In, p["pages"], p, data).Id.ToString()
                        : string.Concat(b.In.Values.Where(x => !x.Read).Select(x => x.Id + " " + x.F["caller"] + " " + x.Pages + "\n"));
                case "fax":
                    return j?.Image ?? (object)404;
                case "received":
                    if (j == null) return 404;
                    j.Read = true;
                    return "OK";
            }
            return 404;
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 8731;
            List<string> tokens = new List<string>(), accounts = new List<string>();
            for (int i = 0; i < args.Length; i += 2)
            {
                string v = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--port" && int.TryParse(v, out port)) continue;
                if (args[i] == "--token" && v != null) tokens.Add(v);
                else if (args[i] == "--faxback" && v != null && v.IndexOf(':') > 0) accounts.Add(v);
                else
                {
                    Console.Error.WriteLine("usage: StandInServer.exe [--port 8731] --token T [--token T2 ...] [--faxback ACCOUNT/USER:PASSWORD ...]");
                    return 1;
                }
            }
            using (Server s = new Server(port, tokens, accounts))
            {
                s.Start();
                Console.WriteLine("Listening on " + s.Prefix + " (rest/, web/api/, faxback/); Enter stops.");
                if (Console.ReadLine() == null) new ManualResetEvent(false).WaitOne();
            }
            return 0;
        }
    }
}
