/*
 * Checks that DorleVel holds exactly one ServiceInstaller and that it registers the same service
 * name a RalveNo instance reports.
 */
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace evraLio.Tests
{
    public class DorleVelTests
    {
        [Fact]
        public void InstallerNamesTheServiceThatRalveNoRunsAs()
        {
            using (RalveNo service = new RalveNo())
            {
                ServiceInstaller installer = new DorleVel().Installers.OfType<ServiceInstaller>().Single();
                Assert.Equal(service.ServiceName, installer.ServiceName);
            }
        }
    }
}
