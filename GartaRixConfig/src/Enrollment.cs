/*
 * Enrolls this machine as a device and stores the resulting credentials in the local
 * configuration. It checks the prefix, profile and token, then loads the configuration, falling
 * back to a default service URL if loading fails. It builds a device ID and asks the client to
 * create the enrollment. Any failure shows an error box and returns false.
 */
using GartaRix.Client;
using GartaRix.Common;
using GartaRix.Enrollment;
using System;
using System.Windows.Forms;

namespace GartaRix.Config
{
    public class Enrollment
    {
        public static bool Create(string prefix, string profile, string token)
        {
            if (string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(profile))
            {
                MessageBox.Show("Invalid or missing prefix/profile information.", "gartaRix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (!GartaRixEnrollment.IsValid(token))
            {
                MessageBox.Show("Invalid enrollment token", "gartaRix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            GartaRixConfiguration config = new GartaRixConfiguration();
            if (!config.Load(null))
            {
                config.Service.Url = "https://connect.faxservice.example/rest/3.0/api";
                config.Save(null);
            }

            // A 16-byte GUID encodes to 24 Base64 characters; dropping '+' and '/' and keeping the
            // first 16 gives the suffix, so prefix "ab" yields "AB." followed by 16 uppercase
            // characters.
            string value = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("+", "").Replace("/", "");
            string deviceId = prefix.ToUpper() + "." + value.Substring(0, 16).ToUpper();

            DeviceEnrollment enrollment = new DeviceEnrollment()
            {
                Id = deviceId,
                Description = System.Environment.MachineName,
                Profile = profile,
            };

            DeviceEnrollmentResult result = new GartaRixClient().CreateDeviceEnrollment(token, enrollment);
            // A null result and a missing device token are both treated as rejection.
            if (result == null || string.IsNullOrEmpty(result.DeviceToken))
            {
                MessageBox.Show("The enrollment token provided could not be processed.", "gartaRix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The device ID and returned token become the service login, and the port count is set
            // to 1 before the second save.
            config.Service.Account = "device";
            config.Service.User = deviceId;
            config.Service.Password = result.DeviceToken;
            config.Telephony.Ports = 1;
            config.Save(null);

            MessageBox.Show("Device " + deviceId + " was enrolled successfully.", "gartaRix", MessageBoxButtons.OK, MessageBoxIcon.Information);

            return true;
        }
    }
}
