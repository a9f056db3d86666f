/*
 * Checks the remote-access detector's scan health, its rule for when an observation calls for
 * action, and how a raw TCP table row is turned into endpoints and an owner.
 */
using System.Net.NetworkInformation;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.ProcessUtils;
using Xunit;
using Observation = SebWindowsClient.ProcessUtils.RemoteAccessDetector.RemoteAccessObservation;

namespace SebWindowsClient.Tests
{
    public class RemoteAccessTests
    {
        [Fact]
        public void BlindScanSaysWhyItSawNothing()
        {
            // Health is compared with the scan count taken before, since the counter is shared
            // across tests.
            int scans = RemoteAccessDetector.ScansCompleted;
            RemoteAccessDetector.Scan();
            var health = RemoteAccessDetector.SnapshotHealth();
            Assert.Equal(scans + 1, health.ScansCompleted);
            Assert.Equal(0, health.ListenersSeen);
            // Here the TCP table cannot be read: a blind probe must not look like a clean host.
            Assert.Contains("TCP table enumeration failed", health.EnumerationFailureReason);
        }

        [Fact]
        public void ActionableNeedsScoreAndTwoSignalsAndNoAllowListedPublisher()
        {
            int configured = SEBSettings.remoteAccessActionableScore;
            try
            {
                // At the configured score, a score of 6 with two signals passes. A score of 5, a
                // single signal, or an allow-listed publisher each fails on its own.
                Assert.True(RemoteAccessDetector.IsActionable(new Observation { Score = 6, IndependentSignals = 2 }));
                Assert.False(RemoteAccessDetector.IsActionable(new Observation { Score = 5, IndependentSignals = 3 }));
                Assert.False(RemoteAccessDetector.IsActionable(new Observation { Score = 9, IndependentSignals = 1 }));
                Assert.False(RemoteAccessDetector.IsActionable(new Observation { Score = 9, IndependentSignals = 3, AllowListedPublisher = true }));

                // A setting of 2 still refuses 5, so a configured score below 6 does not lower the
                // bar. A setting of 8 refuses 7, so a higher setting does raise it.
                SEBSettings.remoteAccessActionableScore = 2;
                Assert.False(RemoteAccessDetector.IsActionable(new Observation { Score = 5, IndependentSignals = 2 }));
                SEBSettings.remoteAccessActionableScore = 8;
                Assert.False(RemoteAccessDetector.IsActionable(new Observation { Score = 7, IndependentSignals = 2 }));
            }
            finally
            {
                SEBSettings.remoteAccessActionableScore = configured;
            }
        }

        [Fact]
        public void TcpRowReadsNetworkOrderPortsAndOwner()
        {
            // Addresses are read byte by byte from the low end, so 0x0100007F gives 127.0.0.1.
            // Each port arrives as two bytes in network order, high byte first: 0x1F and 0x90 give
            // 0x1F90, which is 8080, and 0x01 and 0xBB give 443.
            var row = new TcpRow(new IpHelper.TcpRow
            {
                state = TcpState.Listen,
                localAddr = 0x0100007F,
                localPort1 = 0x1F,
                localPort2 = 0x90,
                remoteAddr = 0x010200C0,
                remotePort1 = 0x01,
                remotePort2 = 0xBB,
                owningPid = 4711
            });
            Assert.Equal("127.0.0.1:8080", row.LocalEndPoint.ToString());
            Assert.Equal("192.0.2.1:443", row.RemoteEndPoint.ToString());
            Assert.Equal(TcpState.Listen, row.State);
            Assert.Equal(4711, row.ProcessId);
        }
    }
}
