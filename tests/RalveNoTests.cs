/*
 * Runs a RalveNo service in-process on the Port from the app settings and connects twice, checking
 * that each reply line carries the refusal, NumLicenses and LicenseFile values. It then checks
 * that stopping closes the port and that disposing frees every counted native allocation.
 */
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Module1.allocations counts the blocks of every test, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evraLio.Tests
{
    public class RalveNoTests
    {
        /// <summary>
        /// Exposes the protected OnStart and OnStop so the test can drive the service directly,
        /// without the service control manager.
        /// </summary>
        private class Service : RalveNo
        {
            public void StartService() { OnStart(new string[0]); }
            public void StopService() { OnStop(); }
        }

        private static TcpClient Connect(int port)
        {
            // The server thread may not be listening yet just after OnStart.
            for (int tries = 0; ; tries++)
            {
                // Each failure waits 100 ms, so there are up to 50 retries, about five seconds;
                // once tries reaches 50 the filter is false and the SocketException propagates.
                try { return new TcpClient("localhost", port); }
                catch (SocketException) when (tries < 50) { Thread.Sleep(100); }
            }
        }

        [Fact]
        public void ServerRefusesEachClientUntilStopped()
        {
            var settings = ConfigurationManager.AppSettings;
            int port = int.Parse(settings["Port"]);
            int allocations = Module1.allocations;
            var service = new Service();
            service.StartService();
            for (int i = 0; i < 2; i++)
            {
                using (TcpClient client = Connect(port))
                {
                    string line = new StreamReader(client.GetStream()).ReadLine();
                    Assert.StartsWith("Licence refused", line);
                    Assert.Contains(settings["NumLicenses"] + " licences", line);
                    Assert.EndsWith(settings["LicenseFile"], line);
                }
            }
            service.StopService();
            Assert.Throws<SocketException>(() => new TcpClient("localhost", port));
            service.Dispose();
            // Compares with the count taken before the start, so any block or text left allocated
            // by start, stop or dispose fails the test.
            Assert.Equal(allocations, Module1.allocations);
        }
    }
}
