/*
 * Tests of the cleanup run against a fake Windows machine. Each test builds a Machine in a
 * temporary folder and fills it with uninstall keys, files and services. It then either runs the
 * built executable through Machine.Scan and parses the tab-separated preview, or calls Engine.Run
 * through Machine.Run and checks what is left. The stage tests feed the rows of a "preview" run
 * back in as the plan, so the plan comes from the same machine it is applied to. The last test
 * holds one run inside its message callback to check that a second change is refused while the
 * first still runs.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CleanupApp.Tests
{
    public class CleanupTests
    {
        /// <summary>
        /// An HKCU path, which Machine.Local maps under HKU and Machine.Sid, so this product
        /// belongs to the current user of the fake machine.
        /// </summary>
        const string UserUninstall = @"HKCU:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ViewerUser";
        const string Nlm = @"C:\Program Files\Autodesk\Network License Manager\";

        /// <summary>A machine-wide MSI product with a service, a per-user product, a running NLM server and a leftover folder.</summary>
        static Machine Layout()
        {
            var machine = new Machine();
            // WindowsInstaller 1 marks the product as an MSI package. InstallLocation ties
            // agent.exe and the FusionAgent service below to it.
            machine.Key(Machine.Uninstall + "{F1}", "DisplayName", "Autodesk Fusion", "Publisher", "Autodesk, Inc.", "WindowsInstaller", 1,
                "InstallLocation", @"C:\Program Files\Autodesk\Fusion");
            machine.File(@"C:\Program Files\Autodesk\Fusion\agent.exe", "", true);
            machine.Service("FusionAgent", @"C:\Program Files\Autodesk\Fusion\agent.exe /service", "Running");
            machine.Key(UserUninstall, "DisplayName", "Autodesk Viewer", "Publisher", "Autodesk",
                "QuietUninstallString", @"""C:\Users\User\AppData\Local\Autodesk\Viewer\uninstall.exe"" /S");
            // The uninstaller is a shell script that deletes the folder of its own uninstall key,
            // so a successful uninstall shows as that key no longer existing.
            machine.File(@"C:\Users\User\AppData\Local\Autodesk\Viewer\uninstall.exe",
                "#!/bin/sh\nrm -rf \"" + machine.Local(UserUninstall) + "\"\n", true);
            machine.File(Nlm + "lmgrd.exe", "", true);
            // The service command line names lmgrd.exe and a licence file after -c. The preview
            // test expects this to appear as an NlmStop row whose target is lmgrd.exe.
            machine.Service("FlexSvc", "\"" + Nlm + "lmgrd.exe\" -c \"" + Nlm + "server.lic\"", "Running");
            machine.File(Nlm + "server.lic", "SERVER");
            machine.File(@"C:\ProgramData\Autodesk\cache.dat", "x");
            return machine;
        }

        [Fact]
        public void PreviewListsThePlanInItsPhasesAndKinds()
        {
            using (var machine = Layout())
            {
                // A product under a SID other than Machine.Sid, expected to appear as
                // ProductOtherUser with HKU\ plus that SID as its target.
                machine.Key(@"HKU:\S-1-5-21-1000-1000-1000-2002\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Other",
                    "DisplayName", "Autodesk Revit", "Publisher", "Autodesk");
                // Each preview line is split on tabs: r[0] is the phase number, r[1] the kind,
                // r[2] the name and r[3] the target.
                var rows = Machine.Scan("--preview").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToArray();
                // Assert.Equal compares sequences in order, so this also checks that rows come
                // sorted by phase. Distinct keeps the first of repeated pairs, so several rows of
                // one kind in one phase count once.
                Assert.Equal(new[] { "15 ProductOtherUser", "15 ProductUser", "20 Product", "50 NlmStop", "55 Service", "70 Folder", "92 Folder", "99 DiskCheck" },
                    rows.Select(r => r[0] + " " + r[1]).Distinct());
                Assert.Contains(rows, r => r[1] == "ProductOtherUser" && r[2] == "Autodesk Revit" && r[3] == @"HKU\S-1-5-21-1000-1000-1000-2002");
                Assert.Contains(rows, r => r[1] == "NlmStop" && r[3] == Nlm + "lmgrd.exe");
            }
        }

        [Fact]
        public void SystemStageRemovesProductServiceAndLeftoversButNotThePerUserProduct()
        {
            using (var machine = Layout())
            {
                PSObject[] plan = machine.Run("preview");
                PSObject[] results = machine.Run("system", plan);
                // The system stage is expected to give one result per plan row, except the rows in
                // phase 15, which are the per-user products.
                Assert.Equal(plan.Count(row => Engine.Phase(row) != 15), results.Length);
                Assert.False(machine.Exists(Machine.Uninstall + "{F1}"));
                Assert.False(machine.Exists(@"C:\Program Files\Autodesk"));
                Assert.False(machine.Exists(@"C:\ProgramData\Autodesk"));
                // FusionAgent belongs to the removed product, so its service record is gone.
                // FlexSvc, the NLM server, is only stopped.
                Assert.Null(machine.ServiceState("FusionAgent"));
                Assert.Equal("Stopped", machine.ServiceState("FlexSvc"));
                Assert.True(machine.Exists(UserUninstall));
                // The first log line names the log file in the machine's Windows-style path form,
                // so Local maps it to the real file before reading.
                Assert.StartsWith("Журнал: ", machine.Log[0]);
                string log = System.IO.File.ReadAllText(machine.Local(machine.Log[0].Substring("Журнал: ".Length)));
                Assert.Contains("→ Autodesk Fusion", log);
                Assert.Contains("found no problems", log);
            }
        }

        [Fact]
        public void UserStageRemovesOnlyThePerUserProduct()
        {
            using (var machine = Layout())
            {
                PSObject[] results = machine.Run("user", machine.Run("preview"));
                Assert.Equal(new[] { "Autodesk Viewer" }, results.Select(row => Engine.Field(row, "Name")));
                Assert.False(machine.Exists(UserUninstall));
                Assert.True(machine.Exists(Machine.Uninstall + "{F1}"));
                Assert.Equal("Running", machine.ServiceState("FlexSvc"));
            }
        }

        [Fact]
        public void FailingUninstallerBecomesAWarningAndTheNextStepRuns()
        {
            using (var machine = new Machine())
            {
                machine.Key(Machine.Uninstall + "Broken", "DisplayName", "Autodesk Broken", "Publisher", "Autodesk",
                    "UninstallString", @"C:\Program Files\Autodesk\Broken\uninstall.exe /quiet");
                // An uninstaller that always exits with code 1.
                machine.File(@"C:\Program Files\Autodesk\Broken\uninstall.exe", "#!/bin/sh\nexit 1\n", true);
                PSObject[] results = machine.Run("system", machine.Run("preview"));
                // The failure is reported in the result row and logged as a warning naming the
                // product and the exit code. The folder step after it still runs, and the
                // uninstall key stays.
                Assert.StartsWith("Ошибка", Engine.Field(results[0], "Result"));
                Assert.Contains(machine.Log, line => line.StartsWith("Внимание: Autodesk Broken") && line.Contains("кодом 1"));
                Assert.False(machine.Exists(@"C:\Program Files\Autodesk"));
                Assert.True(machine.Exists(Machine.Uninstall + "Broken"));
            }
        }

        [Fact]
        public void SecondChangeFailsAtOnceWhileOneHoldsTheGate()
        {
            using (var machine = new Machine())
            using (var entered = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // The first run calls Engine.Run directly with an empty plan and blocks in its
                // message callback. The entered event tells the test the run is under way, and
                // release lets it go on. The test expects the gate to stay held meanwhile.
                Task first = Task.Run(() => Engine.Run("system", new PSObject[0], message => { entered.Set(); release.Wait(); }));
                // The timeout turns a run that never reaches its callback into a failed assert
                // rather than a hang.
                Assert.True(entered.Wait(TimeSpan.FromSeconds(60)));
                // A second change through the Machine must throw at once instead of waiting for
                // the first run.
                var error = Assert.Throws<InvalidOperationException>(() => machine.Run("repair", 0L));
                Assert.Equal("Очистка уже выполняется в другом окне.", error.Message);
                // Releasing before waiting lets the first run finish; GetResult rethrows any
                // exception the first run ended with.
                release.Set();
                first.GetAwaiter().GetResult();
            }
        }
    }
}
