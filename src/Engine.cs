/*
 * Runs the bundled PowerShell scripts for a named operation and returns their output objects. Run
 * maps the operation to a command and appends it to the scripts, which are loaded once. It invokes
 * them in a fresh PowerShell instance with the argument, the log callback and the executable's
 * directory. Operations that change the system first take a machine-wide mutex without waiting, so
 * a second run fails at once instead of queuing. A failed invocation or any error record becomes
 * an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CleanupApp
{
    internal static class Engine
    {
        /// <summary>
        /// Built on first access and reused by every later Run, so the resources are read only once
        /// per process.
        /// </summary>
        private static readonly Lazy<string> Code = new Lazy<string>(LoadCode);

        internal static bool Admin
        {
            get { using (WindowsIdentity id = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        internal static string Sid
        {
            get { using (WindowsIdentity id = WindowsIdentity.GetCurrent()) return id.User.Value; }
        }

        internal static string Field(PSObject row, string key)
        {
            PSPropertyInfo property = row.Properties[key];
            // A missing property yields an empty string rather than null.
            return property == null ? "" : Convert.ToString(property.Value);
        }

        internal static int Phase(PSObject row)
        {
            // Throws FormatException when Phase is missing (empty string) or not an integer.
            return int.Parse(Field(row, "Phase"));
        }

        private static string LoadCode()
        {
            StringBuilder sb = new StringBuilder();
            // Concatenated in this fixed order into one script, with a line break after each part.
            // A missing resource gives a null stream, which makes the StreamReader constructor
            // throw.
            foreach (string part in new[] { "Products", "System", "Residue", "Restart", "Core", "LicensingPackages", "LicensingServer" })
            {
                using (Stream stream = typeof(Engine).Assembly.GetManifestResourceStream(part + ".ps1"))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) sb.AppendLine(reader.ReadToEnd());
            }
            return sb.ToString();
        }

        internal static PSObject[] Run(string operation, object argument, Action<string> log)
        {
            string command;
            // Each command refers to $argument and $appDirectory, which the param block bound
            // below supplies. An unknown name throws before any mutex or runspace is created.
            switch (operation)
            {
                case "preview": command = "Get-CleanupPlan"; break;
                case "diagnose": command = "Get-RestartDiagnosis"; break;
                case "user": command = "Invoke-CleanupPlan -Steps $argument -UserOnly $true"; break;
                case "system": command = "Invoke-CleanupPlan -Steps $argument -UserOnly $false"; break;
                case "repair": command = "Invoke-RestartRepair -ExpectedStamp $argument"; break;
                // Package targets and then server rows are written to the same output, so the
                // returned array holds both kinds in that order.
                case "license-inventory": command =
                    "$servers = @(Get-AdskLicenseServers); " +
                    "Get-AdskLicensingPackageTargets -Mode 'ALS+NLM' -Servers $servers | Select-Object Name,Target,Component,Kind,SelectionId; " +
                    "$servers | Select-Object Name,Target,DisplayName,State,Issue"; break;
                case "license-install": command = "Invoke-AdskBundledInstall -Component $argument -AppDirectory $appDirectory"; break;
                // The argument must expose Mode and Targets, as license-service needs Name, Target
                // and Action.
                case "license-remove": command = "Invoke-AdskLicensingUninstall -Mode $argument.Mode -ExpectedTargets $argument.Targets"; break;
                case "license-service": command = "Invoke-AdskLicenseServer -Name $argument.Name -ExpectedTarget $argument.Target -Action $argument.Action"; break;
                case "first-start-license": command = "Get-AdskFirstStartLicense"; break;
                // The argument must support ContainsKey. Bytes takes precedence over Path when
                // both are present.
                case "first-start-nlm": command = "if ($argument.ContainsKey('Bytes')) { Invoke-AdskFirstStart -LicenseBytes $argument.Bytes } else { Invoke-AdskFirstStart -LicensePath $argument.Path }"; break;
                case "lmtools-path": command = "Get-AdskLmtoolsPath"; break;
                case "lmtools": command = "Start-AdskLmtools -ExpectedTarget $argument"; break;
                default: throw new ArgumentException("Неизвестная операция.");
            }

            // Only these state-changing operations take the gate. Preview, diagnose and the
            // inventory and path lookups run concurrently without it.
            bool exclusive = operation == "user" || operation == "system" || operation == "repair" ||
                operation == "license-install" || operation == "license-remove" || operation == "license-service" ||
                operation == "first-start-nlm" || operation == "lmtools";
            Mutex gate = exclusive ? new Mutex(false, @"Global\AlreTo-Autodesk-Cleanup-Run") : null;
            using (gate)
            {
                bool owned = false;
                try
                {
                    if (gate != null)
                    {
                        // WaitOne(0) returns immediately. An abandoned mutex still grants
                        // ownership, so it counts as acquired.
                        try { owned = gate.WaitOne(0); }
                        catch (AbandonedMutexException) { owned = true; }
                        if (!owned) throw new InvalidOperationException("Очистка уже выполняется в другом окне.");
                    }
                    using (PowerShell ps = PowerShell.Create())
                    {
                        ps.Streams.Warning.DataAdded += (sender, e) =>
                        {
                            if (log != null) log("Внимание: " + ps.Streams.Warning[e.Index].Message);
                        };
                        // The three AddArgument values bind positionally to the param block. Stop
                        // makes non-terminating script errors terminate, and $script:Notify hands
                        // the log delegate to the scripts.
                        ps.AddScript(
                            "param($argument,$progressCallback,$appDirectory)\n" +
                            "$ErrorActionPreference='Stop'\n" +
                            "$script:Notify=$progressCallback\n" +
                            Code.Value + "\n" + command)
                            .AddArgument(argument)
                            .AddArgument(log)
                            .AddArgument(Path.GetDirectoryName(Application.ExecutablePath));
                        PSObject[] output = ps.Invoke().ToArray();
                        // Both a failed state and a leftover error record discard the output and
                        // throw instead.
                        if (ps.InvocationStateInfo.State == PSInvocationState.Failed)
                            throw ps.InvocationStateInfo.Reason ?? new Exception("Ошибка выполнения.");
                        if (ps.Streams.Error.Count > 0) throw new InvalidOperationException(ps.Streams.Error[0].ToString());
                        return output;
                    }
                }
                finally
                {
                    // Released only when acquired, on the same thread, because ReleaseMutex throws
                    // for a non-owner.
                    if (owned) gate.ReleaseMutex();
                }
            }
        }
    }
}
