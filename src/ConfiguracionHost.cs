using System.Configuration;

namespace MeldeRel.DesktopHost;

internal sealed class ConfiguracionHost
{
    public string RaizProyecto { get; init; } = "";
    public string HostServidor { get; init; } = "";
    public string HostVisible { get; init; } = "";
    public int Puerto { get; init; }
    public string ComandoServidor { get; init; } = "";
    public string ArgumentosServidor { get; init; } = "";
    public string CarpetaWebView2 { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvririaGestión",
        "WebView2");

    public string UrlVisible => $"http://{HostVisible}:{Puerto}/";

    // A relative RaizProyecto is taken from the program's folder, wherever it is started from.
    public static ConfiguracionHost Cargar()
    {
        var valores = ConfigurationManager.AppSettings;
        return new ConfiguracionHost
        {
            RaizProyecto = Path.GetFullPath(Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                valores["RaizProyecto"])),
            HostServidor = valores["HostServidor"],
            HostVisible = valores["HostVisible"],
            Puerto = int.Parse(valores["Puerto"]),
            ComandoServidor = valores["ComandoServidor"],
            ArgumentosServidor = valores["ArgumentosServidor"]
        };
    }
}
