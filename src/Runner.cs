/*
 * Runs a command-line tool as a child process, passes each line of its output and error streams to
 * a callback, and returns its exit code. The child is placed in a ProcessJob so that cancelling
 * the token ends it and its children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ObriTro {
    static class Runner {
        public static async Task<int> Run(string exe, IEnumerable<string> args, Action<string> line, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            using (Process p = new Process()) using (ProcessJob job = new ProcessJob()) {
                p.StartInfo = new ProcessStartInfo(exe, Logic.Args(args)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8, WorkingDirectory = Program.Root };
                p.StartInfo.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                p.StartInfo.EnvironmentVariables["PYTHONUTF8"] = "1";
                p.StartInfo.EnvironmentVariables["DENO_DIR"] = Path.Combine(Program.Root, "cache_deno");
                // The tools folder goes first in PATH, so its programs are found before system
                // copies.
                p.StartInfo.EnvironmentVariables["PATH"] = Program.Tools + ";" + p.StartInfo.EnvironmentVariables["PATH"];
                p.Start();
                job.Assign(p);
                // Closing input makes a child that reads input get end of stream instead of
                // waiting.
                p.StandardInput.Close();
                using (token.Register(delegate { job.Cancel(p); })) {
                    // Both streams feed the same callback from separate reads, so it may be called
                    // from two threads at once.
                    Task t1 = Pump(p.StandardOutput, line), t2 = Pump(p.StandardError, line), exit = Task.Run(delegate { p.WaitForExit(); });
                    await Task.WhenAll(t1, t2, exit).ConfigureAwait(false);
                    // A cancellation surfaces as OperationCanceledException rather than as an exit
                    // code.
                    token.ThrowIfCancellationRequested();
                    return p.ExitCode;
                }
            }
        }
        static async Task Pump(StreamReader reader, Action<string> callback) { string row; while ((row = await reader.ReadLineAsync().ConfigureAwait(false)) != null) if (callback != null) callback(row); }
    }
}
