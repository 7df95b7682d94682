using System;
using System.IO;
using EvroVio;
using Xunit;

namespace ElviTro.Tests {
    [Collection("ElviTro")]
    public class ElviTroTests {
        private readonly TElviTroHost Host;

        public ElviTroTests(TElviTroHost pHost) {
            Host = pHost;
        }

        [Fact]
        public void Program_StartsEveryServerOnItsPort() {
            // Each of the nine servers must accept a connection, and the failure message names the
            // port that did not.
            foreach (int Port in new[] { Host.ExpertsPort, Host.ManagersPort, Host.SiteAdminPort, Host.DevicesPort, Host.DevicesSecurePort,
                Host.ItemsDataPort, Host.ItemsDataSecurePort, Host.HTTPPort, Host.HTTPSPort })
                Assert.True(TElviTroHost.CanConnect(Port), "nothing listens on port " + Port);
            Assert.True(Directory.Exists(TElviTro.DevicesFolder));
            // The shared program must also have its devices folder and a live database connection.
            Assert.True(Host.Program.DevicesServer.ExpertsServer.DatabaseAdapter.IsConnected());
        }
    }
}
