/*
 * Starts the stub on port 0 so the operating system picks a free port, then learns the real
 * address from ASP.NET Core's "Now listening on:" log line. It waits up to 30 seconds for that
 * line and appends "/api/" to form the client's base URL. The stub writes its public key to
 * KeyPemFile, which the tests hand to the client. Dispose kills the process and deletes that file.
 */
using System.Diagnostics;

namespace KsefClient.Tests;

// Runs stubs/KsefStub on a free loopback port for the tests of one class.
public sealed class KsefStubFixture : IDisposable
{
    public const string Nip = "1111111111";
    public const string Token = "SECRET";

    readonly Process stub;

    public string KeyPemFile { get; } = Path.GetTempFileName();
    public string ApiUrl { get; }

    public KsefStubFixture()
    {
        var listening = new TaskCompletionSource<string>();
        stub = KsefRun.Start("KsefStub", ["--urls", "http://127.0.0.1:0", "--nip", Nip, "--token", Token, "--public-key", KeyPemFile]);
        stub.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Contains("Now listening on: ") == true)
                listening.TrySetResult(e.Data.Split("Now listening on: ")[1].Trim());
        };
        // OutputDataReceived is raised only after asynchronous reading has been started.
        stub.BeginOutputReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30)))
            throw new TimeoutException("KsefStub did not start");
        ApiUrl = listening.Task.Result + "/api/";
    }

    public void Dispose()
    {
        stub.Kill();
        stub.Dispose();
        File.Delete(KeyPemFile);
    }
}
