/*
 * Builds a throwaway user PC for one or more installer runs and gives the tests ways to seed it
 * and read it back. The installer is built once per test process through the Lazy field, and its
 * files are copied into each sandbox's App folder, with the package files in App/bin. Run starts
 * it under script with HOME, TMPDIR and PATH pointed into the sandbox, so the installer's registry
 * calls read and write the JSON hives under Home/.registry, the same files that Hive, Value and
 * Seed use. Because both sides read and write whole hive files, values seeded between runs are
 * seen by the next run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

// Each run closes every EXCEL and chromedriver on the machine, so the runs take turns; they run
// under a Unix terminal.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Runtime.Versioning.UnsupportedOSPlatform("windows")]

namespace LanroLioInstaller.Tests
{
    /// <summary>
    /// A user's PC in a folder: HOME with .local/share and Documents, a current folder that plays
    /// Program Files, the built installer with bin/ from stubs/package/bin, stubs/windows first on
    /// PATH, and the registry as JSON under HOME/.registry.
    /// </summary>
    sealed class Sandbox
    {
        public const string HKCU = "HKEY_CURRENT_USER";
        public const string HKLM = "HKEY_LOCAL_MACHINE";
        /// <summary>
        /// Uninstall is written with SOFTWARE in capitals and the others with Software; hive
        /// lookups here and in the registry stub ignore case, so both match.
        /// </summary>
        public const string Options = @"Software\Microsoft\Office\16.0\Excel\Options";
        public const string Addins = @"Software\Microsoft\Office\Excel\Addins";
        public const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public static readonly string Repo = FindRepo();
        public static readonly string WindowsStubs = Path.Combine(Repo, "stubs", "windows");
        /// <summary>
        /// Built on first use and shared by every Sandbox in the test process.
        /// </summary>
        static readonly Lazy<string> Installer = new Lazy<string>(BuildInstaller);
        static readonly JsonNodeOptions IgnoreCase = new JsonNodeOptions { PropertyNameCaseInsensitive = true };

        public readonly string Root = Directory.CreateTempSubdirectory("lanrolio-").FullName;
        public string Home => Path.Combine(Root, "home");
        public string Documents => Path.Combine(Home, "Documents");
        /// <summary>
        /// On Unix, .NET maps LocalApplicationData to .local/share under HOME when XDG_DATA_HOME is
        /// unset, so the installer's LanroLioDNA folder lands here.
        /// </summary>
        public string LocalAppData => Path.Combine(Home, ".local", "share");
        public string InstallDir => Path.Combine(LocalAppData, "LanroLioDNA");
        public string Cwd => Path.Combine(Root, "cwd");
        public string App => Path.Combine(Root, "app");
        public string Bin => Path.Combine(App, "bin");

        public Sandbox(bool runtimePresent = true)
        {
            Directory.CreateDirectory(Documents);
            Directory.CreateDirectory(LocalAppData);
            Directory.CreateDirectory(Cwd);
            CopyTree(Installer.Value, App);
            CopyTree(Path.Combine(Repo, "stubs", "package", "bin"), Bin);
            // The 8.0.1 folder under Cwd/dotnet/shared stands for a desktop runtime installed in
            // Program Files; without it the tests expect the runtime installer from bin to run.
            if (runtimePresent)
                Directory.CreateDirectory(Path.Combine(Cwd, "dotnet", "shared", "Microsoft.WindowsDesktop.App", "8.0.1"));
        }

        /// <summary>Runs the installer under a terminal with the keys typed; returns the screen without colours.</summary>
        public string Run(string keys = "Nx")
        {
            // The console's session ends with the installer; ignoring its hang-up lets an Excel it
            // started live on, as in a user's terminal.
            var psi = new ProcessStartInfo("script")
            {
                WorkingDirectory = Cwd,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // script -q keeps its own messages off the screen, -e passes on the child's exit code,
            // -c gives the command and /dev/null discards the typescript; exec makes the installer
            // replace the shell.
            foreach (var arg in new[] { "-qec", $"trap '' HUP; exec dotnet '{App}/Installer.dll'", "/dev/null" })
                psi.ArgumentList.Add(arg);
            psi.Environment["HOME"] = Home;
            psi.Environment["TMPDIR"] = Root;
            psi.Environment["PATH"] = WindowsStubs + ":" + Environment.GetEnvironmentVariable("PATH");

            using var proc = Process.Start(psi);
            // All keys are typed before the installer reads any, and input is then closed, so each
            // prompt must find its answer already queued.
            proc.StandardInput.Write(keys);
            proc.StandardInput.Close();
            // Output is read asynchronously before waiting, so a full pipe cannot block the
            // installer while this thread waits for it to exit.
            var screen = proc.StandardOutput.ReadToEndAsync();
            Assert.True(proc.WaitForExit(120_000), "the installer did not finish");
            // Strips terminal control sequences (CSI such as ESC[32m, OSC ending in BEL, and ESC=
            // or ESC>) and every carriage return, so ESC[32mOK ESC[0m CR LF becomes OK LF.
            return Regex.Replace(screen.Result, @"\x1B(\[[0-9;?]*[A-Za-z]|\][^\x07]*\x07|[=>])|\r", "");
        }

        public JsonObject Hive(string hive)
        {
            // Reads the file the registry stub writes; a hive never written reads as an empty
            // object.
            string file = Path.Combine(Home, ".registry", hive + ".json");
            return File.Exists(file)
                ? JsonNode.Parse(File.ReadAllText(file), IgnoreCase).AsObject()
                : new JsonObject(IgnoreCase);
        }

        /// <summary>
        /// Null when either the key or the value is missing; DWORD values come back as JSON
        /// numbers, so callers cast to int.
        /// </summary>
        public JsonNode Value(string hive, string key, string name) => Hive(hive)[key]?[name];

        public void Seed(string hive, string key, string name, JsonNode value)
        {
            var root = Hive(hive);
            (root[key] ??= new JsonObject())[name] = value;
            Directory.CreateDirectory(Path.Combine(Home, ".registry"));
            // The whole hive is rewritten, keeping everything that was read from it.
            File.WriteAllText(Path.Combine(Home, ".registry", hive + ".json"), root.ToJsonString());
        }

        public string WriteScript(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Adds the user execute bit so the sh script can be started directly under any name,
            // .exe included.
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
            return path;
        }

        static void CopyTree(string from, string to)
        {
            // Copies only the files directly in from; subfolders are left out.
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        static string FindRepo()
        {
            // Walks up from the test output folder to the first folder that holds a stubs folder,
            // taken as the repository root.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return dir.FullName;
        }

        static string BuildInstaller()
        {
            string output = Path.Combine(AppContext.BaseDirectory, "installer");
            // --disable-build-servers keeps the build from leaving server processes running; the
            // output is read in full before waiting and becomes the failure message.
            using var build = Process.Start(new ProcessStartInfo(
                "dotnet", new[] { "build", Path.Combine(Repo, "src"), "-o", output, "--disable-build-servers" })
            {
                RedirectStandardOutput = true,
            });
            string log = build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            Assert.True(build.ExitCode == 0, log);
            return output;
        }
    }
}
