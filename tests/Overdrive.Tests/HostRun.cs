/*
 * Runs the built host assembly under the dotnet CLI as a child process, against a fresh or given
 * root folder. It returns the exit code, stdout and stderr combined, and the root, so tests can
 * inspect the files the host wrote there. StartIn looks for Rounds.dll next to the test output
 * first, and otherwise climbs to the folder holding Overdrive.sln. Read, Exists and Line then
 * query the finished run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Overdrive.Tests
{
    /// <summary>One run of the built host (stubs/Host) as a process, on a fresh temp root.</summary>
    public sealed class HostRun
    {
        public int ExitCode;
        public string Output;
        public string Root;

        public static HostRun Start(params string[] args) => StartIn(NewRoot(), args);

        public static string NewRoot() => Path.Combine(Path.GetTempPath(), "overdrive-test-" + Guid.NewGuid().ToString("N"));

        public static HostRun StartIn(string root, params string[] args)
        {
            // Beside the tests' own output when built with --artifacts-path, else in the host's project folder.
            string baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // Artifacts layout example: a baseDir of X/bin/Overdrive.Tests/debug goes up two
            // levels to X/bin, then into Host/debug, so the host comes from the same configuration
            // folder as the tests.
            string host = Path.Combine(baseDir, "..", "..", "Host", Path.GetFileName(baseDir), "Rounds.dll");
            if (!System.IO.File.Exists(host))
            {
                string dir = baseDir;
                // Climbs one parent at a time until a folder holds Overdrive.sln; the
                // configuration folder is then chosen by whether the test path contains "Release".
                while (!System.IO.File.Exists(Path.Combine(dir, "Overdrive.sln")))
                    dir = Path.GetDirectoryName(dir);
                host = Path.Combine(dir, "stubs", "Host", "bin", baseDir.Contains("Release") ? "Release" : "Debug", "net10.0", "Rounds.dll");
            }
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(host);
            psi.ArgumentList.Add("--root");
            psi.ArgumentList.Add(root);
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Stderr is drained asynchronously while stdout is read to the end, so a child that
            // fills one pipe cannot stall waiting on the other; stderr text ends up after stdout
            // in Output.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return new HostRun { ExitCode = p.ExitCode, Output = output + err.Result, Root = root };
        }

        public string Read(params string[] parts) => System.IO.File.ReadAllText(Path.Combine(new[] { Root }.Concat(parts).ToArray()));
        public bool Exists(params string[] parts) => System.IO.File.Exists(Path.Combine(new[] { Root }.Concat(parts).ToArray()));
        /// <summary>
        /// Splits on '\n' only, so a returned line may keep a trailing '\r'; null when no line
        /// contains the text.
        /// </summary>
        public string Line(string contains) => Output.Split('\n').FirstOrDefault(l => l.Contains(contains));
    }
}
