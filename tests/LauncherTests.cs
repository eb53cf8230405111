/*
 * Tests of the launcher's jobs. Its class and members are internal or private, so they are reached
 * by reflection on the built JogarFurias.exe. Tests that change the static checksum arrays or the
 * launcher's base folder must not overlap, hence no parallel runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own temp folder and its own
/// snapshot of the checksum arrays, which Dispose writes back.
/// </summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Loads the launcher assembly by name and looks up its JogarFurias type; passing true makes a
    /// missing type throw rather than leave a null that fails later in every test.
    /// </summary>
    private static readonly Type Launcher = Assembly.Load("JogarFurias").GetType("JogarFurias", true);
    /// <summary>
    /// The tests treat the data folder beside the test binaries as where --preparar installs files.
    /// It is shared by every test, so Dispose deletes it.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
    /// <summary>
    /// Clone takes a snapshot, since Array returns the live static array that tests write into.
    /// </summary>
    private readonly string[] savedHashes = (string[])Array("Hashes").Clone();
    /// <summary>
    /// Only index 1 of OlderStoreHashes is saved, because that is the only slot any test changes.
    /// </summary>
    private readonly string savedOlder = Array("OlderStoreHashes")[1];
    /// <summary>
    /// A fresh folder under the system temp path, named by a GUID without dashes, so tests never
    /// share files.
    /// </summary>
    private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // CopyTo writes the saved values back into the same array object the launcher reads,
        // rather than replacing it.
        savedHashes.CopyTo(Array("Hashes"), 0);
        Array("OlderStoreHashes")[1] = savedOlder;
        // The data folder exists only if a test made it; a leftover one would let the next prepare
        // test find installed files.
        if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
        Directory.Delete(temp, true);
    }

    private static string[] Array(string name)
    {
        // The returned reference is the live array, so writing to its elements changes what the
        // launcher sees.
        return (string[])Launcher.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    private static object Call(string name, params object[] args)
    {
        try
        {
            // Reflection wraps any exception from the launcher in a TargetInvocationException.
            return Launcher.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
        catch (TargetInvocationException error)
        {
            // Rethrowing the inner exception keeps its type and stack, so
            // Assert.Throws<IOException> sees the launcher's own error.
            ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            // Never reached, because Throw always throws; it only lets the method end without a
            // return value.
            throw;
        }
    }

    private static string Sha(string path)
    {
        // Gives lowercase hex with no dashes: BitConverter yields "AB-CD-…", which becomes
        // "abcd…", 64 characters for the 32-byte hash.
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Writes text to a file under temp, creating its folders, and returns its full path.</summary>
    private string Write(string relative, string text)
    {
        string path = Path.Combine(temp, relative);
        // Creates any missing parent folders, so callers can pass nested paths such as
        // source/Tibia.dat.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Makes source/Tibia.dat and source/Tibia.spr and makes them the expected first-array pair.</summary>
    private string MakeSource()
    {
        // Index 0 holds the expected checksum for Tibia.dat and index 1 the one for Tibia.spr.
        Array("Hashes")[0] = Sha(Write("source/Tibia.dat", "dat"));
        Array("Hashes")[1] = Sha(Write("source/Tibia.spr", "spr"));
        return Path.Combine(temp, "source");
    }

    private static int Main(params string[] args)
    {
        // The arguments are wrapped in one object array, because the launcher's Main takes a
        // single string[]; its return value is the exit code.
        return (int)Call("Main", new object[] { args });
    }

    [Fact]
    public void PrepareImportsVerifiedCopies()
    {
        string source = MakeSource();
        string installed = Path.Combine(DataFolder, "things", "860");
        Directory.CreateDirectory(installed);
        File.WriteAllText(Path.Combine(installed, "Tibia.spr"), "older sprites");

        // Exit code 0 must come with the older installed spr replaced and no extra files in the
        // folder.
        Assert.Equal(0, Main("--preparar", source));
        Assert.Equal("dat", File.ReadAllText(Path.Combine(installed, "Tibia.dat")));
        Assert.Equal("spr", File.ReadAllText(Path.Combine(installed, "Tibia.spr")));
        Assert.Equal(2, Directory.GetFiles(installed).Length);
    }

    [Fact]
    public void PrepareRefusesWrongFilesAndSkipsInstalledOnes()
    {
        string source = MakeSource();
        File.WriteAllText(Path.Combine(source, "Tibia.spr"), "changed");
        // A source file whose checksum differs makes prepare return 2 before it creates the data
        // folder.
        Assert.Equal(2, Main("--preparar", source));
        Assert.False(Directory.Exists(DataFolder));

        // Installed files that already pass leave the wrong source unread.
        string installed = Directory.CreateDirectory(Path.Combine(DataFolder, "things", "860")).FullName;
        foreach (string name in new[] { "Tibia.dat", "Tibia.spr" }) File.Copy(Path.Combine(source, name), Path.Combine(installed, name));
        // Makes the changed spr content the expected one, so both installed files now pass.
        Array("Hashes")[1] = Sha(Path.Combine(installed, "Tibia.spr"));
        // With the installed files passing, prepare returns 0 even for a source folder that does
        // not exist.
        Assert.Equal(0, Main("--preparar", Path.Combine(temp, "missing")));
    }

    [Fact]
    public void MatchesChecksEachFileAgainstItsOwnIndexAndKind()
    {
        string source = MakeSource();
        string dat = Path.Combine(source, "Tibia.dat");
        // The arguments are path, index into the checksum arrays, and whether installed-only
        // checksums also count.
        Assert.True((bool)Call("Matches", dat, 0, false));
        Assert.False((bool)Call("Matches", dat, 1, true));
        // A missing file makes Matches return false rather than throw.
        Assert.False((bool)Call("Matches", Path.Combine(source, "none"), 0, true));
        Assert.True((bool)Call("Valid", source, false));

        // A pair of files swapped between the names fails.
        File.Move(dat, Path.Combine(source, "swap"));
        // Swapping the contents under the two names makes each file fail its own index, so Valid
        // fails although both checksums are known.
        File.Move(Path.Combine(source, "Tibia.spr"), dat);
        File.Move(Path.Combine(source, "swap"), Path.Combine(source, "Tibia.spr"));
        Assert.False((bool)Call("Valid", source, true));

        // An installed-only checksum passes only with installed set.
        string spr = Write("older.spr", "older sprites");
        // Index 1 of OlderStoreHashes is accepted only when the third argument is true.
        Array("OlderStoreHashes")[1] = Sha(spr);
        Assert.False((bool)Call("Matches", spr, 1, false));
        Assert.True((bool)Call("Matches", spr, 1, true));
    }

    private void Manifest(params string[] entries)
    {
        // The manifest is a JSON array of entries joined as plain text.
        Write("modules/client_runtime/runtime.json", "[" + string.Join(",", entries) + "]");
    }

    private static string Entry(string name, string cache, string sha)
    {
        // Each entry names the target in bin, its cache path relative to the base folder, and the
        // expected SHA-256.
        return "{\"name\":\"" + name + "\",\"cache\":\"modules/client_runtime/cache/" + cache + "\",\"sha256\":\"" + sha + "\"}";
    }

    [Fact]
    public void InstallRuntimeCopiesOnlyWhatIsMissingOrDifferent()
    {
        // The right copy in bin has no cache file, so hashing one would throw.
        string present = Write("bin/present.dll", "present");
        // The unchanged write time afterwards shows that the matching present copy was not
        // rewritten.
        DateTime written = File.GetLastWriteTimeUtc(present);
        string cache = Write("modules/client_runtime/cache/a_plus_b.dll", "new");
        Write("bin/a+b.dll", "old");
        // a+b.dll in bin holds old content, so it must be replaced from a_plus_b.dll in the cache.
        Manifest(Entry("present.dll", "present.dll", Sha(present)), Entry("a+b.dll", "a_plus_b.dll", Sha(cache)));

        Call("InstallRuntime", temp);
        Assert.Equal("new", File.ReadAllText(Path.Combine(temp, "bin", "a+b.dll")));
        Assert.Equal(written, File.GetLastWriteTimeUtc(present));
        // Two files means nothing beyond the manifest's entries appears in bin.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(temp, "bin")).Length);
    }

    /// <summary>
    /// The cases are a name that differs from its cache file, a name with a plus sign, a repeat of
    /// the first entry, the same repeat in upper case, and a wrong checksum.
    /// </summary>
    [Theory]
    [InlineData("b.dll", "c.dll", true)]
    [InlineData("a+b.dll", "a+b.dll", true)]
    [InlineData("good.dll", "good.dll", true)]
    [InlineData("GOOD.dll", "GOOD.dll", true)]
    [InlineData("b.dll", "b.dll", false)]
    public void InstallRuntimeRefusesBadEntriesBeforeBinChanges(string name, string cache, bool rightChecksum)
    {
        // The first entry is good and missing from bin; the second fails its rule.
        string good = Write("modules/client_runtime/cache/good.dll", "good");
        string source = Write("modules/client_runtime/cache/" + cache, "dll");
        Manifest(Entry("good.dll", "good.dll", Sha(good)), Entry(name, cache, rightChecksum ? Sha(source) : new string('0', 64)));
        // Every case must throw IOException with no bin folder made, so checks cover all entries
        // before the good first one is copied.
        Assert.Throws<IOException>(() => Call("InstallRuntime", temp));
        Assert.False(Directory.Exists(Path.Combine(temp, "bin")));
    }

    [Fact]
    public void InstallRuntimeRefusesLinksAndNeedsAManifest()
    {
        // With no manifest the call returns without error and creates no bin folder.
        Call("InstallRuntime", temp);
        Assert.False(Directory.Exists(Path.Combine(temp, "bin")));

        string cache = Write("modules/client_runtime/cache/a.dll", "dll");
        Manifest(Entry("a.dll", "a.dll", Sha(cache)));
        Directory.CreateDirectory(Path.Combine(temp, "bin"));
        // A symbolic link in bin that points at the right cache file is refused, although its
        // content matches.
        Run("ln", "-s", cache, Path.Combine(temp, "bin", "a.dll"));
        Assert.Throws<IOException>(() => Call("InstallRuntime", temp));
    }

    [Fact]
    public void MigrateExecutablesMovesWindowOnlyToAFreeName()
    {
        Write("ValhallaOT-window.exe", "old window");
        Write("RenvalinOT-window.exe", "new window");
        // The new name is taken, so the older window executable stays where it is.
        Call("MigrateExecutables", temp);
        Assert.True(File.Exists(Path.Combine(temp, "ValhallaOT-window.exe")));
        Assert.Equal("new window", File.ReadAllText(Path.Combine(temp, "RenvalinOT-window.exe")));

        File.Delete(Path.Combine(temp, "RenvalinOT-window.exe"));
        // Once the new name is free, the older file is moved there with its content.
        Call("MigrateExecutables", temp);
        Assert.False(File.Exists(Path.Combine(temp, "ValhallaOT-window.exe")));
        Assert.Equal("old window", File.ReadAllText(Path.Combine(temp, "RenvalinOT-window.exe")));
    }

    [Fact]
    public void MigrateExecutablesRemovesOldWorkerOnlyWhenCopiesHashTheSame()
    {
        Write("ValhallaUpdateWorker.exe", "worker");
        Write("RenvalinUpdateWorker.exe", "other worker");
        // Different worker content leaves the older worker in place.
        Call("MigrateExecutables", temp);
        Assert.True(File.Exists(Path.Combine(temp, "ValhallaUpdateWorker.exe")));

        File.Delete(Path.Combine(temp, "RenvalinUpdateWorker.exe"));
        // With no newer worker, the older one ends up under the new name and the old name is gone.
        Call("MigrateExecutables", temp);
        Assert.False(File.Exists(Path.Combine(temp, "ValhallaUpdateWorker.exe")));
        Assert.Equal("worker", File.ReadAllText(Path.Combine(temp, "RenvalinUpdateWorker.exe")));
    }

    private static Process Run(string program, params string[] args)
    {
        // Each argument is wrapped in double quotes and joined with spaces, so paths with spaces
        // stay one argument.
        ProcessStartInfo start = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a + "\"")));
        start.UseShellExecute = false;
        start.EnvironmentVariables.Remove("DISPLAY");
        Process process = Process.Start(start);
        // Fails the test if the process has not exited within 60000 ms.
        Assert.True(process.WaitForExit(60000));
        return process;
    }

    [Fact]
    public void ClientStartsWithBinFirstOnPath()
    {
        // A client under the older name that records how it was started, and a runtime DLL for bin.
        string client = Write("ValhallaOT-window.exe", "#!/bin/sh\npwd > started.txt\necho \"$PATH\" >> started.txt\n");
        Run("chmod", "+x", client);
        string cache = Write("modules/client_runtime/cache/a.dll", "dll");
        Manifest(Entry("a.dll", "a.dll", Sha(cache)));
        Write("update-config.json", "{}");
        // Copying the launcher into temp makes temp its base folder.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JogarFurias.exe"), Path.Combine(temp, "JogarFurias.exe"));

        Stopwatch clock = Stopwatch.StartNew();
        // Runs the copy under mono; the launcher must exit with 0.
        Assert.Equal(0, Run("mono", Path.Combine(temp, "JogarFurias.exe")).ExitCode);
        // The window wait ends when the client exits, long before its 200 polls run out.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15));
        string[] started = File.ReadAllLines(Path.Combine(temp, "started.txt"));
        // The client must start with temp as its working folder.
        Assert.Equal(temp, started[0]);
        // The bin folder must come first on PATH, followed by the path separator.
        Assert.StartsWith(Path.Combine(temp, "bin") + Path.PathSeparator, started[1]);
        // Starting the client also installed the runtime DLL into bin.
        Assert.True(File.Exists(Path.Combine(temp, "bin", "a.dll")));
    }
}
