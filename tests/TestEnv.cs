using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EDSExport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EDSExport.Tests
{
    /// <summary>
    /// One key store and one folder of phones for the whole run, in the environment variables
    /// that the stand-ins of stubs/ read.
    /// </summary>
    static class TestEnv
    {
        public static readonly string Keys = NewDir("keys");
        public static readonly string Devices = NewDir("devices");
        public static readonly string Sample = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/sample"));

        static TestEnv()
        {
            Environment.SetEnvironmentVariable("SIGNFILE_KEYS", Keys);
            Environment.SetEnvironmentVariable("IDEVICE_DEVICES", Devices);
        }

        public static string NewDir(string name)
        {
            var dir = Path.Combine(Path.GetTempPath(), "edsexport-tests-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void AddContainer(string reader, string name, string key)
        {
            Directory.CreateDirectory(Path.Combine(Keys, reader, name));
            File.WriteAllText(Path.Combine(Keys, reader, name, "key"), key);
        }

        /// <summary>
        /// Runs a Job with its log collected as MainForm's log shows it.
        /// </summary>
        public static List<string> Log(Action<Job> action)
        {
            var log = new List<string>();
            var job = new Job();
            job.OnLogLine += (sender, e) => log.Add(e.Line);
            job.Init();
            action(job);
            return log;
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }
}
