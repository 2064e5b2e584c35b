using System.Diagnostics;
using System.Net.Sockets;
using FabricMultiChat.Launcher;

namespace FabricMultiChatLauncher.Tests;

/// <summary>Starts the stand-in server from stubs/ for the tests that download, unless it already runs.</summary>
public sealed class StandInServer : IDisposable
{
    /// <summary>
    /// Null when a server was already reachable, so Dispose leaves that server running.
    /// </summary>
    readonly Process? process;

    public StandInServer()
    {
        if (Reachable()) return;
        // Walks up from the test binaries until a folder holding stubs/www is found, throwing at
        // the filesystem root.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "www"))) root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("stubs/www");
        var start = new ProcessStartInfo("python3") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { "-m", "http.server", "47321", "--bind", "127.0.0.1", "--directory", Path.Combine(root, "stubs", "www") }) start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        // The request log is drained so that the server never blocks on a full pipe.
        process.ErrorDataReceived += (_, _) => { }; process.BeginErrorReadLine();
        process.OutputDataReceived += (_, _) => { }; process.BeginOutputReadLine();
        // Tests may only run once the port accepts connections; this waits for that, up to 15
        // seconds.
        for (var wait = Stopwatch.StartNew(); !Reachable(); Thread.Sleep(100))
            if (wait.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException("The stand-in server did not start.");
    }

    static bool Reachable()
    {
        try { using var client = new TcpClient(); client.Connect("127.0.0.1", 47321); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Each call gives a new folder under the temp directory, so tests never share files.
    /// </summary>
    public static Storage NewStorage() => new(Path.Combine(Path.GetTempPath(), "fmc-tests", Guid.NewGuid().ToString("N")));

    public void Dispose() { process?.Kill(); process?.Dispose(); }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<StandInServer>;
