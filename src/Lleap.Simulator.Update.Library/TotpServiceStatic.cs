using System;
using System.Security.Cryptography;
using System.Text;

namespace Lleap.Simulator.Update.Common
{
    /// <summary>
    /// Time-based one-time passwords (RFC 6238: HMAC-SHA1, 30 second steps, 6 digits) on a clock
    /// corrected to the simulator's time, so a client whose clock is off still agrees with the service.
    /// </summary>
    public static class TotpServiceStatic
    {
        private const int StepSeconds = 30;
        private const int Digits = 6;
        private static TimeSpan _timeCorrection = TimeSpan.Zero;

        public static void SetTimeCorrection(DateTime serverTimeUtc)
        {
            _timeCorrection = serverTimeUtc.ToUniversalTime() - DateTime.UtcNow;
        }

        public static DateTime CorrectedUtcNow => DateTime.UtcNow + _timeCorrection;

        /// <summary>
        /// The password for the secret at the given time, or now on the corrected clock.
        /// </summary>
        public static string GetCode(string secret, DateTime? utcTime = null)
        {
            var counter = (long)((utcTime ?? CorrectedUtcNow) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / StepSeconds;
            var message = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(message);
            }
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secret ?? "")))
            {
                var hash = hmac.ComputeHash(message);
                var offset = hash[hash.Length - 1] & 0x0f;
                var binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
                return (binary % 1000000).ToString(new string('0', Digits));
            }
        }
    }
}
