// Stand-in for the WinForms control of the Microsoft.Web.WebView2 package (stubs/WebView2): it
// runs Debian's headless Chromium, shows the page as a screenshot and passes left clicks to it.
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Process? _chromium;

    public WebView2() => BackgroundImageLayout = ImageLayout.None;

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Uri Source
    {
        set => CoreWebView2.Navigate(value.AbsoluteUri);
    }

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        // Chromium writes the port it chose and the browser's address here once it listens.
        string archivoPuerto = Path.Combine(environment.CarpetaDatos, "DevToolsActivePort");
        File.Delete(archivoPuerto);
        // Chromium refuses its sandbox as root, and this closed network its background traffic.
        _chromium = Process.Start(new ProcessStartInfo(
            environment.RutaNavegador,
            $"--user-data-dir=\"{environment.CarpetaDatos}\" --remote-debugging-port=0 --headless " +
            "--no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update " +
            "--disable-sync about:blank")
        { UseShellExecute = false })!;
        string[] lineas = [];
        Stopwatch reloj = Stopwatch.StartNew();
        while (lineas.Length < 2)
        {
            if (_chromium.HasExited || reloj.Elapsed > TimeSpan.FromSeconds(30))
            {
                throw new InvalidOperationException("Chromium no abrió su puerto de depuración.");
            }

            await Task.Delay(100);
            lineas = File.Exists(archivoPuerto) ? File.ReadAllLines(archivoPuerto) : [];
        }

        // Events go to the window's UI thread, as the real control's do; this control may still be
        // hidden, without a handle of its own to invoke on.
        SynchronizationContext hiloVentana = SynchronizationContext.Current!;
        CoreWebView2 nucleo = new(accion => hiloVentana.Post(_ => accion(), null));
        nucleo.NavegacionCompletada += (_, evento) =>
        {
            NavigationCompleted?.Invoke(this, evento);
            _ = MostrarPaginaAsync();
        };
        await nucleo.ConectarAsync(new Uri($"ws://127.0.0.1:{lineas[0]}{lineas[1]}"));
        CoreWebView2 = nucleo;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        _ = MostrarPaginaAsync();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left && CoreWebView2 is not null)
        {
            _ = HacerClicAsync(e.X, e.Y);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _chromium is { HasExited: false })
        {
            _chromium.Kill();
        }

        base.Dispose(disposing);
    }

    private async Task HacerClicAsync(int x, int y)
    {
        foreach (string tipo in new[] { "mousePressed", "mouseReleased" })
        {
            await CoreWebView2.EnviarAsync(
                "Input.dispatchMouseEvent",
                new { type = tipo, x, y, button = "left", clickCount = 1 });
        }

        await MostrarPaginaAsync();
    }

    // The page, rendered at the control's size, is the control's background.
    private async Task MostrarPaginaAsync()
    {
        if (CoreWebView2 is null || Width == 0 || Height == 0)
        {
            return;
        }

        await CoreWebView2.EnviarAsync(
            "Emulation.setDeviceMetricsOverride",
            new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false });
        var captura = await CoreWebView2.EnviarAsync("Page.captureScreenshot", new { format = "png" });
        Image? anterior = BackgroundImage;
        BackgroundImage = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)captura["data"]!)));
        anterior?.Dispose();
    }
}
