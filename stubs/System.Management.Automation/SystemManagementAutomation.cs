/*
 * Stand-in for Windows PowerShell's hosting API (System.Management.Automation), for running the
 * program where Windows PowerShell does not exist. It holds only the members that the program
 * calls. Invoke writes the composed script to a temporary file and hands it on to pwsh (the
 * PowerShell tool; the PWSH setting names it, else pwsh on PATH), after dot-sourcing the Windows
 * stand-in that the WINDOWS_STANDIN setting names. Arguments are passed as PowerShell literals
 * with their types; pwsh answers with one tagged line per output object, warning, error record,
 * callback message or terminating error, each read while the script runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    public enum PSInvocationState { NotStarted, Running, Stopping, Stopped, Completed, Failed, Disconnected }

    public sealed class PSInvocationStateInfo
    {
        public PSInvocationState State { get; internal set; }
        public Exception Reason { get; internal set; }
    }

    public sealed class DataAddedEventArgs : EventArgs
    {
        internal DataAddedEventArgs(int index) { Index = index; }
        public int Index { get; }
    }

    public class PSDataCollection<T> : Collection<T>
    {
        public event EventHandler<DataAddedEventArgs> DataAdded;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            DataAdded?.Invoke(this, new DataAddedEventArgs(index));
        }
    }

    public sealed class WarningRecord
    {
        internal WarningRecord(string message) { Message = message; }
        public string Message { get; }
    }

    public sealed class ErrorRecord
    {
        private readonly string message;
        internal ErrorRecord(string message) { this.message = message; }
        public override string ToString() { return message; }
    }

    public sealed class PSDataStreams
    {
        public PSDataCollection<WarningRecord> Warning { get; } = new PSDataCollection<WarningRecord>();
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; set; }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> members = new List<T>();
        internal void Add(T member) { members.Add(member); }
        internal int Count { get { return members.Count; } }
        public T this[string name]
        {
            get { return members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
        public IEnumerator<T> GetEnumerator() { return members.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class PSObject
    {
        internal PSObject(object baseObject) { BaseObject = baseObject; }
        internal object BaseObject { get; }
        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; } = new PSMemberInfoCollection<PSPropertyInfo>();
        public override string ToString()
        {
            if (BaseObject != null) return Convert.ToString(BaseObject, CultureInfo.InvariantCulture);
            return "@{" + string.Join("; ", Properties.Select(p => p.Name + "=" + p.Value)) + "}";
        }
    }

    public sealed class PowerShell : IDisposable
    {
        // Tagged lines start with a record separator, so that text that programs print is passed over.
        private const string Wrapper = @"
function __Text($text) { [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$text)) }
function __Emit($tag, $text) { [Console]::Out.WriteLine([char]30 + $tag + ' ' + (__Text $text)) }
function __Encode($v) {
    if ($null -eq $v) { return 'z' }
    if ($v -is [string]) { return 's' + (__Text $v) }
    if ($v -is [bool]) { return 'b' + [int]$v }
    if ($v -is [int]) { return ""i$v"" }
    if ($v -is [long]) { return ""l$v"" }
    if ($v -is [byte[]]) { return 'y' + [Convert]::ToBase64String($v) }
    if ($v -is [Collections.IDictionary]) { return 'h' + (@($v.Keys | ForEach-Object { (__Text $_) + ':' + (__Text (__Encode $v[$_])) }) -join ',') }
    if ($v -is [Collections.IList]) { return 'a' + (@($v | ForEach-Object { __Text (__Encode $_) }) -join ',') }
    if ($v -is [Management.Automation.PSCustomObject]) { return 'o' + (@($v.PSObject.Properties | ForEach-Object { (__Text $_.Name) + ':' + (__Text (__Encode $_.Value)) }) -join ',') }
    's' + (__Text $v.ToString())
}
";
        private readonly StringBuilder script = new StringBuilder();
        private readonly List<object> arguments = new List<object>();

        private PowerShell() { }

        public static PowerShell Create() { return new PowerShell(); }

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public PSInvocationStateInfo InvocationStateInfo { get; } = new PSInvocationStateInfo();

        public PowerShell AddScript(string text) { script.AppendLine(text); return this; }

        public PowerShell AddArgument(object value) { arguments.Add(value); return this; }

        /// <summary>
        /// Unlike the real Invoke, which runs in-process on the live objects, each call here starts
        /// a new pwsh process. Arguments reach the script as copies rebuilt from PowerShell
        /// literals. Results come back decoded: lists as object[], dictionaries as Hashtable,
        /// custom objects as PSObjects holding only properties, and other types as their strings.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            var output = new Collection<PSObject>();
            var callbacks = new List<Action<string>>();
            string folder = Path.Combine(Path.GetTempPath(), "sma-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string scriptPath = Path.Combine(folder, "script.ps1"), wrapperPath = Path.Combine(folder, "wrapper.ps1");
                File.WriteAllText(scriptPath, script.ToString(), new UTF8Encoding(true));
                var wrapper = new StringBuilder(Wrapper);
                string standIn = Environment.GetEnvironmentVariable("WINDOWS_STANDIN");
                if (Environment.OSVersion.Platform != PlatformID.Win32NT && !string.IsNullOrEmpty(standIn))
                    wrapper.AppendLine(". " + Quote(standIn));
                wrapper.AppendLine("try {");
                wrapper.Append("& " + Quote(scriptPath));
                foreach (object argument in arguments) wrapper.Append(" (" + Literal(argument, callbacks) + ")");
                wrapper.AppendLine(@" 3>&1 2>&1 | ForEach-Object {
    if ($_ -is [Management.Automation.WarningRecord]) { __Emit W $_.Message }
    elseif ($_ -is [Management.Automation.ErrorRecord]) { __Emit E $_ }
    else { __Emit O (__Encode $_) }
} } catch { __Emit F $_.Exception.Message }");
                File.WriteAllText(wrapperPath, wrapper.ToString(), new UTF8Encoding(true));
                InvocationStateInfo.State = PSInvocationState.Running;
                var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("PWSH") ?? "pwsh",
                    "-NoProfile -NonInteractive -File \"" + wrapperPath + "\"")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                    RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
                };
                using (Process process = Process.Start(info))
                {
                    process.StandardInput.Close();
                    var errors = new StringBuilder();
                    process.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
                    process.BeginErrorReadLine();
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        int space = line.IndexOf(' ');
                        if (line.Length < 3 || line[0] != (char)30 || space < 0) continue;
                        string tag = line.Substring(1, space - 1), text = Text(line.Substring(space + 1));
                        if (tag == "O") { object value = Decode(text); output.Add(value as PSObject ?? new PSObject(value)); }
                        else if (tag == "W") Streams.Warning.Add(new WarningRecord(text));
                        else if (tag == "E") Streams.Error.Add(new ErrorRecord(text));
                        else if (tag == "F") InvocationStateInfo.Reason = new Exception(text);
                        else if (tag[0] == 'N') callbacks[int.Parse(tag.Substring(1), CultureInfo.InvariantCulture)]?.Invoke(text);
                    }
                    process.WaitForExit();
                    // pwsh itself failed, as on a wrapper it could not read.
                    if (process.ExitCode != 0 && InvocationStateInfo.Reason == null)
                        lock (errors) InvocationStateInfo.Reason = new Exception(errors.ToString().Trim());
                }
            }
            finally
            {
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
            InvocationStateInfo.State = InvocationStateInfo.Reason == null ? PSInvocationState.Completed : PSInvocationState.Failed;
            // A terminating error is thrown as a plain Exception carrying only the message text,
            // where the real Invoke throws a RuntimeException or a subclass of it.
            if (InvocationStateInfo.Reason != null) throw InvocationStateInfo.Reason;
            return output;
        }

        /// <summary>
        /// Dispose does nothing here; the real one also closes the runspace the instance created.
        /// </summary>
        public void Dispose() { }

        private static string Quote(string text)
        {
            return "'" + Regex.Replace(text, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }

        /// <summary>A PowerShell expression that rebuilds the value with its type.</summary>
        private static string Literal(object value, List<Action<string>> callbacks)
        {
            switch (value)
            {
                case null: return "$null";
                case PSObject row when row.Properties.Count > 0:
                    return "[pscustomobject]@{" + string.Join(";", row.Properties.Select(p => Quote(p.Name) + "=(" + Literal(p.Value, callbacks) + ")")) + "}";
                case PSObject row: return Literal(row.BaseObject, callbacks);
                case string text: return Quote(text);
                case bool flag: return flag ? "$true" : "$false";
                case int number: return "[int]" + number.ToString(CultureInfo.InvariantCulture);
                case long number: return "[long]" + number.ToString(CultureInfo.InvariantCulture);
                case byte[] bytes: return "[Convert]::FromBase64String('" + Convert.ToBase64String(bytes) + "')";
                // A delegate argument becomes a script block that only emits a tagged line, so the
                // script goes on without waiting for the delegate to finish. The real class lets
                // the script call the delegate itself.
                case Action<string> callback:
                    callbacks.Add(callback);
                    return "{ param($message) __Emit N" + (callbacks.Count - 1) + " $message }";
                case IDictionary table:
                    return "@{" + string.Join(";", table.Keys.Cast<object>().Select(k => Quote(Convert.ToString(k, CultureInfo.InvariantCulture)) + "=(" + Literal(table[k], callbacks) + ")")) + "}";
                case string[] texts: return "[string[]]@(" + string.Join(",", texts.Select(Quote)) + ")";
                case IEnumerable items:
                    string[] parts = items.Cast<object>().Select(i => "(" + Literal(i, callbacks) + ")").ToArray();
                    return "@(" + (parts.Length == 1 ? "," : "") + string.Join(",", parts) + ")";
                default: return Quote(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        private static string Text(string base64) { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }

        /// <summary>Rebuilds a value that the wrapper's __Encode wrote.</summary>
        private static object Decode(string encoded)
        {
            string rest = encoded.Substring(1);
            string[] parts = rest.Length == 0 ? new string[0] : rest.Split(',');
            switch (encoded[0])
            {
                case 'z': return null;
                case 's': return Text(rest);
                case 'b': return rest == "1";
                case 'i': return int.Parse(rest, CultureInfo.InvariantCulture);
                case 'l': return long.Parse(rest, CultureInfo.InvariantCulture);
                case 'y': return Convert.FromBase64String(rest);
                case 'a': return parts.Select(p => Decode(Text(p))).ToArray();
                case 'h':
                    var table = new Hashtable();
                    foreach (string[] pair in parts.Select(p => p.Split(':'))) table[Text(pair[0])] = Decode(Text(pair[1]));
                    return table;
                default:
                    var row = new PSObject(null);
                    foreach (string[] pair in parts.Select(p => p.Split(':'))) row.Properties.Add(new PSPropertyInfo(Text(pair[0]), Decode(Text(pair[1]))));
                    return row;
            }
        }
    }
}
