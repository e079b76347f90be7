/*
 * Start runs dotnet on the named dll in the test output folder with standard output redirected. It
 * passes each argument through ArgumentList, so no quoting is needed, and sets KSEF_API_URL only
 * when a URL is given. Client runs KsefClient to the end and returns its exit code and all of its
 * output.
 */
using System.Diagnostics;

namespace KsefClient.Tests;

// Starts a built program of this solution (copied beside the tests) as a user would: dotnet <name>.dll <args>.
static class KsefRun
{
    public static Process Start(string assembly, IEnumerable<string> args, string? apiUrl = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        if (apiUrl != null)
            start.Environment["KSEF_API_URL"] = apiUrl;
        return Process.Start(start)!;
    }

    public static (int ExitCode, string Output) Client(string? apiUrl, params string[] args)
    {
        using Process process = Start("KsefClient", args, apiUrl);
        // Reading all of the output before WaitForExit keeps a full output pipe from blocking the
        // child, which would otherwise never exit.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
