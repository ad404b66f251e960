using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SlateBrowser;

/// <summary>One Slate per user and data folder: a later start hands its arguments to the running one.</summary>
public sealed class SingleInstance : IDisposable
{
    static readonly string Name = "Slate-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        Environment.UserName + "|" + Environment.GetEnvironmentVariable("SLATE_DATA_DIR"))))[..24];
    readonly CancellationTokenSource stop = new();
    Mutex? mutex;

    /// <summary>True for the first instance; false after handing args to the instance already running.</summary>
    public bool Acquire(string[] args)
    {
        mutex = new Mutex(false, "Local\\" + Name);
        bool first;
        try { first = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { first = true; }
        if (first) return true;
        mutex.Dispose(); mutex = null;
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(5000);
            pipe.Write(JsonSerializer.SerializeToUtf8Bytes(args));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException) { }
        return false;
    }

    /// <summary>Receives the arguments of later starts until disposed.</summary>
    public async Task ListenAsync(Action<string[]> received)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(stop.Token);
                using var buffer = new MemoryStream();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await server.CopyToAsync(buffer, timeout.Token);
                if (buffer.Length < 65536 && JsonSerializer.Deserialize<string[]>(buffer.ToArray()) is { } args) received(args);
            }
            catch (Exception ex) when (ex is IOException or JsonException or OperationCanceledException) { }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        if (mutex is null) return;
        mutex.ReleaseMutex(); mutex.Dispose(); mutex = null;
    }
}
