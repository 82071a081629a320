/*
 * Runs as a separate helper that either applies an update or performs a full reset, depending on
 * the command-line flags parsed in Main. For an update, it stops the running application processes
 * and backs up the target folder to a rollback copy under roaming application data. It then copies
 * the source folder over the target with per-file retries, and if that copy throws, it restores
 * the rollback copy and shows an error. A full reset stops the same processes and deletes the
 * application's data and install subfolders, carrying over any saved machine_id.dat bytes. Both
 * paths then launch a program, and when the helper itself runs from the temp folder, they schedule
 * a delayed cmd deletion of its own executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RenleRen
{
    internal class Updater
    {
        /// <summary>
        /// Entry point: exits with 0 when finished, 1 for missing source or target or a nonexistent
        /// source folder, and 2 when the update copy fails.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string source = null;
            string target = null;
            string relaunch = null;
            int waitPid = 0;
            bool fullReset = false;

            // A value flag consumes the next argument through ++i only when one exists, so
            // "--source a --target b" sets source to "a" at i=1 and target to "b" at i=3. A
            // trailing flag with no value and any unknown argument are skipped, and a repeated
            // flag overwrites the earlier value. An unparseable --wait-pid leaves waitPid at 0, so
            // no waiting happens.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--reset-full")
                {
                    fullReset = true;
                }
                else if (args[i] == "--source" && i + 1 < args.Length)
                    source = args[++i];
                else if (args[i] == "--target" && i + 1 < args.Length)
                    target = args[++i];
                else if (args[i] == "--relaunch" && i + 1 < args.Length)
                    relaunch = args[++i];
                else if (args[i] == "--wait-pid" && i + 1 < args.Length)
                    int.TryParse(args[++i], out waitPid);
            }

            // Once --reset-full appears anywhere, source and target are ignored and only the
            // relaunch path is passed on.
            if (fullReset)
            {
                return RunFullSoftwareReset(relaunch);
            }

            // These checks run before any process is touched.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target) || !Directory.Exists(source))
                return 1;

            // Gives the parent up to 4 seconds to exit on its own and kills it after that.
            // GetProcessById throws when no such process exists, which the outer catch absorbs.
            if (waitPid > 0)
            {
                try
                {
                    Process parent = Process.GetProcessById(waitPid);
                    if (!parent.WaitForExit(4000))
                    {
                        try { parent.Kill(); } catch { }
                    }
                }
                catch { /* already exited */ }
            }

            // Every running instance matching these names is killed, whether or not --wait-pid was
            // given, with up to 3 seconds allowed for each to exit. Errors are caught per process
            // so one failure does not stop the loop.
            string[] processNames = new string[]
            {
                "RenleRen_Core", "RenleRenGateway", "RenleRen", "RenleRen Pro V4",
                "ChartingView_Core", "ChartingViewGateway", "ChartingView", "ChartingView Pro V4",
                "ChartingView Pro V3"
            };
            foreach (string processName in processNames)
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(processName))
                    {
                        try
                        {
                            if (!p.HasExited)
                            {
                                p.Kill();
                                p.WaitForExit(3000);
                            }
                        }
                        catch { /* already gone */ }
                    }
                }
                catch { }
            }

            Thread.Sleep(500);

            // Creating the target first gives both the rollback backup and the update copy a
            // destination. It has no effect if the folder already exists.
            Directory.CreateDirectory(target);

            try
            {
                // This folder sits under roaming\RenleRen, which a full reset deletes, so a reset
                // also discards the rollback copy.
                string rollback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RenleRen", "Updates", "rollback");
                // Backup failures are swallowed, so the update goes ahead even without a rollback
                // copy. The old rollback is deleted first because the copy only adds and
                // overwrites, so stale files would otherwise survive in it.
                try
                {
                    if (Directory.Exists(rollback))
                        Directory.Delete(rollback, true);
                    CopyDirectoryWithRetry(target, rollback);
                }
                catch { }

                // After the per-file retries run out, the error lands in the catch below. Files in
                // the target that are absent from the source are left in place.
                CopyDirectoryWithRetry(source, target);

                // The copy skips .ready_* files, so this only removes ones already present at the
                // top level of the target.
                foreach (string gate in Directory.GetFiles(target, ".ready_*"))
                {
                    try { File.Delete(gate); } catch { }
                }
            }
            catch (Exception ex)
            {
                // This default stays unless a restore succeeds or throws, in which case it is
                // replaced with the restore's own message.
                string outcome = "could not be rolled back (no rollback copy)";
                try
                {
                    string rollback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "RenleRen", "Updates", "rollback");
                    if (Directory.Exists(rollback))
                    {
                        // Restoring copies the backup over the target. Files that the failed
                        // update newly added are not removed.
                        CopyDirectoryWithRetry(rollback, target);
                        outcome = "was rolled back";
                    }
                }
                catch (Exception restoreError) { outcome = "could not be rolled back (" + restoreError.Message + ")"; }

                // The modal error is followed by return 2, so relaunch and self-deletion are
                // skipped after a failed update.
                MessageBox.Show("RenleRen update failed and " + outcome + ":\n" + ex.Message,
                    "RenleRen Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }

            // Relaunch happens only after a successful copy and only if the file exists. A failure
            // to start is ignored and the exit code stays 0.
            if (!string.IsNullOrEmpty(relaunch) && File.Exists(relaunch))
            {
                try
                {
                    var psi = new ProcessStartInfo();
                    psi.FileName = relaunch;
                    psi.WorkingDirectory = Path.GetDirectoryName(relaunch);
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
                catch { }
            }

            // When this executable lives under the temp path (case-insensitive prefix match), a
            // hidden cmd waits 2 seconds and then deletes it. The wait lets this process exit
            // first, because Windows will not delete a running executable.
            try
            {
                string me = Process.GetCurrentProcess().MainModule.FileName;
                if (me.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                {
                    var cmd = new ProcessStartInfo();
                    cmd.FileName = "cmd.exe";
                    cmd.Arguments = "/c timeout /t 2 /nobreak >nul & del /f /q \"" + me + "\" >nul 2>&1";
                    cmd.CreateNoWindow = true;
                    cmd.WindowStyle = ProcessWindowStyle.Hidden;
                    cmd.UseShellExecute = false;
                    Process.Start(cmd);
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Missing src is a silent no-op. Each file gets up to 8 copy attempts 350 ms apart, about
        /// 2.8 seconds in all. Then the last error is thrown, and files already copied stay where
        /// they are.
        /// </summary>
        private static void CopyDirectoryWithRetry(string src, string dst)
        {
            if (!Directory.Exists(src))
                return;

            Directory.CreateDirectory(dst);
            foreach (string file in Directory.GetFiles(src))
            {
                string name = Path.GetFileName(file);
                // Because the method recurses, this skip applies in every subfolder, not just the
                // top level.
                if (name.StartsWith(".ready_")) continue;

                string destPath = Path.Combine(dst, name);
                Exception lastError = null;
                bool ok = false;
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    try
                    {
                        File.Copy(file, destPath, true);
                        ok = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        Thread.Sleep(350);
                    }
                }
                if (!ok && lastError != null)
                    throw lastError;
            }

            // Subfolders are copied depth-first, after the files of the current folder.
            foreach (string sub in Directory.GetDirectories(src))
            {
                CopyDirectoryWithRetry(sub, Path.Combine(dst, Path.GetFileName(sub)));
            }
        }

        /// <summary>
        /// Always returns 0, since every step catches its own errors.
        /// </summary>
        private static int RunFullSoftwareReset(string relaunchExe)
        {
            Thread.Sleep(450);

            string[] processNames = new string[]
            {
                "RenleRen_Core", "RenleRenGateway", "RenleRen", "RenleRen Pro V4",
                "ChartingView_Core", "ChartingViewGateway", "ChartingView", "ChartingView Pro V4",
                "ChartingView Pro V3"
            };
            foreach (string processName in processNames)
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(processName))
                    {
                        try
                        {
                            if (!p.HasExited)
                            {
                                p.Kill();
                                p.WaitForExit(3000);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            Thread.Sleep(900);

            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamingV4 = Path.Combine(roaming, "RenleRen");
            string roamingV3 = Path.Combine(roaming, "ChartingView");
            string localV3 = Path.Combine(local, "ChartingView");
            string localV4Parallel = Path.Combine(local, "com.renleren");
            string localV3Parallel = Path.Combine(local, "com.chartview1");
            string localInstall = Path.Combine(local, "Programs", "RenleRen");
            string localInstallV3 = Path.Combine(local, "Programs", "ChartingView");

            string idV4 = Path.Combine(roamingV4, "Security", "machine_id.dat");
            string idV3Roaming = Path.Combine(roamingV3, "Security", "machine_id.dat");
            string idV3Local = Path.Combine(localV3, "Security", "machine_id.dat");

            // The ids must be read before their folders are deleted below. keptId prefers the
            // roaming RenleRen copy and falls back to the roaming ChartingView copy, and either
            // one is written back to idV4. For example, if only idV3Roaming exists, its bytes end
            // up at roaming\RenleRen\Security\machine_id.dat while roaming\ChartingView is gone.
            // The local ChartingView id is kept separately and restored to its own path.
            byte[] keptId = null;
            byte[] keptV3Id = null;
            try { if (File.Exists(idV4)) keptId = File.ReadAllBytes(idV4); } catch { }
            try { if (keptId == null && File.Exists(idV3Roaming)) keptId = File.ReadAllBytes(idV3Roaming); } catch { }
            try { if (File.Exists(idV3Local)) keptV3Id = File.ReadAllBytes(idV3Local); } catch { }

            // These folders are removed entirely, including the old install under
            // Programs\ChartingView. The RenleRen install folder is not deleted, only the Scanner
            // subfolder and two files within it.
            DeleteDirectoryWithRetry(roamingV4);
            DeleteDirectoryWithRetry(roamingV3);
            DeleteDirectoryWithRetry(localV3);
            DeleteDirectoryWithRetry(localV4Parallel);
            DeleteDirectoryWithRetry(localV3Parallel);
            DeleteDirectoryWithRetry(localInstallV3);

            string installScanner = Path.Combine(localInstall, "Scanner");
            DeleteDirectoryWithRetry(installScanner);

            string[] stripFiles = new string[] { "version.json", "payload_sha256.txt" };
            foreach (string name in stripFiles)
            {
                try
                {
                    string p = Path.Combine(localInstall, name);
                    if (File.Exists(p)) File.Delete(p);
                }
                catch { }
            }

            try
            {
                // Empty or unreadable ids are not written back. Recreating the Security folder is
                // needed because its parent tree was just deleted.
                if (keptId != null && keptId.Length > 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(idV4));
                    File.WriteAllBytes(idV4, keptId);
                }
            }
            catch { }
            try
            {
                if (keptV3Id != null && keptV3Id.Length > 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(idV3Local));
                    File.WriteAllBytes(idV3Local, keptV3Id);
                }
            }
            catch { }

            // If the relaunch argument is missing or points to no file, this falls back to the
            // fixed executable in the install folder. If neither exists, nothing is started.
            string toRun = relaunchExe;
            if (string.IsNullOrEmpty(toRun) || !File.Exists(toRun))
            {
                string fallback = Path.Combine(localInstall, "RenleRen Pro V4.exe");
                if (File.Exists(fallback)) toRun = fallback;
            }
            if (!string.IsNullOrEmpty(toRun) && File.Exists(toRun))
            {
                try
                {
                    var psi = new ProcessStartInfo();
                    psi.FileName = toRun;
                    psi.WorkingDirectory = Path.GetDirectoryName(toRun);
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }
                catch { }
            }

            // This uses the same delayed temp-folder self-deletion as the update path.
            try
            {
                string me = Process.GetCurrentProcess().MainModule.FileName;
                if (me.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                {
                    var cmd = new ProcessStartInfo();
                    cmd.FileName = "cmd.exe";
                    cmd.Arguments = "/c timeout /t 2 /nobreak >nul & del /f /q \"" + me + "\" >nul 2>&1";
                    cmd.CreateNoWindow = true;
                    cmd.WindowStyle = ProcessWindowStyle.Hidden;
                    cmd.UseShellExecute = false;
                    Process.Start(cmd);
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Makes up to 10 recursive deletes 350 ms apart, about 3.5 seconds, and returns as soon as
        /// the folder is gone. If all of them fail, it clears attributes such as read-only and
        /// deletes the files one by one, which can leave empty directories behind. It never throws.
        /// </summary>
        private static void DeleteDirectoryWithRetry(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    Directory.Delete(path, true);
                    if (!Directory.Exists(path))
                        return;
                }
                catch { }
                Thread.Sleep(350);
            }
            try
            {
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
