/*
 * A fake Windows machine for the tests, kept as plain files under a fresh temporary Root. Registry
 * keys are folders holding a .values JSON file, services are JSON files under Root/services, and
 * signatures are .signature files beside the signed file. Constructing a Machine points
 * WINDOWS_MACHINE at its Root, and the helpers write the layout through Local, which maps
 * Windows-style paths into Root. Run calls Engine.Run with Log.Add as the message callback, and
 * Scan runs the built executable under mono. Since the environment variable is process-wide, the
 * assembly attribute below makes the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CleanupApp.Tests
{
    /// <summary>
    /// A Windows machine of the stand-in in stubs/windows, laid out in a temporary folder that
    /// WINDOWS_MACHINE names while the test runs.
    /// </summary>
    internal sealed class Machine : IDisposable
    {
        /// <summary>
        /// The SID that Local maps HKCU to; any other SID under HKU belongs to another user.
        /// </summary>
        internal const string Sid = "S-1-5-21-1000-1000-1000-1001";
        internal const string Uninstall = @"HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid().ToString("N"));
        internal readonly List<string> Log = new List<string>();

        /// <summary>
        /// Sets the variable for the whole process. A later Machine replaces it, and Dispose does
        /// not clear it.
        /// </summary>
        internal Machine() { Environment.SetEnvironmentVariable("WINDOWS_MACHINE", Root); }

        /// <summary>The folder behind a path of the machine: C:\…, HKLM:\…, HKCU:\… or HKU:\….</summary>
        internal string Local(string path)
        {
            // Splits once on ":\". For example, HKCU:\SOFTWARE\X gives drive HKCU, mapped to HKU/
            // plus Sid, so the result is Root/HKU/S-1-5-21-1000-1000-1000-1001/SOFTWARE/X, while
            // C:\Program Files\A gives Root/C/Program Files/A. Forward slashes are turned into
            // backslashes first, and a path without ":\" lands directly under Root.
            string[] parts = path.Replace('/', '\\').Split(new[] { ":\\" }, 2, StringSplitOptions.None);
            string drive = parts[0] == "HKCU" ? "HKU/" + Sid : parts[0];
            return Path.Combine(Root, drive, parts.Length > 1 ? parts[1].Replace('\\', '/') : "");
        }

        /// <summary>
        /// Writes strings as JSON strings, escaping only backslashes and double quotes, and string
        /// arrays as JSON arrays; any other value goes through Convert.ToString, so 1 becomes 1.
        /// </summary>
        internal static string Json(object value)
        {
            if (value is string text) return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (value is string[] texts) return "[" + string.Join(",", texts.Select(Json)) + "]";
            return Convert.ToString(value);
        }

        internal void Key(string key, params object[] namesAndValues)
        {
            Directory.CreateDirectory(Local(key));
            // Elements are taken in pairs as name, then value; a trailing odd element is dropped
            // by the integer division. For example, Key(k, "DisplayName", "A", "WindowsInstaller",
            // 1) writes {"DisplayName":"A","WindowsInstaller":1}.
            var pairs = Enumerable.Range(0, namesAndValues.Length / 2).Select(i => Json(namesAndValues[2 * i]) + ":" + Json(namesAndValues[2 * i + 1]));
            System.IO.File.WriteAllText(Path.Combine(Local(key), ".values"), "{" + string.Join(",", pairs) + "}");
        }

        internal void File(string path, string text, bool executable = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(path)));
            System.IO.File.WriteAllText(Local(path), text);
            // chmod is awaited, so the file can be run as soon as File returns.
            if (executable) Process.Start("chmod", "+x \"" + Local(path) + "\"").WaitForExit();
        }

        internal void Service(string name, string pathName, string state, string startMode = "Auto")
        {
            Directory.CreateDirectory(Path.Combine(Root, "services"));
            // DisplayName is always the name plus " server", which is why inventory rows show
            // names such as OldFlex server.
            System.IO.File.WriteAllText(Path.Combine(Root, "services", name + ".json"), "{\"Name\":" + Json(name) + ",\"DisplayName\":" + Json(name + " server") +
                ",\"PathName\":" + Json(pathName) + ",\"State\":" + Json(state) + ",\"StartMode\":" + Json(startMode) + "}");
        }

        internal string ServiceState(string name)
        {
            string file = Path.Combine(Root, "services", name + ".json");
            // Takes the text after the first "State": key and returns what lies between the next
            // pair of quotes. A missing file means the service does not exist and gives null.
            return System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file).Split(new[] { "\"State\":" }, 2, StringSplitOptions.None)[1].Split('"')[1] : null;
        }

        /// <summary>A signer record of the stand-in: the subject and the file's SHA-256 as it is now.</summary>
        internal static void Sign(string file, string subject)
        {
            // The hash is upper-case hex without dashes, so any later change to the file leaves
            // the recorded hash stale.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                System.IO.File.WriteAllText(file + ".signature", subject + "\n" +
                    BitConverter.ToString(sha.ComputeHash(System.IO.File.ReadAllBytes(file))).Replace("-", "") + "\n");
        }

        internal bool Exists(string path) { return Directory.Exists(Local(path)) || System.IO.File.Exists(Local(path)); }

        /// <summary>
        /// Every message the operation reports is appended to Log as it arrives.
        /// </summary>
        internal PSObject[] Run(string operation, object argument = null) { return Engine.Run(operation, argument, Log.Add); }

        /// <summary>Runs the built CleanupApp.exe with one scan flag; returns its standard output, and fails on another exit code than 0.</summary>
        internal static string Scan(string flag)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CleanupApp.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + flag)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
            };
            using (var process = Process.Start(info))
            {
                // Standard error is read in the background while standard output is read to the
                // end, so neither pipe can fill up and stall the process.
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails the test with the collected standard error as its message.
                Assert.True(process.ExitCode == 0, errors.Result);
                return output;
            }
        }

        public void Dispose()
        {
            // Root is deleted recursively; an IOException there is swallowed rather than failing
            // the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
