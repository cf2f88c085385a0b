namespace GartaRix.Client {
    using System;
    using System.IO;
    using System.Net;
    using System.Xml.Serialization;
    using GartaRix.Common;
    using GartaRix.Enrollment;

    /// <summary>
    /// Client of the GartaRix REST API at the configuration's Service.Url.
    /// </summary>
    public class GartaRixClient {

        private readonly GartaRixConfiguration _config = new GartaRixConfiguration();

        public GartaRixClient() {
            _config.Load(null);
        }

        /// <summary>
        /// Posts the device to "devices/enrollment" with the enrollment token. Returns null when
        /// the service refuses it or cannot be reached.
        /// </summary>
        public DeviceEnrollmentResult CreateDeviceEnrollment(string token, DeviceEnrollment enrollment) {
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_config.Service.Url.TrimEnd('/') + "/devices/enrollment");
                req.Method = "POST";
                req.ContentType = "text/xml";
                req.Headers.Add("Authorization", "Bearer " + token);

                using (Stream s = req.GetRequestStream()) {
                    new XmlSerializer(typeof(DeviceEnrollment)).Serialize(s, enrollment);
                }

                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream()) {
                    return (DeviceEnrollmentResult)new XmlSerializer(typeof(DeviceEnrollmentResult)).Deserialize(s);
                }
            } catch (Exception ex) {
                Console.WriteLine("enrollment exception: " + ex.Message);
            }

            return null;
        }
    }
}
