using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SebWindowsClient.DiagnosticsUtils
{
    // Loads SEB's own .NET dependencies up front, so that a load blocked by a Windows
    // Application Control policy is logged in full and explained to the operator,
    // instead of surfacing later as an unexplained "could not load file or assembly".
    public static class AssemblyPreflight
    {
        // The assemblies SEB will not run without.
        private static readonly string[] CriticalAssemblies = new string[]
        {
            "Fleck", "Ionic.Zip", "Newtonsoft.Json", "SEBWindowsServiceContracts", "MetroFramework"
        };

        // The HRESULT of a load rejected by a Windows Application Control policy
        // (WDAC, AppLocker, Smart App Control).
        private const int ERROR_BLOCKED_BY_POLICY = unchecked((int)0x800711C7);

        public sealed class Result
        {
            // Rejected BY POLICY (0x800711C7, or policy wording in the message).
            public readonly List<string> Blocked = new List<string>();
            // Did not load for some other reason - corruption, a wrong version, or the file
            // genuinely not being there.
            public readonly List<string> Failed = new List<string>();

            public bool AnyProblem { get { return Blocked.Count > 0 || Failed.Count > 0; } }
            public bool PolicyBlocked { get { return Blocked.Count > 0; } }
        }

        // Tries to load every critical assembly by name and records which were blocked
        // by policy and which failed for another reason.
        public static Result Run()
        {
            var result = new Result();

            foreach (string name in CriticalAssemblies)
            {
                try
                {
                    Assembly.Load(name);
                }
                catch (Exception ex)
                {
                    if (IsPolicyBlock(ex))
                    {
                        result.Blocked.Add(name);
                        Logger.AddError(
                            "Assembly pre-flight: '" + name + "' is present but BLOCKED by a Windows Application Control policy (WDAC / AppLocker / Smart App Control). It is almost certainly unsigned or signed by a publisher the policy does not trust.",
                            null, ex, null);
                    }
                    else
                    {
                        result.Failed.Add(name);
                        Logger.AddError("Assembly pre-flight: '" + name + "' could not be loaded.", null, ex, null);
                    }
                }
            }

            if (!result.AnyProblem)
                Logger.AddInformation("Assembly pre-flight: all " + CriticalAssemblies.Length + " critical dependencies load on this machine.", null, null, null);

            return result;
        }

        // A policy block is recognised by the HRESULT of a load exception anywhere in the
        // chain, or failing that by the policy wording in a message.
        private static bool IsPolicyBlock(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is FileLoadException || current is FileNotFoundException || current is BadImageFormatException)
                {
                    try { if (Marshal.GetHRForException(current) == ERROR_BLOCKED_BY_POLICY) return true; }
                    catch { /* best effort - fall through to the message checks */ }
                }
                if (!string.IsNullOrEmpty(current.Message))
                {
                    if (current.Message.IndexOf("Application Control policy", StringComparison.OrdinalIgnoreCase) >= 0
                        || current.Message.IndexOf("0x800711C7", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }

        // Turns the result into the text shown to the operator; empty when there is
        // no problem.
        //
        // logUploaded - whether the log has been sent to support.
        public static string DescribeForOperator(Result result)
        {
            return DescribeForOperator(result, false);
        }

        public static string DescribeForOperator(Result result, bool logUploaded)
        {
            if (result == null || !result.AnyProblem) return string.Empty;

            var sb = new StringBuilder();

            if (result.PolicyBlocked)
            {
                sb.AppendLine("This device's application control policy (Windows Defender Application Control, AppLocker or Smart App Control) is blocking files the Secure Exam Browser needs:");
                sb.AppendLine();
                foreach (string name in result.Blocked)
                    sb.AppendLine("    " + name + ".dll");
                sb.AppendLine();
                sb.AppendLine("The exam cannot start until the policy allows them. An administrator should either allow the Secure Exam Browser installation folder, or run the exam on a device without this restriction.");
            }

            if (result.Failed.Count > 0)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine("These files could not be loaded:");
                sb.AppendLine();
                foreach (string name in result.Failed)
                    sb.AppendLine("    " + name + ".dll");
                sb.AppendLine();
                sb.AppendLine("The installation may be damaged or incomplete. Reinstalling the Secure Exam Browser is the usual remedy.");
            }

            sb.AppendLine();
            if (logUploaded)
            {
                // Promised only when it is true.
                sb.AppendLine("The full technical detail is in the SEB log, which has been sent to support.");
            }
            else
            {
                sb.AppendLine("The full technical detail is in the SEB log on this device. It could NOT be sent");
                sb.AppendLine("to support automatically, so please collect it manually from:");
                sb.AppendLine();
                sb.AppendLine(@"    %AppData%\SecureExamBrowser\");
            }

            return sb.ToString();
        }
    }
}
