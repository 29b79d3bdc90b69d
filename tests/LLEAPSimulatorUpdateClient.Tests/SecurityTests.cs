/*
 * Tests that API refuses unknown security strings, that the ss mode leaves the process-wide
 * certificate check alone, and that basic authentication needs the right simulator name and a
 * matching clock offset.
 */
using System;
using System.Net;
using Xunit;

namespace LLEAPSimulatorUpdateClient.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void UnknownSecurityMode_Throws()
        {
            foreach (var sec in new[] { "tls,ba", "ss,token" })
            {
                var ex = Assert.Throws<InvalidOperationException>(() => new API("127.0.0.1", "sim", 443, sec));
                // Searching ToString also finds the message in an inner exception.
                Assert.Contains("Unknown security", ex.ToString());
            }
        }

        [Fact]
        public void SelfSignedMode_LeavesOtherConnectionsChecked()
        {
            new WebClientAPI("127.0.0.1", "sim", 443, "ss,ba");
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
        }

        [Fact]
        public void BasicAuthentication_UsesTheOneTimePasswordOnTheSimulatorsClock()
        {
            using (var standIn = new StandIn())
            {
                Assert.Equal(4, standIn.Api(",ba").GetStatus().Result.modules.Count);

                var wrongName = Assert.Throws<AggregateException>(() => standIn.Api(",ba", "another simulator").GetStatus().Result);
                Assert.IsType<UnauthorizedAccessException>(wrongName.InnerException);

                // The offset is static and reaches every API made later; TrySyncServerTime must
                // correct it before requests pass again.
                API.UpdateServerTimeOffset(DateTime.UtcNow.AddHours(1));
                Assert.IsType<UnauthorizedAccessException>(Assert.Throws<AggregateException>(() => standIn.Api(",ba").GetStatus().Result).InnerException);

                Assert.True(standIn.Api(",ba").TrySyncServerTime().Result);
                Assert.Equal(4, standIn.Api(",ba").GetStatus().Result.modules.Count);
            }
        }
    }
}
