/*
 * Starts one rdrd process under mono for the whole run and keeps every line it prints, so tests
 * can poll for the result word of a job's session. Rdrjob launches rdrjob.exe as a child process
 * after forcing that server up, collects its exit code and output, and loads the step tree the run
 * left on disk. Rdrd.Job reads a job's current state back over HTTP. StepExtensions walks that
 * tree by action or by name. The assembly attribute lets xunit run up to eight test classes at
 * once, so these classes share the server and its line buffer across threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using rdrjob.Management;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 8)]

namespace rdrjob.Tests
{
    /// <summary>
    /// The rdrd stand-in, started once for the whole run on the address rdrjob.exe.config names,
    /// serving the jobs and reading the inventory that TestData writes.
    /// </summary>
    internal static class Rdrd
    {
        public const string Url = "http://localhost:8090/";
        /// <summary>
        /// Filled on the output-reader thread and searched from test threads, so every access locks
        /// the list itself.
        /// </summary>
        private static readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Start runs on the first EnsureStarted only; the default thread-safe Lazy makes
        /// concurrent first callers wait for the same process and rethrow the same exception if
        /// startup fails.
        /// </summary>
        private static readonly Lazy<Process> Server = new Lazy<Process>(Start);

        public static string Folder => AppDomain.CurrentDomain.BaseDirectory;

        private static Process Start()
        {
            // TestData.Write creates both data files before rdrd starts; the jobs file path it
            // returns is rdrd's only argument.
            var process = Process.Start(new ProcessStartInfo("mono", "rdrd.exe " + TestData.Write())
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // e.Data is null when the stream closes and that null is stored too, which is why
            // Printed skips nulls.
            process.OutputDataReceived += (s, e) => { lock (Lines) Lines.Add(e.Data); };
            process.BeginOutputReadLine();
            AppDomain.CurrentDomain.DomainUnload += (s, e) => process.Kill();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => process.Kill();
            // Start returns only after rdrd prints its ready line, or throws TimeoutException
            // after 30 seconds.
            WaitFor(() => Printed("rdrd listening") != null, "rdrd did not start");
            return process;
        }

        /// <summary>
        /// Refresh only serves to force the Lazy, so whichever test calls this first launches the
        /// server.
        /// </summary>
        public static void EnsureStarted() => Server.Value.Refresh();

        /// <summary>The result of the last session rdrd took for this job and operation.</summary>
        public static string Session(int jobId, string operation)
        {
            string line = null;
            // The trailing space after the operation keeps "test" from matching a longer word that
            // begins with it; the latest matching line wins, so a repeated job and operation
            // reports its most recent session.
            WaitFor(() => (line = Printed($"job {jobId} {operation} ")) != null, $"no {operation} session of job {jobId}");
            // The result is the last space-separated word of that line, e.g. a line ending in "job
            // 103 test pass" yields "pass".
            return line.Split(' ').Last();
        }

        public static JObject Job(int jobId)
        {
            // Blocks on Result; a non-success status makes GetStringAsync fail, which surfaces
            // here as an AggregateException.
            using (var client = new HttpClient())
                return JObject.Parse(client.GetStringAsync(Url + "api/jobs/" + jobId).Result);
        }

        private static string Printed(string text)
        {
            lock (Lines) return Lines.LastOrDefault(l => l != null && l.Contains(text));
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            // The condition is tested before the deadline, so one that holds at once never sleeps;
            // otherwise it is polled every 200 ms.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException(what);
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>rdrjob.exe run as a user runs it: from the program's folder, with APPLIANCE_DATA set.</summary>
    internal class Rdrjob
    {
        public int ExitCode;
        public string Output;
        public int JobId;

        public static Process Start(string args)
        {
            Rdrd.EnsureStarted();
            var info = new ProcessStartInfo("mono", "rdrjob.exe " + args)
            {
                WorkingDirectory = Rdrd.Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["APPLIANCE_DATA"] = TestData.InventoryFile;
            return Process.Start(info);
        }

        /// <summary>
        /// JobId is kept so Steps can find this run's record; the args-only overload stores 0.
        /// </summary>
        public static Rdrjob Run(int jobId, string operation) => Wait(Start(jobId + " " + operation), jobId);

        public static Rdrjob Run(string args) => Wait(Start(args), 0);

        public static Rdrjob Wait(Process process, int jobId)
        {
            // Stderr is drained asynchronously while stdout is read to the end; reading both
            // synchronously could deadlock once the child fills the stderr pipe.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            // 300000 ms is five minutes.
            Assert.True(process.WaitForExit(300000), "rdrjob did not end");
            // Output is all of stdout followed by all of stderr, not interleaved.
            return new Rdrjob { ExitCode = process.ExitCode, Output = output + error.Result, JobId = jobId };
        }

        /// <summary>The step tree of the session record that the run handed to elkcollect.</summary>
        public JobStep Steps()
        {
            // The file name depends only on the job id, so this reads whatever the latest run of
            // that job left; its detail property becomes the step tree.
            var record = JObject.Parse(File.ReadAllText($"/usr/bp/logs.dir/rdr/rdrjob_sesion_{JobId}.elkcollect"));
            return record["detail"].ToObject<JobStep>();
        }
    }

    internal static class StepExtensions
    {
        /// <summary>
        /// Single throws unless exactly one sub-step matches, so a missing or duplicated step fails
        /// the calling test.
        /// </summary>
        public static JobStep Step(this JobStep node, zenmerio.rdr.domain.models.JobStepAction action) =>
            node.SubSteps.Single(s => s.StepAction == action);

        public static JobStep Step(this JobStep node, string name) => node.SubSteps.Single(s => s.Name == name);
    }
}
