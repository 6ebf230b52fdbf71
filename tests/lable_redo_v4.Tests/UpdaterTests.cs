/*
 * Runs updater.dll from the test output as a child dotnet process, giving it a target folder, an
 * update folder, a program to launch and a lock file. Each test builds its own temporary app
 * folder, containing user data, an updater folder and a prepared tmp_update folder. After the run,
 * the tests check which files are kept, deleted or copied, and whether the launch script ran.
 * Other cases covered are too few arguments, an update.info marker that keeps old files, and a
 * lock file that names a live process.
 */
using System.Diagnostics;

namespace lable_redo_v4.Tests;

/// <summary>The updater run from its command line, on folders that each test makes.</summary>
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary root, which
    /// Dispose removes with everything in it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("updater-test-").FullName;
    string Target => Path.Combine(root, "app");
    string Update => Path.Combine(Target, "tmp_update");
    string UpdaterDir => Path.Combine(Target, "updater");
    string Launch => Path.Combine(Target, "run.sh");
    string Lock => Path.Combine(Target, "app.lock");

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Builds the target with files that a full update must keep (cfg.xml, project.sld, Log,
    /// LostData) and must remove (old.dll, Fonts). It also adds the updater's running copy and a
    /// tmp_update holding new files, a packaged updater copy and packaged.cfg; withUpdateInfo adds
    /// an empty update.info.
    /// </summary>
    void MakeFolders(bool withUpdateInfo)
    {
        Directory.CreateDirectory(UpdaterDir);
        Directory.CreateDirectory(Path.Combine(Target, "Log"));
        Directory.CreateDirectory(Path.Combine(Target, "LostData"));
        Directory.CreateDirectory(Path.Combine(Target, "Fonts"));
        File.WriteAllText(Path.Combine(Target, "old.dll"), "old");
        File.WriteAllText(Path.Combine(Target, "cfg.xml"), "user settings");
        File.WriteAllText(Path.Combine(Target, "project.sld"), "sld");
        File.WriteAllText(Path.Combine(Target, "Fonts", "old.ttf"), "font");
        File.WriteAllText(Path.Combine(UpdaterDir, "updater"), "running updater");
        Directory.CreateDirectory(Path.Combine(Update, "Assets"));
        Directory.CreateDirectory(Path.Combine(Update, "updater"));
        File.WriteAllText(Path.Combine(Update, "updater", "updater"), "packaged updater");
        File.WriteAllText(Path.Combine(Update, "new.dll"), "new");
        File.WriteAllText(Path.Combine(Update, "Assets", "a.svg"), "svg");
        File.WriteAllText(Path.Combine(Update, "packaged.cfg"), "packaged");
        // The script writes started.txt into its working directory; the test looks for it in
        // Target.
        File.WriteAllText(Path.Combine(Update, "run.sh"), "#!/bin/sh\necho started > started.txt\n");
        // Mode 0755: the owner can read, write and execute, and everyone else can read and
        // execute, so the script can be started.
        File.SetUnixFileMode(Path.Combine(Update, "run.sh"), (UnixFileMode)0b111_101_101);
        if (withUpdateInfo)
            File.WriteAllText(Path.Combine(Update, "update.info"), "");
    }

    /// <summary>
    /// Standard input is redirected so the child never waits on the console; standard output is
    /// read to the end before WaitForExit, so a full pipe cannot block the child.
    /// </summary>
    static string RunUpdater(string workDir, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = workDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each path as a separate argument, so paths with spaces need no
        // quoting.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "updater.dll"));
        foreach (string a in args) info.ArgumentList.Add(a);
        using Process p = Process.Start(info)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    static void WaitForFile(string path)
    {
        // Polls for up to 50 × 100 ms = 5 s, because the launched script can finish after the
        // updater exits; it does not fail by itself, and the caller asserts afterwards.
        for (int i = 0; i < 50 && !File.Exists(path); i++) Thread.Sleep(100);
    }

    [Fact]
    public void MissingArgumentsPrintUsage()
    {
        // Only two of the four required arguments are given.
        string output = RunUpdater(root, Target, Update);
        Assert.Contains("Usage: updater <targetDir> <updateFilesDir> <launchProg> <lockFile>", output);
    }

    [Fact]
    public void FullUpdateClearsTargetCopiesUpdateButNotTheUpdatersFolderAndStartsProgram()
    {
        MakeFolders(withUpdateInfo: false);
        // Runs from inside the updater folder, which is where st.txt and the running updater copy
        // are checked.
        RunUpdater(UpdaterDir, Target, Update, Launch, Lock);

        Assert.False(File.Exists(Path.Combine(Target, "old.dll")));
        Assert.False(Directory.Exists(Path.Combine(Target, "Fonts")));
        Assert.Equal("user settings", File.ReadAllText(Path.Combine(Target, "cfg.xml")));
        Assert.True(File.Exists(Path.Combine(Target, "project.sld")));
        Assert.True(Directory.Exists(Path.Combine(Target, "Log")));
        Assert.True(Directory.Exists(Path.Combine(Target, "LostData")));
        Assert.True(File.Exists(Path.Combine(UpdaterDir, "st.txt")));
        // The running updater is not replaced by the packaged copy from tmp_update/updater.
        Assert.Equal("running updater", File.ReadAllText(Path.Combine(UpdaterDir, "updater")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "new.dll")));
        Assert.True(File.Exists(Path.Combine(Target, "Assets", "a.svg")));
        // packaged.cfg is not copied into the target, and tmp_update is removed afterwards.
        Assert.False(File.Exists(Path.Combine(Target, "packaged.cfg")));
        Assert.False(Directory.Exists(Update));
        WaitForFile(Path.Combine(Target, "started.txt"));
        Assert.True(File.Exists(Path.Combine(Target, "started.txt")));
    }

    [Fact]
    public void UpdateInfoKeepsEveryOldFile()
    {
        MakeFolders(withUpdateInfo: true);
        RunUpdater(UpdaterDir, Target, Update, Launch, Lock);

        Assert.Equal("old", File.ReadAllText(Path.Combine(Target, "old.dll")));
        Assert.True(File.Exists(Path.Combine(Target, "Fonts", "old.ttf")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Target, "new.dll")));
        Assert.False(Directory.Exists(Update));
    }

    [Fact]
    public void RunningProgramInLockFileStopsTheUpdate()
    {
        MakeFolders(withUpdateInfo: false);
        // The lock file holds the test process's own ID, so it names a process that is certainly
        // running.
        File.WriteAllText(Lock, Environment.ProcessId.ToString());
        var watch = Stopwatch.StartNew();
        string output = RunUpdater(UpdaterDir, Target, Update, Launch, Lock);

        // The updater is expected to keep trying for more than 6 s before it gives up and reports
        // that the app is running, leaving both folders untouched.
        Assert.True(watch.Elapsed > TimeSpan.FromSeconds(6));
        Assert.Contains("Приложение уже запущено", output);
        Assert.True(File.Exists(Path.Combine(Target, "old.dll")));
        Assert.True(Directory.Exists(Update));
    }
}
