/*
 * One StandIn serves the whole test assembly and is handed to each test class. Tests run one at a
 * time because they share its backend on port 5080, its data copy, the license file and
 * LocalCache. Construction writes the license key, puts stubs/ first on PATH, copies the sample
 * data and starts the server. Reset restores that state between tests, and Dispose removes the
 * data copy.
 */
using System;
using System.IO;
using Backend;
using Xunit;

[assembly: AssemblyFixture(typeof(CymeLor.Tests.StandIn))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CymeLor.Tests
{
    /// <summary>
    /// The stand-in backend on a copy of its sample data, the updater's license file, and stubs/ on PATH, for every test.
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string BASE_URL = "http://127.0.0.1:5080/";
        public static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "CymeLor.Tests", "data");

        public UpdateServer Server { get; } = new UpdateServer(Data, BASE_URL);

        public StandIn()
        {
            // SAMPLE-KEY names the config file that the backend serves. WriteAllText does not
            // create missing folders, so this folder must already exist.
            File.WriteAllText(@"C:\Program Files (x86)\TaldeLor\DALTETECUpdater\license", "SAMPLE-KEY");
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Reset();
            Server.Start();
        }

        /// <summary>
        /// Back to the sample data, with no results received and nothing downloaded.
        /// </summary>
        public void Reset()
        {
            foreach (var file in Directory.GetFiles(Sample, "*", SearchOption.AllDirectories))
            {
                // The substring keeps the relative part together with its leading separator. For
                // example, Sample\config\SAMPLE-KEY.xml maps to Data\config\SAMPLE-KEY.xml.
                var target = Data + file.Substring(Sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Server.Results.Clear();
            // LocalCache is DownloadManager's default store. Emptying it stops a manager that
            // never called SetStoreLocation from finding downloads left by earlier tests.
            var cache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalCache");
            if (Directory.Exists(cache))
            {
                Directory.Delete(cache, true);
            }
        }

        public static void WriteConfig(string server, int port)
        {
            File.WriteAllText(Path.Combine(Data, "config", "SAMPLE-KEY.xml"),
                $"<DALTETECUpdaterConfig><UpdateApps><UpdateApp>FuseDocsApp</UpdateApp><UpdateApp>FuseDocsRibbon</UpdateApp></UpdateApps>"
                + $"<UpdateShareServer><Server>{server}</Server><Port>{port}</Port></UpdateShareServer></DALTETECUpdaterConfig>");
        }

        public void Dispose()
        {
            Directory.Delete(Data, true);
        }
    }
}
