/*
 * Tests of the NLM and ALS licensing operations on a fake machine. Helpers install the NLM
 * product, optionally ALS with its uninstaller and service, and an lmgrd server service. Each test
 * then calls an operation through Machine.Run, with a string or Hashtable argument, and checks the
 * keys, files and service states left behind. Several tests check refusals: a package or program
 * whose signed hash no longer matches, a removal or service action whose targets differ from the
 * current inventory, and a licence without a SERVER line. The inventory comes from the built
 * executable's scan output or from license-inventory rows, whose Component and SelectionId fields
 * feed the removal tests. The last test calls LicenseTransfer directly with bad files and tickets.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CleanupApp.Tests
{
    public class LicensingTests
    {
        const string Nlm = @"C:\Program Files\Autodesk\Network License Manager\";
        const string AlsKey = @"HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\AdskLicensing";
        /// <summary>
        /// The signer subject that Machine.Sign records for the bundled package.
        /// </summary>
        const string Vendor = "CN=Autodesk, Inc., O=Autodesk, Inc., C=US";
        /// <summary>
        /// A network licence with SERVER, VENDOR and INCREMENT lines; the first-start test
        /// contrasts it with licence bytes that lack the SERVER line.
        /// </summary>
        const string NetworkLicense = "SERVER license-host 0123456789AB 27000\nVENDOR adskflex port=2080\nINCREMENT 87654ACD_2025_0F adskflex 1.000 permanent 5\n";

        /// <summary>NLM installed with lmgrd.exe, and optionally ALS with its uninstaller and its service.</summary>
        static Machine Installed(bool als = false)
        {
            var machine = new Machine();
            machine.Key(Machine.Uninstall + "{NLM-1}", "DisplayName", "Autodesk Network License Manager", "Publisher", "Autodesk",
                "WindowsInstaller", 1, "InstallLocation", Nlm.TrimEnd('\\'));
            machine.File(Nlm + "lmgrd.exe", "#!/bin/sh\n", true);
            if (!als) return machine;
            const string folder = @"C:\Program Files (x86)\Common Files\Autodesk Shared\AdskLicensing\";
            machine.Key(AlsKey, "DisplayName", "Autodesk Licensing Service", "Publisher", "Autodesk", "InstallLocation", folder.TrimEnd('\\'),
                "UninstallString", "\"" + folder + "uninstall.exe\" --mode unattended");
            // The ALS uninstaller deletes the folder of the ALS uninstall key, so a run of it
            // shows as AlsKey no longer existing.
            machine.File(folder + "uninstall.exe", "#!/bin/sh\nrm -rf \"" + machine.Local(AlsKey) + "\"\n", true);
            machine.File(folder + "AdskLicensingService.exe", "", true);
            machine.Service("AdskLicensingService", "\"" + folder + "AdskLicensingService.exe\"", "Running");
            return machine;
        }

        /// <summary>
        /// Adds the lmgrd service FlexSvc in the given state, with its -c argument pointing at
        /// server.lic, which holds NetworkLicense.
        /// </summary>
        static void Server(Machine machine, string state)
        {
            machine.File(Nlm + "server.lic", NetworkLicense);
            machine.Service("FlexSvc", "\"" + Nlm + "lmgrd.exe\" -c \"" + Nlm + "server.lic\"", state);
        }

        /// <summary>
        /// Builds a Hashtable from alternating names and values: Table("Mode", "NLM", "Targets", t)
        /// gives Mode = NLM and Targets = t. An odd count makes the last lookup read past the array
        /// and throw.
        /// </summary>
        static Hashtable Table(params object[] namesAndValues)
        {
            var table = new Hashtable();
            for (int i = 0; i < namesAndValues.Length; i += 2) table[namesAndValues[i]] = namesAndValues[i + 1];
            return table;
        }

        /// <summary>
        /// Runs license-inventory anew on each call, so the result reflects the machine as it is
        /// now. It returns the SelectionId of every row whose Component equals the given one.
        /// </summary>
        static string[] Selection(Machine machine, string component)
        {
            return machine.Run("license-inventory").Where(row => Engine.Field(row, "Component") == component).Select(row => Engine.Field(row, "SelectionId")).ToArray();
        }

        [Fact]
        public void InventoryListsProductsAndServices()
        {
            // An empty machine makes the scan print only the not-found message.
            using (new Machine())
                Assert.Equal("Компоненты и сетевые службы Autodesk NLM / ALS не обнаружены.\n", Machine.Scan("--licensing"));
            using (var machine = Installed(als: true))
            {
                // A stopped service whose command line has an unquoted path with spaces and whose
                // lmgrd.exe does not exist.
                machine.Service("OldFlex", @"C:\Program Files\Old NLM\lmgrd.exe -c C:\old.lic", "Stopped");
                // Tab-separated columns line up with the Component, Name, State, Target and Issue
                // fields of license-inventory. The products come first. OldFlex then appears
                // twice: as an NLM row named after its display name, and as a service row with an
                // empty Component and the missing-lmgrd issue. Its target is cut after lmgrd.exe,
                // so the -c part is not taken as part of the path.
                Assert.Equal(new[] {
                    "NLM\tAutodesk Network License Manager\t\t" + Nlm.TrimEnd('\\') + "\t",
                    "ALS\tAutodesk Licensing Service\t\tC:\\Program Files (x86)\\Common Files\\Autodesk Shared\\AdskLicensing\t",
                    "NLM\tOldFlex server\t\tC:\\Program Files\\Old NLM\\lmgrd.exe\t",
                    "\tOldFlex\tStopped\tC:\\Program Files\\Old NLM\\lmgrd.exe\tНе найден lmgrd.exe." },
                    Machine.Scan("--licensing").TrimEnd('\n').Split('\n'));
            }
        }

        [Fact]
        public void BundledNlmInstallsAndIsListedAsInstalled_ChangedInstallerIsRefused()
        {
            // The bundled package is looked for in Bundle\NLM beside the executable under test, so
            // the test creates it there and deletes the whole Bundle folder afterwards.
            string bundle = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Bundle", "NLM");
            string package = Path.Combine(bundle, "nlm.msi");
            Directory.CreateDirectory(bundle);
            try
            {
                using (var machine = new Machine())
                {
                    // The package is written as JSON with a product code, uninstall values and two
                    // files to place under InstallLocation.
                    File.WriteAllText(package, "{\"ProductCode\":\"{NLM-2}\",\"Values\":{\"DisplayName\":\"Autodesk Network License Manager\",\"Publisher\":\"Autodesk\"," +
                        "\"InstallLocation\":" + Machine.Json(Nlm.TrimEnd('\\')) + "},\"Files\":{\"lmgrd.exe\":\"#!/bin/sh\\n\",\"lmtools.exe\":\"#!/bin/sh\\n\"}}");
                    Machine.Sign(package, Vendor);
                    // Appending one space after signing leaves the recorded SHA-256 stale. The
                    // install must then fail with HashMismatch and leave nothing installed.
                    File.AppendAllText(package, " ");
                    var error = Assert.ThrowsAny<Exception>(() => machine.Run("license-install", "NLM"));
                    Assert.Contains("HashMismatch", error.Message);
                    Assert.Empty(Selection(machine, "NLM"));

                    // Signing again records the hash of the changed file, after which the install
                    // goes through.
                    Machine.Sign(package, Vendor);
                    PSObject[] messages = machine.Run("license-install", "NLM");
                    Assert.Equal("NLM установлен.", messages.Last().ToString());
                    Assert.Equal(new[] { "{NLM-2}" }, Selection(machine, "NLM"));
                    Assert.True(machine.Exists(Nlm + "lmgrd.exe"));
                }
            }
            finally { Directory.Delete(Path.GetDirectoryName(bundle), true); }
        }

        [Fact]
        public void RemovingNlmOnlyLeavesAls()
        {
            using (var machine = Installed(als: true))
            {
                Server(machine, "Running");
                // The NLM selection holds the product code and the server service, prefixed with
                // service:.
                string[] targets = Selection(machine, "NLM");
                Assert.Equal(new[] { "{NLM-1}", "service:FlexSvc" }, targets);
                // Mode NLM with exactly the current targets removes the product, its folder and
                // the server service, while the ALS key and service stay.
                machine.Run("license-remove", Table("Mode", "NLM", "Targets", targets));
                Assert.False(machine.Exists(Machine.Uninstall + "{NLM-1}"));
                Assert.False(machine.Exists(Nlm));
                Assert.Null(machine.ServiceState("FlexSvc"));
                Assert.True(machine.Exists(AlsKey));
                Assert.Equal("Running", machine.ServiceState("AdskLicensingService"));
            }
        }

        [Fact]
        public void RemovalWhoseTargetsNoLongerMatchIsRefused()
        {
            using (var machine = Installed(als: true))
            {
                // The targets name only the NLM product while Mode asks for both, and the
                // inventory also holds ALS. The removal is refused and neither component is
                // touched.
                var error = Assert.ThrowsAny<Exception>(() => machine.Run("license-remove", Table("Mode", "ALS+NLM", "Targets", new[] { "{NLM-1}" })));
                Assert.Contains("Состав компонентов изменился", error.Message);
                Assert.True(machine.Exists(Machine.Uninstall + "{NLM-1}"));
                Assert.True(machine.Exists(AlsKey));
            }
        }

        [Fact]
        public void StoppedServerIsListedAndStartRunsIt()
        {
            using (var machine = Installed())
            {
                Server(machine, "Stopped");
                // With only NLM installed, the server row is the single row with an empty
                // Component.
                PSObject server = machine.Run("license-inventory").Single(row => Engine.Field(row, "Component") == "");
                Assert.Equal("Stopped", Engine.Field(server, "State"));
                Assert.Equal("", Engine.Field(server, "Issue"));
                // The target is sent in upper case, so the match against the service's current
                // target is expected to ignore case.
                machine.Run("license-service", Table("Name", "FlexSvc", "Target", Engine.Field(server, "Target").ToUpperInvariant(), "Action", "Start"));
                Assert.Equal("Running", machine.ServiceState("FlexSvc"));
            }
        }

        [Fact]
        public void ServerWhoseTargetNoLongerMatchesIsRefused()
        {
            using (var machine = Installed())
            {
                Server(machine, "Running");
                // A target other than FlexSvc's lmgrd.exe makes the Stop refused, and the service
                // keeps running.
                var error = Assert.ThrowsAny<Exception>(() => machine.Run("license-service", Table("Name", "FlexSvc", "Target", @"C:\Other\lmgrd.exe", "Action", "Stop")));
                Assert.Contains("изменилась", error.Message);
                Assert.Equal("Running", machine.ServiceState("FlexSvc"));
            }
        }

        [Fact]
        public void FirstStartRefusesALicenceWithoutServerLineThenRunsTheServerFromTheFoundLicence()
        {
            using (var machine = Installed())
            {
                // Licence bytes without a SERVER line are refused before any server service is
                // created.
                var error = Assert.ThrowsAny<Exception>(() => machine.Run("first-start-nlm", Table("Bytes", Encoding.ASCII.GetBytes("FEATURE x adskflex\nVENDOR adskflex\n"))));
                Assert.Contains("SERVER", error.Message);
                Assert.Null(machine.ServiceState("AdskNlmServer"));

                machine.File(@"C:\Users\User\Downloads\network.lic", NetworkLicense);
                // The licence placed in Downloads is found, and its path comes back in host form,
                // as Machine.Local gives it.
                PSObject[] found = machine.Run("first-start-license");
                Assert.Equal(machine.Local(@"C:\Users\User\Downloads\network.lic"), Assert.Single(found).ToString());
                // Passing that path, instead of bytes, creates and starts AdskNlmServer with the
                // licence copied to adsk_server.lic in the NLM folder.
                machine.Run("first-start-nlm", Table("Path", found[0].ToString()));
                Assert.Equal("Running", machine.ServiceState("AdskNlmServer"));
                Assert.Equal(NetworkLicense, File.ReadAllText(machine.Local(Nlm + "adsk_server.lic")));
                PSObject server = machine.Run("license-inventory").Single(row => Engine.Field(row, "Name") == "AdskNlmServer");
                Assert.Equal("", Engine.Field(server, "Issue"));
            }
        }

        [Fact]
        public void LmtoolsStartsWhenSignedAndIsRefusedOnceChanged()
        {
            using (var machine = Installed())
            {
                // The script leaves a marker file in the machine root, which shows that it ran.
                machine.File(Nlm + "lmtools.exe", "#!/bin/sh\ntouch \"$WINDOWS_MACHINE/lmtools-ran\"\n", true);
                // Signed with a Flexera subject rather than Vendor.
                Machine.Sign(machine.Local(Nlm + "lmtools.exe"), "CN=Flexera Software LLC, O=Flexera Software LLC, C=US");
                string path = Assert.Single(machine.Run("lmtools-path")).ToString();
                // lmtools is given the path that lmtools-path returned, and its last message is
                // the closing notice.
                Assert.Equal("LMTOOLS закрыта.", machine.Run("lmtools", path).Last().ToString());
                Assert.True(File.Exists(Path.Combine(machine.Root, "lmtools-ran")));

                // Changing the program after signing makes the next start fail with HashMismatch,
                // even with an empty path argument.
                File.AppendAllText(machine.Local(Nlm + "lmtools.exe"), "# changed\n");
                var error = Assert.ThrowsAny<Exception>(() => machine.Run("lmtools", ""));
                Assert.Contains("HashMismatch", error.Message);
            }
        }

        [Fact]
        public void LicenseTransferRefusesBadFilesAndMalformedTickets()
        {
            string folder = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(Path.Combine(folder, "network.txt"), NetworkLicense);
                File.WriteAllText(Path.Combine(folder, "empty.lic"), "");
                // One byte over 2 MiB: 2 * 1024 * 1024 + 1 = 2097153 bytes.
                File.WriteAllBytes(Path.Combine(folder, "large.dat"), new byte[2 * 1024 * 1024 + 1]);
                // The same licence as network.txt but with an upper-case .LIC extension, which
                // ReadFile is expected to accept, unlike the .txt, empty and oversized files.
                File.WriteAllText(Path.Combine(folder, "network.LIC"), NetworkLicense);
                foreach (string name in new[] { "network.txt", "empty.lic", "large.dat" })
                    Assert.Throws<InvalidDataException>(() => LicenseTransfer.ReadFile(Path.Combine(folder, name)));
                Assert.Equal(NetworkLicense, Encoding.ASCII.GetString(LicenseTransfer.ReadFile(Path.Combine(folder, "network.LIC"))));
                // Each ticket below breaks the id.number.digest shape in one way: it is empty,
                // lacks the digest, has a signed number, has an id that is not a GUID, has a
                // 65-character digest, or has a zero number.
                string digest = new string('A', 64), id = Guid.NewGuid().ToString("N");
                foreach (string ticket in new[] { "", id + ".10", id + ".+10." + digest, "not-a-guid.10." + digest, id + ".10." + digest + "0", id + ".0." + digest })
                    Assert.Throws<InvalidDataException>(() => LicenseTransfer.Receive(ticket));
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
