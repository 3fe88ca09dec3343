/*
 * Replaces earlier installations with the setup program embedded in the resources. execute turns
 * on verbose installer logging and opens an installer transaction, then _executeTransaction
 * creates the working folders, finds related installed products, uninstalls them with
 * MsiConfigureProduct, and finally writes the embedded setup executable to disk and runs it. A
 * zero result commits the transaction, while a nonzero result or an exception rolls it back. The
 * public userCanceled flag is read between steps, inside the download loop and by the installer
 * message callback. Progress goes to the IProgress given to the constructor, and diagnostics are
 * appended to a timestamped log file.
 */
using System;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;

using static GoSignUpdater.MSI;

namespace GoSignUpdater
{
    class UpdateTask
    {
        public bool userCanceled;

        /// <summary>
        /// Passed by ref to MsiSetInternalUI, which writes the previous owner window handle back
        /// into it.
        /// </summary>
        private IntPtr parent;
        private IProgress<UpdateTaskStatus> progress;
        // The installer keeps the handler after MsiSetExternalUI returns, so the delegate is kept
        // here, where the collector cannot take it while the installer may still call it.
        private static readonly InstallUIHandler installUIHandler = MyInstallUIHandler;

        string dikeHome;
        string gosignHome;
        /// <summary>
        /// Receives the extracted setup executable; _executeTransaction creates it if it is
        /// missing.
        /// </summary>
        string downloadedInstallersPath;
        /// <summary>
        /// One file per task, shared by the installer's verbose log (MsiEnableLog with append) and
        /// by log().
        /// </summary>
        string logPath;

        public UpdateTask(IntPtr HWND, IProgress<UpdateTaskStatus> prg)
        {
            parent = HWND;
            progress = prg;

            dikeHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dike");
            gosignHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gosign");
            downloadedInstallersPath = Path.Combine(gosignHome, "Installers");
            // H has no leading zero, so 9:05:07 gives the suffix _90507 and 19:05:07 gives
            // _190507; names differ in length by hour.
            string logFilename = string.Format("install_log_{0}.log", DateTime.Now.ToString("yyyyMMdd_Hmmss"));
            logPath = Path.Combine(gosignHome, logFilename);
        }

