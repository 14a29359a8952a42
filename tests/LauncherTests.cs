/*
 * Runs the built launcher as a separate dotnet process in an isolated temp folder and checks its
 * output, error text and exit code. Run stages the launcher files and an optional script, sets
 * PATH and returns the started process with stdin closed; each test reads one stream, then waits
 * for exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class LauncherTests
{
    private static Process Run(string script, string path, params string[] arguments)
    {
        // Each call gets a new folder, so a script written for one test is never seen by another.
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Launcher.dll"), Path.Combine(folder, "Launcher.dll"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Launcher.runtimeconfig.json"), Path.Combine(folder, "Launcher.runtimeconfig.json"));
        // Null leaves the script absent for the missing-script case.
        if (script != null)
        {
            File.WriteAllText(Path.Combine(folder, "Start-Agent-Obvotec.ps1"), script);
        }

        ProcessStartInfo startInfo = new ProcessStartInfo("dotnet");
        startInfo.WorkingDirectory = folder;
        startInfo.ArgumentList.Add("Launcher.dll");
        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // PATH is replaced, not extended, so the caller decides which executables the launcher can
        // find.
        startInfo.Environment["PATH"] = path;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        Process process = Process.Start(startInfo);
        // Closing stdin means the child reaches end of input instead of waiting on an open pipe.
        process.StandardInput.Close();
        return process;
    }

    [Fact]
    public void HandsOnArgumentsUnchangedAndReturnsExitCode()
    {
        // The script prints each argument in brackets and exits 3. The arguments cover a space, an
        // empty string, an escaped quote, a trailing backslash and a leading double backslash.
        Process process = Run("foreach ($argument in $args) { \"[$argument]\" }\nexit 3",
            Environment.GetEnvironmentVariable("PATH"),
            "two words", "", "a\\\"b", "C:\\dir\\", "\\\\server\\share");
        // Reading to the end before waiting avoids blocking if the child fills the pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Equal("[two words]\n[]\n[a\\\"b]\n[C:\\dir\\]\n[\\\\server\\share]\n", output);
        Assert.Equal(3, process.ExitCode);
    }

    [Fact]
    public void MissingScriptIsReported()
    {
        Process process = Run(null, Environment.GetEnvironmentVariable("PATH"));
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("Start-Agent-Obvotec.ps1 skal ligge i samme mappe som denne startfil.", error);
        Assert.Equal(1, process.ExitCode);
    }

    [Fact]
    public void PowerShellThatCannotStartIsReported()
    {
        // With only the temp folder on PATH, the launcher is expected to report that PowerShell
        // could not start.
        Process process = Run("exit 0", Path.GetTempPath());
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("PowerShell kunne ikke startes. ", error);
        Assert.Equal(1, process.ExitCode);
    }
}
