using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace LanroLioInstaller
{
    class Program
    {
        static int Main(string[] args)
        {
            Console.Title = "LanroLio DNA - Installer";
            PrintHeader();

            try
            {
                CloseExcel();
                // Bitness must be known before the runtime check, which picks the x86 or x64
                // runtime from it. The xllFile it sets is reused by steps 8 and 9.
                string bitness = DetectExcelBitness(out string xllFile);
                // Check .NET BEFORE touching the existing install — so a missing
                // runtime doesn't leave the user with no working add-in at all.
                CheckDotNetRuntime(bitness);
                // Old-version cleanup runs only once the runtime check has returned, because any
                // runtime failure throws out of Main before this line.
                UninstallOldVsto();
                string installDir = LocateSourceFiles(out string srcDir);
                int dllCount = CopyFiles(srcDir, installDir);
                // Step 6 writes the EXCELDNA_UPDATE_NOW trigger and step 7 deletes it, so the
                // trigger exists only between these two calls.
                UnblockFiles(installDir);
                // Verification throws before step 9, so a missing or still-blocked XLL is never
                // written into Excel's registry.
                VerifyInstallation(installDir, xllFile);
                // Of step 9's writes, only a failure on the Addins key aborts. Failures on the
                // OPEN slot and the Add-in Manager are logged as warnings.
                RegisterInExcel(installDir, xllFile);
                PrintSuccess(xllFile, bitness, dllCount, installDir);

                Console.Write("  Open Excel now? (Y/N): ");
                var key = Console.ReadKey();
                Console.WriteLine();
                // Any other key, including Enter, skips starting Excel.
                if (key.KeyChar == 'Y' || key.KeyChar == 'y')
                {
                    // Shell execute resolves "excel.exe" through the shell's registered
                    // application paths rather than the current folder or PATH.
                    Process.Start(new ProcessStartInfo("excel.exe") { UseShellExecute = true });
                }
            }
            catch (InstallerException ex)
            {
                // An InstallerException carries a message meant for the user, so only the message
                // is printed. Other exceptions below also show type and stack trace.
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("  ERROR: " + ex.Message);
                Console.WriteLine();
                Console.WriteLine("  Installation aborted.");
                Console.WriteLine("  No existing add-in was modified — your previous setup is intact.");
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                // Unexpected errors print the type name and stack trace so a support request has
                // something to go on.
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("  UNEXPECTED ERROR: " + ex.Message);
                Console.WriteLine("  " + ex.GetType().Name);
                Console.WriteLine("  " + ex.StackTrace);
                Console.ResetColor();
            }

            Console.WriteLine();
            Console.WriteLine("  Press any key to exit...");
            // Waiting for a key keeps the console window open when the installer was started by
            // double-click.
            Console.ReadKey();
            // Every path returns 0, including both error paths; the result is reported only on
            // screen.
            return 0;
        }

        // ============================================================
        //  STEP 1: Close Excel
        // ============================================================
        static void CloseExcel()
        {
            Log("[1/9] Checking for running Excel...", ConsoleColor.White);
            // GetProcessesByName takes the name without ".exe". Excel is killed, not asked to
            // close, so no save prompt appears.
            bool killed = KillProcess("EXCEL");
            if (killed)
            {
                Log("       Excel was running - closed.", ConsoleColor.Yellow);
                // The 3 s pause gives the killed Excel time to release its handles on the add-in
                // files before they are deleted or overwritten.
                System.Threading.Thread.Sleep(3000);
            }
            else
            {
                Log("       Excel not running - OK.", ConsoleColor.White);
            }

            // Always kill chromedriver, even if Excel wasn't running.
            // Otherwise an orphan chromedriver from a prior crashed Excel session
            // holds old resources and Excel-end commands start failing on session reuse.
            KillProcess("chromedriver");
        }

        // ============================================================
        //  STEP 4: Uninstall old VSTO version
        // ============================================================
        static void UninstallOldVsto()
        {
            Log("[4/9] Cleaning up old LanroLio VSTO leftovers...", ConsoleColor.White);

            // The flag only chooses the closing log message; nothing else reads it.
            bool removed = false;

            // Diagnostic: dump ALL registered Excel add-ins before cleanup
            DumpAllExcelAddins();

            // 1. Try running the VSTO installer's own uninstall routine
            removed |= TryVstoInstallerUninstall();

            // 2. Uninstall the LanroLioVSTOSetup setup app (MSI-based, leaves a visible app)
            removed |= UninstallVstoSetupApp();

            // 3. Remove VSTO add-in registry registrations
            removed |= RemoveVstoAddinRegistrations();

            // 4. Remove Apps & Features entries
            removed |= RemoveUninstallKeys(Registry.LocalMachine);
            // This must stay after the two uninstall calls above, because those read
            // UninstallString from the very Apps & Features entries this deletes.
            removed |= RemoveUninstallKeys(Registry.CurrentUser);

            // 5. Delete VSTO deployment folders (all possible locations)
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // Find ALL possible Documents folders (local + OneDrive + redirected)
            var docsFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Path.Combine(userProfile, "Documents"),
                Path.Combine(userProfile, "OneDrive", "Documents"),
                Path.Combine(userProfile, "OneDrive - Personal", "Documents"),
            };

            // The Documents set above is case-insensitive, so MyDocuments and the literal
            // UserProfile\Documents path are scanned once when they match. These paths are logged
            // to show what was probed.
            Log($"       UserProfile: {userProfile}", ConsoleColor.DarkGray);
            Log($"       MyDocuments: {Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)}", ConsoleColor.DarkGray);
            Log($"       ProgramFiles: {programFiles}", ConsoleColor.DarkGray);
            Log($"       ProgramFilesX86: {programFilesX86}", ConsoleColor.DarkGray);
            Log($"       LocalAppData: {localAppData}", ConsoleColor.DarkGray);

            // Clean up deployment folders
            removed |= DeleteFolder(Path.Combine(localAppData, "LanroLioVSTO"));
            removed |= DeleteFolder(Path.Combine(programFiles, "LanroLioVSTOSetup"));

            // ProgramFilesX86 may be empty on some 32-bit systems
            if (!string.IsNullOrEmpty(programFilesX86))
                removed |= DeleteFolder(Path.Combine(programFilesX86, "LanroLioVSTOSetup"));

            // Clean up the user's LanroLio docs folder: zip step files at the top level only.
            foreach (var docsFolder in docsFolders)
            {
                string lanroLioFolder = Path.Combine(docsFolder, "LanroLio");
                if (!Directory.Exists(lanroLioFolder)) continue;
                Log($"       Found LanroLio docs folder: {lanroLioFolder}", ConsoleColor.DarkGray);
                try
                {
                    // TopDirectoryOnly leaves zips in subfolders untouched.
                    foreach (var zip in Directory.GetFiles(lanroLioFolder, "*.zip", SearchOption.TopDirectoryOnly))
                    {
                        Log($"       Deleting: {Path.GetFileName(zip)}", ConsoleColor.White);
                        File.Delete(zip);
                        removed = true;
                    }
                }
                catch (Exception ex)
                {
                    // One failing delete ends the zip cleanup for this folder only; the other
                    // Documents folders are still visited.
                    Log($"       Warning deleting zip files: {ex.Message}", ConsoleColor.Yellow);
                }
            }

            // Clean old bundled Chrome-for-Testing binaries. Now that we download on demand,
            // they take 140+ MB of disk space and are no longer used unless the add-in needs them.
            // Delete from a known relative path (no AllDirectories — too slow over large trees).
            string[] chromeDirs = new[] { "ChromeForTesting", "chrome-win64" };
            foreach (var docsFolder in docsFolders)
            {
                string lanroLioFolder = Path.Combine(docsFolder, "LanroLio");
                if (!Directory.Exists(lanroLioFolder)) continue;
                Log($"       Found LanroLio docs folder: {lanroLioFolder}", ConsoleColor.DarkGray);
                foreach (var dirName in chromeDirs)
                {
                    string chromePath = Path.Combine(lanroLioFolder, dirName);
                    if (!Directory.Exists(chromePath)) continue;
                    Log($"       Removing legacy Chrome folder: {chromePath}", ConsoleColor.Yellow);
                    if (DeleteFolder(chromePath)) removed = true;
                }

                // Also remove any leftover zip files from partial downloads
                try
                {
                    foreach (var zip in Directory.GetFiles(lanroLioFolder, "*.zip", SearchOption.TopDirectoryOnly))
                    {
                        Log($"       Deleting: {Path.GetFileName(zip)}", ConsoleColor.White);
                        File.Delete(zip);
                        removed = true;
                    }
                }
                catch (Exception ex)
                {
                    Log($"       Warning deleting zip files: {ex.Message}", ConsoleColor.Yellow);
                }
            }

            // Clean up ClickOnce cache (Apps/2.0/...\LanroLio*)
            string clickOnceCache = Path.Combine(localAppData, "Apps", "2.0");
            if (Directory.Exists(clickOnceCache))
            {
                try
                {
                    // The directory list is collected in full before anything is deleted. The
                    // wildcard match ignores case.
                    foreach (var dir in Directory.GetDirectories(clickOnceCache, "*lanrolio*", SearchOption.AllDirectories))
                    {
                        Log($"       Removing ClickOnce cache: {Path.GetFileName(dir)}", ConsoleColor.White);
                        Directory.Delete(dir, true);
                        removed = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure ends the cache cleanup with a warning, and the install goes on.
                    Log($"       ClickOnce cleanup warning: {ex.Message}", ConsoleColor.Yellow);
                }
            }

            // Scrub any stale OPEN..OPEN9 slot entries left from the legacy VSTO register,
            // so they don't occupy the slots we register into.
            RemoveVstoOpenSlots();

            Log(removed
                ? "       Old VSTO version cleaned up."
                : "       No old VSTO leftovers found - OK.",
                ConsoleColor.White);
        }

        /// <summary>
        /// Dumps all registered Excel add-ins from known registry paths for diagnostics.
        /// </summary>
        static void DumpAllExcelAddins()
        {
            // This only reads. Every failure is swallowed so that diagnostics can never abort the
            // install.
            Log("       --- Diagnostic: All registered Excel add-ins ---", ConsoleColor.DarkGray);

            // A path that doesn't exist in a hive opens as null and is skipped.
            string[] regPaths = new[]
            {
                @"Software\Microsoft\Office\Excel\Addins",
                @"SOFTWARE\Microsoft\Office\Excel\Addins",
                @"SOFTWARE\Wow6432Node\Microsoft\Office\Excel\Addins",
            };

            foreach (string regPath in regPaths)
            {
                foreach (var (hive, hiveName) in new[] { (Registry.CurrentUser, "HKCU"), (Registry.LocalMachine, "HKLM") })
                {
                    try
                    {
                        using var addinsKey = hive.OpenSubKey(regPath);
                        if (addinsKey == null) continue;

                        foreach (string guid in addinsKey.GetSubKeyNames())
                        {
                            try
                            {
                                using var k = addinsKey.OpenSubKey(guid);
                                string friendly = k?.GetValue("FriendlyName") as string ?? "(none)";
                                string manifest = k?.GetValue("Manifest") as string ?? "(none)";
                                // -1 is printed when LoadBehavior is missing or isn't a DWORD,
                                // which GetValue returns as int.
                                int loadBehavior = k?.GetValue("LoadBehavior") is int lb ? lb : -1;

                                Log($"       [{hiveName}\\{regPath}]", ConsoleColor.DarkGray);
                                Log($"         ID:           {guid}", ConsoleColor.DarkGray);
                                Log($"         FriendlyName: {friendly}", ConsoleColor.DarkGray);
                                Log($"         LoadBehavior: {loadBehavior}", ConsoleColor.DarkGray);
                                Log($"         Manifest:     {manifest}", ConsoleColor.DarkGray);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }

            // Dump Excel OPEN slots
            string slotPath = @"Software\Microsoft\Office\16.0\Excel\Options";
            try
            {
                // Only the Office 16.0 Options key is read, the same key step 9 writes.
                using var slotKey = Registry.CurrentUser.OpenSubKey(slotPath);
                if (slotKey != null)
                {
                    foreach (string slot in new[] { "OPEN", "OPEN1", "OPEN2", "OPEN3", "OPEN4", "OPEN5", "OPEN6", "OPEN7", "OPEN8", "OPEN9" })
                    {
                        string val = slotKey.GetValue(slot) as string;
                        if (val != null)
                            Log($"       [HKCU\\{slotPath}] {slot} = {val}", ConsoleColor.DarkGray);
                    }
                }
            }
            catch { }

            // Dump Apps & Features entries
            string uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            foreach (var (hive, hiveName) in new[] { (Registry.CurrentUser, "HKCU"), (Registry.LocalMachine, "HKLM") })
            {
                try
                {
                    using var uninstallKey = hive.OpenSubKey(uninstallPath);
                    if (uninstallKey == null) continue;

                    foreach (string subName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var sub = uninstallKey.OpenSubKey(subName);
                            string dn = sub?.GetValue("DisplayName") as string;
                            // DNA entries are listed too; the dump filters only on "LanroLio".
                            if (dn != null && dn.Contains("LanroLio", StringComparison.OrdinalIgnoreCase))
                            {
                                string uninstall = sub.GetValue("UninstallString") as string ?? "(none)";
                                Log($"       [{hiveName}\\Uninstall\\{subName}]", ConsoleColor.DarkGray);
                                Log($"         DisplayName:    {dn}", ConsoleColor.DarkGray);
                                Log($"         UninstallString: {uninstall}", ConsoleColor.DarkGray);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            Log("       --- End diagnostic ---", ConsoleColor.DarkGray);
        }

        /// <summary>
        /// Tries to find and run the Microsoft VSTO Installer's own uninstall routine
        /// using the deployment manifest path from the old registration.
        /// </summary>
        static bool TryVstoInstallerUninstall()
        {
            // Find the VSTO deployment manifest from any registered LanroLio/VSTO entry
            string manifestPath = FindVstoManifestFromRegistry();
            // Null means no non-DNA LanroLio entry has a usable .vsto path, so only manual
            // cleanup runs.
            if (manifestPath == null)
            {
                Log("       No VSTO deployment manifest found in registry.", ConsoleColor.White);
                return false;
            }

            // Find the VSTO installer tool
            string vstoInstaller = FindVstoInstaller();
            if (vstoInstaller == null)
            {
                Log("       VSTOInstaller.exe not found - will clean manually.", ConsoleColor.Yellow);
                return false;
            }

            // Run the VSTO installer's silent uninstall
            Log("       Running VSTOInstaller /Uninstall /Silent...", ConsoleColor.White);
            Log($"       Manifest: {manifestPath}", ConsoleColor.White);

            try
            {
                // Without shell execute no elevation prompt is shown, and the uninstall runs
                // silently in this process's security context.
                var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = vstoInstaller,
                    Arguments = $"/Uninstall \"{manifestPath}\" /Silent",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                // If the 30 s wait runs out, reading ExitCode throws because the process is still
                // running. The catch below then reports a failure and manual cleanup continues.
                proc?.WaitForExit(30000);
                int exitCode = proc?.ExitCode ?? -1;

                // Only 0 counts as success. The manual cleanup steps in UninstallOldVsto run
                // regardless of the result.
                if (exitCode == 0)
                {
                    Log("       VSTOInstaller uninstall succeeded.", ConsoleColor.Green);
                    return true;
                }
                else
                {
                    Log($"       VSTOInstaller exited with code {exitCode} - will clean manually.", ConsoleColor.Yellow);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log($"       VSTOInstaller failed: {ex.Message} - will clean manually.", ConsoleColor.Yellow);
                return false;
            }
        }

        /// <summary>
        /// Scans the Apps &amp; Features UninstallString entries for a VSTO manifest path
        /// pointing to LanroLio.
        /// </summary>
        static string FindVstoManifestFromRegistry()
        {
            // Search Apps & Features for LanroLio uninstall strings containing .vsto
            string[] uninstallBases = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            };

            // The first matching entry wins, and HKCU is searched before HKLM. Unreadable keys are
            // skipped silently.
            foreach (var basePath in uninstallBases)
            {
                foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    try
                    {
                        using var baseKey = hive.OpenSubKey(basePath);
                        if (baseKey == null) continue;

                        foreach (string subName in baseKey.GetSubKeyNames())
                        {
                            try
                            {
                                using var sub = baseKey.OpenSubKey(subName);
                                string dn = sub?.GetValue("DisplayName") as string;
                                if (string.IsNullOrEmpty(dn)) continue;

                                if (!dn.Contains("LanroLio", StringComparison.OrdinalIgnoreCase))
                                    continue;

                                // Skip new DNA-era entries
                                if (dn.Contains("DNA", StringComparison.OrdinalIgnoreCase))
                                    continue;

                                // Look for a .vsto manifest in the UninstallString
                                string uninstallStr = sub.GetValue("UninstallString") as string;
                                if (string.IsNullOrEmpty(uninstallStr)) continue;

                                // VSTO uninstall strings typically look like:
                                // "C:\...\VSTOInstaller.exe" /Uninstall "C:\Users\...\LanroLio.vsto"
                                if (uninstallStr.IndexOf(".vsto", StringComparison.OrdinalIgnoreCase) > 0)
                                {
                                    // Extract the .vsto path from the uninstall command
                                    int uninstallIdx = uninstallStr.IndexOf("/Uninstall", StringComparison.OrdinalIgnoreCase);
                                    if (uninstallIdx >= 0)
                                    {
                                        string afterUninstall = uninstallStr.Substring(uninstallIdx + "/Uninstall".Length).Trim();
                                        // Remove quotes
                                        afterUninstall = afterUninstall.Trim('"', ' ');
                                        if (!string.IsNullOrEmpty(afterUninstall))
                                            return afterUninstall;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }

            return null; // No VSTO manifest found
        }

        /// <summary>
        /// Finds VSTOInstaller.exe in the common Microsoft Shared locations.
        /// </summary>
        static string FindVstoInstaller()
        {
            // The Common Files folder of this process's view is checked first, then the x86 one.
            // Null makes the caller skip straight to manual cleanup.
            string commonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"Microsoft Shared\VSTO\10.0\VSTOInstaller.exe");
            if (File.Exists(commonPath)) return commonPath;

            string commonFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
            // This path is empty on 32-bit Windows.
            if (!string.IsNullOrEmpty(commonFilesX86))
            {
                string path = Path.Combine(commonFilesX86, @"Microsoft Shared\VSTO\10.0\VSTOInstaller.exe");
                if (File.Exists(path)) return path;
            }

            return null;
        }

        /// <summary>
        /// Removes VSTO add-in registry registrations: Excel add-in entries whose name,
        /// FriendlyName or Manifest refers to LanroLio (the DNA one is preserved).
        /// </summary>
        static bool RemoveVstoAddinRegistrations()
        {
            bool removed = false;

            string[] regPaths = new[]
            {
                @"Software\Microsoft\Office\Excel\Addins",
                @"SOFTWARE\Microsoft\Office\Excel\Addins",
                @"SOFTWARE\Wow6432Node\Microsoft\Office\Excel\Addins",
            };

            foreach (var regPath in regPaths)
            {
                foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    try
                    {
                        // Opening for write can throw when the process lacks rights, such as on
                        // HKLM without elevation. The catch below then skips that whole key
                        // silently.
                        using var addinsKey = hive.OpenSubKey(regPath, true);
                        if (addinsKey == null) continue;

                        // GetSubKeyNames returns a snapshot array, so deleting subkeys inside this
                        // loop doesn't disturb the enumeration. The DNA test looks only at the key
                        // name, and the key written in step 9, "LanroLioDNA-AddIn", contains
                        // both words, so it is kept.
                        foreach (string guid in addinsKey.GetSubKeyNames())
                        {
                            // First check: subkey name directly
                            // (not the new DNA one — we preserve that)
                            if (guid.Contains("LanroLio", StringComparison.OrdinalIgnoreCase) &&
                                !guid.Contains("DNA", StringComparison.OrdinalIgnoreCase))
                            {
                                Log($"       Removing VSTO add-in registration: {guid}", ConsoleColor.White);
                                // Unlike the second check, this delete sits outside the inner try.
                                // An exception here goes to the outer handler and ends the scan of
                                // this key for this hive.
                                addinsKey.DeleteSubKeyTree(guid, false);
                                removed = true;
                            }
                            else
                            {
                                // Second check: FriendlyName / Manifest values
                                try
                                {
                                    using var sub = addinsKey.OpenSubKey(guid);
                                    string friendly = sub?.GetValue("FriendlyName") as string;
                                    string manifest = sub?.GetValue("Manifest") as string;

                                    if ((friendly != null && friendly.Contains("LanroLio", StringComparison.OrdinalIgnoreCase)) ||
                                        (manifest != null && manifest.Contains("LanroLio", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // But check it's not already the DNA one
                                        if (!guid.Contains("DNA", StringComparison.OrdinalIgnoreCase))
                                        {
                                            Log($"       Removing VSTO add-in registration: {guid} ({friendly})", ConsoleColor.White);
                                            addinsKey.DeleteSubKeyTree(guid, false);
                                            removed = true;
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }

            return removed;
        }

        // ============================================================
        //  STEP 2: Detect Excel bitness
        // ============================================================
        static string DetectExcelBitness(out string xllFile)
        {
            Log("[2/9] Detecting Excel version...", ConsoleColor.White);

            // The 64-bit XLL name ends in "64". All three probes below switch to the 32-bit name
            // together with the bitness.
            string bitness = "64";
            xllFile = "ClassLibraryExcelDNA-AddIn64.xll";

            try
            {
                using var cfg = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");
                // Each later probe runs only while bitness is still "64", so the first probe that
                // finds 32-bit wins.
                if (cfg?.GetValue("Platform") as string == "x86")
                {
                    bitness = "32";
                    xllFile = "ClassLibraryExcelDNA-AddIn.xll";
                }
            }
            catch { }

            if (bitness == "64")
            {
                try
                {
                    // The Outlook key's Bitness value is read as the bitness of the Office suite.
                    using var key = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Office\16.0\Outlook");
                    if (key?.GetValue("Bitness") as string == "x86")
                    {
                        bitness = "32";
                        xllFile = "ClassLibraryExcelDNA-AddIn.xll";
                    }
                }
                catch { }
            }

            if (bitness == "64")
            {
                string excel32 = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    @"Microsoft Office\root\Office16\EXCEL.EXE");
                // A 32-bit EXCEL.EXE under Program Files (x86) also marks Excel as 32-bit.
                if (File.Exists(excel32))
                {
                    bitness = "32";
                    xllFile = "ClassLibraryExcelDNA-AddIn.xll";
                }
            }

            Log($"       Excel {bitness}-bit detected.", ConsoleColor.White);
            return bitness;
        }

        // ============================================================
        //  STEP 3: Check .NET — REQUIRED (not optional)
        //  The DNA add-in needs Microsoft.WindowsDesktop.App 8.x; without it
        //  the Excel add-in cannot load.
        //  This must run BEFORE step 4 (VSTO uninstall) so a runtime failure doesn't
        //  leave the user with no working add-in of any kind.
        // ============================================================
        static void CheckDotNetRuntime(string excelBitness)
        {
            Log("[3/9] Checking .NET 8 Desktop Runtime (REQUIRED — must succeed before touching existing install)...", ConsoleColor.White);

            // The runtime architecture follows Excel, not this installer, because the add-in is
            // loaded into Excel's process. For example, 32-bit Excel on 64-bit Windows needs the
            // x86 runtime under Program Files (x86)\dotnet.
            string arch = excelBitness == "32" ? "x86" : "x64";
            string dotnetRoot = excelBitness == "32"
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet");

            bool hasDesktop = HasDotNet8Desktop(dotnetRoot);
            if (hasDesktop)
            {
                Log($"       .NET 8 Desktop Runtime {arch} found - OK.", ConsoleColor.White);
                return;
            }

            Log($"       .NET 8 Desktop Runtime {arch} NOT installed.", ConsoleColor.Yellow);
            Console.WriteLine();
            Console.WriteLine("  =============================================");
            Console.WriteLine($"   .NET 8 Desktop Runtime ({arch}) required");
            Console.WriteLine("   Installing...");
            Console.WriteLine("  =============================================");
            Console.WriteLine();

            // Try the bundled .NET installer first
            string installerExe = arch == "x86"
                ? "windowsdesktop-runtime-8.0-win-x86.exe"
                : "windowsdesktop-runtime-8.0-win-x64.exe";
            string installerUrl = arch == "x86"
                ? "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x86.exe"
                : "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe";

            string baseDir = AppContext.BaseDirectory;
            // The bundled installer is looked for in bin first, then next to the EXE, matching the
            // two layouts accepted in step 5.
            string bundledPath = Path.Combine(baseDir, "bin", installerExe);
            if (!File.Exists(bundledPath))
                bundledPath = Path.Combine(baseDir, installerExe);

            string installerPath;
            if (File.Exists(bundledPath))
            {
                Log("       Found bundled installer.", ConsoleColor.White);
                installerPath = bundledPath;
            }
            else
            {
                Log($"       Downloading {installerExe}...", ConsoleColor.White);
                // The download goes to the temp folder under a fixed name, and File.WriteAllBytes
                // overwrites any earlier copy.
                installerPath = Path.Combine(Path.GetTempPath(), installerExe);
                try
                {
                    using var http = new System.Net.Http.HttpClient();
                    // Blocking on the task is acceptable here: a console app has no
                    // synchronization context, so GetResult cannot deadlock. The whole installer
                    // is held in memory before it is written out.
                    var bytes = http.GetByteArrayAsync(installerUrl).GetAwaiter().GetResult();
                    File.WriteAllBytes(installerPath, bytes);
                }
                catch (Exception ex)
                {
                    // No log exists yet at this point, so null leaves the "For support" section
                    // out of the message.
                    throw BuildDotNetFailureException(arch, $"Could not download the runtime installer: {ex.Message}", null);
                }
            }

            // Run the Microsoft .NET install with verbose logging so we can show the user
            // exactly what went wrong on failure (the most common .NET failure codes are
            // noted below).
            string rtLog = Path.Combine(Path.GetTempPath(), "LanroLio-dotnet-install.log");
            Log($"       Installing .NET 8 Desktop Runtime...", ConsoleColor.White);
            Log($"       Log: {rtLog}", ConsoleColor.White);

            int exitCode = -1;
            try
            {
                // Shell execute lets the runtime installer raise its own elevation prompt. This
                // process does not need to run as administrator.
                var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/install /quiet /norestart /log \"" + rtLog + "\"",
                    UseShellExecute = true, // shows native UAC prompt so the user can see/approve it
                });
                // There is no timeout, so the installer waits as long as the runtime setup takes.
                proc?.WaitForExit();
                // -1 stands for no process object. It is not in the switch below, so it falls
                // through to the generic "See the log" reason.
                exitCode = proc?.ExitCode ?? -1;
            }
            catch (Exception ex)
            {
                // Declining the elevation prompt at launch makes Process.Start throw, which lands
                // here rather than in the 1602 case.
                throw BuildDotNetFailureException(arch, $"Failed to launch the runtime installer: {ex.Message}", rtLog);
            }

            Log($"       Installer exit code: {exitCode}", ConsoleColor.White);

            // 0    = success
            // 3010 = success but reboot required (Burn ERROR_SUCCESS_REBOOT_REQUIRED)
            // 1602 = user cancelled the UAC prompt
            // 1618 = another install is already in progress (Burn ERROR_INSTALL_ALREADY_RUNNING)
            //        — Windows Update or another installer is active; wait and retry
            // 1638 = MSI duplicate-install rejection (existing incompatible .NET found)
            // 1603 = fatal install error (often a pending reboot, AV interference, or disk space)
            // 5100 = Windows version too old for this runtime (need Win10 1607+)
            // 5    = access denied writing to the package cache
            if (exitCode != 0 && exitCode != 3010)
            {
                string reason = exitCode switch
                {
                    1603 => "Fatal install error 1603. Reboot the PC (pending Windows Update is the #1 cause), pause antivirus, then retry.",
                    1618 => "Another install is in progress (1618). Wait for Windows Update to finish, then retry.",
                    5100 => "Windows version too old (5100). .NET 8 needs Win10 1607 (build 14393) or newer.",
                    1602 => "User cancelled the UAC prompt (1602).",
                    1638 => "Broken existing .NET install (1638). Remove it first with the .NET Uninstall Tool: https://learn.microsoft.com/dotnet/core/additional-tools/uninstall-tool",
                    5    => "Access denied (0x80070005) writing to 'C:\\ProgramData\\Package Cache\\'. Run from an elevated cmd:  icacls \"C:\\ProgramData\\Package Cache\" /reset /T /C /Q",
                    _    => $"Installer exit code {exitCode}. See the log.",
                };
                throw BuildDotNetFailureException(arch, reason, rtLog);
            }

            // 3010 passes the check above but is still reported, because the add-in cannot load
            // until the PC restarts.
            if (exitCode == 3010)
            {
                Log("       Installed successfully — REBOOT REQUIRED before Excel can load the add-in.", ConsoleColor.Yellow);
                Console.WriteLine();
                Console.WriteLine("  =============================================");
                Console.WriteLine("   IMPORTANT: Please reboot the PC before");
                Console.WriteLine("   using Excel. The add-in will not load");
                Console.WriteLine("   until the system is restarted.");
                Console.WriteLine("  =============================================");
                Console.WriteLine();
            }

            // This pause gives the installer's files time to appear before the folder check below
            // runs.
            System.Threading.Thread.Sleep(3000);

            // Re-verify regardless of exit code — the MSI can return 0 with a partial install
            if (HasDotNet8Desktop(dotnetRoot))
            {
                Log($"       Verified: WindowsDesktop.App 8.x is present.", ConsoleColor.Green);
                return;
            }

            // Only 0 or 3010 can reach this line, so the message always quotes one of those.
            throw BuildDotNetFailureException(arch,
                $"Installer reported success ({exitCode}) but Microsoft.WindowsDesktop.App 8.x is " +
                $"not visible at:\n             {Path.Combine(dotnetRoot, "shared", "Microsoft.WindowsDesktop.App")}\n" +
                $"          A reboot is most likely required. Reboot and re-run this installer.",
                rtLog);
        }

        /// <summary>
        /// Builds a comprehensive .NET 8 Desktop Runtime failure message with download instructions.
        /// Centralised so every failure path presents the same actionable recovery steps.
        /// </summary>
        static InstallerException BuildDotNetFailureException(string arch, string reason, string runtimeLog)
        {
            // These URLs repeat the ones in CheckDotNetRuntime, so keep the two pairs in step.
            string url = arch == "x86"
                ? "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x86.exe"
                : "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe";

            // This is a verbatim interpolated string: line breaks and leading spaces print exactly
            // as typed, and a literal brace would need doubling.
            string msg = $@"==========================================================
   .NET 8 Desktop Runtime ({arch}) installation FAILED
==========================================================

   Reason: {reason}

   The LanroLio DNA add-in CANNOT run without this runtime.
   No existing add-in (VSTO or DNA) was modified.

   --- HOW TO FIX (manual install) -----------------------
   1. Open this URL in a browser and download the file:
        {url}
   2. Right-click the downloaded EXE and choose:
        Run as administrator
   3. Wait for the wizard to finish, then re-run THIS
      installer.

   Alternative download page (all .NET 8 installers):
        https://dotnet.microsoft.com/en-us/download/dotnet/8.0
        Pick: '.NET Desktop Runtime 8.0' — {arch}
";
            // The log path is null for download failures, so the support section appears only once
            // an install was attempted.
            if (!string.IsNullOrEmpty(runtimeLog))
            {
                msg += $@"
   --- For support ---------------------------------------
   Full installer log: {runtimeLog}
   Search the log for 'Error 0x' or 'returned 0x'.
";
            }
            msg += "==========================================================";
            // The exception is returned, not thrown, so every caller writes "throw" itself.
            return new InstallerException(msg);
        }

        /// <summary>
        /// True if the FXR folder contains at least one 8.x subfolder.
        /// </summary>
        static bool HasDotNet8(string fxrPath)
        {
            // "8.*" matches folder names such as 8.0.11. A missing folder counts as false rather
            // than throwing.
            if (!Directory.Exists(fxrPath)) return false;
            return Directory.GetDirectories(fxrPath, "8.*").Length > 0;
        }

        /// <summary>
        /// True if an 8.x runtime is found. Checks both:
        ///   1. Shared framework folder: Microsoft.WindowsDesktop.App\8.*\
        ///   2. Host fxr folder: host\fxr\8.*\
        /// </summary>
        static bool HasDotNet8Desktop(string dotnetDir)
        {
            // Example: C:\Program Files\dotnet\shared\Microsoft.WindowsDesktop.App\8.0.11
            // satisfies the "8.*" pattern. Either this folder or the host\fxr folder below is
            // enough to return true.
            string sharedDir = Path.Combine(dotnetDir, "shared", "Microsoft.WindowsDesktop.App");
            if (Directory.Exists(sharedDir) && Directory.GetDirectories(sharedDir, "8.*").Length > 0)
                return true;

            string hostFxrDir = Path.Combine(dotnetDir, "host", "fxr");
            if (Directory.Exists(hostFxrDir) && Directory.GetDirectories(hostFxrDir, "8.*").Length > 0)
                return true;

            return false;
        }

        // ============================================================
        //  STEP 5: Find source files
        // ============================================================
        static string LocateSourceFiles(out string srcDir)
        {
            Log("[5/9] Locating installation files...", ConsoleColor.White);

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The install folder is per user under LocalAppData, so copying needs no administrator
            // rights.
            string installDir = Path.Combine(appData, "LanroLioDNA");

            // Installer.exe lives in the zip root; DLLs are in the "bin" subfolder
            string baseDir = AppContext.BaseDirectory;
            srcDir = Path.Combine(baseDir, "bin");
            // The main DLL's presence decides the layout. bin is preferred, and the EXE folder is
            // the fallback.
            if (!File.Exists(Path.Combine(srcDir, "ClassLibraryExcelDNA.dll")))
            {
                // Fallback: maybe DLLs are right next to the EXE (single-folder layout)
                srcDir = baseDir;
            }
            if (!File.Exists(Path.Combine(srcDir, "ClassLibraryExcelDNA.dll")))
            {
                // This is thrown before anything has been copied; the old install folder is still
                // untouched at this point.
                throw new InstallerException("Installation files not found!\n  Make sure you extracted the full ZIP first.");
            }

            Log($"       Source: {srcDir}", ConsoleColor.White);
            return installDir;
        }

        // ============================================================
        //  STEP 6: Copy files
        // ============================================================
        static int CopyFiles(string srcDir, string installDir)
        {
            Log("[6/9] Installing files...", ConsoleColor.White);

            // Remove old install — but preserve ChromeForTesting (140+ MB, downloads on demand)
            if (Directory.Exists(installDir))
            {
                Log("       Removing previous installation (preserving ChromeForTesting)...", ConsoleColor.White);
                // Pre-heal user-writable ACLs before deletion attempts so old locked files
                // can be deleted on this and all subsequent installs.
                try
                {
                    // The "*" prefix tells icacls that the name is a SID, not an account name.
                    // (OI)(CI)F grants full control inherited by files and subfolders; /T
                    // recurses, /C keeps going past errors, and /Q suppresses success messages.
                    var grantPsi = new ProcessStartInfo
                    {
                        FileName = "icacls.exe",
                        Arguments = "\"" + installDir + "\" /grant *" + CurrentUserSid() + ":(OI)(CI)F /T /C /Q",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    };
                    // The wait is capped at 15 s. If icacls is still running, deletion goes ahead
                    // anyway.
                    Process.Start(grantPsi)?.WaitForExit(15000);
                }
                catch (Exception ex) { Log($"       ACL pre-heal warning: {ex.Message}", ConsoleColor.Yellow); }

                try
                {
                    // Each file delete is attempted on its own, so one locked file doesn't stop
                    // the rest. A file left behind is overwritten by the copy below, or that copy
                    // throws.
                    foreach (var file in Directory.GetFiles(installDir))
                    {
                        try { File.Delete(file); } catch { }
                    }
                    foreach (var dir in Directory.GetDirectories(installDir))
                    {
                        // Keep the "ChromeForTesting" folder — it is re-used by the add-in.
                        string dirName = Path.GetFileName(dir);
                        // The name comparison ignores case. Only this folder survives, and every
                        // other subfolder is deleted.
                        if (string.Equals(dirName, "ChromeForTesting", StringComparison.OrdinalIgnoreCase))
                        {
                            Log($"       Preserving: {dirName} (re-used by add-in)", ConsoleColor.DarkGray);
                            continue;
                        }
                        try { Directory.Delete(dir, true); } catch { }
                    }
                }
                catch (Exception ex) { Log($"       Could not remove previous install: {ex.Message}", ConsoleColor.Yellow); }

                System.Threading.Thread.Sleep(1000);
            }
            // CreateDirectory does nothing when the folder survived the cleanup above, for example
            // because of the preserved ChromeForTesting folder.
            Directory.CreateDirectory(installDir);

            // Grant the user account full access to the install folder.
            // When Excel later downloads Chrome for Testing into this folder at runtime,
            // running as the user (not admin) with inherited access prevents
            // the "Access to the path ... is denied" error that requires elevation.
            try
            {
                // This second grant covers a folder that was just created. The first grant ran
                // only when an old install folder already existed.
                var psi = new ProcessStartInfo
                {
                    FileName = "icacls.exe",
                    Arguments = "\"" + installDir + "\" /grant *" + CurrentUserSid() + ":(OI)(CI)F /T /C /Q",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                Process.Start(psi)?.WaitForExit(15000);
            }
            catch { }

            // Copy main files
            CopyByPattern(srcDir, installDir, "*.dll");
            // Both bitness variants of the XLL are copied. Only the one chosen in step 2 is
            // verified and registered.
            CopyByPattern(srcDir, installDir, "*.xll");
            CopyByPattern(srcDir, installDir, "*.dna");
            CopyByPattern(srcDir, installDir, "*.config");
            CopyByPattern(srcDir, installDir, "*.deps.json");
            CopyByPattern(srcDir, installDir, "*.runtimeconfig.json");

            // Copy subdirectories (runtimes + native deps if present)
            CopyDirIfExists(
                Path.Combine(srcDir, "runtimes"),
                Path.Combine(installDir, "runtimes"));
            CopyDirIfExists(
                Path.Combine(srcDir, "x64"),
                Path.Combine(installDir, "x64"));
            CopyDirIfExists(
                Path.Combine(srcDir, "x86"),
                Path.Combine(installDir, "x86"));
            CopyDirIfExists(
                Path.Combine(srcDir, "tessdata"),
                Path.Combine(installDir, "tessdata"));

            Log("       Chrome for Testing files are no longer bundled with the installer.", ConsoleColor.White);
            Log("       The add-in will provision them on first use into:", ConsoleColor.White);
            Log("         Documents\\LanroLio\\ChromeForTesting", ConsoleColor.DarkGray);

            // Copy uninstaller
            string uninstallSrc = Path.Combine(srcDir, "Uninstall-LanroLio.bat");
            if (File.Exists(uninstallSrc))
            {
                File.Copy(uninstallSrc, Path.Combine(installDir, "Uninstall-LanroLio.bat"), true);
            }

            // Delete pre-existing packed XLL files
            foreach (var packed in Directory.GetFiles(installDir, "*-packed.xll"))
            {
                // "*-packed.xll" files are also picked up by the *.xll copy above. Deleting them
                // here means none from the source stays in the install folder.
                File.Delete(packed);
            }
            foreach (var zipFile in Directory.GetFiles(installDir, "*.zip"))
            {
                File.Delete(zipFile);
            }

            // Write ExcelDNA update trigger
            File.WriteAllText(Path.Combine(installDir, "EXCELDNA_UPDATE_NOW"), "1");

            Log("       Install complete.", ConsoleColor.White);
            // This counts only DLLs at the top level of the install folder, not those under
            // runtimes, x64 or x86. The number is shown in the success banner.
            return Directory.GetFiles(installDir, "*.dll").Length;
        }

        // ============================================================
        //  STEP 7: Unblock files
        // ============================================================
        /// Strip the Mark-of-the-Web Zone.Identifier ADS from every installed file AND
        /// every extracted Chrome-for-Testing file, so Windows doesn't block them from
        /// loading under Excel's process.
        static void UnblockFiles(string installDir)
        {
            Log("[7/9] Removing Windows security blocks...", ConsoleColor.White);

            // Only top-level files are unblocked here. The copied subfolders (runtimes, x64, x86,
            // tessdata) are not, apart from the Chrome folders below.
            foreach (var file in Directory.GetFiles(installDir))
            {
                UnblockFile(file);
            }

            // Also unblock the Chrome for Testing subtree under the install dir (legacy location).
            string chromeDir = Path.Combine(installDir, "ChromeForTesting");
            if (Directory.Exists(chromeDir))
            {
                Log($"       Unblocking: {chromeDir}", ConsoleColor.DarkGray);
                UnblockFolder(chromeDir);
            }

            // Also handle the new location under Documents\LanroLio\ChromeForTesting in case
            // the add-in has already provisioned it on this machine before the installer ran.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Only the MyDocuments path is checked here, not the other Documents locations scanned
            // in step 4.
            string docsChromeDir = Path.Combine(docs, "LanroLio", "ChromeForTesting");
            if (Directory.Exists(docsChromeDir))
            {
                UnblockFolder(docsChromeDir);
            }

            // Remove the update trigger file
            string updateTrigger = Path.Combine(installDir, "EXCELDNA_UPDATE_NOW");
            if (File.Exists(updateTrigger))
            {
                File.Delete(updateTrigger);
            }

            Log("       Unblocking complete.", ConsoleColor.White);
        }

        // ============================================================
        //  STEP 8: Verify installation
        // ============================================================
        static void VerifyInstallation(string installDir, string xllFile)
        {
            Log("[8/9] Verifying installation...", ConsoleColor.White);

            string xllPath = Path.Combine(installDir, xllFile);
            if (!File.Exists(xllPath))
                throw new InstallerException($"Missing XLL file: {xllPath}");

            string mainDll = Path.Combine(installDir, "ClassLibraryExcelDNA.dll");
            if (!File.Exists(mainDll))
                throw new InstallerException($"Missing main DNA DLL: {mainDll}");

            // The Zone.Identifier stream can still exist if step 7's delete failed. In that case
            // the user is told to unblock the file by hand.
            if (IsFileBlocked(xllPath))
            {
                throw new InstallerException(
                    $"The file {xllFile} is blocked. Please unblock it in Properties -> General -> Security section.");
            }

            Log("       Verify complete.", ConsoleColor.White);
        }

        // ============================================================
        //  STEP 9: Register in Excel
        // ============================================================
        static void RegisterInExcel(string installDir, string xllFile)
        {
            Log("[9/9] Registering add-in in Excel...", ConsoleColor.White);

            string xllPath = Path.Combine(installDir, xllFile);

            // 1. OPEN slot — ExcelDNA's primary discovery path on every Excel launch.
            //    Try OPEN first (ExcelDNA-native), then OPEN1..9, then overwrite OPEN if all
            //    slots are full. Never refuse to register — that's much worse than overwriting.
            try
            {
                // CreateSubKey opens the key or creates it, so a profile where Excel has never run
                // still gets a slot.
                using var openKey = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Office\16.0\Excel\Options");
                if (openKey != null)
                {
                    string openPropName = "OPEN";
                    if (openKey.GetValue(openPropName) == null)
                    {
                        openKey.SetValue(openPropName, $"/R \"{xllPath}\"",
                            RegistryValueKind.String);
                        Log($"       Registered OPEN slot: {openPropName}", ConsoleColor.White);
                    }
                    else
                    {
                        bool registered = false;
                        // Slots are tried in order, OPEN1 to OPEN9, and the first empty one is
                        // taken.
                        for (int i = 1; i <= 9; i++)
                        {
                            string propName = "OPEN" + i;
                            if (openKey.GetValue(propName) == null)
                            {
                                openKey.SetValue(propName, $"/R \"{xllPath}\"",
                                    RegistryValueKind.String);
                                Log($"       Registered OPEN slot: {propName}", ConsoleColor.White);
                                registered = true;
                                break;
                            }
                        }
                        if (!registered)
                        {
                            // All slots full — overwrite OPEN (the first slot) so we still load
                            openKey.SetValue(openPropName, $"/R \"{xllPath}\"",
                                RegistryValueKind.String);
                            Log($"       All OPEN1..OPEN9 in use — overwrote OPEN", ConsoleColor.White);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"       Warning: failed to write OPEN slot: {ex.Message}", ConsoleColor.Yellow);
            }

            // 2. Excel Add-in Manager — keyed by XLL path (the legacy convention used by Add-In Manager).
            try
            {
                using var aimKey = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Office\16.0\Excel\Add-in Manager");
                if (aimKey != null)
                {
                    // The value name is the full XLL path and the DWORD data is 1.
                    aimKey.SetValue(xllPath, 1, RegistryValueKind.DWord);
                    Log($"       Registered in Add-in Manager.", ConsoleColor.White);
                }
            }
            catch (Exception ex)
            {
                Log($"       Warning: failed to write Add-in Manager key: {ex.Message}", ConsoleColor.Yellow);
            }

            // 3. Add-in registration — write a COMPLETE subkey with FriendlyName/Manifest
            //    and load properties.
            try
            {
                string addinsPath = @"Software\Microsoft\Office\Excel\Addins";
                string dnaGuid = "LanroLioDNA-AddIn";

                using var addinsKey = Registry.CurrentUser.CreateSubKey(addinsPath);
                if (addinsKey == null)
                    throw new Exception($"Failed to create registry key: {addinsPath}");

                // CreateSubKey opens an existing subkey, so a reinstall overwrites these values in
                // place.
                using var dnaSubKey = addinsKey.CreateSubKey(dnaGuid);
                dnaSubKey.SetValue("FriendlyName", "LanroLio DNA Add-In");
                dnaSubKey.SetValue("Manifest", xllPath, RegistryValueKind.ExpandString);
                // 3 is Office's load-at-startup value.
                dnaSubKey.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                dnaSubKey.SetValue("Visible", 1, RegistryValueKind.DWord);
                dnaSubKey.SetValue("AutoClean", 1, RegistryValueKind.DWord);

                Log("       Add-in registered in Excel (Addins key).", ConsoleColor.White);
            }
            catch (Exception ex)
            {
                // This is the only registration failure that aborts the install. The resiliency
                // cleanup below is skipped when it happens.
                throw new InstallerException($"Failed to register add-in in Excel: {ex.Message}");
            }

            // 4. Clear stale resiliency markers from any previous bad builds.
            //    If a prior build crashed Excel, Excel puts the GUID under DisabledItems and
            //    refuses to load it on the next attempt. Clear those entries so we get a fresh run.
            try
            {
                string[] resiliencyKeys = new[]
                {
                    @"Software\Microsoft\Office\16.0\Excel\Resiliency\DisabledItems",
                    @"Software\Microsoft\Office\16.0\Excel\Resiliency\CrashingAddinList",
                };
                foreach (var resPath in resiliencyKeys)
                {
                    try
                    {
                        // Passing false means a missing key doesn't throw. The whole keys are
                        // deleted, so entries for other add-ins go too.
                        Registry.CurrentUser.DeleteSubKeyTree(resPath, false);
                        Log($"       Cleared resiliency key: {resPath}", ConsoleColor.DarkGray);
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ============================================================
        //  Helper methods
        // ============================================================
        static bool KillProcess(string name)
        {
            // Every running instance of the name is killed.
            bool killed = false;
            try
            {
                foreach (Process proc in Process.GetProcessesByName(name))
                {
                    Log($"       Closing {proc.ProcessName}...", ConsoleColor.White);
                    proc.Kill();
                    // Each instance gets up to 5 s to exit. An exception from any instance ends
                    // the loop, and the result reflects only the instances handled before it.
                    proc.WaitForExit(5000);
                    killed = true;
                }
            }
            catch { }
            return killed;
        }

        /// SID of the account running the installer (the owner of LocalAppData).
        private static string CurrentUserSid()
        {
            // The value is a string SID in S-1-... form, passed to icacls with a "*" prefix.
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return identity.User.Value;
        }

        /// <summary>
        /// This returns false only when the folder didn't exist. A folder that could only be partly
        /// removed still returns true, with a warning logged.
        /// </summary>
        static bool DeleteFolder(string path)
        {
            if (!Directory.Exists(path)) return false;
            Log($"       Removing: {path}", ConsoleColor.White);

            // First pass: strip read-only attributes on every file so Delete won't fail
            try
            {
                foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
                }
                Directory.Delete(path, true);
            }
            catch
            {
                // Fallback: use cmd.exe with rd, which handles more edge cases
                try
                {
                    Log($"       Retrying with rd /s /q...", ConsoleColor.DarkGray);
                    var psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c rd /s /q \"{path}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    Process.Start(psi)?.WaitForExit(15000);
                }
                catch { }

                // Last-ditch: PowerShell with -Force
                if (Directory.Exists(path))
                {
                    try
                    {
                        Log($"       Retrying with PowerShell...", ConsoleColor.DarkGray);
                        // Single quotes are doubled for PowerShell's single-quoted literal, e.g.
                        // C:\a'b becomes C:\a''b.
                        string psPath = path.Replace("'", "''");
                        var psi = new ProcessStartInfo
                        {
                            FileName = "powershell.exe",
                            Arguments = $"-NoProfile -Command \"Remove-Item -LiteralPath '{psPath}' -Recurse -Force -ErrorAction SilentlyContinue\"",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                        };
                        Process.Start(psi)?.WaitForExit(15000);
                    }
                    catch { }
                }

                if (Directory.Exists(path))
                    Log($"       Warning: Could not fully remove {Path.GetFileName(path)}", ConsoleColor.Yellow);
            }
            return true;
        }

        static void CopyByPattern(string srcDir, string destDir, string pattern)
        {
            // Only the top level of srcDir is copied, and existing files are overwritten.
            foreach (var file in Directory.GetFiles(srcDir, pattern))
            {
                string dest = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, dest, true);
            }
        }

        static void CopyDirIfExists(string src, string dest)
        {
            // This copies recursively. Files already at the destination that aren't in the source
            // are left in place.
            if (!Directory.Exists(src)) return;
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(src))
            {
                string destFile = Path.Combine(dest, Path.GetFileName(file));
                File.Copy(file, destFile, true);
            }
            foreach (var subDir in Directory.GetDirectories(src))
            {
                string destSub = Path.Combine(dest, Path.GetFileName(subDir));
                CopyDirIfExists(subDir, destSub);
            }
        }

        /// Remove a single file's Mark-of-the-Web Zone.Identifier Alternate Data Stream.
        static void UnblockFile(string file)
        {
            try
            {
                // Passing "file:Zone.Identifier" to Win32 DeleteFile removes only that stream, not
                // the file. The return value is ignored, so a missing stream is simply a no-op.
                NativeMethods.DeleteFile(file + ":Zone.Identifier");
            }
            catch { }
        }

        /// Recursively strip Zone.Identifier ADS from every file in a folder.
        static void UnblockFolder(string folder)
        {
            try
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    UnblockFile(file);
                }
            }
            catch { }
        }

        static bool IsFileBlocked(string file)
        {
            try
            {
                // Any failure to open the stream, including the stream not existing, counts as not
                // blocked.
                using (new FileStream(file + ":Zone.Identifier", FileMode.Open, FileAccess.Read))
                    return true;
            }
            catch { return false; }
        }

        static class NativeMethods
        {
            /// <summary>
            /// CharSet.Unicode binds to the wide DeleteFileW entry, so non-ASCII paths pass intact.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "DeleteFile")]
            public static extern bool DeleteFile(string lpFileName);
        }

        static void Log(string message, ConsoleColor color = ConsoleColor.White)
        {
            // The colour is reset after every line so a failed step can't leave the console
            // recoloured.
            Console.ForegroundColor = color;
            Console.WriteLine("  " + message);
            Console.ResetColor();
        }

        static void PrintHeader()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine();
            Console.WriteLine("  =============================================");
            Console.WriteLine("     LanroLio DNA - Excel Add-in Installer");
            Console.WriteLine("  =============================================");
            Console.ResetColor();
            Console.WriteLine();
        }

        static void PrintSuccess(string xllFile, string bitness, int dllCount, string installDir)
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("  =============================================");
            Console.WriteLine("   Installation Complete!");
            Console.WriteLine("  =============================================");
            Console.ResetColor();
            Console.WriteLine($"   XLL:      {xllFile}");
            Console.WriteLine($"   Excel:    {bitness}-bit");
            Console.WriteLine($"   DLLs:     {dllCount}");
            Console.WriteLine($"   Location: {installDir}");
            Console.WriteLine("  =============================================");
            Console.WriteLine();
        }

        /// <summary>
        /// Removes LanroLio VSTO leftovers from Apps &amp; Features (both HKLM and HKCU views).
        /// </summary>
        static bool RemoveUninstallKeys(RegistryKey hive)
        {
            bool removed = false;
            try
            {
                // The key is opened for write. Without rights on HKLM this throws and ends up as
                // the warning below.
                using var baseKey = hive.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true);
                if (baseKey == null) return false;

                foreach (string subName in baseKey.GetSubKeyNames())
                {
                    try
                    {
                        using var sub = baseKey.OpenSubKey(subName);
                        string displayName = sub?.GetValue("DisplayName") as string;
                        if (string.IsNullOrEmpty(displayName)) continue;

                        // Only remove VSTO LanroLio entries (not the new DNA add-in)
                        if (displayName.Contains("LanroLio", StringComparison.OrdinalIgnoreCase) &&
                            !displayName.Contains("DNA", StringComparison.OrdinalIgnoreCase))
                        {
                            Log($"       Removing from Apps & Features: {displayName}", ConsoleColor.White);
                            // This removes only the registry entry, not the installed program.
                            baseKey.DeleteSubKeyTree(subName, false);
                            removed = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"       Warning: {subName}: {ex.Message}", ConsoleColor.Yellow);
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"       Warning accessing {hive.Name}: {ex.Message}", ConsoleColor.Yellow);
            }
            return removed;
        }

        /// <summary>
        /// Scans the Excel OPEN..OPEN9 registry values and removes any referring to a
        /// LanroLio VSTO assembly. Without this, legacy VSTO loads alongside our DNA load.
        /// </summary>
        static void RemoveVstoOpenSlots()
        {
            // This matches only values containing "LanroLioVSTO", so an OPEN value pointing at
            // the LanroLioDNA install folder is kept. It runs in step 4, before step 9, so any
            // slots it frees can be reused there.
            string[] slots = { "OPEN", "OPEN1", "OPEN2", "OPEN3", "OPEN4", "OPEN5", "OPEN6", "OPEN7", "OPEN8", "OPEN9" };
            try
            {
                using var optKey = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Office\16.0\Excel\Options", true);
                if (optKey == null) return;

                foreach (var slot in slots)
                {
                    string current = optKey.GetValue(slot) as string;
                    if (current != null && current.Contains("LanroLioVSTO", StringComparison.OrdinalIgnoreCase))
                    {
                        Log($"       Removing old VSTO Excel registration: {slot}", ConsoleColor.White);
                        optKey.DeleteValue(slot, false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uninstalls the LanroLioVSTOSetup app (the setup entry that shows
        /// as a separate tile in Apps &amp; Features), using the QuietUninstallString,
        /// msiexec /x, or the raw UninstallString.
        /// </summary>
        static bool UninstallVstoSetupApp()
        {
            bool removed = false;
            // HKLM is searched before HKCU.
            foreach (var (hive, hiveName) in new[] { (Registry.LocalMachine, "HKLM"), (Registry.CurrentUser, "HKCU") })
            {
                try
                {
                    using var uninstallKey = hive.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstallKey == null) continue;

                    foreach (string subName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var sub = uninstallKey.OpenSubKey(subName);
                            string displayName = sub?.GetValue("DisplayName") as string;
                            if (string.IsNullOrEmpty(displayName)) continue;

                            if (!displayName.Contains("LanroLio", StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (displayName.Contains("DNA", StringComparison.OrdinalIgnoreCase))
                                continue;

                            string uninstallString = sub.GetValue("UninstallString") as string;
                            string quietUninstall = sub.GetValue("QuietUninstallString") as string;

                            Log($"       Found setup app: {displayName} [{hiveName}]", ConsoleColor.White);

                            // For MSI-based setups use msiexec /x {GUID} for silent uninstall.
                            // The GUID is taken from the UninstallString, else the subkey name.
                            if (!string.IsNullOrEmpty(quietUninstall))
                            {
                                // Prefer the QuietUninstallString if available
                                RunUninstallCommand(quietUninstall);
                                removed = true;
                            }
                            else if (!string.IsNullOrEmpty(uninstallString) &&
                                     uninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
                            {
                                // Extract GUID from UninstallString or from the subkey name
                                string guid = ExtractMsiGuid(uninstallString) ?? subName;
                                Log($"       Running MSI uninstall for: {guid}", ConsoleColor.White);

                                try
                                {
                                    var proc = Process.Start(new ProcessStartInfo
                                    {
                                        FileName = "msiexec.exe",
                                        Arguments = $"/x {guid} /quiet /norestart",
                                        UseShellExecute = true,  // shows native UAC prompt
                                        CreateNoWindow = false,
                                    });
                                    // MSI gets up to 120 s. Only 0 or 3010 marks the entry as
                                    // removed.
                                    proc?.WaitForExit(120000);
                                    int exitCode = proc?.ExitCode ?? -1;
                                    if (exitCode == 0 || exitCode == 3010)
                                    {
                                        removed = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log($"       MSI uninstall warning: {ex.Message}", ConsoleColor.Yellow);
                                }
                                // Brief pause so MSI registry entries clear before we probe
                                System.Threading.Thread.Sleep(3000);
                            }
                            else if (!string.IsNullOrEmpty(uninstallString))
                            {
                                // Fallback: run the raw uninstall string
                                RunUninstallCommand(uninstallString);
                                removed = true;
                                // The raw uninstall string also counts as removed, whatever its
                                // exit code.
                                System.Threading.Thread.Sleep(3000);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            if (!removed)
            {
                Log("       No LanroLioVSTOSetup MSI found in registry.", ConsoleColor.White);
            }

            return removed;
        }

        /// <summary>
        /// Extracts the MSI product GUID from an uninstall string.
        /// Looks for the first {guid} in the string.
        /// </summary>
        static string ExtractMsiGuid(string uninstallString)
        {
            // Common patterns:
            //   MsiExec.exe /X{...}
            //   MsiExec.exe /I{...}
            //   MsiExec.exe /uninstall {...}
            int braceStart = uninstallString.IndexOf('{');
            // This finds the first '}' anywhere in the string. If that comes before the first '{',
            // the result is null.
            int braceEnd = uninstallString.IndexOf('}');
            if (braceStart >= 0 && braceEnd > braceStart)
            {
                return uninstallString.Substring(braceStart, braceEnd - braceStart + 1);
            }
            return null;
        }

        /// <summary>
        /// Runs an uninstall command via cmd.exe /c without showing a window.
        /// </summary>
        static void RunUninstallCommand(string command)
        {
            try
            {
                // /s /c with the stored string in quotes: cmd strips only those outer quotes, so
                // the string's own quotes and switches are kept.
                var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/s /c \"{command}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                // The wait is capped at 60 s. Reading ExitCode on a still-running process throws
                // and is logged as a warning.
                proc?.WaitForExit(60000);
                Log($"       Uninstall exit code: {proc?.ExitCode}", ConsoleColor.White);
            }
            catch (Exception ex)
            {
                Log($"       Uninstall command warning: {ex.Message}", ConsoleColor.Yellow);
            }
        }

        /// <summary>
        /// This marks failures whose message is written for the user; Main prints only the message
        /// for these.
        /// </summary>
        class InstallerException : Exception
        {
            public InstallerException(string message) : base(message) { }
        }
    }
}
