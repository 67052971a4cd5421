using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Input;
using ZenbeTra.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenbeTra.Tests;

internal sealed class TempDirectory : IDisposable
{
    public TempDirectory() => Directory.CreateDirectory(Path);
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenbetra-tests-" + Guid.NewGuid().ToString("N"));
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Only IOException is swallowed, so a file still held open does not fail the test. Any other
    /// exception still propagates.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

internal sealed class MemoryLogger : IAppLogger
{
    public List<string> Errors { get; } = [];
    public void Info(string message) { }
    public void Error(string message, Exception? exception = null) => Errors.Add(message);
    public string GetCurrentLogPath() => "";
    public IReadOnlyList<string> GetRecentErrors() => Errors;
}

internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

internal sealed class EnvironmentScope : IDisposable
{
    private readonly string _name;
    private readonly string? _previous;

    public EnvironmentScope(string name, string value)
    {
        _name = name;
        _previous = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// A previous value of null removes the variable again rather than leaving it set to an empty
    /// string.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable(_name, _previous);
}

internal static class Commands
{
    public static async Task RunAsync(ICommand command)
    {
        command.Execute(null);
        // Waits until the command reports it can run again. This assumes CanExecute is false while
        // work is in progress. The wait is 600 polls of 50 ms, about 30 s. After that it returns
        // quietly even if the command is still busy.
        for (var waited = 0; !command.CanExecute(null) && waited < 600; waited++) await Task.Delay(50);
    }
}

/// <summary>Runs a stub server of stubs/ in this process on a free 127.0.0.1 port.</summary>
internal static class StubServer
{
    public static Uri Start(string assemblyName, string scheme, params string[] settings)
    {
        var address = new Uri($"{scheme}://127.0.0.1:{FreePort()}/");
        var entryPoint = Assembly.Load(assemblyName).EntryPoint!;
        string[] args = ["--urls", address.ToString().TrimEnd('/'), "--Logging:LogLevel:Default=Warning", .. settings];
        // The entry point blocks while the server runs, so it gets its own thread. The thread is a
        // background thread so it cannot keep the test process alive.
        new Thread(() => entryPoint.Invoke(null, [args])) { IsBackground = true }.Start();
        // A successful TCP connect means the server is listening. After 300 retries 100 ms apart
        // (about 30 s), the SocketException is no longer caught and escapes.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, address.Port);
                return address;
            }
            catch (SocketException) when (attempt < 300) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// The port is free only when this method returns. Another process could bind it before the
    /// stub server does.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
