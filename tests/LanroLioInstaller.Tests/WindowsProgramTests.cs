/*
 * Checks how the installer deals with other processes and files: closing a running Excel and
 * chromedriver, starting Excel after a Y answer, running old products' uninstall commands, and
 * restoring access to a reinstalled ChromeForTesting. The programs it meets are either from
 * WindowsStubs, which each run puts first on PATH, or shell scripts written by the test.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using static LanroLioInstaller.Tests.Sandbox;

namespace LanroLioInstaller.Tests
{
    public class WindowsProgramTests
    {
        [Fact]
        public void RunningExcelAndChromedriverAreClosed()
        {
            var pc = new Sandbox();
            // An endless sleep loop, so this process ends only if something stops it.
            string chromedriver = pc.WriteScript(Path.Combine(pc.Root, "chromedriver"), "while sleep 1; do :; done");
            using var excel = Process.Start(Path.Combine(WindowsStubs, "EXCEL"));
            using var driver = Process.Start(chromedriver);

            string screen = pc.Run();

            Assert.Contains("Excel was running - closed.", screen);
            // Both processes must be gone within five seconds of the run's end.
            Assert.True(excel.WaitForExit(5000));
            Assert.True(driver.WaitForExit(5000));
        }

        [Fact]
        public void AnsweringYOpensExcelAndNDoesNot()
        {
            var pc = new Sandbox();
            pc.Run("Nx");
            Assert.Empty(Process.GetProcessesByName("EXCEL"));

            // Excel may start after the installer has returned, so the check polls up to 50 times
            // at 100 ms, about five seconds, then expects exactly one and kills it so later runs
            // start without one.
            pc.Run("Yx");
            Process[] excel = { };
            for (int i = 0; i < 50 && excel.Length == 0; i++, Thread.Sleep(100))
                excel = Process.GetProcessesByName("EXCEL");
            Assert.Single(excel);
            excel[0].Kill();
        }

        [Fact]
        public void OldSetupAppsAreUninstalledThroughTheirUninstallStrings()
        {
            var pc = new Sandbox();
            // Common Files is "" here, so the installer's path is one file name in the current folder.
            string vstoInstaller = Path.Combine(pc.Cwd, @"Microsoft Shared\VSTO\10.0\VSTOInstaller.exe");
            File.Copy(Path.Combine(WindowsStubs, "VSTOInstaller.exe"), vstoInstaller);
            pc.Seed(HKCU, Uninstall + @"\LanroLio", "DisplayName", "LanroLio");
            // Expected on screen with the quotes removed and /Silent added.
            pc.Seed(HKCU, Uninstall + @"\LanroLio", "UninstallString", $@"""{vstoInstaller}"" /Uninstall ""C:\Users\u\LanroLio.vsto""");
            pc.Seed(HKLM, Uninstall + @"\LanroLioVSTOSetup", "DisplayName", "LanroLioVSTOSetup");
            // Expected on screen rewritten as msiexec.exe /x with the product code split off, plus
            // /quiet /norestart.
            pc.Seed(HKLM, Uninstall + @"\LanroLioVSTOSetup", "UninstallString", "MsiExec.exe /X{6F1C2B3A-4D5E-4F60-8A9B-0C1D2E3F4A5B}");
            string marker = Path.Combine(pc.Root, "quiet-ran");
            string quiet = pc.WriteScript(Path.Combine(pc.Root, "quiet-uninstall"), $"touch '{marker}'");
            pc.Seed(HKCU, Uninstall + @"\LanroLioHelper", "DisplayName", "LanroLio Helper");
            // This entry has only a QuietUninstallString, and the marker file proves the script
            // was run.
            pc.Seed(HKCU, Uninstall + @"\LanroLioHelper", "QuietUninstallString", $"\"{quiet}\" /S");
            pc.Seed(HKCU, Uninstall + @"\LanroLioDNA", "DisplayName", "LanroLio DNA");

            string screen = pc.Run();

            Assert.Contains("VSTOInstaller uninstall succeeded.", screen);
            Assert.Contains(@"VSTOInstaller.exe /Uninstall C:\Users\u\LanroLio.vsto /Silent", screen);
            Assert.Contains("msiexec.exe /x {6F1C2B3A-4D5E-4F60-8A9B-0C1D2E3F4A5B} /quiet /norestart", screen);
            Assert.True(File.Exists(marker));
            // The three old entries are gone from both hives, while the LanroLioDNA entry stays.
            var hkcu = pc.Hive(HKCU);
            Assert.False(hkcu.ContainsKey(Uninstall + @"\LanroLio"));
            Assert.False(hkcu.ContainsKey(Uninstall + @"\LanroLioHelper"));
            Assert.False(pc.Hive(HKLM).ContainsKey(Uninstall + @"\LanroLioVSTOSetup"));
            Assert.True(hkcu.ContainsKey(Uninstall + @"\LanroLioDNA"));
        }

        [Fact]
        public void ReinstallGrantsTheUserAccessAndUnblocksChromeForTesting()
        {
            var pc = new Sandbox();
            string chrome = Path.Combine(pc.InstallDir, "ChromeForTesting", "chrome-win64", "chrome.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(chrome));
            File.WriteAllText(chrome, "");
            // On Unix a colon is part of a file name, so this plain file stands for the
            // Zone.Identifier stream that Windows attaches to downloaded files.
            File.WriteAllText(chrome + ":Zone.Identifier", "[ZoneTransfer]\nZoneId=3\n");
            // Read-only for the user, so the test can tell that the run gave write access back.
            File.SetUnixFileMode(chrome, UnixFileMode.UserRead);

            string screen = pc.Run();

            Assert.DoesNotContain("ACL pre-heal warning", screen);
            Assert.True(File.GetUnixFileMode(chrome).HasFlag(UnixFileMode.UserWrite));
            Assert.False(File.Exists(chrome + ":Zone.Identifier"));
            Assert.True(File.Exists(chrome));
        }
    }
}
