using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace ClipCanvas.Services;

public enum InstanceStartResult
{
    /// <summary>This process is the running instance.</summary>
    Primary,

    /// <summary>Another instance runs and was asked to show itself.</summary>
    Activated,

    /// <summary>Another instance holds the key but did not answer.</summary>
    Failed,
}

/// <summary>
/// One process per key: the first holds an exclusive lock file and serves a named pipe; later launches
/// ask it over the pipe to show itself and exit.
/// </summary>
public sealed class SingleInstanceGuard(string key) : IDisposable
{
    private const string ActivateRequest = "activate";
    private const string Acknowledgement = "ok";
    private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(5);

    // The key holds backslashes and '|', which pipe and file names do not allow; a hash also keeps the
    // Unix socket path short (16 of the 32 hash bytes are plenty to tell keys apart).
    private readonly string _name = "ClipCanvas-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 16);
    private FileStream? _lock;
    private CancellationTokenSource? _listening;
    private Task? _loop;

    public async Task<InstanceStartResult> StartAsync(string[] args)
    {
        // The lock is the source of truth: FileShare.None is a share-mode lock on Windows and flock on
        // Unix, and either goes away with the process, so a crashed instance never blocks a relaunch.
        // The file itself stays: deleting it would let two processes lock two different files.
        try
        {
            _lock = new FileStream(
                Path.Combine(Path.GetTempPath(), _name + ".lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            return InstanceStartResult.Primary;
        }
        catch (IOException)
        {
            // Taken by the running instance.
        }
        catch (UnauthorizedAccessException)
        {
            return InstanceStartResult.Failed;
        }

        // The arguments are not forwarded: a second launch only asks for the window.
        try
        {
            await using var client = new NamedPipeClientStream(".", _name, PipeDirection.InOut, PipeOptions.Asynchronous);
            // The primary may still be starting and not listening yet, so the connect waits a while.
            await client.ConnectAsync((int)WaitLimit.TotalMilliseconds);
            using var reader = new StreamReader(client, leaveOpen: true);
            await using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(ActivateRequest);
            var reply = await reader.ReadLineAsync().WaitAsync(WaitLimit);
            return reply == Acknowledgement ? InstanceStartResult.Activated : InstanceStartResult.Failed;
        }
        catch (Exception)
        {
            return InstanceStartResult.Failed;
        }
    }

    /// <summary>Serves activation requests from later launches on a background task.</summary>
    public void Listen(Action activate)
    {
        _listening = new CancellationTokenSource();
        var token = _listening.Token;
        _loop = Task.Run(() => ServeAsync(activate, token));
    }

    /// <summary>Stops serving and releases the lock, so the next launch becomes the primary.</summary>
    public void StopListening()
    {
        Interlocked.Exchange(ref _listening, null)?.Cancel();
        // The pipe is closed before the lock goes, so a relaunch never finds this process's pipe.
        try
        {
            Interlocked.Exchange(ref _loop, null)?.Wait(WaitLimit);
        }
        catch (AggregateException)
        {
            // The loop ends on cancellation; anything else was already logged.
        }

        Interlocked.Exchange(ref _lock, null)?.Dispose();
    }

    public void Dispose() => StopListening();

    private async Task ServeAsync(Action activate, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    _name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token);

                // A client that connects and never writes must not block later launches.
                using var request = CancellationTokenSource.CreateLinkedTokenSource(token);
                request.CancelAfter(WaitLimit);
                using var reader = new StreamReader(server, leaveOpen: true);
                await using var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
                if (await reader.ReadLineAsync(request.Token) == ActivateRequest)
                {
                    activate();
                    await writer.WriteLineAsync(Acknowledgement.AsMemory(), request.Token);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.ForContext("SourceContext", "SingleInstance").Warning(ex, "Serving a second launch failed");
                // A short pause, so a pipe that keeps failing does not spin.
                await Task.Delay(200, CancellationToken.None);
            }
        }
    }
}
