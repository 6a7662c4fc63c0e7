/*
 * Runs external programs and returns what they write to standard output. Every public method goes
 * through CreateProcessWithStandardOutput, which starts the program hidden and without the shell,
 * with redirected streams, and begins draining standard error. The caller then reads standard
 * output to its end. The single-string overloads first split the command into program and
 * arguments.
 */
using System;

using System.Diagnostics;
using System.Threading.Tasks;

namespace Utils
{
    public static class MethodCommand
    {
        private static Process CreateProcessWithStandardOutput(string commache)
        {
            // An empty separator array splits on whitespace, and a count of 2 keeps the rest
            // intact: "git status -s" gives file "git" and arguments "status -s". An empty or
            // all-blank command leaves split empty, so split[0] throws.
            string[] split = commache.Split(new char[0], 2, StringSplitOptions.RemoveEmptyEntries);

            string file = split[0];
            string arguments = split.Length > 1 ? split[1] : "";
            string[] args = { arguments };
            return CreateProcessWithStandardOutput(file, args);
        }

        private static Process CreateProcessWithStandardOutput(string file, params string[] args)
        {
            // Arguments are joined with single spaces and not quoted, so an argument that contains
            // spaces reaches the program as several.
            var psi = new ProcessStartInfo(file, string.Join(" ", args))
            {
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,

                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            var process = new Process { StartInfo = psi };

            process.Start();
            // Standard error is read asynchronously with no handler attached, so its lines are
            // drained and dropped. This keeps a full error pipe from stalling the child while
            // standard output is read.
            process.BeginErrorReadLine();
            return process;
        }

        public static string RunProcess(string commache)
        {
            Process process= CreateProcessWithStandardOutput(commache);

            // ReadToEnd blocks until the child closes standard output; it does not wait for the
            // process to exit.
            using (process)
                return process.StandardOutput.ReadToEnd();
        }

        public static string RunProcess(string commache, params string[] args)
        {
            Process process= CreateProcessWithStandardOutput(commache, args);

            using (process)
                return process.StandardOutput.ReadToEnd();
        }

        public static Task<string> RunProcessAsync(string commache)
        {
            using (Process process= CreateProcessWithStandardOutput(commache))
                return process.StandardOutput.ReadToEndAsync();
        }

        public static Task<string> RunProcessAsync(string commache, params string[] args)
        {
            Process process= CreateProcessWithStandardOutput(commache, args);

            using (process)
                return process.StandardOutput.ReadToEndAsync();
        }
    }
}
