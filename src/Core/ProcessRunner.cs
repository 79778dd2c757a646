/*
 * Runs external tools with no console window and collects stdout and stderr into one text under a
 * timeout. Run builds its start info with HiddenStartInfo, reads both streams asynchronously into
 * one shared buffer under a lock, and after exit or kill waits briefly for each stream's end
 * signal so late lines are still gathered. Prioritize is separate and acts on a process started
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Pelex.Core {
    /// <summary>
    /// ExitCode is -1 on timeout; Output holds lines of both streams interleaved in arrival order.
    /// </summary>
    public sealed class ProcessResult {
        public int ExitCode;
        public bool TimedOut;
        public string Output = "";
    }

    /// <summary>Runs a helper process (adb, scrcpy) without opening a console window.</summary>
    public static class ProcessRunner {
        /// <summary>Runs to completion, blocking the calling thread.</summary>
        public static ProcessResult Run(string exe, IEnumerable<string> args, int timeoutMs) {
            // Appended to by both handlers on thread-pool threads, hence every access is locked.
            var output = new StringBuilder();
            // Set when the stream signals its end with null data.
            var outDone = new ManualResetEventSlim(false);
            var errDone = new ManualResetEventSlim(false);

            using (Process process = new Process()) {
                process.StartInfo = HiddenStartInfo(exe, args);
                process.OutputDataReceived += (s, e) => { if (e.Data == null) outDone.Set(); else lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data == null) errDone.Set(); else lock (output) output.AppendLine(e.Data); };

                process.Start();
                // Asynchronous reading can only begin after Start.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                var result = new ProcessResult();
                if (!process.WaitForExit(timeoutMs)) {
                    result.TimedOut = true;
                    result.ExitCode = -1;
                    // The process may exit between the timed-out wait and Kill, which then throws;
                    // that case is ignored.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                } else {
                    result.ExitCode = process.ExitCode;
                }

                // Each wait is bounded at 500 ms, so a stream kept open by a child process cannot
                // hang the caller, at the cost of possibly missing its last lines.
                outDone.Wait(500);
                errDone.Wait(500);
                // Handlers may still be appending at this point.
                lock (output) result.Output = output.ToString();
                return result;
            }
        }

        /// <summary>
        /// Raises a helper's priority above normal. Returns false when Windows
        /// refuses, which it can for a process that no longer exists.
        /// </summary>
        public static bool Prioritize(Process process) {
            try {
                process.PriorityClass = ProcessPriorityClass.AboveNormal;
                return true;
            } catch (InvalidOperationException) {
                return false; // it already exited
            } catch (System.ComponentModel.Win32Exception) {
                // Also covers Windows denying the change, for example for lack of access.
                return false;
            }
        }

        /// <summary>
        /// UseShellExecute must stay false so stdout can be captured, and CreateNoWindow
        /// hides the terminal that a GUI-subsystem caller would otherwise leave behind.
        /// </summary>
        public static ProcessStartInfo HiddenStartInfo(string exe, IEnumerable<string> args) {
            // The arguments become one command line through CommandLine.Join; both streams are
            // decoded as UTF-8.
            return new ProcessStartInfo(exe, CommandLine.Join(args)) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
        }
    }
}
