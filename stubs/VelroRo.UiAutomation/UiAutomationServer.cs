// Stand-in for the VelroRo.UiAutomation package, which no registry here serves: a small local
// HTTP harness that runs named actions on the UI thread and answers in JSON.
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace VelroRo.UiAutomation;

/// <summary>
/// Serves GET /&lt;action&gt;?arg=&lt;text&gt; on http://127.0.0.1:&lt;port&gt;/ when the app is started
/// with --automation-port &lt;port&gt; (or --automation-port=&lt;port&gt;).
/// </summary>
public sealed class UiAutomationServer : IDisposable
{
    private const string PortOption = "--automation-port";
    // Relaxed escaping keeps Czech text and <> readable in replies; they are never embedded in HTML.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly HttpListener _listener = new();
    private readonly IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly string _appName;
    private readonly string _version;
    private readonly Action<string> _log;

    private UiAutomationServer(IClassicDesktopStyleApplicationLifetime desktop, string appName, string version, Action<string> log)
    {
        _desktop = desktop;
        _appName = appName;
        _version = version;
        _log = log;
    }

    /// <summary>Named actions; the reply is the returned value as JSON. Read only on the UI thread.</summary>
    public Dictionary<string, Func<IClassicDesktopStyleApplicationLifetime, string?, object?>> Actions { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Starts the server when the port option is among the lifetime's arguments, else returns null.</summary>
    public static UiAutomationServer? StartIfEnabled(
        IClassicDesktopStyleApplicationLifetime desktop,
        string appName,
        string version,
        Action<string> log)
    {
        var value = FindPort(desktop.Args ?? []);
        if (value is null)
        {
            return null;
        }

        if (!int.TryParse(value, out var port) || port is < 1 or > 65535)
        {
            log($"automation off: {PortOption} needs a port number, got '{value}'");
            return null;
        }

        var server = new UiAutomationServer(desktop, appName, version, log);
        // Loopback only: the harness must never be reachable from another machine.
        server._listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        server._listener.Start();
        _ = Task.Run(server.LoopAsync);
        log($"automation listening on http://127.0.0.1:{port}/");
        return server;
    }

    public void Dispose() => _listener.Close();

    private static string? FindPort(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(PortOption, StringComparison.OrdinalIgnoreCase))
            {
                return i + 1 < args.Length ? args[i + 1] : string.Empty;
            }

            if (args[i].StartsWith(PortOption + "=", StringComparison.OrdinalIgnoreCase))
            {
                return args[i][(PortOption.Length + 1)..];
            }
        }

        return null;
    }

    private async Task LoopAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                // Dispose closed the listener.
                return;
            }

            await HandleAsync(context);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var url = context.Request.Url!;
        var name = Uri.UnescapeDataString(url.AbsolutePath.Trim('/'));
        // HttpUtility decodes the query as UTF-8, so non-ASCII text arrives intact.
        var arg = HttpUtility.ParseQueryString(url.Query)["arg"];

        int status;
        string json;
        try
        {
            // The dictionary is looked up on the UI thread too, where the app fills it.
            (status, var body) = await Dispatcher.UIThread.InvokeAsync<(int, object?)>(() =>
            {
                if (name.Length == 0)
                {
                    return (200, new { app = _appName, version = _version, actions = Actions.Keys.ToArray() });
                }

                return Actions.TryGetValue(name, out var action)
                    ? (200, action(_desktop, arg))
                    : (404, new { error = $"unknown action: {name}" });
            });
            json = JsonSerializer.Serialize(body, Json);
        }
        catch (ArgumentException ex)
        {
            (status, json) = (400, JsonSerializer.Serialize(new { error = ex.Message }, Json));
        }
        catch (Exception ex)
        {
            (status, json) = (500, JsonSerializer.Serialize(new { error = ex.Message }, Json));
        }

        _log($"{(name.Length == 0 ? "/" : name)}{(arg is null ? "" : " arg=" + arg)} -> {status}");
        try
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
        catch (Exception ex)
        {
            // A client that went away must not end the loop.
            _log($"automation reply failed: {ex.Message}");
            context.Response.Abort();
        }
    }
}
