namespace GartaRix.Enrollment {
    using System;

    public static class GartaRixEnrollment {
        /// <summary>
        /// An enrollment token is one word: empty or blank tokens, or tokens with spaces, are
        /// invalid.
        /// </summary>
        public static bool IsValid(string token) {
            return !String.IsNullOrWhiteSpace(token) && token.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) < 0;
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
