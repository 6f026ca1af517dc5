/*
 * Tests the update flow on Unix-like systems with packages built here as zips, whose program is a
 * shell script that records how it was started in a marker file. UpdateService checks the server's
 * manifest, verifies the download's SHA-256, extracts it and starts the packaged program with
 * --update, the current executable path and process id. UpdateBootstrap handles that mode: it
 * waits for the old process, leaves the running program's files in the target's folder, as the
 * test checks, and starts the target.
 */
using System.Diagnostics;
using System.IO.Compression;
using SmartClassroom.Teacher.Services;

namespace SmartClassroom.Teacher.Tests;

// One class, so that its tests run one after another and never share the staging folder at once.
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class UpdateTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temp folder for packages and
    /// markers.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    // A package whose program, named as the running exe, is a script that writes how it was started.
    private string MakePackage(string marker)
    {
        var packagePath = Path.Combine(_folder, "teacher.zip");
        using var zip = ZipFile.Open(packagePath, ZipArchiveMode.Create);
        // The entry is named after the running executable, and the program started after
        // extraction is this script.
        var program = zip.CreateEntry(Path.GetFileName(Environment.ProcessPath!));
        // Zip external attributes hold the Unix mode in their high 16 bits; octal 755 shifted
        // there lets extraction mark the script executable.
        program.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
        using (var writer = new StreamWriter(program.Open()))
        {
            // $0 is the script's own path and $* its arguments, so the marker holds the path
            // followed by the arguments, separated by spaces.
            writer.Write($"#!/bin/sh\necho \"$0 $*\" > '{marker}'\n");
        }
        using (var writer = new StreamWriter(zip.CreateEntry("readme.txt").Open()))
        {
            writer.Write("新版本");
        }
        return packagePath;
    }

    private sealed class ProgressRecorder : IProgress<int>
    {
        public List<int> Values { get; } = [];

        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task Check_GivesOnlyANewerVersion()
    {
        // Only the check runs here and nothing is launched, so this marker is never written.
        var package = $"--Update:Package={MakePackage(Path.Combine(_folder, "unused"))}";
        // 0.4.0 is offered as newer; the server offering 0.3.1 and the one with no package
        // configured must both make the check return null.
        await using (var newer = await StubServer.StartAsync(package, "--Update:Version=0.4.0", "--Update:Force=true"))
        {
            var manifest = await new UpdateService($"{newer.Url}/api/v1").CheckAsync();
            Assert.Equal(("0.4.0", true), (manifest!.Version, manifest.Force));
        }
        await using (var same = await StubServer.StartAsync(package, "--Update:Version=0.3.1"))
        {
            Assert.Null(await new UpdateService($"{same.Url}/api/v1").CheckAsync());
        }
        await using var none = await StubServer.StartAsync();
        Assert.Null(await new UpdateService($"{none.Url}/api/v1").CheckAsync());
    }

    [Fact]
    public async Task Download_WithAWrongHashStartsNothing_ElseReachesAHundredAndStartsTheStagedProgram()
    {
        var marker = Path.Combine(_folder, "started.txt");
        await using var server = await StubServer.StartAsync($"--Update:Package={MakePackage(marker)}", "--Update:Version=0.4.0");
        var service = new UpdateService($"{server.Url}/api/v1");
        var manifest = (await service.CheckAsync())!;
        var sha256 = manifest.Sha256;
        // A different hash of the same length must make verification fail before anything is
        // started, which the missing marker confirms.
        manifest.Sha256 = new string('0', 64);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadAndLaunchInstallerAsync(manifest, new ProgressRecorder(), CancellationToken.None));
        Assert.Contains("校验失败", error.Message);
        Assert.False(File.Exists(marker));

        manifest.Sha256 = sha256;
        var progress = new ProgressRecorder();
        await service.DownloadAndLaunchInstallerAsync(manifest, progress, CancellationToken.None);
        Assert.Equal(100, progress.Values.Last());
        // Element 0 is the path of the staged program; the rest are the arguments it was given.
        var started = (await StubServer.WaitForFileAsync(marker)).Split(' ');
        Assert.Equal(["--update", Environment.ProcessPath!, Environment.ProcessId.ToString()], started[1..]);
        // readme.txt beside the started program shows that the whole package was extracted into
        // that staging folder.
        Assert.Equal("新版本", File.ReadAllText(Path.Combine(Path.GetDirectoryName(started[0])!, "readme.txt")));
    }

    [Fact]
    public async Task UpdateMode_WaitsForTheOldClient_CopiesItsFolder_AndStartsTheTarget()
    {
        var marker = Path.Combine(_folder, "started.txt");
        var targetExe = Path.Combine(_folder, "teacher-client");
        File.WriteAllText(targetExe, $"#!/bin/sh\necho started > '{marker}'\n");
        File.SetUnixFileMode(targetExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A short sleep process plays the old client; HasExited being true after
        // ApplyAndRestartAsync returns shows the call waited for it.
        using var oldClient = Process.Start("sleep", "1");
        // Same shape as the arguments the staged program received in the download test: the mode
        // flag, the target executable, then the old process id.
        string[] args = ["--update", targetExe, oldClient.Id.ToString()];
        Assert.True(UpdateBootstrap.IsUpdateMode(args));

        await UpdateBootstrap.ApplyAndRestartAsync(args);

        Assert.True(oldClient.HasExited);
        Assert.True(File.Exists(Path.Combine(_folder, "SmartClassroom.Teacher.Tests.dll")));
        Assert.Equal("started", await StubServer.WaitForFileAsync(marker));
    }
}
