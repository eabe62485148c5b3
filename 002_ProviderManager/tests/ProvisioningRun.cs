/*
 * Runs the program and the backend as child processes inside a fresh temporary folder and gathers
 * every stdout and stderr line of each into its own list. Reader threads add to those lists while
 * tests poll them, so every read and write takes the list's lock. Tests start the backend before
 * the program, because StartBackend returns only once the backend has printed that it is
 * listening. Status, WaitFor and the line counters are how tests watch both processes. Dispose
 * kills whatever is still running and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ProviderManager.Tests
{
    /// <summary>
    /// One case: the program run as a child process in a working folder of its own, and the backend
    /// stand-in on the address that the program's App.config names.
    /// </summary>
    public sealed class ProvisioningRun : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format has no dashes, so each run gets its own folder name. Both
        /// children use this folder as their working directory, and AppletBlob and SgxBlob point
        /// into it, so the tests expect the program to write its blobs relative to its working
        /// directory.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pm-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _output = new List<string>();
        private readonly List<string> _backendOutput = new List<string>();
        private Process _program;
        private Process _backend;

        public ProvisioningRun()
        {
            // Creating the blobs subfolder up front lets a test place a blob file there before the
            // program starts.
            Directory.CreateDirectory(Path.Combine(this.Folder, "blobs"));
        }

        public string AppletBlob { get { return Path.Combine(this.Folder, "blobs", "AppletProvider.blob"); } }
        public string SgxBlob { get { return Path.Combine(this.Folder, "blobs", "SgxProvider.blob"); } }

        public void StartBackend(params string[] arguments)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary's folder, one parent at a time, until it reaches the
            // folder that holds Security.sln.
            while (!File.Exists(Path.Combine(root, "Security.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // Takes the first Backend.dll found anywhere under stubs/Backend/bin, whichever build
            // configuration folder it is in. First throws if the backend has not been built.
            var backend = Directory.GetFiles(Path.Combine(root, "stubs", "Backend", "bin"), "Backend.dll", SearchOption.AllDirectories).First();
            this._backend = this.Start("dotnet", "\"" + backend + "\" " + string.Join(" ", arguments), this._backendOutput);
            // The backend prints this line once, after its listener has started. Waiting for it
            // means the port is open before the program is launched.
            this.WaitFor(() => this.BackendLines("backend listening") == 1, 30);
        }

        public void StopProgram()
        {
            // WaitForExit after Kill makes sure the process is gone before the caller goes on.
            // This method must follow StartProgram, since _program is null until then.
            this._program.Kill();
            this._program.WaitForExit();
        }

        public void StartProgram()
        {
            this._program = this.Start("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProviderManager.exe") + "\"", this._output);
        }

        /// <summary>
        /// Writes a line to the program and returns the status line that it prints.
        /// </summary>
        public string Status()
        {
            // Counting the existing Status lines first, and waiting for that count to grow, keeps
            // an earlier Status line from being taken as the answer to this request.
            var count = this.Lines("Status:");
            this._program.StandardInput.WriteLine();
            this.WaitFor(() => this.Lines("Status:") > count, 30);
            lock (this._output)
                return this._output.Last(l => l.StartsWith("Status:"));
        }

        /// <summary>
        /// Matches the text anywhere in a line, not only at its start; BackendLines("GET")
        /// therefore counts every logged GET request, whatever its path.
        /// </summary>
        public int Lines(string text)
        {
            lock (this._output)
                return this._output.Count(l => l.Contains(text));
        }

        public int BackendLines(string text)
        {
            lock (this._backendOutput)
                return this._backendOutput.Count(l => l.Contains(text));
        }

        public void WaitFor(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is tested before the first sleep, so a condition that already holds
            // returns at once. Otherwise it is polled every 200 ms until the deadline, and the
            // timeout message carries both outputs.
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("Program output:\n" + string.Join("\n", this._output) + "\nBackend output:\n" + string.Join("\n", this._backendOutput));
                Thread.Sleep(200);
            }
        }

        private Process Start(string fileName, string arguments, List<string> output)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = this.Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Sets a fixed UTF-8 locale for both children, whatever the locale of the machine
            // running the tests.
            info.EnvironmentVariables["LANG"] = "en_US.UTF-8";
            var process = new Process {StartInfo = info};
            // One handler serves both streams, so stdout and stderr lines land in a single list in
            // the order they arrive. A null Data marks the end of a stream and is dropped.
            DataReceivedEventHandler collect = (sender, e) =>
            {
                if (e.Data != null)
                    lock (output)
                        output.Add(e.Data);
            };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            // Asynchronous reading can only begin after Start. The handlers are attached before it
            // so that no line is missed.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public void Dispose()
        {
            // Skips a process that was never started (null) and one that has already exited, such
            // as a program stopped by StopProgram.
            foreach (var process in new[] {this._program, this._backend}.Where(p => p != null && !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            // The recursive delete comes after the kills, so no child is still using the folder.
            Directory.Delete(this.Folder, true);
        }
    }
}
