// Stand-in for the Core types of the Microsoft.Web.WebView2 package (stubs/WebView2): only what
// src/VentanaPrincipal.cs uses, over Debian's headless Chromium and its DevTools protocol.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core;

public sealed class WebView2RuntimeNotFoundException(string message) : Exception(message);

public sealed class CoreWebView2Environment(string rutaNavegador, string carpetaDatos)
{
    internal string RutaNavegador => rutaNavegador;
    internal string CarpetaDatos => carpetaDatos;

    // Looks where the real runtime looks for its browser, then in Debian's /usr/bin.
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
    {
        string ruta = Path.Combine(
            browserExecutableFolder
                ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER")
                ?? "/usr/bin",
            "chromium");
        return File.Exists(ruta)
            ? Task.FromResult(new CoreWebView2Environment(ruta, userDataFolder))
            : throw new WebView2RuntimeNotFoundException($"No se encontró {ruta}.");
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess => isSuccess;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri => uri;
    public bool Handled { get; set; }
}

public enum CoreWebView2DownloadState
{
    InProgress,
    Completed
}

// The stand-in server offers no download, so nothing raises these events.
#pragma warning disable CS0067
public sealed class CoreWebView2DownloadOperation
{
    public CoreWebView2DownloadState State { get; internal set; }
    public event EventHandler<object>? StateChanged;
}

public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public string ResultFilePath { get; set; } = "";
    public CoreWebView2DownloadOperation DownloadOperation { get; } = new();
}

public sealed class CoreWebView2(Action<Action> enHiloVentana)
{
    private readonly ClientWebSocket _socket = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _pendientes = new();
    private readonly SemaphoreSlim _envio = new(1, 1);
    private int _ultimoId;
    private string? _pagina;
    private string? _sesion;
    private bool _paginaInalcanzable;

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
#pragma warning restore CS0067
    internal event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavegacionCompletada;

    // Talks to the browser, not only to its page, so that each window the page asks for is
    // attached paused and closed before it loads: as the real handled NewWindowRequested, none opens.
    internal async Task ConectarAsync(Uri direccion)
    {
        await _socket.ConnectAsync(direccion, CancellationToken.None);
        _ = RecibirAsync();
        _pagina = (string?)(await EnviarAsync("Target.createTarget", new { url = "about:blank" }))["targetId"];
        _sesion = (string?)(await EnviarAsync("Target.attachToTarget", new { targetId = _pagina, flatten = true }))["sessionId"];
        await EnviarAsync("Page.enable", new { });
        await EnviarAsync("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true }, alNavegador: true);
    }

    public void Navigate(string uri) => _ = EnviarAsync("Page.navigate", new { url = uri });

    // The value as JSON text; undefined, or a script that throws, gives null.
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        JObject respuesta = await EnviarAsync(
            "Runtime.evaluate",
            new { expression = javaScript, returnByValue = true, userGesture = true });
        return respuesta["exceptionDetails"] is null && respuesta["result"]?["value"] is JToken valor
            ? valor.ToString(Formatting.None)
            : "null";
    }

    internal async Task<JObject> EnviarAsync(string metodo, object parametros, bool alNavegador = false)
    {
        int id = Interlocked.Increment(ref _ultimoId);
        TaskCompletionSource<JObject> respuesta = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendientes[id] = respuesta;
        JObject mensaje = new() { ["id"] = id, ["method"] = metodo, ["params"] = JObject.FromObject(parametros) };
        if (!alNavegador && _sesion is not null)
        {
            mensaje["sessionId"] = _sesion;
        }

        // ClientWebSocket takes one send at a time.
        await _envio.WaitAsync();
        try
        {
            byte[] texto = Encoding.UTF8.GetBytes(mensaje.ToString(Formatting.None));
            await _socket.SendAsync(new ArraySegment<byte>(texto), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _envio.Release();
        }

        return await respuesta.Task;
    }

    private async Task RecibirAsync()
    {
        byte[] bufer = new byte[1 << 16];
        try
        {
            while (true)
            {
                // A message can span several frames; a screenshot does.
                using MemoryStream mensaje = new();
                WebSocketReceiveResult parte;
                do
                {
                    parte = await _socket.ReceiveAsync(new ArraySegment<byte>(bufer), CancellationToken.None);
                    mensaje.Write(bufer, 0, parte.Count);
                }
                while (!parte.EndOfMessage);

                Atender(JObject.Parse(Encoding.UTF8.GetString(mensaje.ToArray())));
            }
        }
        finally
        {
            // Nothing answers once the browser is gone, so no caller is left waiting.
            foreach (TaskCompletionSource<JObject> pendiente in _pendientes.Values)
            {
                pendiente.TrySetCanceled();
            }
        }
    }

    private void Atender(JObject mensaje)
    {
        JToken? parametros = mensaje["params"];
        string? metodo = (string?)mensaje["method"];
        if (mensaje["id"] is JToken id && _pendientes.TryRemove((int)id, out var respuesta))
        {
            // An error answer gives an empty result.
            respuesta.TrySetResult(mensaje["result"] as JObject ?? []);
        }
        else if (metodo == "Target.attachedToTarget" &&
            parametros!["targetInfo"] is { } objetivo &&
            (string?)objetivo["type"] == "page" &&
            (string?)objetivo["targetId"] != _pagina)
        {
            _ = EnviarAsync("Target.closeTarget", new { targetId = (string?)objetivo["targetId"] }, alNavegador: true);
        }
        else if (metodo == "Page.frameNavigated" && parametros!["frame"]!["parentId"] is null)
        {
            _paginaInalcanzable = parametros["frame"]!["unreachableUrl"] is not null;
        }
        else if (metodo == "Page.loadEventFired")
        {
            CoreWebView2NavigationCompletedEventArgs completada = new(!_paginaInalcanzable);
            enHiloVentana(() => NavegacionCompletada?.Invoke(this, completada));
        }
        else if (metodo == "Page.windowOpen")
        {
            CoreWebView2NewWindowRequestedEventArgs pedida = new((string)parametros!["url"]!);
            enHiloVentana(() => NewWindowRequested?.Invoke(this, pedida));
        }
    }
}
