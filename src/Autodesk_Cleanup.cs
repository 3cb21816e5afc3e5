/*
 * Runs in one of three ways, chosen by the command line. A single scan flag prints tab-separated
 * rows from Engine.Run to standard output. An elevated call, carrying the marker, the user's SID
 * and an operation, is accepted only when Engine.Admin is true and the SID matches Engine.Sid.
 * Otherwise the window opens in home mode. LicenseTransfer carries a license file's bytes to
 * another process through a named shared-memory mapping. The sender must keep its LicenseTransfer
 * undisposed until Receive has read the mapping.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace CleanupApp {
    internal static class Program {
        /// <summary>
        /// Exit codes are 0 on success, 1 when a scan throws, and 2 for rejected arguments or
        /// Base64 that fails to decode.
        /// </summary>
        [STAThread] private static int Main(string[] args) {
            if (Environment.SystemDirectory.Length > 0) Directory.SetCurrentDirectory(Environment.SystemDirectory);
            // Pin this process to %WINDIR%\System32 and reset PSModulePath
            // to the system module folder, so that a per-user module path
            // is not inherited when running elevated.
            string winDir = Environment.GetFolderPath(
                Environment.SpecialFolder.Windows);
            Environment.SetEnvironmentVariable("PSModulePath",
                Path.Combine(winDir, @"System32\WindowsPowerShell\v1.0\Modules"));
            // Scan flags are honoured only as the sole argument and are checked before any
            // elevation rules, so this path never requires admin rights.
            if (args.Length == 1 && (args[0] == "--preview"
                    || args[0] == "--diagnose" || args[0] == "--licensing")) {
                try {
                    // UTF-8 without a byte-order mark keeps the first row free of stray leading
                    // bytes. AutoFlush makes each row reach a reading process as soon as it is
                    // written.
                    var utf8 = new UTF8Encoding(false);
                    Console.SetOut(new StreamWriter(
                        Console.OpenStandardOutput(), utf8) { AutoFlush = true });
                    Console.SetError(new StreamWriter(
                        Console.OpenStandardError(), utf8) { AutoFlush = true });
                    string scan = args[0] == "--preview" ? "preview"
                        : args[0] == "--diagnose" ? "diagnose" : "license-inventory";
                    // Progress and error text goes to standard error through the callback, which
                    // leaves standard output holding only data rows.
                    var rows = Engine.Run(scan, null, Console.Error.WriteLine);
                    // The column list sets the order of Engine.Field values on each line. A
                    // preview row therefore becomes four values, Phase, Kind, Name and Target,
                    // joined by tabs.
                    string[] fields = scan == "preview"
                        ? new[] { "Phase", "Kind", "Name", "Target" }
                        : scan == "diagnose"
                            ? new[] { "State", "Message" }
                            : new[] { "Component", "Name", "State", "Target", "Issue" };
                    foreach (var row in rows)
                        Console.WriteLine(string.Join("\t",
                            fields.Select(f => Engine.Field(row, f))));
                    // Only the license inventory prints a line when nothing is found; the other
                    // scans print nothing on empty results.
                    if (scan == "license-inventory" && rows.Length == 0)
                        Console.WriteLine("Компоненты и сетевые службы Autodesk NLM / ALS не обнаружены.");
                    return 0;
                } catch (Exception error) {
                    Console.Error.WriteLine(error.Message);
                    return 1;
                }
            }
            string mode = "home";
            string serviceName = "", serviceTarget = "";
            if (args.Length != 0) {
                // Each operation fixes the argument count. An action needs exactly 3 arguments,
                // Start/Stop/Restart needs 5, and lmtools or first-start-nlm needs 4. Any other
                // count fails every test.
                bool actionArgs = args.Length == 3 && new[] {
                    "cleanup", "repair", "remove-nlm", "remove-all",
                    "install-nlm", "install-als" }.Contains(args[2]);
                bool serviceArgs = args.Length == 5 && new[] {
                    "Start", "Stop", "Restart" }.Contains(args[2]);
                bool lmtoolsArgs = args.Length == 4 && args[2] == "lmtools";
                bool firstStartArgs = args.Length == 4 && args[2] == "first-start-nlm";
                // A wrong count, a missing marker, a process without admin rights or a SID
                // belonging to another account all end with the same message and return 2.
                if (!(actionArgs || serviceArgs || lmtoolsArgs || firstStartArgs)
                        || args[0] != "--elevated"
                        || !Engine.Admin || args[1] != Engine.Sid) {
                    MessageBox.Show(
                        "Запустите утилиту от своего имени. Для системного этапа подтвердите повышение прав той же учётной записи.",
                        "Autodesk Cleanup");
                    return 2;
                }
                mode = args[2];
                // For first-start-nlm the fourth argument is stored exactly as given, without
                // Base64 decoding.
                if (firstStartArgs) serviceTarget = args[3];
                if (serviceArgs || lmtoolsArgs) {
                    // Operation values arrive Base64-encoded after the
                    // elevation marker, the user's SID and the operation name.
                    try {
                        // For service operations args[3] fills serviceName and args[4] fills
                        // serviceTarget; for lmtools args[3] fills serviceTarget. Only invalid
                        // Base64 is rejected, since bytes that are not valid UTF-8 are replaced
                        // rather than raising an error.
                        if (serviceArgs) serviceName = Encoding.UTF8.GetString(
                            Convert.FromBase64String(args[3]));
                        serviceTarget = Encoding.UTF8.GetString(Convert.FromBase64String(
                            args[serviceArgs ? 4 : 3]));
                    } catch (FormatException) { return 2; }
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // In home mode both values stay empty strings.
            Application.Run(new MainWindow(mode, serviceName, serviceTarget));
            return 0;
        }
    }

    /// <summary>
    /// One-shot transfer for the NLM license file. Its bytes travel through a
    /// non-inheritable named mapping that grants access to the current user's
    /// SID; the ticket carries the mapping id, the length and a SHA-256 digest.
    /// </summary>
    internal sealed class LicenseTransfer : IDisposable {
        /// <summary>
        /// The cap is 2,097,152 bytes and is checked both when the file is read and when a ticket
        /// is received.
        /// </summary>
        private const int Limit = 2 * 1024 * 1024;
        private const string Prefix = @"Local\AlreTo-Nlm-License-";
        private readonly System.IO.MemoryMappedFiles.MemoryMappedFile map;
        internal readonly string Ticket;

        /// <summary>
        /// The result is 64 uppercase hex characters once BitConverter's dashes are removed.
        /// Receive compares it ordinally, so a lowercase digest in a ticket never matches.
        /// </summary>
        private static string Digest(byte[] bytes) {
            using (var h = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(bytes))
                    .Replace("-", "");
        }
        private static void ValidateLength(long length) {
            if (length <= 0 || length > Limit)
                throw new InvalidDataException(
                    "Выберите непустой файл сетевой лицензии Autodesk размером до 2 МБ.");
        }
        /// <summary>
        /// The extension test looks only at the name. The length is checked before reading, which
        /// keeps the cast to int within range.
        /// </summary>
        internal static byte[] ReadFile(string path) {
            string extension = Path.GetExtension(path);
            if (!string.Equals(extension, ".lic", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(extension, ".dat", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Выберите файл сетевой лицензии Autodesk с расширением .lic или .dat.");
            using (var source = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                ValidateLength(source.Length);
                using (var reader = new BinaryReader(source))
                    return reader.ReadBytes((int)source.Length);
            }
        }
        /// <summary>
        /// A 1500-byte file gives a ticket of the form "&lt;32 hex id&gt;.1500.&lt;64 hex
        /// digest&gt;". Invariant culture keeps the length free of digit grouping.
        /// </summary>
        internal LicenseTransfer(byte[] bytes) {
            ValidateLength(bytes.Length);
            string id = Guid.NewGuid().ToString("N");
            Ticket = id + "." + bytes.Length.ToString(
                System.Globalization.CultureInfo.InvariantCulture) + "." + Digest(bytes);
            // The only access rule added grants the current user's SID full control, so an
            // elevated process running as the same account can open the mapping.
            var security = new System.IO.MemoryMappedFiles.MemoryMappedFileSecurity();
            using (var identity = WindowsIdentity.GetCurrent())
                security.AddAccessRule(new System.Security.AccessControl.AccessRule<
                    System.IO.MemoryMappedFiles.MemoryMappedFileRights>(identity.User,
                    System.IO.MemoryMappedFiles.MemoryMappedFileRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));
            // A fresh GUID in the name means CreateNew throws only if that name already exists.
            // The handle is not inherited by child processes.
            map = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateNew(Prefix + id,
                bytes.Length, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.ReadWrite,
                System.IO.MemoryMappedFiles.MemoryMappedFileOptions.None, security,
                HandleInheritability.None);
            // The constructor throws before the caller receives an object, so the mapping must be
            // released here or its handle would stay open.
            try {
                using (var view = map.CreateViewStream(0, bytes.Length,
                        System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Write))
                    view.Write(bytes, 0, bytes.Length);
            } catch {
                map.Dispose();
                throw;
            }
        }
        internal static byte[] Receive(string ticket) {
            string[] parts = ticket.Split('.');
            Guid id;
            int length;
            // A ticket must have three parts: a GUID in N format, a length written only as plain
            // digits with no sign or spaces, and a 64-character digest.
            if (parts.Length != 3 || !Guid.TryParseExact(parts[0], "N", out id)
                    || !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out length)
                    || parts[2].Length != 64)
                throw new InvalidDataException(
                    "Не удалось получить выбранную лицензию. Повторите первый запуск.");
            // The length comes from the command line, so the 2 MB cap is enforced again before
            // mapping a view.
            ValidateLength(length);
            // Opening by name succeeds only while some process still holds the mapping open, which
            // is normally the sender's undisposed LicenseTransfer.
            using (var map = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(
                    Prefix + id.ToString("N"), System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read))
            using (var view = map.CreateViewStream(0, length,
                    System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read))
            using (var reader = new BinaryReader(view)) {
                byte[] bytes = reader.ReadBytes(length);
                // A short read or a digest mismatch rejects the bytes, so a changed mapping or a
                // wrong ticket never yields data.
                if (bytes.Length != length || !string.Equals(Digest(bytes), parts[2],
                        StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "Выбранная лицензия изменилась. Выберите файл повторно.");
                return bytes;
            }
        }
        public void Dispose() { map.Dispose(); }
    }
}
