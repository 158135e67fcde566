/*
 * Hosts the locally served web interface in a WebView2 window. On first show it starts the server
 * supervisor, creates a WebView2 environment in the configured data folder and navigates to the
 * visible URL, while a status panel with logo, message and an external-browser button covers the
 * window. Any startup failure replaces the message with the error and offers the external browser
 * instead. In automatic-test mode the first loaded page is checked by title, activation window and
 * a simulated spreadsheet download, the outcome is stored in PruebaAutomaticaExitosa, and the
 * window then closes itself. Every close goes through CerrarSinConfirmacionAsync, which stops the
 * supervisor before the form may close.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MeldeRel.DesktopHost;

internal sealed class VentanaPrincipal : Form
{
    private readonly ConfiguracionHost _configuracion;
    private readonly ServidorSupervisor _supervisor;
    private readonly bool _pruebaAutomatica;
    private readonly WebView2 _navegador;
    private readonly Panel _panelEstado;
    private readonly PictureBox _logoEstado;
    private readonly Label _textoEstado;
    private readonly Button _botonNavegadorExterno;
    /// <summary>
    /// Created only in test mode. The download's StateChanged handler completes it and the
    /// navigation handler awaits it; continuations run asynchronously, so the awaiting code does
    /// not run inside the WebView2 event.
    /// </summary>
    private readonly TaskCompletionSource<bool>? _resultadoDescargaPrueba;
    /// <summary>
    /// Set just before the final Close, so that ConfirmarCierreAsync lets this close through
    /// instead of cancelling it.
    /// </summary>
    private bool _cierreAutorizado;
    /// <summary>
    /// True from the start of shutdown; it blocks a second shutdown and cancels further close
    /// requests meanwhile.
    /// </summary>
    private bool _cerrando;
    /// <summary>
    /// Set on the first successful navigation; from then on, failed navigations leave the page as
    /// it is instead of showing the error panel.
    /// </summary>
    private bool _interfazCargada;

    public bool PruebaAutomaticaExitosa { get; private set; }

    public VentanaPrincipal(
        ConfiguracionHost configuracion,
        ServidorSupervisor supervisor,
        bool pruebaAutomatica)
    {
        _configuracion = configuracion;
        _supervisor = supervisor;
        _pruebaAutomatica = pruebaAutomatica;
        _resultadoDescargaPrueba = pruebaAutomatica
            ? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
            : null;

        Text = "EvririaGestión Desktop";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        // These values give the restored size; the window itself opens maximized.
        Width = 1366;
        Height = 820;
        MinimumSize = new Size(1024, 700);
        BackColor = Color.FromArgb(241, 245, 249);

        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
            ?? SystemIcons.Application;

        _navegador = new WebView2 { Dock = DockStyle.Fill, Visible = false };

        _logoEstado = new PictureBox
        {
            Width = 700,
            Height = 380,
            SizeMode = PictureBoxSizeMode.Zoom,
            Anchor = AnchorStyles.None,
            Margin = new Padding(0, 0, 0, 16)
        };
        string rutaLogo = Path.Combine(
            _configuracion.RaizProyecto,
            "static",
            "logo-melderel-inicio.png");
        // Without the file the picture box stays empty and the panel shows only text.
        if (File.Exists(rutaLogo))
        {
            using Image logoOriginal = Image.FromFile(rutaLogo);
            // The copy lets the loaded image be disposed at once, releasing the file that
            // Image.FromFile keeps open.
            _logoEstado.Image = new Bitmap(logoOriginal);
        }

        _textoEstado = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            ForeColor = Color.FromArgb(51, 65, 85),
            Text = "Iniciando EvririaGestión…",
            Anchor = AnchorStyles.None
        };
        _botonNavegadorExterno = new Button
        {
            AutoSize = true,
            Text = "Abrir en el navegador",
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Visible = false,
            Anchor = AnchorStyles.None
        };
        _botonNavegadorExterno.Click += (_, _) => AbrirUrlExterna(_configuracion.UrlVisible);

        TableLayoutPanel contenidoEstado = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 3,
            Anchor = AnchorStyles.None
        };
        contenidoEstado.Controls.Add(_logoEstado, 0, 0);
        contenidoEstado.Controls.Add(_textoEstado, 0, 1);
        contenidoEstado.Controls.Add(_botonNavegadorExterno, 0, 2);

        _panelEstado = new Panel { Dock = DockStyle.Fill };
        _panelEstado.Controls.Add(contenidoEstado);
        _panelEstado.Resize += (_, _) =>
        {
            // Centers the content, clamped at 0. A 600-pixel panel with 700-pixel content gives
            // (600-700)/2 = -50, so Left becomes 0 and the content stays reachable from the edge.
            contenidoEstado.Left = Math.Max(
                0,
                (_panelEstado.ClientSize.Width - contenidoEstado.Width) / 2);
            contenidoEstado.Top = Math.Max(
                0,
                (_panelEstado.ClientSize.Height - contenidoEstado.Height) / 2);
        };

        // Both controls fill the form; only their Visible flags decide whether the status panel or
        // the page shows.
        Controls.Add(_navegador);
        Controls.Add(_panelEstado);

        // Startup runs on Shown, so the status panel is already on screen while the server and
        // WebView2 start.
        Shown += IniciarAsync;
        FormClosing += ConfirmarCierreAsync;
        FormClosed += (_, _) => _logoEstado.Image?.Dispose();
    }

    /// <summary>
    /// Async void event handler: exceptions cannot reach a caller, so every one is caught here and
    /// shown in the status panel.
    /// </summary>
    private async void IniciarAsync(object? sender, EventArgs e)
    {
        try
        {
            _textoEstado.Text = "Iniciando EvririaGestión…";
            // Awaited before WebView2 is created, so a server start failure skips browser setup
            // entirely.
            await _supervisor.IniciarAsync();

            _textoEstado.Text = "Iniciando EvririaGestión…";
            Directory.CreateDirectory(_configuracion.CarpetaWebView2);
            // A null browser folder uses the installed runtime. The user data folder is created
            // first so the environment can store its profile there.
            CoreWebView2Environment entorno = await CoreWebView2Environment.CreateAsync(
                null,
                _configuracion.CarpetaWebView2);
            await _navegador.EnsureCoreWebView2Async(entorno);
            ConfigurarWebView2();

            // The millisecond timestamp query gives each launch a distinct URL.
            string url = $"{_configuracion.UrlVisible}?inicio={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            _navegador.Source = new Uri(url);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MostrarError(
                "No se encontró Microsoft Edge WebView2 Runtime. " +
                "Podés continuar usando EvririaGestión en el navegador.");
        }
        catch (Exception exception)
        {
            MostrarError(exception.Message);
        }
    }

    private void ConfigurarWebView2()
    {
        // Runs only after EnsureCoreWebView2Async, once CoreWebView2 exists to receive these
        // settings and handlers.
        CoreWebView2Settings configuracion = _navegador.CoreWebView2.Settings;
        configuracion.AreDevToolsEnabled = false;
        configuracion.AreDefaultContextMenusEnabled = false;
        configuracion.IsStatusBarEnabled = false;
        configuracion.IsZoomControlEnabled = true;

        _navegador.CoreWebView2.NewWindowRequested += (_, evento) =>
        {
            // Marking the request handled stops WebView2 from opening its own popup window. Local
            // links load in this view; any other URL goes to the system browser.
            evento.Handled = true;
            if (EsUrlLocal(evento.Uri))
            {
                _navegador.CoreWebView2.Navigate(evento.Uri);
                return;
            }

            AbrirUrlExterna(evento.Uri);
        };
        _navegador.CoreWebView2.DownloadStarting += DescargaIniciada;
        _navegador.NavigationCompleted += NavegacionCompletadaAsync;
    }

    private void DescargaIniciada(object? sender, CoreWebView2DownloadStartingEventArgs evento)
    {
        // Outside test mode the download keeps WebView2's default handling.
        if (!_pruebaAutomatica || _resultadoDescargaPrueba is null)
        {
            return;
        }

        string rutaTemporal = Path.Combine(
            Path.GetTempPath(),
            $"melderel_webview_export_{Guid.NewGuid():N}.xlsx");
        // A GUID in N format makes the temp name unique per download.
        evento.ResultFilePath = rutaTemporal;

        CoreWebView2DownloadOperation operacion = evento.DownloadOperation;
        operacion.StateChanged += (_, _) =>
        {
            // Any state other than InProgress is final: Completed with a non-empty file counts as
            // success, and an interruption counts as failure.
            if (operacion.State == CoreWebView2DownloadState.InProgress)
            {
                return;
            }

            bool exitoso = operacion.State == CoreWebView2DownloadState.Completed &&
                           File.Exists(rutaTemporal) &&
                           new FileInfo(rutaTemporal).Length > 0;
            try
            {
                // The file serves only as proof of the download, so it is removed. A missing file
                // raises no error, and an IOException is ignored.
                File.Delete(rutaTemporal);
            }
            catch (IOException)
            {
            }

            // TrySetResult keeps the first outcome if more downloads finish later.
            _resultadoDescargaPrueba.TrySetResult(exitoso);
        };
    }

    private async void NavegacionCompletadaAsync(
        object? sender,
        CoreWebView2NavigationCompletedEventArgs evento)
    {
        if (!evento.IsSuccess)
        {
            if (_interfazCargada)
            {
                return;
            }

            MostrarError(
                "No fue posible mostrar EvririaGestión dentro de la ventana.");
            return;
        }

        _interfazCargada = true;
        _panelEstado.Visible = false;
        _navegador.Visible = true;

        // The test checks run once: outside test mode, or after a passed check, later navigations
        // stop here.
        if (!_pruebaAutomatica || PruebaAutomaticaExitosa)
        {
            return;
        }

        try
        {
            // ExecuteScriptAsync returns the value JSON-encoded, so the title comes back in
            // quotes; Contains still matches inside them.
            string titulo = await _navegador.CoreWebView2.ExecuteScriptAsync(
                "document.title");
            PruebaAutomaticaExitosa = titulo.Contains(
                "EvririaGestión",
                StringComparison.OrdinalIgnoreCase);
            bool activacionVisible = false;
            if (PruebaAutomaticaExitosa)
            {
                // Polls up to 20 times at 250 ms, about 5 seconds. If the element is absent, the
                // optional chain yields undefined and its negation gives true, so that case also
                // counts as visible.
                for (int intento = 0; intento < 20; intento++)
                {
                    string estadoRaw = await _navegador.CoreWebView2.ExecuteScriptAsync(
                        "!document.getElementById('ventanaActivacionLicencia')?.classList.contains('hidden')");
                    activacionVisible = estadoRaw.Equals("true", StringComparison.OrdinalIgnoreCase);
                    if (activacionVisible) break;
                    await Task.Delay(250);
                }
            }

            // When the activation window shows, the download is skipped and the title result
            // stands as the test result.
            bool aplicacionOperativa = PruebaAutomaticaExitosa && !activacionVisible;

            // Solo simular la descarga cuando la interfaz está operativa.
            if (aplicacionOperativa && _resultadoDescargaPrueba is not null)
            {
                await _navegador.CoreWebView2.ExecuteScriptAsync(
                    "descargarIntercambio('exportar', 'xlsx')");
                // After 20 seconds without a download result, WaitAsync throws TimeoutException,
                // which the catch turns into failure.
                PruebaAutomaticaExitosa = await _resultadoDescargaPrueba.Task
                    .WaitAsync(TimeSpan.FromSeconds(20));
            }
        }
        catch
        {
            PruebaAutomaticaExitosa = false;
        }

        // In test mode the window closes after the first loaded page whatever the result, without
        // the confirmation dialog.
        await Task.Delay(500);
        await CerrarSinConfirmacionAsync();
    }

    private async void ConfirmarCierreAsync(object? sender, FormClosingEventArgs evento)
    {
        if (_cierreAutorizado)
        {
            return;
        }

        // Cancel must be set before the first await, because the form reads it as soon as the
        // handler returns there; the dialog itself is synchronous.
        evento.Cancel = true;
        if (_cerrando)
        {
            return;
        }

        // Button2 makes No the default answer.
        DialogResult resultado = MessageBox.Show(
            "¿Querés cerrar EvririaGestión?\n\n" +
            "El servidor local y las copias automáticas también se detendrán.",
            "Cerrar EvririaGestión",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (resultado != DialogResult.Yes)
        {
            return;
        }

        await CerrarSinConfirmacionAsync();
    }

    private async Task CerrarSinConfirmacionAsync()
    {
        if (_cerrando)
        {
            return;
        }

        _cerrando = true;
        _navegador.Visible = false;
        _panelEstado.Visible = true;
        _textoEstado.Text = "Cerrando EvririaGestión de forma segura…";
        _botonNavegadorExterno.Visible = false;
        try
        {
            await _supervisor.DetenerAsync();
        }
        finally
        {
            // The finally closes the window even if stopping the server throws; that exception
            // still propagates to the caller.
            _cierreAutorizado = true;
            // BeginInvoke queues Close to run after the current handler returns. The resulting
            // FormClosing sees _cierreAutorizado and lets the close through.
            BeginInvoke(new Action(Close));
        }
    }

    /// <summary>
    /// Shows the message in red over the page and offers the external browser; used for startup and
    /// first-navigation failures.
    /// </summary>
    private void MostrarError(string mensaje)
    {
        _navegador.Visible = false;
        _panelEstado.Visible = true;
        _textoEstado.Text = mensaje;
        _textoEstado.ForeColor = Color.FromArgb(185, 28, 28);
        _botonNavegadorExterno.Visible = true;
    }

    private bool EsUrlLocal(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
            (uri.Host.Equals(_configuracion.HostVisible, StringComparison.OrdinalIgnoreCase) ||
             uri.Host.Equals(_configuracion.HostServidor, StringComparison.OrdinalIgnoreCase)) &&
            uri.Port == _configuracion.Puerto;
    }

    private static void AbrirUrlExterna(string url)
    {
        try
        {
            // UseShellExecute opens the URL in the default browser; launch errors are swallowed
            // and the window stays open. Mono's shell execute never reaches xdg-open for a URL, so
            // outside Windows xdg-open is called directly.
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", $"\"{url}\"")
                : new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
