/*
 * Runs the built installer end to end in a fresh Sandbox per test, so no state passes between
 * tests. Each test seeds registry values, files or replacement scripts, runs with the default
 * keys, then checks the captured screen, the install folder and the JSON hives. The runtimePresent
 * flag decides whether a desktop runtime folder is planted before the run. The tests cover the
 * choice between the 64-bit and 32-bit add-in, the choice of OPEN value, aborts on a failed
 * runtime install or missing files, removal of old VSTO leftovers, cleanup on reinstall and the
 * screen shown for an unexpected error.
 */
using System.IO;
using Xunit;
using static LanroLioInstaller.Tests.Sandbox;

namespace LanroLioInstaller.Tests
{
    public class InstallTests
    {
        [Fact]
        public void FreshInstallOn64BitExcelInstallsTheRuntimeCopiesAndRegisters()
        {
            // No runtime folder is planted, so this run goes through the runtime installer in bin;
            // the failure test below replaces that file to reach the other outcomes.
            var pc = new Sandbox(runtimePresent: false);
            // A value under Excel's Resiliency DisabledItems key is seeded so the test can check
            // that the whole key is removed, not just the value.
            pc.Seed(HKCU, @"Software\Microsoft\Office\16.0\Excel\Resiliency\DisabledItems", "1a2b", 1);

            string screen = pc.Run();

            Assert.Contains("Verified: WindowsDesktop.App 8.x is present.", screen);
            // Both add-in files are copied, whatever Excel's bitness, along with the shared DLL.
            foreach (var file in new[] { "ClassLibraryExcelDNA.dll", "ClassLibraryExcelDNA-AddIn.xll", "ClassLibraryExcelDNA-AddIn64.xll" })
                Assert.True(File.Exists(Path.Combine(pc.InstallDir, file)), file);
            Assert.False(File.Exists(Path.Combine(pc.InstallDir, "EXCELDNA_UPDATE_NOW")));
            string xll = Path.Combine(pc.InstallDir, "ClassLibraryExcelDNA-AddIn64.xll");
            // No OPEN value was seeded, so OPEN itself is the first free slot; it holds /R and the
            // quoted full path of the 64-bit add-in.
            Assert.Equal($"/R \"{xll}\"", (string)pc.Value(HKCU, Options, "OPEN"));
            // Add-in Manager uses the add-in's full path as the value name, with DWORD 1.
            Assert.Equal(1, (int)pc.Value(HKCU, @"Software\Microsoft\Office\16.0\Excel\Add-in Manager", xll));
            Assert.Equal("LanroLio DNA Add-In", (string)pc.Value(HKCU, Addins + @"\LanroLioDNA-AddIn", "FriendlyName"));
            Assert.Equal(3, (int)pc.Value(HKCU, Addins + @"\LanroLioDNA-AddIn", "LoadBehavior"));
            Assert.False(pc.Hive(HKCU).ContainsKey(@"Software\Microsoft\Office\16.0\Excel\Resiliency\DisabledItems"));
            Assert.Contains("Excel:    64-bit", screen);
            Assert.Contains("DLLs:     1", screen);
        }

