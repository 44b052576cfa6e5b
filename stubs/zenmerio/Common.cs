// Stand-in for the maker's zenmerio.rdr.common library, which can't be had: the log, the process
// and JSON helpers and the extensions that rdrjob calls, written from their callers.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace zenmerio.rdr.common
{
    public class RDRException : Exception
    {
        public RDRException(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value) { Value = value; }
        public string Value { get; private set; }
    }

    /// <summary>
    /// One log file for the process, shared by the parallel VM tasks; it stays readable by others
    /// while open.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();
        private static StreamWriter _writer;
        private static bool _console;

        public static string FileName { get; private set; }

        public static void Init(string fileName, bool console)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                _writer?.Dispose();
                _writer = new StreamWriter(new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                _console = console;
                FileName = fileName;
            }
        }

        public static void Information(string message) => Write("INFO", message);

        public static void Error(string message) => Write("ERROR", message);

        public static void Error(Exception ex, [CallerFilePath] string sourceFile = null, [CallerMemberName] string sourceMember = null, [CallerLineNumber] int sourceLine = 0)
        {
            Write("ERROR", $"{Path.GetFileName(sourceFile)}:{sourceMember}:{sourceLine} {ex}");
        }

        private static void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Thread.CurrentThread.ManagedThreadId}] {level} {message}";
            lock (_lock)
            {
                _writer?.WriteLine(line);
                if (_console) Console.WriteLine(line);
            }
        }
    }

    public static class Helper
    {
        public static Version GetVersion() => Assembly.GetEntryAssembly().GetName().Version;

        public static JsonSerializerSettings GetJsonSerializerSettings => new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>Runs cmd with args and returns what it printed; fails on a non-zero exit or past the timeout.</summary>
        public static string RunCmd(string cmd, string args, int timeoutSeconds)
        {
            var info = new ProcessStartInfo(cmd, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutSeconds * 1000))
                {
                    process.Kill();
                    throw new TimeoutException($"{cmd} did not end within {timeoutSeconds} s");
                }
                if (process.ExitCode != 0)
                    throw new Exception($"{cmd} exited with {process.ExitCode}: {error.Result.Trim()}");
                return output.Result;
            }
        }

        /// <summary>
        /// Stand-in for handing a record to elkcollect, the log collector, which can't be had: the
        /// JSON is written under fileName into the log folder, or the working folder while no log is open.
        /// </summary>
        public static void Run_Elkcollect(string fileName, string json, string key)
        {
            var path = Logger.FileName == null ? fileName : Path.Combine(Path.GetDirectoryName(Logger.FileName), fileName);
            File.WriteAllText(path, json);
            Logger.Information($"elkcollect {key}: {path}");
        }
    }

    public static class Extensions
    {
        public static string GetFullMessage(this Exception ex)
        {
            var message = new StringBuilder(ex.Message);
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                message.Append(" ").Append(inner.Message);
            return message.ToString();
        }

        public static string FromBase64(this string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

        public static string ToShortFormatString(this TimeSpan span)
        {
            return span.Days > 0 ? $"{span.Days}d {span.Hours}h {span.Minutes}m" : $"{span.Hours}h {span.Minutes}m";
        }

        public static string GetStringValue(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<StringValueAttribute>()?.Value ?? value.ToString();
        }

        public static string ToJsonSerialized(this object value) => JsonConvert.SerializeObject(value, Helper.GetJsonSerializerSettings);
    }
}