        /// <summary>
        /// Runs the whole update inside one installer transaction and chooses commit or rollback;
        /// it returns nothing, so results reach only the log and, on an exception, a message box.
        /// </summary>
        public void execute()
        {
            // Opening transaction. This mitigates the asynchronous opening/closing of other MSIs
            // (for instance opening the main setup as well as the uninstall features component).
            IntPtr hTransaction = IntPtr.Zero;
            IntPtr changeOfOwnershipEvent = IntPtr.Zero;
            // Enabled before the transaction begins, so installer calls made later write their
            // verbose output into the same file that log() appends to.
            MsiEnableLog(MSI.INSTALLLOGMODE.INSTALLLOGMODE_VERBOSE, 
                this.logPath, MSI.INSTALLLOGATTRIBUTES.INSTALLLOGATTRIBUTES_APPEND);

            // MsiEndTransaction ends this transaction later without taking the handle.
            MsiBeginTransaction("value", 0, out hTransaction, out changeOfOwnershipEvent);
            int result;
            UInt32 commitResult;
            try
            {
                // Any nonzero value, whether 1 for a cancel or the setup's exit code, leads to
                // rollback below.
                result = _executeTransaction();
            }
            catch (Exception ex)
            {
                // The rollback runs before the message box, so the pending changes are undone
                // while the box still waits for the user.
                MsiEndTransaction(MSI.TRANSACTION_STATE.MSITRANSACTIONSTATE_ROLLBACK);
                MessageBox.Show("An error occurred: Dike GoSign was not installed", "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.DefaultDesktopOnly);
                log("Transaction failed with error " + ex.Message);
                return;
            }

            // For example, a setup exit code of 5 rolls back, and only 0 commits.
            if (result != 0)
            {
                log("Transaction failed with error " + result + ", executing rollback");
                commitResult = MsiEndTransaction(MSI.TRANSACTION_STATE.MSITRANSACTIONSTATE_ROLLBACK);
            } else
            {
                log("Transaction execute succesfully");
                commitResult = MsiEndTransaction(MSI.TRANSACTION_STATE.MSITRANSACTIONSTATE_COMMIT);
            }

            // This is the installer status returned by MsiEndTransaction, where 0 means success.
            log("Commit result: " + commitResult);
            log("Transaction ended. Result: " + result);
        }
        
        /// <summary>
        /// Fixed order: folders, configuration copy, search and removal for the first product set,
        /// then for the second, then the new install. Returns 1 on cancel, otherwise the setup exit
        /// code or -1; removal statuses are only logged.
        /// </summary>
        public int _executeTransaction()
        {
            // Created before any log() call, because File.Open with Append creates the file but
            // not a missing folder.
            if (!Directory.Exists(gosignHome))
            {
                Directory.CreateDirectory(gosignHome);
            }

            // Target folder for installNewVersion's File.WriteAllBytes.
            if (!Directory.Exists(downloadedInstallersPath))
            {
                Directory.CreateDirectory(downloadedInstallersPath);
            }

            CopyConfigurationFiles();

            log(string.Format("Transaction started. gosignHome={0}", gosignHome));

            List<InstalledProductInfo> productDike = SearchInstalledDikeProducts();
            // Checked after each search, so a cancel stops the task before anything is
            // uninstalled.
            if (userCanceled)
            {
                return 1;
            }

            // A nonzero removal status is logged but does not stop the steps that follow.
            UInt32 result = RemoveInstalledProducts(productDike);
            log("RemoveInstalledProducts dike: " + result);

            List<InstalledProductInfo> productGoSign = SearchInstalledGoSignProducts();
            if (userCanceled)
            {
                return 1;
            }

            UInt32 result2 = RemoveInstalledProducts(productGoSign);
            log("RemoveInstalledProducts gosign: " + result2);

            // The setup program's exit code becomes the transaction result.
            return installNewVersion();
        }

        private void CopyConfigurationFiles()
        {
        }

        /// <summary>
        /// Never overwrites an existing file: returns false if dst exists or the copy throws, and
        /// true only after a completed copy.
        /// </summary>
        bool CopyFile(string src, string dst)
        {
            if (File.Exists(dst))
            {
                log(string.Format("File {0} already exists", dst));
                return false;
            }

            try
            {
                File.Copy(src, dst);
                return true;
            }
            catch (Exception)
            {
                log("Error copying file");
                return false;
            }
        }

        List<InstalledProductInfo> SearchInstalledDikeProducts()
        {
            UpdateTaskStatus status = new UpdateTaskStatus("Ricerca installazioni precedenti dike", 0);
            progress.Report(status);

            List<InstalledProductInfo> ret = new List<InstalledProductInfo>();
           
            log("Found " + ret.Count + " Dike related products");

            return ret;
        }

        /// <summary>
        /// Asks MsiEnumRelatedProducts for index 0, 1, 2 and so on until it returns nonzero, which
        /// ends the loop at the first missing index or on any error.
        /// </summary>
        List<InstalledProductInfo> SearchInstalledGoSignProducts()
        {
            UpdateTaskStatus status = new UpdateTaskStatus("Ricerca installazioni precedenti gosign", 0);
            progress.Report(status);

            string GOSIGN_UPGRADECODE = "{E3B353DF-4CE9-4A1E-A1C0-C919E8CAEC6D}";
            List<InstalledProductInfo> ret = new List<InstalledProductInfo>();

            // 39 characters hold a braced product code of 38 characters plus the terminating null;
            // each call overwrites the buffer.
            StringBuilder sb = new StringBuilder(39);
            int i = 0;
            while (MSI.MsiEnumRelatedProducts(GOSIGN_UPGRADECODE, 0, i++, sb) == 0)
            {
                string productCode = sb.ToString();
                InstalledProductInfo p = new InstalledProductInfo();
                // Products whose version string has fewer than three dot-separated parts are left
                // out of the list.
                bool result = getInstalledProductInfo(productCode, p);
                if (result)
                {
                    ret.Add(p);
                }
            }
            log("Found " + ret.Count + " GoSign related products");
            return ret;
        }

        /// <summary>
        /// Uninstalls the products in list order and returns the first nonzero MsiConfigureProduct
        /// status; returns 1 on cancel and 0 when every removal succeeds or the list is empty.
        /// </summary>
        UInt32 RemoveInstalledProducts(List<InstalledProductInfo> products)
        {
            foreach (var product in products)
            {
                log("Removing " + product.ToString());
                if (!checkLocalPackagesExists(product))
                {
                    // Local packages has been cleared (ex: after a new windows update). So we have to restore the msi
                    // to properly remove the prexisting installation.
                    log("Missing local package for " + product.ToString());
                    // Only a cancel during the download stops the loop; otherwise the removal
                    // below runs either way.
                    tryDownloadMissingPackage(product);
                    if (userCanceled)
                    {
                        return 1;
                    }
                }

                // Shows no installer UI apart from source resolution and elevation prompts, so
                // messages go to the external handler set next.
                MsiSetInternalUI(MSI.INSTALLUILEVEL.INSTALLUILEVEL_NONE | MSI.INSTALLUILEVEL.INSTALLUILEVEL_SOURCERESONLY | MSI.INSTALLUILEVEL.INSTALLUILEVEL_UACONLY, ref this.parent);
                // The handle keeps this task reachable from the native callback. It is freed once
                // the previous handler is back.
                GCHandle h = GCHandle.Alloc(this);
                // Messages in the PROPERTYDUMP filter reach MyInstallUIHandler, with this task's
                // handle as context; the previous handler is kept so it can be restored.
                InstallUIHandler prevExternalUIHandler = MsiSetExternalUI(
                    installUIHandler,
                    MSI.INSTALLLOGMODE.INSTALLLOGMODE_PROPERTYDUMP,
                    GCHandle.ToIntPtr(h));
                

                // State ABSENT asks the installer to remove the product; status 0 means success.
                UInt32 result = MsiConfigureProduct(product.productCode, 1, MSI.INSTALLSTATE.INSTALLSTATE_ABSENT);
                // Restored before h.Free, so the installer no longer passes the freed handle to
                // the callback.
                MsiSetExternalUI(prevExternalUIHandler, INSTALLLOGMODE.INSTALLLOGMODE_INFO, IntPtr.Zero);
                h.Free();

                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes the embedded app resource over any earlier copy, runs it and waits for it;
        /// returns its exit code, or -1 if starting or waiting throws.
        /// </summary>
        private int installNewVersion()
        {
            byte[] app_bytes = resources.app;

            progress.Report(new UpdateTaskStatus("Estrazione pacchetto", 0));

            int ret = 0;
            string localPath = Path.Combine(this.downloadedInstallersPath, "GoSignDesktop-Setup.exe");

            // This sits outside the try, so a write failure propagates to execute, which rolls
            // back and shows the warning box.
            File.WriteAllBytes(localPath, app_bytes);
            UpdateTaskStatus status = new UpdateTaskStatus("Aggiornamento GoSign Desktop in corso. Prego attendere qualche istante", 0);
            progress.Report(status);

            log("Executing fresh install");

            try
            {
                // The blocking wait keeps the transaction open until the setup program exits.
                using (Process p = Process.Start(localPath))
                {
                    p.WaitForExit();
                    ret = p.ExitCode;
                }
            }
            catch
            {
                ret = -1;
            }

            return ret;
        }

        /// <summary>
        /// Shows the installer's full UI and returns the MsiInstallProduct status; the incoming
        /// result is overwritten before it is read.
        /// </summary>
        private int doUIFullInstall(int result, string tmpMsiPath, bool defaultScopePerMachine)
        {
            MsiSetInternalUI(INSTALLUILEVEL.INSTALLUILEVEL_FULL, ref this.parent);

            string commandLine = "LAUNCH_AFTER_INSTALL=1";
            result = MsiInstallProduct(tmpMsiPath, commandLine);
            return result;
        }


        /// <summary>
        /// Uses the same handler setup and teardown as RemoveInstalledProducts, but installs with
        /// ALLUSERS=2, which lets the installer pick per-user or per-machine scope.
        /// </summary>
        private int doSilentInstall(int result, string tmpMsiPath)
        {

            MsiSetInternalUI(MSI.INSTALLUILEVEL.INSTALLUILEVEL_NONE | MSI.INSTALLUILEVEL.INSTALLUILEVEL_SOURCERESONLY | MSI.INSTALLUILEVEL.INSTALLUILEVEL_UACONLY, ref this.parent);
            GCHandle h = GCHandle.Alloc(this);
            InstallUIHandler prevExternalUIHandler = MsiSetExternalUI(
                installUIHandler,
                MSI.INSTALLLOGMODE.INSTALLLOGMODE_PROPERTYDUMP,
                GCHandle.ToIntPtr(h));

            string commandLine = "LAUNCH_AFTER_INSTALL=1 ALLUSERS=2";
            result = MsiInstallProduct(tmpMsiPath, commandLine);
            MsiSetExternalUI(prevExternalUIHandler, INSTALLLOGMODE.INSTALLLOGMODE_INFO, IntPtr.Zero);
            h.Free();
            return result;
        }

        private bool getInstalledProductInfo(string productCode, InstalledProductInfo p)
        {
            var versionParts = getProductInfoProperty(productCode, "VersionString").Split(new char[] { '.' });
            if (versionParts.Length >= 3)
            {
                int parsed;
                if (int.TryParse(versionParts[0], out parsed))
                {
                    p.versionMajor = parsed;
                }

                if (int.TryParse(versionParts[1], out parsed))
                {
                    p.versionMinor = parsed;
                }

                if (int.TryParse(versionParts[2], out parsed))
                {
                    p.versionPatch = parsed;
                }
            } else
            {
                return false;
            }

            p.productId = getProductInfoProperty(productCode, "ProductID");
            p.productName = getProductInfoProperty(productCode, "ProductName");
            p.localPackage = getProductInfoProperty(productCode, "LocalPackage");
            p.installSource = getProductInfoProperty(productCode, "InstallSource");
            p.packageName = getProductInfoProperty(productCode, "PackageName");
            p.productCode = productCode;
            p.perMachine = isProductInstalledPerMachine(p.productCode);
            // Rebuilt from the parsed numbers, so version always has three parts and can equal
            // Version("7.1.0") in getPackageURL.
            p.versionString = $"{p.versionMajor}.{p.versionMinor}.{p.versionPatch}";
            p.version = new Version(p.versionString);
            return true;
        }

        /// <summary>
        /// An empty localPackage, returned when the property is not found, counts as missing
        /// because File.Exists returns false for it.
        /// </summary>
        private bool checkLocalPackagesExists(InstalledProductInfo p)
        {
            return File.Exists(p.localPackage);
        }

        /// <summary>
        /// Downloads the package for p's version to InstallSource combined with PackageName and
        /// reports percent progress; returns false on cancel or WebException.
        /// </summary>
        private bool tryDownloadMissingPackage(InstalledProductInfo p)
        {
            string url = getPackageURL(p);
            string localPath = Path.Combine(p.installSource, p.packageName);
            log("Trying to restore MSI into " + localPath);

            // With an empty installSource no folder is created, and localPath is just the package
            // name, relative to the current directory.
            if (p.installSource != "" && !Directory.Exists(p.installSource))
            {
                Directory.CreateDirectory(p.installSource);
            }

            try
            {
                using (WebClient client = new WebClient())
                {
                    // Raised while the asynchronous download runs; the percent is reported both as
                    // text and as the value.
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        UpdateTaskStatus status = new UpdateTaskStatus(
                            $"Download in corso: {e.ProgressPercentage}%",
                            e.ProgressPercentage);
                        progress.Report(status);
                    };

                    // The loop polls IsBusy until the download ends, checking userCanceled on each
                    // pass.
                    client.DownloadFileAsync(new Uri(url), localPath);
                    while (client.IsBusy)
                    {
                        if (userCanceled)
                        {
                            log("User cancelled download operation");
                            client.CancelAsync();
                            return false;
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                log("Error downloading MSI file: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The base comes from MSI_DOWNLOAD_URL if it is set, otherwise from the built-in default,
        /// and must end with a separator because the file name is appended directly. For version
        /// 7.1.0, the one listed product code gets an extra code suffix in its file name.
        /// </summary>
        private static string getPackageURL(InstalledProductInfo p)
        {
            string urlBase = Environment.GetEnvironmentVariable("MSI_DOWNLOAD_URL") ?? "https://downloads.example/download/msi/";
            if (p.version == new Version("7.1.0"))
            {
                if (p.productCode == "{B3CFF2D6-ADCC-40F6-BE70-74FCEF1EE55A}")
                {
                    urlBase += $"Dike_{p.version.ToString()}_B3CFF2D6.msi";
                }
                else
                {
                    urlBase += $"Dike_{p.version.ToString()}.msi";
                }

            }
            else
            {
                urlBase += $"Dike_{p.version.ToString()}.msi";
            }
            return urlBase;
        }

        /// <summary>
        /// If MsiIsProductElevated returns any nonzero status, the product is treated as
        /// per-machine.
        /// </summary>
        private static bool isProductInstalledPerMachine(string productCode)
        {
            bool isProductElevated = true;
            uint ret = MSI.MsiIsProductElevated(productCode, out isProductElevated);

            if (ret == 0)
            {
                return isProductElevated;
            }

            // Product not found
            return true;
        }

        /// <summary>
        /// Reads one property into a 256-character buffer; any error, including a value too long
        /// for the buffer, yields an empty string.
        /// </summary>
        private static string getProductInfoProperty(string productCode, string property)
        {
            StringBuilder propbuf = new StringBuilder(256);
            int pcchBuf = 256;

            int result = MsiGetProductInfo(productCode, property, propbuf, ref pcchBuf);
            if (result != 0)
            {
                return "";
            }
            return propbuf.ToString();
        }

        /// <summary>
        /// context is the GCHandle to the task that the caller set up; casting the reply gives 2
        /// for Cancel and 1 for OK.
        /// </summary>
        static IntPtr MyInstallUIHandler(IntPtr context, INSTALLMESSAGE messageType, string message)
        {
            GCHandle h = GCHandle.FromIntPtr(context);
            UpdateTask task = h.Target as UpdateTask;
            if (task.userCanceled)
            {
                return (IntPtr)DialogResult.Cancel;
            }
            else
            {
                return (IntPtr)DialogResult.OK;
            }
        }

        /// <summary>
        /// The zero persist argument opens the package read-only; both values stay empty if the
        /// open fails, and each is empty if its own query finds nothing.
        /// </summary>
        private static Tuple<String, String> QueryMsiProductCode(String msiPkgPath)
        {
            IntPtr h = IntPtr.Zero;
            string pkgProductCode = "";
            string pkgVersion = "";
            if (MsiOpenDatabase(msiPkgPath, IntPtr.Zero, out h) == 0)
            {
                pkgProductCode = QueryMsiProperty(h, "ProductCode");
                pkgVersion = QueryMsiProperty(h, "ProductVersion");
                MsiCloseHandle(h);
            }
            return new Tuple<string, string>(pkgProductCode, pkgVersion);
        }



        /// <summary>
        /// A name containing a quote returns empty at once, because the name is pasted between
        /// quotes in the query. If several rows match, the last one fetched wins; GetString allows
        /// 128 characters.
        /// </summary>
        private static string QueryMsiProperty(IntPtr hDb, String propName)
        {
            string value = "";

            if (propName != null && propName.IndexOf('\'') >= 0)
            {
                return value;
            }

            IntPtr hView = IntPtr.Zero;
            String query = string.Format("SELECT Value FROM Property WHERE Property='{0}'", propName);
            if (MsiDatabaseOpenView(hDb, query, out hView) == 0)
            {
                if (MsiViewExecute(hView, IntPtr.Zero) == 0)
                {
                    IntPtr record = IntPtr.Zero;
                    while (MsiViewFetch(hView, out record) == 0)
                    {
                        value = GetString(record, 1, 128);
                        MsiCloseHandle(record);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Opens the file, appends one line and closes it on each call, so installer writes can
        /// fall in between. The text is UTF-16 little-endian with no byte order mark, and the time
        /// 9:05:07 prints as 9:05:7.
        /// </summary>
        void log(string msg)
        {
            using (var fs = File.Open(this.logPath, FileMode.Append))
            {
                using (var writer = new StreamWriter(fs, new UnicodeEncoding(false, false)))
                {
                    string message = string.Format("[{0}][DikeUpdater] {1}",
                            DateTime.Now.ToString("yyyyMMdd H:mm:s"), msg);
                    writer.WriteLine(message);
                }
            }
        }

    }
}