        [Theory]
        [InlineData("ClickToRun Platform")]
        [InlineData("Outlook Bitness")]
        [InlineData("32-bit EXCEL.EXE")]
        public void Excel32BitGetsThe32BitXll(string probe)
        {
            var pc = new Sandbox();
            // Each case seeds one sign of 32-bit Office on an otherwise default machine, so any
            // one of them alone must switch the choice.
            if (probe == "ClickToRun Platform")
                pc.Seed(HKLM, @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration", "Platform", "x86");
            else if (probe == "Outlook Bitness")
                pc.Seed(HKLM, @"SOFTWARE\Microsoft\Office\16.0\Outlook", "Bitness", "x86");
            else // Program Files (x86) is "" here, so the path is one file name in the current folder.
                File.WriteAllText(Path.Combine(pc.Cwd, @"Microsoft Office\root\Office16\EXCEL.EXE"), "");

            string screen = pc.Run();

            Assert.Contains("Excel:    32-bit", screen);
            // The 32-bit add-in is the file without the 64 suffix.
            Assert.Equal($"/R \"{Path.Combine(pc.InstallDir, "ClassLibraryExcelDNA-AddIn.xll")}\"", (string)pc.Value(HKCU, Options, "OPEN"));
        }

        [Fact]
        public void OpenSlotIsTheFirstFreeOneElseOpenIsOverwritten()
        {
            var pc = new Sandbox();
            string ours = $"/R \"{Path.Combine(pc.InstallDir, "ClassLibraryExcelDNA-AddIn64.xll")}\"";
            // With OPEN taken by another add-in, the first run must use OPEN1 and leave OPEN as it
            // was.
            pc.Seed(HKCU, Options, "OPEN", "/R \"other.xll\"");

            pc.Run();
            Assert.Equal("/R \"other.xll\"", (string)pc.Value(HKCU, Options, "OPEN"));
            Assert.Equal(ours, (string)pc.Value(HKCU, Options, "OPEN1"));

            // Seeding OPEN1 here replaces the value the first run wrote, so all nine numbered
            // slots now name other add-ins; the second run must then overwrite OPEN and leave
            // OPEN1 to OPEN9 as seeded.
            for (int i = 1; i <= 9; i++)
                pc.Seed(HKCU, Options, "OPEN" + i, $"/R \"other{i}.xll\"");
            string screen = pc.Run();
            Assert.Contains("All OPEN1..OPEN9 in use", screen);
            Assert.Equal(ours, (string)pc.Value(HKCU, Options, "OPEN"));
            for (int i = 1; i <= 9; i++)
                Assert.Equal($"/R \"other{i}.xll\"", (string)pc.Value(HKCU, Options, "OPEN" + i));
        }

        // Exit codes above 255 (1603, 3010) can't come from a process here, so the rules are taken
        // through codes that can.
        [Theory]
        [InlineData(5, "Access denied (0x80070005)")]
        [InlineData(7, "Installer exit code 7. See the log.")]
        [InlineData(0, "Installer reported success (0) but Microsoft.WindowsDesktop.App 8.x is not visible")]
        public void RuntimeInstallFailureAbortsBeforeTheOldVersionIsTouched(int exitCode, string reason)
        {
            var pc = new Sandbox(runtimePresent: false);
            // The shell script put in place of the runtime installer exits with the given code and
            // installs nothing, which is why code 0 gives the not-visible message.
            pc.WriteScript(Path.Combine(pc.Bin, "windowsdesktop-runtime-8.0-win-x64.exe"), $"exit {exitCode}");
            // An old VSTO entry is seeded to show that the abort comes before old versions are
            // removed: the entry must survive, and no install folder may be made.
            pc.Seed(HKCU, Addins + @"\LanroLioVSTO", "FriendlyName", "LanroLio");

            string screen = pc.Run();

            Assert.Contains(reason, screen);
            Assert.Contains("Installation aborted.", screen);
            Assert.Equal("LanroLio", (string)pc.Value(HKCU, Addins + @"\LanroLioVSTO", "FriendlyName"));
            Assert.False(Directory.Exists(pc.InstallDir));
        }

        [Fact]
        public void PackageFilesAreTakenFromBinElseBesideTheInstallerElseTheInstallStops()
        {
            var besideExe = new Sandbox();
            // Moving the files leaves bin empty but present, so the fallback to the installer's
            // own folder is triggered by the missing files, not by a missing folder; the expected
            // Source line ends in a slash and a bare newline because Run strips carriage returns.
            foreach (var file in Directory.GetFiles(besideExe.Bin))
                File.Move(file, Path.Combine(besideExe.App, Path.GetFileName(file)));
            Assert.Contains($"Source: {besideExe.App}/\n", besideExe.Run());
            Assert.True(File.Exists(Path.Combine(besideExe.InstallDir, "ClassLibraryExcelDNA.dll")));

            var missing = new Sandbox();
            // Only the DLL goes missing, and the run must stop before any add-in key is written.
            File.Delete(Path.Combine(missing.Bin, "ClassLibraryExcelDNA.dll"));
            string screen = missing.Run();
            Assert.Contains("Installation files not found!", screen);
            Assert.Contains("Installation aborted.", screen);
            Assert.False(missing.Hive(HKCU).ContainsKey(Addins + @"\LanroLioDNA-AddIn"));
        }

        [Fact]
        public void OldVstoLeftoversAreRemovedAndDnaEntriesKept()
        {
            var pc = new Sandbox();
            // Old and new entries are seeded side by side: the VSTO key, a GUID-named key with a
            // LanroLio friendly name and the old LanroLio uninstall entry must go, while the
            // LanroLioDNA keys stay.
            pc.Seed(HKCU, Addins + @"\LanroLioVSTO", "FriendlyName", "LanroLio");
            pc.Seed(HKCU, Addins + @"\{0B6E2A4C-1111-2222-3333-444455556666}", "FriendlyName", "LanroLio Tools");
            pc.Seed(HKCU, Addins + @"\LanroLioDNA-AddIn", "FriendlyName", "LanroLio DNA Add-In");
            pc.Seed(HKCU, Uninstall + @"\LanroLio", "DisplayName", "LanroLio");
            pc.Seed(HKCU, Uninstall + @"\LanroLioDNA", "DisplayName", "LanroLio DNA");
            pc.Seed(HKCU, Options, "OPEN", @"/R ""C:\Program Files\LanroLioVSTO\LanroLio.dll""");
            // Folders of the old version: its local data, its ChromeForTesting copy under
            // Documents, a lanrolio.vsto_1 folder deep under Apps\2.0, and its setup folder in the
            // current folder, which plays Program Files.
            string[] gone =
            {
                Path.Combine(pc.LocalAppData, "LanroLioVSTO"),
                Path.Combine(pc.Documents, "LanroLio", "ChromeForTesting"),
                Path.Combine(pc.LocalAppData, "Apps", "2.0", "x", "lanrolio.vsto_1"),
                Path.Combine(pc.Cwd, "LanroLioVSTOSetup"),
            };
            foreach (var dir in gone)
                Directory.CreateDirectory(dir);
            // A zip directly in Documents\LanroLio must be deleted while one in a subfolder is
            // kept, so the cleanup reaches only the top level.
            Directory.CreateDirectory(Path.Combine(pc.Documents, "LanroLio", "sub"));
            File.WriteAllText(Path.Combine(pc.Documents, "LanroLio", "step.zip"), "");
            File.WriteAllText(Path.Combine(pc.Documents, "LanroLio", "sub", "kept.zip"), "");

            pc.Run();

            var hkcu = pc.Hive(HKCU);
            Assert.False(hkcu.ContainsKey(Addins + @"\LanroLioVSTO"));
            Assert.False(hkcu.ContainsKey(Addins + @"\{0B6E2A4C-1111-2222-3333-444455556666}"));
            Assert.True(hkcu.ContainsKey(Addins + @"\LanroLioDNA-AddIn"));
            Assert.False(hkcu.ContainsKey(Uninstall + @"\LanroLio"));
            Assert.True(hkcu.ContainsKey(Uninstall + @"\LanroLioDNA"));
            // The VSTO value left OPEN free, so ours took it rather than OPEN1.
            Assert.Contains("LanroLioDNA", (string)pc.Value(HKCU, Options, "OPEN"));
            Assert.Null(pc.Value(HKCU, Options, "OPEN1"));
            Assert.All(gone, dir => Assert.False(Directory.Exists(dir), dir));
            Assert.False(File.Exists(Path.Combine(pc.Documents, "LanroLio", "step.zip")));
            Assert.True(File.Exists(Path.Combine(pc.Documents, "LanroLio", "sub", "kept.zip")));
        }

        [Fact]
        public void ReinstallClearsThePreviousInstallButKeepsChromeForTesting()
        {
            var pc = new Sandbox();
            // Stale leftovers of an earlier install sit beside a ChromeForTesting folder, and a
            // -packed.xll file is put in bin; after the run only ChromeForTesting survives and no
            // packed file is copied.
            Directory.CreateDirectory(Path.Combine(pc.InstallDir, "stale"));
            Directory.CreateDirectory(Path.Combine(pc.InstallDir, "ChromeForTesting"));
            File.WriteAllText(Path.Combine(pc.InstallDir, "stale.txt"), "");
            File.WriteAllText(Path.Combine(pc.InstallDir, "ChromeForTesting", "chrome.exe"), "");
            File.WriteAllText(Path.Combine(pc.Bin, "ClassLibraryExcelDNA-AddIn64-packed.xll"), "");

            pc.Run();

            Assert.False(File.Exists(Path.Combine(pc.InstallDir, "stale.txt")));
            Assert.False(Directory.Exists(Path.Combine(pc.InstallDir, "stale")));
            Assert.True(File.Exists(Path.Combine(pc.InstallDir, "ChromeForTesting", "chrome.exe")));
            Assert.Empty(Directory.GetFiles(pc.InstallDir, "*-packed.xll"));
            // The plain 64-bit add-in is still installed, so skipping the packed file does not
            // drop the real one.
            Assert.True(File.Exists(Path.Combine(pc.InstallDir, "ClassLibraryExcelDNA-AddIn64.xll")));
        }

        [Fact]
        public void MissingXllFailsVerificationAndNothingIsRegistered()
        {
            var pc = new Sandbox();
            // The default Sandbox is 64-bit, so the missing 64-bit add-in is the file the check
            // looks for after copying; the run must abort before writing OPEN.
            File.Delete(Path.Combine(pc.Bin, "ClassLibraryExcelDNA-AddIn64.xll"));

            string screen = pc.Run();

            Assert.Contains("Missing XLL file: " + Path.Combine(pc.InstallDir, "ClassLibraryExcelDNA-AddIn64.xll"), screen);
            Assert.Contains("Installation aborted.", screen);
            Assert.Null(pc.Value(HKCU, Options, "OPEN"));
        }

        [Fact]
        public void UnexpectedErrorShowsItsType()
        {
            var pc = new Sandbox();
            // A plain file where the install folder should be makes the folder work fail with an
            // IOException; the screen must name the exception type and wait for a key.
            File.WriteAllText(pc.InstallDir, "a file where the install folder goes");

            string screen = pc.Run();

            Assert.Contains("UNEXPECTED ERROR", screen);
            Assert.Contains("IOException", screen);
            Assert.Contains("Press any key to exit...", screen);
        }
    }
}
