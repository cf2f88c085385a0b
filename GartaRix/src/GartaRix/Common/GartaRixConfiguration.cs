namespace GartaRix.Common {
    using System;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// The GartaRix configuration: the service address and the device's credentials, and the
    /// telephony settings. A null path means GartaRix.config in the application's base directory.
    /// </summary>
    public class GartaRixConfiguration {

        public ServiceSection Service = new ServiceSection();
        public TelephonySection Telephony = new TelephonySection();

        public class ServiceSection {
            public string Url;
            public string Account;
            public string User;
            public string Password;
        }

        public class TelephonySection {
            public int Ports;
        }

        private static string GetPath(string path) {
            return path ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GartaRix.config");
        }

        /// <summary>
        /// Returns false, and keeps the current values, when the file is missing or unreadable.
        /// </summary>
        public bool Load(string path) {
            try {
                using (FileStream fs = File.OpenRead(GetPath(path))) {
                    GartaRixConfiguration config = (GartaRixConfiguration)new XmlSerializer(typeof(GartaRixConfiguration)).Deserialize(fs);
                    Service = config.Service;
                    Telephony = config.Telephony;
                }
                return true;
            } catch {
                return false;
            }
        }

        public void Save(string path) {
            using (FileStream fs = File.Create(GetPath(path))) {
                new XmlSerializer(typeof(GartaRixConfiguration)).Serialize(fs, this);
            }
        }
    }
}
