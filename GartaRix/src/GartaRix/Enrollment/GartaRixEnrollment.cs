namespace GartaRix.Enrollment {
    using System;

    public static class GartaRixEnrollment {
        /// <summary>
        /// A missing or blank enrollment token is invalid; the service judges the rest.
        /// </summary>
        public static bool IsValid(string token) {
            return !String.IsNullOrWhiteSpace(token);
        }
    }

    /// <summary>
    /// The device as it is enrolled with the GartaRix service.
    /// </summary>
    public class DeviceEnrollment {
        public string Id { get; set; }
        public string Description { get; set; }
        public string Profile { get; set; }
    }

    /// <summary>
    /// The service's answer: the token the device signs in with.
    /// </summary>
    public class DeviceEnrollmentResult {
        public string DeviceToken { get; set; }
    }
}
