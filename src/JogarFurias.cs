/*
 * Launches a game client after making sure two graphics data files under data/things/860 match
 * known SHA-256 checksums, importing verified copies when they don't. The copies come from a saved
 * folder, a command-line folder or a folder the user picks. Main drives the flow: it checks or
 * imports the data files, InstallRuntime copies checksum-verified DLLs from a cache into bin,
 * MigrateExecutables brings older executable names up to the brand name, and the client starts
 * with bin at the front of PATH. ConfigureWindow then polls for the client's main window and sets
 * its title bar colours through DWM. Both file installs copy to a random temporary file, re-hash
 * it and only then move or replace the target, so a target only ever becomes a verified file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class JogarFurias
{
    /// <summary>
    /// The position of each name selects the expected hash at the same index in every hash array
    /// below, so every array must keep this order and a length of two.
    /// </summary>
    private static readonly string[] Names = new string[] { "Tibia.dat", "Tibia.spr" };
    /// <summary>
    /// Checksums a freshly imported file must have; Matches accepts only these unless its installed
    /// flag is set.
    /// </summary>
    private static readonly string[] Hashes = new string[] {
        "70559b03fc33cecbcd168602fa176e88a5214fd9436224033304fa5d212079c1",
        "672351b1a3dd0f45da7c76bca35a1d8f7fbf1db3be65e080aeb1d8789c61a575" };
    /// <summary>
    /// This and the following arrays are further accepted checksum pairs for files already
    /// installed in the client folder; Matches tries them only when installed is true. Some pairs
    /// reuse an element of another array.
    /// </summary>
    private static readonly string[] StoreHashes = new string[] {
        "681e28d245f9eba78595f602e3161958d092118db42ac4333754ded1efaee3e0",
        "2df3e048c88f9c99156a5e1ec3bdd0adbaa4446199e1817772477e8c4b2af948" };
    private static readonly string[] MountPreviewHashes = new string[] {
        StoreHashes[0],
        "dc7f8a6519735defc3af0ef18084ca111bb5242fdcc667bc089f68f631dba9c8" };
    private static readonly string[] PreMountStoreHashes = new string[] {
        "79e2d97e6ce324800737d9eab633670995779d03fdc19cdfcf0f6c94f284327b",
        "56f91023413dbe2d47c0ab0526d0ed8f2d3beab3cedbae569f94e372ccd90361" };
    private static readonly string[] PreRenvalinStoreHashes = new string[] {
        PreMountStoreHashes[0],
        "e0ba41d5b224f5a67befe3b391774d079c6fd9f19eea64a465538f86ba1ae4c7" };
    private static readonly string[] CenteredCoinStoreHashes = new string[] {
        PreMountStoreHashes[0],
        "cee84e025952900988ddb9de70b96a7de4a51b9cf0f6169e385fd4d4bd42f5f8" };
    private static readonly string[] WaterStoreHashes = new string[] {
        "be97fc7bb796dff7500341c112b5573d0a445d7e061856953928cf95ad99975b",
        "95498f1bed747eef17e5ca6166f9f691b7eab9ac9e44ca79682df059375a089e" };
    private static readonly string[] FirstWalkStoreHashes = new string[] {
        "6fbdece6e2948276d1d442591632e737a51693df7e404c92410370b73e37c02e",
        "fa1ffbb4fe4ef546dc51a61a11ec32db35b379e6406d3fc490e1ffc017da89ba" };
    private static readonly string[] PreWalkStoreHashes = new string[] {
        "0598f8c6e003bd8571f70fe655bcbd4927016baa3eea4da6aee1675544c314e5",
        "71ddb439468f946ecb46f17bef715dd43c77a2da7c626b4667a40eba6bd72f0a" };
    private static readonly string[] PreviousValhallaStoreHashes = new string[] {
        PreWalkStoreHashes[0],
        "eb771e3d9145a668740ef0d08c15e86eef2d1bd0c85e075cec1572760f038975" };
    private static readonly string[] RedrawStoreHashes = new string[] {
        "687f5f7f98a6d988a01339278a2ed3e8f96db7c1abf4b8c7896b87f228750c7f",
        "46ddba6781c266eec1624160bd62e59cdf2d6b5c4baee5f3896038dc5a87c855" };
    private static readonly string[] ArtRevisionStoreHashes = new string[] {
        "0618307135f259ea6dceaf6d5a5cad5a3fd113b96a1da5f4d8973e39cf81ff37",
        "b1249e21de901c5f1a95e70655f361cd366b4ffb914d35c486e2bd57e0526af9" };
    private static readonly string[] PreviousStoreHashes = new string[] {
        ArtRevisionStoreHashes[0],
        "7a0dd00e87868b02a3c2ff5d7911d7de8dcaaa9778db74aa93bb43311f2f1fea" };
    private static readonly string[] OlderStoreHashes = new string[] {
        "434f80d6f495dd66c9c4afe285485a04f52863b6c3d946b136178fe5a2c9cc53",
        "a6c3042e6eca6376c8fe588bfddae50ec98a69bbd40e6707572f435af1799b61" };

    /// <summary>
    /// One entry of runtime.json, filled by JavaScriptSerializer; InstallRuntime refuses the entry
    /// if any property is null.
    /// </summary>
    public sealed class RuntimeFile
    {
        /// <summary>
        /// Target DLL file name inside bin: only lower-case letters, digits and _+.- characters,
        /// ending in .dll.
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Cached copy relative to the root, with forward slashes; it must equal
        /// modules/client_runtime/cache/ plus the name with each + written as _plus_.
        /// </summary>
        public string cache { get; set; }
        /// <summary>
        /// Expected checksum as 64 lower-case hex digits, compared directly with the output of
        /// Hash.
        /// </summary>
        public string sha256 { get; set; }
    }

    /// <summary>
    /// Windows DWM call used by ConfigureWindow; the value is passed by reference together with its
    /// size in bytes.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// Returns a file's SHA-256 as 64 lower-case hex digits, the form runtime.json uses:
    /// BitConverter gives "AB-CD-...", so dashes are stripped and case is lowered. Throws if the
    /// file is missing or unreadable.
    /// </summary>
    private static string Hash(string path)
    {
        using (FileStream input = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Ensures bin holds every DLL listed in runtime.json with its listed checksum, and does
    /// nothing without a manifest. It works in three passes: validate all entries, find targets
    /// that are missing or differ while checking their cached sources, then copy. A bad entry or
    /// cache file therefore stops it before any file in bin changes.
    /// </summary>
    private static void InstallRuntime(string root)
    {
        string manifest = Path.Combine(root, "modules", "client_runtime", "runtime.json");
        if (!File.Exists(manifest)) return;
        RuntimeFile[] entries = new JavaScriptSerializer().Deserialize<RuntimeFile[]>(File.ReadAllText(manifest));
        // A manifest that deserializes to null is refused, as is one with more than 256 entries.
        if (entries == null || entries.Length > 256)
            throw new IOException("Invalid client runtime manifest.");
        // Case-insensitive like Windows file names, so two entries that differ only in case count
        // as duplicates.
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string runtimeDirectory = Path.Combine(root, "bin");
        // bin itself must not be a reparse point such as a symbolic link or junction; a missing
        // bin is allowed and is created later.
        if (Directory.Exists(runtimeDirectory) && (File.GetAttributes(runtimeDirectory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The client runtime directory must not be a link.");
        foreach (RuntimeFile entry in entries)
        {
            // The name pattern allows no slash or backslash, so every target stays directly in
            // bin. The cache path is derived from the name: for example, "a+b.dll" needs
            // "modules/client_runtime/cache/a_plus_b.dll". A repeated name fails names.Add and
            // throws.
            if (entry == null || entry.name == null || entry.cache == null || entry.sha256 == null ||
                !Regex.IsMatch(entry.name, @"\A[a-z0-9_+.-]+\.dll\z") || entry.name.Contains("..") ||
                entry.cache != "modules/client_runtime/cache/" + entry.name.Replace("+", "_plus_") ||
                !Regex.IsMatch(entry.sha256, @"\A[a-f0-9]{64}\z") || !names.Add(entry.name))
                throw new IOException("Invalid client runtime entry.");
        }
        // Entries whose bin copy must be written; an entry is added only after its cached source
        // has passed the checksum.
        List<RuntimeFile> missing = new List<RuntimeFile>();
        foreach (RuntimeFile entry in entries)
        {
            string target = Path.Combine(runtimeDirectory, entry.name);
            // An existing target that is a link is refused rather than hashed or overwritten.
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A client runtime file must not be a link.");
            // A present file with the right checksum is left alone. Both sides are lower-case hex,
            // so plain string equality is enough.
            if (!File.Exists(target) || Hash(target) != entry.sha256)
            {
                // The cached source is checked before anything is copied; a missing cache file
                // makes Hash throw, which also ends the launch with an error.
                if (Hash(Path.Combine(root, entry.cache)) != entry.sha256)
                    throw new IOException("Client runtime checksum failed: " + entry.name + ". Run the installer to repair it.");
                missing.Add(entry);
            }
        }
        // With nothing to copy, bin is not created.
        if (missing.Count == 0) return;
        Directory.CreateDirectory(runtimeDirectory);
        foreach (RuntimeFile entry in missing)
        {
            string target = Path.Combine(runtimeDirectory, entry.name);
            // Checked again just before writing, because the file may have changed since the first
            // pass.
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A client runtime file must not be a link.");
            // The temporary file sits in bin itself, so the final Move or Replace stays on one
            // volume.
            string temporary = Path.Combine(runtimeDirectory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.Copy(Path.Combine(root, entry.cache), temporary);
                // Hashing the copy, and not only the source, catches a cache file that changed
                // between the check and the copy.
                if (Hash(temporary) != entry.sha256)
                    throw new IOException("Client runtime changed during installation.");
                // File.Replace needs an existing destination, so Move is used when there is none.
                if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
            }
            finally
            {
                // Removes the temporary copy after any failure; after a successful move or replace
                // it no longer exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Renames older executables to the brand name from BrandInfo. The window executable is moved
    /// only when the new name is not yet taken. The worker is copied instead, and the old one is
    /// deleted only when both copies hash the same. Errors while deleting are swallowed, so the
    /// launch continues.
    /// </summary>
    private static void MigrateExecutables(string root)
    {
        string oldWindow = Path.Combine(root, "ValhallaOT-window.exe");
        string newWindow = Path.Combine(root, BrandInfo.Name + "OT-window.exe");
        if (!File.Exists(newWindow) && File.Exists(oldWindow)) File.Move(oldWindow, newWindow);
        string oldWorker = Path.Combine(root, "ValhallaUpdateWorker.exe");
        string newWorker = Path.Combine(root, BrandInfo.Name + "UpdateWorker.exe");
        if (!File.Exists(newWorker) && File.Exists(oldWorker)) File.Copy(oldWorker, newWorker, false);
        if (File.Exists(oldWorker) && File.Exists(newWorker))
        {
            try
            {
                if (Hash(oldWorker) == Hash(newWorker)) File.Delete(oldWorker);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Polls up to 200 times, sleeping 100 ms each time (at least 20 s in all), for the client's
    /// main window, and stops early if the client exits. Refresh is needed because Process caches
    /// MainWindowHandle.
    /// </summary>
    private static void ConfigureWindow(Process client)
    {
        for (int attempt = 0; attempt < 200 && !client.HasExited; attempt++)
        {
            client.Refresh();
            IntPtr window = client.MainWindowHandle;
            if (window != IntPtr.Zero)
            {
                // Short pause after the window appears, before its attributes are set.
                System.Threading.Thread.Sleep(250);
                int darkMode = 0, captionColor = 0xffffff, textColor = 0;
                DwmSetWindowAttribute(window, 20, ref darkMode, 4); // Light title bar.
                DwmSetWindowAttribute(window, 35, ref captionColor, 4); // White caption.
                DwmSetWindowAttribute(window, 36, ref textColor, 4); // Black caption text.
                break;
            }
            System.Threading.Thread.Sleep(100);
        }
    }

    /// <summary>
    /// True when the file exists and its SHA-256 equals the expected hash for Names[index]; with
    /// installed true, the same index of any other array also passes. Each file is checked on its
    /// own, so a data file from one pair and a sprite file from another both pass.
    /// </summary>
    private static bool Matches(string path, int index, bool installed = false)
    {
        if (!File.Exists(path)) return false;
        using (FileStream input = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            // Unlike Hash, this keeps BitConverter's upper-case hex, hence the case-insensitive
            // comparisons.
            string actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
            return (string.Equals(actual, Hashes[index], StringComparison.OrdinalIgnoreCase) ||
                    (installed && (string.Equals(actual, StoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, MountPreviewHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, PreMountStoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, PreRenvalinStoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, CenteredCoinStoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, WaterStoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, FirstWalkStoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, PreWalkStoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, PreviousValhallaStoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, RedrawStoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, ArtRevisionStoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, PreviousStoreHashes[index], StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(actual, OlderStoreHashes[index], StringComparison.OrdinalIgnoreCase))));
        }
    }

    /// <summary>
    /// Both named files in dir must match; &amp;&amp; stops at the first failure, so the second
    /// file is then not hashed.
    /// </summary>
    private static bool Valid(string dir, bool installed = false)
    {
        return Matches(Path.Combine(dir, Names[0]), 0, installed) &&
               Matches(Path.Combine(dir, Names[1]), 1, installed);
    }

    /// <summary>
    /// FolderBrowserDialog needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Folder of the launcher executable; every other path is built from it.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string things = Path.Combine(root, "data", "things", "860");
        // Prepare mode needs exactly two arguments, the flag and a source folder, for example
        // "--preparar C:\src". It imports the data files without dialogs and never launches; any
        // other arguments mean a normal launch.
        bool prepareOnly = args.Length == 2 && args[0] == "--preparar";
        try
        {
            // The data files are checked in prepare mode, or in a normal launch only when
            // update-config.json is absent.
            if (prepareOnly || !File.Exists(Path.Combine(root, "update-config.json")))
            {
                // Installed files may match any known checksum, but a source folder must match the
                // first array.
                if (!Valid(things, true))
                {
                    // In normal mode the default source is a folder under the user's local
                    // application data, named from BrandInfo.DataFolder.
                    string source = prepareOnly ? args[1] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        BrandInfo.DataFolder, "original-v2");
                    // Prepare mode shows no dialog, so the check below throws instead.
                    if (!Valid(source) && !prepareOnly)
                    {
                        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                        {
                            dialog.Description = "Selecione a pasta do Tibia 8.60 v2 que contém Tibia.dat e Tibia.spr.";
                            // Cancelling exits with code 1 and no message.
                            if (dialog.ShowDialog() != DialogResult.OK) return 1;
                            source = dialog.SelectedPath;
                        }
                    }
                    if (!Valid(source)) throw new IOException("Os arquivos selecionados não são os do Tibia 8.60 v2.");
                    Directory.CreateDirectory(things);
                    for (int i = 0; i < Names.Length; i++)
                    {
                        string target = Path.Combine(things, Names[i]);
                        // A target that already has the first-array checksum is kept; one that
                        // matches only an older installed checksum is replaced.
                        if (Matches(target, i)) continue;
                        string temporary = Path.Combine(things, Guid.NewGuid().ToString("N") + ".tmp");
                        try
                        {
                            File.Copy(Path.Combine(source, Names[i]), temporary);
                            if (!Matches(temporary, i)) throw new IOException("O arquivo mudou durante a importação.");
                            if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
                        }
                        finally
                        {
                            if (File.Exists(temporary)) File.Delete(temporary);
                        }
                    }
                }
            }
            // Runs in normal mode only. The runtime is installed before the start, and renaming
            // happens before the executable is chosen.
            if (!prepareOnly)
            {
                InstallRuntime(root);
                MigrateExecutables(root);
                string executable = Path.Combine(root, BrandInfo.Name + "OT-window.exe");
                // Falls back to the older executable name when the brand-named one is still
                // missing after migration.
                if (!File.Exists(executable)) executable = Path.Combine(root, "ValhallaOT.exe");
                if (!File.Exists(executable))
                    throw new FileNotFoundException("The game executable is missing. Check your antivirus protection history and repair the client using the official installer.");
                ProcessStartInfo start = new ProcessStartInfo(executable);
                start.WorkingDirectory = root;
                // UseShellExecute must be false for EnvironmentVariables to reach the child
                // process.
                start.UseShellExecute = false;
                string runtimeDirectory = Path.Combine(root, "bin");
                if (Directory.Exists(runtimeDirectory))
                    start.EnvironmentVariables["PATH"] = runtimeDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
                // Disposing only releases the Process object; the client keeps running after the
                // launcher returns.
                using (Process client = Process.Start(start))
                    ConfigureWindow(client);
            }
            return 0;
        }
        catch (Exception error)
        {
            // When Process.Start fails with one of two native error codes, a security message
            // replaces the exception text; every other error shows its own message.
            System.ComponentModel.Win32Exception native = error as System.ComponentModel.Win32Exception;
            string message = native != null && (native.NativeErrorCode == 225 || native.NativeErrorCode == 226)
                ? "Windows security blocked the game executable. Check the detection in your antivirus protection history and report it to support. Keep your protection enabled."
                : error.Message;
            // Prepare mode stays silent, and the caller sees only exit code 2.
            if (!prepareOnly)
                MessageBox.Show(message, BrandInfo.DisplayName,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }
}
