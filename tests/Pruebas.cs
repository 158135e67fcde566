using System.Configuration;
using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;
using static MeldeRel.DesktopHost.Tests.Entorno;

namespace MeldeRel.DesktopHost.Tests;

public class Pruebas
{
    [Fact]
    public async Task ElSupervisorFallaConSuMensajeSiElServidorTerminaEnseguida()
    {
        ServidorSupervisor supervisor = new(Configuracion(RaizServidor, comando: "false"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(supervisor.IniciarAsync);

        Assert.Contains("terminó antes de responder", error.Message);
    }

    [Fact]
    public void ElProgramaEnAutopruebaTerminaSoloConCeroYSinServidor()
    {
        string programa = Path.Combine(Carpeta, "MeldeRel.DesktopHost.exe");
        string puerto = ConfigurationManager.OpenExeConfiguration(programa).AppSettings.Settings["Puerto"].Value;
        ProcessStartInfo inicio = new("mono", $"\"{programa}\" --prueba-automatica") { UseShellExecute = false };
        // Mono's local application data folder, and with it the browser's user data, comes from here.
        inicio.EnvironmentVariables["XDG_DATA_HOME"] = CarpetaTemporal();

        using Process proceso = Process.Start(inicio)!;

        Assert.True(proceso.WaitForExit(120_000));
        Assert.Equal(0, proceso.ExitCode);
        Assert.False(PuertoAbierto(int.Parse(puerto)));
    }

    [Fact]
    public void LaAutopruebaFallaSiElTituloNoEsElDeLaAplicacion()
    {
        string raiz = CarpetaTemporal();
        File.Copy(Path.Combine(RaizServidor, "servidor.py"), Path.Combine(raiz, "servidor.py"));
        File.WriteAllText(Path.Combine(raiz, "index.html"), "<title>Otra aplicación</title>");

        Assert.False(Ejecutar(Configuracion(raiz), pruebaAutomatica: true).PruebaAutomaticaExitosa);
    }

    [Fact]
    public void SinElNavegadorOfreceAbrirEnElNavegadorExterno()
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", CarpetaTemporal());
        try
        {
            Ejecutar(Configuracion(RaizServidor), pruebaAutomatica: false, async ventana =>
            {
                Button boton = Controles(ventana).OfType<Button>().Single();
                await Esperar(() => Task.FromResult(boton.Visible));
                Assert.Equal("Abrir en el navegador", boton.Text);
                Assert.Contains(Controles(ventana), control => control.Text.StartsWith("No se encontró Microsoft Edge WebView2"));
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
        }
    }

    [Fact]
    public void LasVentanasNuevasLocalesQuedanEnLaVentanaYLasExternasVanAlNavegador()
    {
        // An xdg-open that notes the address it is handed, in place of the default browser.
        string carpeta = CarpetaTemporal();
        string abiertas = Path.Combine(carpeta, "abiertas.txt");
        File.WriteAllText(Path.Combine(carpeta, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{abiertas}'\n");
        Process.Start("chmod", $"+x {carpeta}/xdg-open")!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", $"{carpeta}:{path}");
        try
        {
            Ejecutar(Configuracion(RaizServidor), pruebaAutomatica: false, async ventana =>
            {
                WebView2 navegador = Controles(ventana).OfType<WebView2>().Single();
                await Esperar(() => Task.FromResult(navegador.Visible));

                await navegador.CoreWebView2.ExecuteScriptAsync("document.getElementById('enlaceExterno').click()");
                await Esperar(() => Task.FromResult(File.Exists(abiertas)));
                await navegador.CoreWebView2.ExecuteScriptAsync("document.getElementById('enlaceLocal').click()");
                await Esperar(async () =>
                    await navegador.CoreWebView2.ExecuteScriptAsync("location.search") == "\"?vista=nueva\"");
                Assert.Equal("https://example.org/", File.ReadAllText(abiertas).Trim());
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    private static IEnumerable<Control> Controles(Control padre) =>
        padre.Controls.Cast<Control>().SelectMany(hijo => Controles(hijo).Prepend(hijo));
}
