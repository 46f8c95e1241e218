/*
 * Finds a command-line program on PATH and runs it once with given arguments, extra environment
 * variables and optional standard input, returning its exit code and all it wrote to standard
 * output and standard error. RunAsync calls Find first, so a missing program throws before any
 * process starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>Runs a command-line agent found on PATH and collects its output.</summary>
    internal static class CliRunner
    {
        /// <summary>Looks the program up on PATH, also as the .cmd/.exe shim npm installs on Windows.</summary>
        public static string Find(string name)
        {
            // Directories are tried in PATH order and, within each, the bare name before the .cmd
            // and .exe forms, so the first match wins; empty PATH entries are skipped.
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                foreach (var candidate in new[] { name, name + ".cmd", name + ".exe" })
                    if (dir.Length > 0 && File.Exists(Path.Combine(dir, candidate)))
                        return Path.Combine(dir, candidate);
            throw new InvalidOperationException($"'{name}' wurde nicht gefunden - das Kommandozeilen-Programm muss installiert und im PATH sein.");
        }

        public static async Task<(int ExitCode, string Output, string Error)> RunAsync(string program, IEnumerable<string> args, IDictionary<string, string> environment, string stdin = null)
        {
            var start = new ProcessStartInfo(Find(program))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
            };
            foreach (var a in args) start.ArgumentList.Add(a);
            foreach (var kv in environment) start.Environment[kv.Key] = kv.Value;
            using var process = Process.Start(start)!;
            // Both output streams start draining before stdin is written and before the wait, so a
            // child that fills a pipe buffer is not left blocked.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (stdin != null) await process.StandardInput.WriteAsync(stdin);
            // Closing stdin, even when nothing was written, tells the program its input has ended.
            process.StandardInput.Close();
            await process.WaitForExitAsync();
            return (process.ExitCode, await output, await error);
        }
    }
}
