/*
 * Each test lays out an installed build and zip packages in a temporary folder, runs ZalmeRel.dll
 * from the test output under dotnet, and then checks its exit code, the install folder and the
 * "ok" flag in the JSON result file. The packaged Alletra.exe is a shell script that exits with a
 * chosen code, so each test decides whether the new build starts successfully.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace Alletra.Core.Tests;

/// <summary>Runs the built ZalmeRel on packages made here, whose Alletra.exe is a shell script.</summary>
public class UpdaterTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("zalmerel").FullName;
    string Install => Path.Combine(dir, "app");
    string Result => Path.Combine(dir, "result.json");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>A build folder whose Alletra.exe exits with <paramref name="exit"/>.</summary>
    void MakeBuild(string folder, string version, int exit)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "version.txt"), version);
        string exe = Path.Combine(folder, "Alletra.exe");
        File.WriteAllText(exe, $"#!/bin/sh\nexit {exit}\n");
        // Off Windows the script needs the user-execute bit or it could not be run.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    string MakePackage(string version, int exit)
    {
        string build = Path.Combine(dir, "build" + version), zip = build + ".zip";
        MakeBuild(build, version, exit);
        ZipFile.CreateFromDirectory(build, zip);
        return zip;
    }

    int Run(string package, params string[] more)
    {
        // DOTNET_HOST_PATH points at the dotnet host running the tests when it is set. Otherwise
        // dotnet is looked up on the path.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
        string[] args = [Path.Combine(AppContext.BaseDirectory, "ZalmeRel.dll"), "--install", Install, "--package", package,
            "--version", "2.0", "--result", Result, "--log", Path.Combine(dir, "log.txt"), .. more];
        // ArgumentList passes each argument whole, so paths with spaces need no quoting.
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        // The wait has no timeout, so a hung updater hangs the test.
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>
    /// Parse fails if the updater wrote no result file.
    /// </summary>
    bool ResultOk() => JsonDocument.Parse(File.ReadAllText(Result)).RootElement.GetProperty("ok").GetBoolean();

    [Fact]
    public void Installs_the_package_and_keeps_the_old_build()
    {
        MakeBuild(Install, "1.0", 0);

        // With --relaunch the new build's script runs and exits 0, so the update is kept.
        Assert.Equal(0, Run(MakePackage("2.0", 0), "--relaunch"));

        Assert.Equal("2.0", File.ReadAllText(Path.Combine(Install, "version.txt")));
        // The replaced build is moved beside the install folder, with ".old" added to its name.
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(Install + ".old", "version.txt")));
        Assert.True(ResultOk());
    }

    [Fact]
    public void A_new_build_that_fails_to_start_is_rolled_back()
    {
        MakeBuild(Install, "1.0", 0);

        // The new build exits with 3, so the updater returns 1 and restores version 1.0.
        Assert.Equal(1, Run(MakePackage("2.0", 3), "--relaunch"));

        Assert.Equal("1.0", File.ReadAllText(Path.Combine(Install, "version.txt")));
        Assert.False(ResultOk());
    }

    [Fact]
    public void A_missing_package_fails()
    {
        MakeBuild(Install, "1.0", 0);

        // There is no --relaunch and the package does not exist. The install must stay untouched.
        Assert.Equal(1, Run(Path.Combine(dir, "none.zip")));

        Assert.False(ResultOk());
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(Install, "version.txt")));
    }
}
