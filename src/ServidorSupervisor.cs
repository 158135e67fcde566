using System.Diagnostics;
using System.Net.Http;

namespace MeldeRel.DesktopHost;

internal sealed class ServidorSupervisor
{
    private readonly ConfiguracionHost _configuracion;
    private Process? _proceso;

    public ServidorSupervisor(ConfiguracionHost configuracion)
    {
        _configuracion = configuracion;
    }

    public async Task IniciarAsync()
    {
        // Host and port go last, so the settings are their one source for the server too.
        _proceso = Process.Start(new ProcessStartInfo(
            _configuracion.ComandoServidor,
            $"{_configuracion.ArgumentosServidor} {_configuracion.HostServidor} {_configuracion.Puerto}")
        {
            WorkingDirectory = _configuracion.RaizProyecto,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true
        })!;

        using HttpClient cliente = new() { Timeout = TimeSpan.FromSeconds(2) };
        Stopwatch reloj = Stopwatch.StartNew();
        while (reloj.Elapsed < TimeSpan.FromSeconds(30))
        {
            if (_proceso.HasExited)
            {
                throw new InvalidOperationException(
                    $"El servidor local terminó antes de responder (código {_proceso.ExitCode}).");
            }

            try
            {
                // Any answer, whatever its status, means that the server is listening.
                using HttpResponseMessage _ = await cliente.GetAsync(
                    $"http://{_configuracion.HostServidor}:{_configuracion.Puerto}/");
                return;
            }
            catch (Exception excepcion) when (excepcion is HttpRequestException or TaskCanceledException)
            {
                await Task.Delay(250);
            }
        }

        throw new TimeoutException("El servidor local no respondió en 30 segundos.");
    }

    public async Task DetenerAsync()
    {
        if (_proceso is not { HasExited: false } proceso)
        {
            return;
        }

        // Closing standard input is the server's signal to finish its work and exit; it is killed
        // only when it has not ended within the wait.
        proceso.StandardInput.Close();
        if (!await Task.Run(() => proceso.WaitForExit(10_000)))
        {
            proceso.Kill();
        }
    }
}
