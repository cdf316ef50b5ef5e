using LanvoLix.Bootstrapper;
using WixToolset.BootstrapperApplicationApi;

namespace LanvoLix;

/// <summary>
/// Başlangıç: "/preview" ile Burn'süz önizleme motoru, aksi halde Burn motorunun yüklediği arka uç.
/// Süreç sihirbazın çıkış koduyla biter.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args) =>
        args.Length > 0 && args[0].TrimStart('-', '/').Equals("preview", StringComparison.OrdinalIgnoreCase)
            ? App.RunWizard(new PreviewHost(args))
            : ManagedBootstrapperApplication.Run(new AltelorBootstrapper());
}
