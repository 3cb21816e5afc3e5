/*
 * Checks how reboot-required markers are diagnosed and repaired through a Machine fixture. Each
 * test writes registry values into the fixture, runs a scan or the diagnose and repair commands,
 * and asserts on the reported state and on what remains. Diagnosis reports Absent, Pending or
 * Stale. Repair needs the Stamp from an earlier diagnose report, so diagnose must run first.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CleanupApp.Tests
{
    public class RestartTests
    {
        const string Marker = @"HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";

        /// <summary>A marker written long before this machine's last boot.</summary>
        static Machine StaleMarker()
        {
            var machine = new Machine();
            machine.Key(Marker, "{0A1B}", 1);
            // Setting the marker's local directory a year back puts its write time before the last
            // boot, which is what makes the marker read as stale.
            Directory.SetLastWriteTimeUtc(machine.Local(Marker), DateTime.UtcNow.AddYears(-1));
            return machine;
        }

        /// <summary>
        /// Keeps the text before the first tab, so "Stale\t..." gives "Stale"; a line with no tab
        /// is returned whole.
        /// </summary>
        static string State(string line) { return line.Split('\t')[0]; }

        [Fact]
        public void DiagnoseTellsAbsentPendingAndStaleMarkers()
        {
            using (var machine = new Machine())
            {
                Assert.Equal("Absent", State(Machine.Scan("--diagnose")));
                machine.Key(Marker, "{0A1B}", 1);
                string pending = Machine.Scan("--diagnose");
                Assert.Equal("Pending", State(pending));
                Assert.Contains("после последней загрузки", pending);
            }
            using (var machine = StaleMarker())
            {
                string stale = Machine.Scan("--diagnose");
                Assert.Equal("Stale", State(stale));
                Assert.Contains("можно удалить", stale);
                // A pending file rename outranks the stale marker, so the state goes back to
                // Pending even though the marker is still old.
                machine.Key(@"HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations", new[] { @"\??\C:\a.tmp", "" });
                string renames = Machine.Scan("--diagnose");
                Assert.Equal("Pending", State(renames));
                Assert.Contains("PendingFileRenameOperations", renames);
            }
        }

        [Fact]
        public void RepairBacksUpAndDeletesOnlyTheStaleMarker()
        {
            using (var machine = StaleMarker())
            {
                var report = machine.Run("diagnose")[0];
                Assert.Equal("True", Engine.Field(report, "Ready"));
                machine.Run("repair", long.Parse(Engine.Field(report, "Stamp")));
                Assert.False(machine.Exists(Marker));
                // Only the marker key is removed; its parent key must survive.
                Assert.True(machine.Exists(Path.GetDirectoryName(Marker)));
                string backup = machine.Log.Single(line => line.StartsWith("Резервная копия маркера: ")).Split(new[] { ": " }, 2, StringSplitOptions.None)[1];
                Assert.Contains(@"[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired]", File.ReadAllText(machine.Local(backup)));
                Assert.Equal("Absent", Engine.Field(machine.Run("diagnose")[0], "State"));
            }
        }

        [Fact]
        public void RepairWithAnotherStampIsRefusedAndTheMarkerStays()
        {
            using (var machine = StaleMarker())
            {
                long stamp = long.Parse(Engine.Field(machine.Run("diagnose")[0], "Stamp"));
                // A stamp that differs from the diagnosed one must make repair refuse, and the
                // marker must stay in place.
                var error = Assert.ThrowsAny<Exception>(() => machine.Run("repair", stamp + 1));
                Assert.Contains("Маркер изменился", error.Message);
                Assert.True(machine.Exists(Marker));
            }
        }
    }
}
