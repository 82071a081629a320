/*
 * Runs the built RenleRenUpdater.exe as a separate Mono process and checks what it does on disk
 * and to other processes. Each test instance gets a fresh scratch home folder, which the
 * constructor creates and Dispose deletes, and StartUpdater points HOME and the XDG variables at
 * it so the updater's config and data folders end up inside it. Tests build source and target
 * trees with Write, run the updater through RunUpdater or StartUpdater, then check exit codes,
 * file contents and rollback copies. Eventually polls for the effects of processes the updater
 * starts, and AnswerErrorBox drives the updater's error window through xdotool and xclip.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace RenleRen
{
    /// <summary>
    /// Runs the built updater under Mono with HOME, XDG_CONFIG_HOME (ApplicationData) and
    /// XDG_DATA_HOME (LocalApplicationData) pointed at a fresh scratch folder.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Each test class instance gets a new GUID, so runs never share a folder, and the N format
        /// gives 32 hex digits with no dashes.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "renleren-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Roaming and Local match the XDG_CONFIG_HOME and XDG_DATA_HOME values set in
        /// StartUpdater, so the tests can predict where the updater writes.
        /// </summary>
        private string Roaming { get { return Path.Combine(home, "config"); } }
        private string Local { get { return Path.Combine(home, "data"); } }
        private string Source { get { return Path.Combine(home, "source"); } }
        private string Target { get { return Path.Combine(home, "target"); } }

        public UpdaterTests()
        {
            Directory.CreateDirectory(home);
        }

        public void Dispose()
        {
            // Cleanup errors are swallowed so they never fail the test itself.
            try { Directory.Delete(home, true); } catch { }
        }

        private Process StartUpdater(params string[] args)
        {
            var psi = new ProcessStartInfo("mono");
            // The executable is found next to the test assembly, and each argument is wrapped in
            // double quotes so a path with spaces stays one argument.
            psi.Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenleRenUpdater.exe") + "\"";
            foreach (string arg in args)
                psi.Arguments += " \"" + arg + "\"";
            // UseShellExecute must be false for EnvironmentVariables to reach the child.
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Roaming;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Local;
            return Process.Start(psi);
        }

        private int RunUpdater(params string[] args)
        {
            using (Process p = StartUpdater(args))
            {
                // Waits up to 60 seconds, so a hang fails the test instead of blocking the run.
                Assert.True(p.WaitForExit(60000), "updater did not exit");
                return p.ExitCode;
            }
        }

        private string Write(string path, string text)
        {
            // Missing parent folders are created first so callers can write deep paths in one
            // call, and the path is returned so it can go straight into a variable.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>An executable script that creates the file marker when it runs.</summary>
        private string WriteMarkerScript(string path, string marker)
        {
            // The marker path is single-quoted inside the script, and chmod makes the script
            // runnable so the updater can start it directly.
            Write(path, "#!/bin/sh\ntouch '" + marker + "'\n");
            Process.Start("chmod", "+x '" + path + "'").WaitForExit();
            return path;
        }

        private static bool Eventually(Func<bool> condition)
        {
            // Checks up to 50 times with 100 ms sleeps, about 5 seconds, then checks once more so
            // the result reflects the final state.
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void InstallsAStagedUpdate()
        {
            Write(Path.Combine(Source, "app.dll"), "new app");
            Write(Path.Combine(Source, "lib", "core.dll"), "core");
            Write(Path.Combine(Source, ".ready_source"), "");
            Write(Path.Combine(Target, "app.dll"), "old app");
            // user.cfg exists only in the target, so its survival shows the update lays files over
            // the folder instead of replacing it.
            Write(Path.Combine(Target, "user.cfg"), "settings");
            Write(Path.Combine(Target, ".ready_old"), "");
            string marker = Path.Combine(home, "relaunched");
            string relaunch = WriteMarkerScript(Path.Combine(home, "app.sh"), marker);

            Assert.Equal(0, RunUpdater("--source", Source, "--target", Target, "--relaunch", relaunch));

            Assert.Equal("new app", File.ReadAllText(Path.Combine(Target, "app.dll")));
            Assert.Equal("core", File.ReadAllText(Path.Combine(Target, "lib", "core.dll")));
            Assert.Equal("settings", File.ReadAllText(Path.Combine(Target, "user.cfg")));
            Assert.Empty(Directory.GetFiles(Target, ".ready_*"));
            // The previous target contents are expected under RenleRen/Updates/rollback in the
            // config home, including files the update did not touch.
            string rollback = Path.Combine(Roaming, "RenleRen", "Updates", "rollback");
            Assert.Equal("old app", File.ReadAllText(Path.Combine(rollback, "app.dll")));
            Assert.Equal("settings", File.ReadAllText(Path.Combine(rollback, "user.cfg")));
            Assert.True(Eventually(() => File.Exists(marker)), "relaunch script did not run");
        }

        [Fact]
        public void RefusesAMissingSourceOrTarget()
        {
            // Source does not exist yet, so the updater exits with 1 and creates no target folder.
            Assert.Equal(1, RunUpdater("--source", Source, "--target", Target));
            Assert.False(Directory.Exists(Target));

            Directory.CreateDirectory(Source);
            // With Source present, a --target flag with no value is also refused with 1.
            Assert.Equal(1, RunUpdater("--source", Source, "--target"));
        }

        [Fact]
        public void ClosesTheCallerAndRunningCopies()
        {
            Write(Path.Combine(Source, "app.dll"), "new app");
            // Copying sleep under the name RenleRen_Core gives a process the updater is expected
            // to find and close by name.
            string copy = Path.Combine(home, "RenleRen_Core");
            File.Copy("/bin/sleep", copy);
            Process.Start("chmod", "+x '" + copy + "'").WaitForExit();

            using (Process caller = Process.Start("sleep", "60"))
            using (Process running = Process.Start(copy, "60"))
            {
                Assert.Equal(0, RunUpdater("--source", Source, "--target", Target,
                    "--wait-pid", caller.Id.ToString()));
                // The caller passed through --wait-pid and the RenleRen_Core process must both end
                // within 5 seconds after the updater exits.
                Assert.True(caller.WaitForExit(5000), "the --wait-pid process is still running");
                Assert.True(running.WaitForExit(5000), "RenleRen_Core is still running");
            }
        }

        private static string Output(string command, string arguments)
        {
            var psi = new ProcessStartInfo(command, arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>Waits for the error box, copies its text with Ctrl+C, presses OK and returns the text.</summary>
        private static string AnswerErrorBox(Process updater)
        {
            // timeout caps the search at 30 seconds, and --sync makes xdotool wait until a window
            // titled RenleRen Updater appears and then print its id.
            string window = Output("timeout", "30 xdotool search --sync --name \"RenleRen Updater\"").Trim();
            Assert.False(string.IsNullOrEmpty(window), "no error box was shown");
            string text = "";
            Assert.True(Eventually(() =>
            {
                // Focusing the box and pressing Ctrl+C puts its text on the clipboard, and
                // Eventually retries this until the clipboard text contains update failed.
                Process.Start("xdotool", "windowfocus --sync " + window + " key ctrl+c").WaitForExit();
                text = Output("timeout", "5 xclip -o -selection clipboard");
                return text.Contains("update failed");
            }), "the error box text could not be read");
            // Return presses OK, after which the updater must exit within 30 seconds with code 2.
            Process.Start("xdotool", "windowfocus --sync " + window + " key Return").WaitForExit();
            Assert.True(updater.WaitForExit(30000), "updater did not exit after OK");
            Assert.Equal(2, updater.ExitCode);
            return text;
        }

        [Fact]
        public void RollsBackAFailedCopyAndShowsTheError()
        {
            Write(Path.Combine(Source, "app.dll"), "new app");
            // A source folder whose name the target holds as a plain file cannot be copied.
            Write(Path.Combine(Source, "plugins", "a.dll"), "plugin");
            Write(Path.Combine(Target, "app.dll"), "old app");
            // The target holds plugins as a plain file, so copying the source plugins folder fails
            // partway through the update.
            Write(Path.Combine(Target, "plugins"), "plain file");

            using (Process updater = StartUpdater("--source", Source, "--target", Target))
                Assert.Contains("update failed and was rolled back", AnswerErrorBox(updater));
            // After the rollback, both the replaced app.dll and the plain plugins file have their
            // old contents again.
            Assert.Equal("old app", File.ReadAllText(Path.Combine(Target, "app.dll")));
            Assert.Equal("plain file", File.ReadAllText(Path.Combine(Target, "plugins")));

            // With no rollback copy (a plain file stands where its folder goes), the box says so.
            Directory.Delete(Path.Combine(Roaming, "RenleRen", "Updates"), true);
            // A file placed where the Updates folder belongs stops a rollback copy from being
            // made.
            Write(Path.Combine(Roaming, "RenleRen", "Updates"), "plain file");
            using (Process updater = StartUpdater("--source", Source, "--target", Target))
                Assert.Contains("update failed and could not be rolled back", AnswerErrorBox(updater));
            // With no rollback, app.dll keeps the new content copied before the failure.
            Assert.Equal("new app", File.ReadAllText(Path.Combine(Target, "app.dll")));
        }

        [Fact]
        public void FullResetWipesUserDataAndKeepsTheMachineIds()
        {
            string roamingV4 = Path.Combine(Roaming, "RenleRen");
            // Each folder in this list is expected to lose its data subfolder on a full reset.
            string[] wiped =
            {
                roamingV4, Path.Combine(Roaming, "ChartingView"), Path.Combine(Local, "ChartingView"),
                Path.Combine(Local, "com.renleren"), Path.Combine(Local, "com.chartview1"),
                Path.Combine(Local, "Programs", "ChartingView")
            };
            foreach (string folder in wiped)
                Write(Path.Combine(folder, "data", "settings.json"), "{}");
            string idV4 = Write(Path.Combine(roamingV4, "Security", "machine_id.dat"), "id-v4");
            string idV3Roaming = Write(Path.Combine(Roaming, "ChartingView", "Security", "machine_id.dat"), "id-v3-roaming");
            string idV3Local = Write(Path.Combine(Local, "ChartingView", "Security", "machine_id.dat"), "id-v3-local");
            // The install folder is only partly cleared: Scanner, version.json and
            // payload_sha256.txt are removed and app.dll stays.
            string install = Path.Combine(Local, "Programs", "RenleRen");
            Write(Path.Combine(install, "Scanner", "scan.dat"), "scan");
            Write(Path.Combine(install, "version.json"), "{}");
            Write(Path.Combine(install, "payload_sha256.txt"), "hash");
            Write(Path.Combine(install, "app.dll"), "app");
            string marker = Path.Combine(home, "fallback-ran");
            // This script is named as the app executable, and after the reset the updater is
            // expected to run it, which creates the marker.
            WriteMarkerScript(Path.Combine(install, "RenleRen Pro V4.exe"), marker);

            Assert.Equal(0, RunUpdater("--reset-full"));

            foreach (string folder in wiped)
                Assert.False(Directory.Exists(Path.Combine(folder, "data")), folder + " was not wiped");
            // The whole roaming ChartingView folder is removed, its machine id included, while the
            // V4 id and the local V3 id are kept.
            Assert.False(Directory.Exists(Path.Combine(Roaming, "ChartingView")));
            Assert.Equal("id-v4", File.ReadAllText(idV4));
            Assert.Equal("id-v3-local", File.ReadAllText(idV3Local));
            Assert.False(Directory.Exists(Path.Combine(install, "Scanner")));
            Assert.False(File.Exists(Path.Combine(install, "version.json")));
            Assert.False(File.Exists(Path.Combine(install, "payload_sha256.txt")));
            Assert.True(File.Exists(Path.Combine(install, "app.dll")));
            Assert.True(Eventually(() => File.Exists(marker)), "fallback executable did not run");

            // With no V4 id, the V3 roaming id is written back at the V4 place.
            File.Delete(idV4);
            // The V3 roaming id is written again because the first reset deleted its folder, and
            // with no V4 id present the second reset must copy it to the V4 path.
            Write(idV3Roaming, "id-v3-roaming");
            Assert.Equal(0, RunUpdater("--reset-full"));
            Assert.Equal("id-v3-roaming", File.ReadAllText(idV4));
        }
    }
}
