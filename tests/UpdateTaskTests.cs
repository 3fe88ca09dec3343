/*
 * Drives execute() end to end against a file-backed product list. Each test gets its own temp
 * folder holding the list, a present package, an install-source folder and a downloads folder, and
 * environment variables point at them. After one run, a test checks which product codes remain,
 * the statuses reported, and the log lines this run appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GoSignUpdater.Tests
{
    /// <summary>
    /// Runs UpdateTask.execute() as the window does, against the Windows Installer stand-in
    /// (stubs/msi), whose products live in the file named by MSI_PRODUCTS. The tests of this class
    /// run one after another, since they share the stand-in.
    /// </summary>
    public class UpdateTaskTests : IDisposable
    {
        /// <summary>
        /// Products carrying this upgrade code are the ones the tests expect to be removed; any
        /// other upgrade code must survive.
        /// </summary>
        const string GoSignUpgradeCode = "{E3B353DF-4CE9-4A1E-A1C0-C919E8CAEC6D}";

        /// <summary>
        /// Each test gets a new folder, since xUnit builds a new instance per test; Dispose deletes
        /// it with everything inside.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
        readonly string productsFile;
        readonly string package;
        readonly string source;
        readonly List<UpdateTaskStatus> statuses = new List<UpdateTaskStatus>();

        /// <summary>
        /// Adds each report at once on the reporting thread, unlike Progress&lt;T&gt;, so the list
        /// is complete when execute() returns; the lock keeps concurrent reports from corrupting
        /// the list.
        /// </summary>
        class Recorder : IProgress<UpdateTaskStatus>
        {
            public List<UpdateTaskStatus> list;
            public void Report(UpdateTaskStatus value) { lock (list) list.Add(value); }
        }

        public UpdateTaskTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "downloads"));
            source = Path.Combine(dir, "source") + "/";
            Directory.CreateDirectory(source);
            productsFile = Path.Combine(dir, "products.txt");
            package = Path.Combine(dir, "cached.msi");
            File.WriteAllText(package, "msi");
            Environment.SetEnvironmentVariable("MSI_PRODUCTS", productsFile);
            // A file: URI of the downloads folder, ending in a slash so that a package name joined
            // to it resolves inside the folder.
            Environment.SetEnvironmentVariable("MSI_DOWNLOAD_URL", new Uri(Path.Combine(dir, "downloads") + "/").AbsoluteUri);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Builds one line of the products file as tab-separated Key=Value fields with ProductCode
        /// first, which InstalledCodes relies on.
        /// </summary>
        static string Product(string code, string upgradeCode, string version, string localPackage,
            string installSource = "", string packageName = "")
        {
            return string.Join("\t", "ProductCode=" + code, "UpgradeCode=" + upgradeCode, "VersionString=" + version,
                "ProductID=none", "ProductName=GoSign", "LocalPackage=" + localPackage,
                "InstallSource=" + installSource, "PackageName=" + packageName, "AssignmentType=1");
        }

        string[] InstalledCodes()
        {
            // Substring(12) drops the 12-character "ProductCode=" prefix, so
            // "ProductCode={2222...}" gives "{2222...}"; blank lines are skipped, and a missing
            // file means nothing is installed.
            return File.Exists(productsFile)
                ? File.ReadAllLines(productsFile).Where(l => l != "").Select(l => l.Split('\t')[0].Substring(12)).ToArray()
                : new string[0];
        }

        /// <summary>Runs the job off the calling thread and returns what this run wrote to its log.</summary>
        string Execute(bool canceled = false)
        {
            var task = new UpdateTask(IntPtr.Zero, new Recorder { list = statuses });
            task.userCanceled = canceled;
            // Two runs within the same second share a log file: read only what this run adds.
            string logPath = (string)typeof(UpdateTask).GetField("logPath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(task);
            // The log is UTF-16, so its earlier length in bytes is the offset where this run's
            // text starts; for example, an earlier 200-byte log means decoding begins at byte 200.
            long before = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;
            // Wait() blocks until execute() ends and rethrows any failure inside an
            // AggregateException, failing the test.
            Task.Run(() => task.execute()).Wait();
            byte[] log = File.ReadAllBytes(logPath);
            return Encoding.Unicode.GetString(log, (int)before, (int)(log.Length - before));
        }

        [Fact]
        public void UpdateRemovesTheEarlierInstallationsRunsTheSetupAndCommits()
        {
            File.WriteAllLines(productsFile, new[] {
                Product("{11111111-1111-1111-1111-111111111111}", GoSignUpgradeCode, "1.0.0", package),
                Product("{22222222-2222-2222-2222-222222222222}", "{99999999-9999-9999-9999-999999999999}", "1.0.0", package),
                Product("{33333333-3333-3333-3333-333333333333}", GoSignUpgradeCode, "2.4.1", package) });
            string setup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gosign", "Installers", "GoSignDesktop-Setup.exe");
            // The old setup is deleted first, so the byte comparison below proves that this run
            // wrote it.
            if (File.Exists(setup))
                File.Delete(setup);

            string log = Execute();

            // Both products with the GoSign upgrade code are gone whatever their version, while
            // the one with another upgrade code is kept.
            Assert.Equal(new[] { "{22222222-2222-2222-2222-222222222222}" }, InstalledCodes());
            Assert.Equal(resources.app, File.ReadAllBytes(setup));
            Assert.Contains("RemoveInstalledProducts gosign: 0", log);
            Assert.Contains("Transaction execute succesfully", log);
            Assert.Contains("Commit result: 0", log);
            Assert.Contains(statuses, s => s.msg == "Ricerca installazioni precedenti gosign");
            Assert.Contains(statuses, s => s.msg.StartsWith("Aggiornamento GoSign Desktop in corso"));
        }

        [Fact]
        public void CancelRemovesNothingAndRollsBack()
        {
            File.WriteAllLines(productsFile, new[] {
                Product("{11111111-1111-1111-1111-111111111111}", GoSignUpgradeCode, "1.0.0", package) });

            // The flag is already raised when execute() starts, so the product stays, the
            // transaction is rolled back and no fresh install runs.
            string log = Execute(canceled: true);

            Assert.Equal(new[] { "{11111111-1111-1111-1111-111111111111}" }, InstalledCodes());
            Assert.Contains("Transaction failed with error 1, executing rollback", log);
            Assert.DoesNotContain("Executing fresh install", log);
        }

        [Fact]
        public void MissingLocalPackageIsDownloadedIntoTheInstallSourceBeforeRemoval()
        {
            // The second product's install source folder no longer exists: the restore makes it.
            string goneSource = Path.Combine(dir, "gone-source") + "/";
            // One download name carries the version plus the first group of its product code, the
            // other the version alone; each must land at its product's InstallSource plus
            // PackageName.
            File.WriteAllText(Path.Combine(dir, "downloads", "Dike_7.1.0_B3CFF2D6.msi"), "seven");
            File.WriteAllText(Path.Combine(dir, "downloads", "Dike_3.2.1.msi"), "three");
            File.WriteAllLines(productsFile, new[] {
                Product("{B3CFF2D6-ADCC-40F6-BE70-74FCEF1EE55A}", GoSignUpgradeCode, "7.1.0", Path.Combine(dir, "gone.msi"), source, "a.msi"),
                Product("{44444444-4444-4444-4444-444444444444}", GoSignUpgradeCode, "3.2.1", Path.Combine(dir, "gone.msi"), goneSource, "b.msi") });

            string log = Execute();

            Assert.Equal("seven", File.ReadAllText(Path.Combine(source, "a.msi")));
            Assert.Equal("three", File.ReadAllText(Path.Combine(goneSource, "b.msi")));
            Assert.Empty(InstalledCodes());
            Assert.Contains("Missing local package for", log);
            Assert.Contains("Commit result: 0", log);
        }

        [Fact]
        public void ShortVersionIsSkippedAndARefusedRemovalStopsTheRemovalsWhileTheSetupStillRuns()
        {
            // Version 5.0 has two parts and is not counted, hence "Found 2"; 6.0.0 lacks its local
            // package and the downloads folder has no file for it, so its removal returns 1612.
            File.WriteAllLines(productsFile, new[] {
                Product("{55555555-5555-5555-5555-555555555555}", GoSignUpgradeCode, "5.0", package),
                Product("{66666666-6666-6666-6666-666666666666}", GoSignUpgradeCode, "6.0.0", Path.Combine(dir, "gone.msi"), source, "c.msi"),
                Product("{77777777-7777-7777-7777-777777777777}", GoSignUpgradeCode, "7.0.0", package) });

            string log = Execute();

            // The removal stops at the refused product, so the one after it stays too.
            Assert.Equal(new[] { "{55555555-5555-5555-5555-555555555555}", "{66666666-6666-6666-6666-666666666666}",
                "{77777777-7777-7777-7777-777777777777}" }, InstalledCodes());
            Assert.Contains("Found 2 GoSign related products", log);
            Assert.Contains("RemoveInstalledProducts gosign: 1612", log);
            Assert.Contains("Executing fresh install", log);
            Assert.Contains("Transaction execute succesfully", log);
        }
    }
}
