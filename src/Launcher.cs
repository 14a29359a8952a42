/*
 * Runs a PowerShell script that must sit next to this executable, passing on each of the
 * launcher's arguments as its own quoted argument, and returns PowerShell's exit code. A missing
 * script or a failure to start PowerShell yields exit code 1. Every exit goes through Finish,
 * which waits for a key press after a non-zero result only when the launcher got no arguments and
 * its input was not redirected.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

internal static class Launcher
{
    private static int Main(string[] arguments)
    {
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string scriptPath = Path.Combine(baseDirectory, "Start-Agent-Obvotec.ps1");
        string powerShellPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            @"WindowsPowerShell\v1.0\powershell.exe"
        );
        // A key press is awaited only in this case, so callers that pass arguments or redirect
        // input are never blocked.
        bool openedInteractively = arguments.Length == 0 && !Console.IsInputRedirected;

        if (!File.Exists(scriptPath))
        {
            Console.Error.WriteLine("Start-Agent-Obvotec.ps1 skal ligge i samme mappe som denne startfil.");
            return Finish(1, openedInteractively);
        }

        StringBuilder argumentLine = new StringBuilder();
        argumentLine.Append("-NoLogo -NoProfile -ExecutionPolicy RemoteSigned -File ");
        argumentLine.Append(QuoteArgument(scriptPath));

        foreach (string argument in arguments)
        {
            argumentLine.Append(' ').Append(QuoteArgument(argument));
        }

        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(powerShellPath, argumentLine.ToString());
            // Without the shell, PowerShell runs in this console, so its output appears in the
            // same window.
            startInfo.UseShellExecute = false;

            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return Finish(process.ExitCode, openedInteractively);
            }
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Only a Win32Exception is handled here, which covers the case where powershell.exe
            // cannot be started; any other exception propagates.
            Console.Error.WriteLine("PowerShell kunne ikke startes. " + exception.Message);
            return Finish(1, openedInteractively);
        }
    }

    private static int Finish(int exitCode, bool openedInteractively)
    {
        if (exitCode != 0 && openedInteractively)
        {
            Console.Error.WriteLine("Tryk en tast for at lukke vinduet.");
            Console.ReadKey(true);
        }

        return exitCode;
    }

    /// <summary>
    /// Backslashes are held back until the next character shows whether they precede a quote, since
    /// only then must they be escaped.
    /// </summary>
    private static string QuoteArgument(string argument)
    {
        StringBuilder quoted = new StringBuilder();
        quoted.Append('"');

        int backslashCount = 0;
        foreach (char character in argument)
        {
            if (character == '\\')
            {
                backslashCount += 1;
                continue;
            }

            if (character == '"')
            {
                // A quote after n backslashes needs 2n+1 of them: n+1 here plus n below, so a\"b
                // becomes "a\\\"b".
                quoted.Append('\\', backslashCount + 1);
            }

            quoted.Append('\\', backslashCount).Append(character);
            backslashCount = 0;
        }

        // Trailing backslashes are doubled so the closing quote still ends the argument, so
        // C:\dir\ becomes "C:\dir\\".
        return quoted.Append('\\', backslashCount * 2).Append('"').ToString();
    }
}
