using System;
using System.IO;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using Xunit;

namespace WeltaVik.Tests
{
    /// <summary>MS: the menu and its shell.</summary>
    public sealed class ShellTests : IClassFixture<World>
    {
        readonly HostRunner run;
        public ShellTests(World w) { run = w.Run; }

        [Fact]
        public void MS1_F1_and_Escape_open_and_close_the_menu()
        {
            run.Press("F1"); run.Wait(0.5f);
            Assert.True(Mod.Get<bool>(run.Plugin, "showing"));
            Assert.Contains("HACKHEIM MENU", run.Gui());
            Assert.True(Cursor.visible);
            run.Press("Escape"); run.Wait(0.5f);
            Assert.False(Mod.Get<bool>(run.Plugin, "showing"));
            Assert.DoesNotContain("HACKHEIM MENU", run.Gui());
        }
    }
}
