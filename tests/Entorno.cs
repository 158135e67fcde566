using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

// The windows share the process's environment variables and its one UI thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldeRel.DesktopHost.Tests;

internal static class Entorno
{
    // The runner may load a shadow copy of this assembly, not the build folder.
    public static readonly string Carpeta = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string RaizServidor = Path.GetFullPath(Path.Combine(Carpeta, "../../../../stubs/servidor"));
    private static readonly BlockingCollection<Action> Ventanas = [];

    static Entorno()
    {
        // Mono's WinForms sends every await back to the thread that first used it, so all the
        // windows run there, one after another.
        Thread hilo = new(() =>
        {
            foreach (Action ventana in Ventanas.GetConsumingEnumerable())
            {
                ventana();
            }
        })
        { IsBackground = true };
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.Start();
    }

    public static string CarpetaTemporal() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"melderel_{Guid.NewGuid():N}")).FullName;

    // The shipped values, with a free port and a user data folder of its own.
    public static ConfiguracionHost Configuracion(string raiz, string comando = "python3")
    {
        TcpListener oyente = new(IPAddress.Loopback, 0);
        oyente.Start();
        int puerto = ((IPEndPoint)oyente.LocalEndpoint).Port;
        oyente.Stop();
        return new ConfiguracionHost
        {
            RaizProyecto = raiz,
            HostServidor = "127.0.0.1",
            HostVisible = "localhost",
            Puerto = puerto,
            ComandoServidor = comando,
            ArgumentosServidor = "servidor.py",
            CarpetaWebView2 = CarpetaTemporal()
        };
    }

    public static bool PuertoAbierto(int puerto)
    {
        try
        {
            using TcpClient cliente = new("127.0.0.1", puerto);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    // Runs the window as Program joins it until it closes itself or revisar is done with it.
    public static VentanaPrincipal Ejecutar(
        ConfiguracionHost configuracion,
        bool pruebaAutomatica,
        Func<VentanaPrincipal, Task>? revisar = null)
    {
        ServidorSupervisor supervisor = new(configuracion);
        VentanaPrincipal ventana = null!;
        Exception? fallo = null;
        ManualResetEventSlim terminada = new();
        Ventanas.Add(() =>
        {
            ventana = new VentanaPrincipal(configuracion, supervisor, pruebaAutomatica);
            if (revisar is not null)
            {
                // Disposed rather than closed, which would ask the user first.
                ventana.Shown += async (_, _) =>
                {
                    fallo = await Record.ExceptionAsync(() => revisar(ventana));
                    ventana.Dispose();
                };
            }

            Application.Run(ventana);
            terminada.Set();
        });

        bool termino = terminada.Wait(TimeSpan.FromSeconds(120));
        if (revisar is not null)
        {
            supervisor.DetenerAsync().Wait();
        }

        Assert.True(termino);
        Assert.Null(fallo);
        Assert.False(PuertoAbierto(configuracion.Puerto));
        return ventana;
    }

    public static async Task Esperar(Func<Task<bool>> condicion)
    {
        for (int intento = 0; !await condicion(); intento++)
        {
            Assert.True(intento < 120);
            await Task.Delay(250);
        }
    }
}
