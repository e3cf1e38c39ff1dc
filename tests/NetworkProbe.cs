using System;
using System.Linq;
using StandIn.Host;
using Xunit;

namespace WeltaVik.Tests
{
    public sealed class NetworkProbe
    {
        [Fact]
        public void Probe_guest_joins_host()
        {
            int port = Guest.FreePort();
            using var host = HostRunner.Start("host", port: port, playerName: "Hosty");
            World.Dismiss(host);
            using var guest = new Guest(host, port, "Gus");
            guest.Wait(2);
            Mod.Open(host, "Teleport");
            host.Click("Refresh list");
            Assert.Contains("Gus", host.Gui());
        }
    }
}
