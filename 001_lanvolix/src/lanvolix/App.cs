/*
 * Runs the installer's WPF wizard and returns its exit code to the host. RunWizard either shows
 * the usage text and returns 0, or builds an Application with the theme merged, loads the feature
 * manifest through LoadFeatures, creates MainViewModel and shows either a hidden window (silent)
 * or MainWindow. The view model's CloseRequested event is the only path that sets the exit code
 * and stops the dispatcher loop. Detection is started only after the view model has been given a
 * window handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using LanvoLix.Bootstrapper;
using LanvoLix.Core;
using LanvoLix.ViewModels;
using LanvoLix.Views;

namespace LanvoLix;

/// <summary>
/// Program giriş noktası.
/// </summary>
public static class App
{
    /// <summary>
    /// Text shown in a message box when help is requested; RunWizard then returns 0 without
    /// building the wizard.
    /// </summary>
    private const string Usage = """
        ALTELOR kurulum programı / LanvoLix

          /quiet | /passive      arayüzsüz / yalnız ilerleme (silent / progress only)
          /log <dosya>           günlük (log file)
          /uninstall | /repair   kaldır / onar (remove / repair)

          PGPASS=<şifre>         PostgreSQL 'postgres' şifresi (günlüğe yazılmaz)
          INSTALLFOLDER=<yol>    kurulum yeri (varsayılan C:\altelor\<sürüm çizgisi>, ör. C:\altelor\v15)
          DRIVERS=<liste>        ALL | NONE | modbus,iec104,… (ADDLOCAL da kabul edilir)
          RESTOREZIP=<zip>       kurulum sonunda içe aktarılacak proje yedeği
        """;

    public static int RunWizard(IInstallerHost host)
    {
        if (host.HelpRequested)
        {
            host.CloseSplash();
            MessageBox.Show(Usage, "ALTELOR", MessageBoxButton.OK, MessageBoxImage.Information);
            return 0;
        }

        // OnExplicitShutdown keeps the message loop alive when windows close or are hidden, so
        // only the app.Shutdown call in CloseRequested ends app.Run.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/lanvolix;component/Views/Theme.xaml", UriKind.Absolute),
        });

        // Stays 1602 if the loop ends without CloseRequested having fired.
        int exit = 1602;
        FeatureManifest manifest;
        try
        {
            manifest = LoadFeatures(host);
        }
        catch (Exception ex)
        {
            host.Log("features.json okunamadi: " + ex.Message);
            // A failed manifest load is logged, not fatal: the wizard continues with a minimal
            // manifest that holds CoreBytes = 1 and the bundle's version.
            manifest = new FeatureManifest { CoreBytes = 1, Version = host.BundleVersion };
        }

        // Missing translation keys are only logged; the wizard still runs.
        foreach (var key in Loc.MissingKeys())
        {
            host.Log("ceviri eksik: " + key);
        }

        var vm = new MainViewModel(host, app.Dispatcher, manifest);
        vm.CloseRequested += code => { exit = code; app.Shutdown(code); };
        // The property pattern passes a demo backup only when the host is a PreviewHost and its
        // DemoBackup is non-null.
        if (host is PreviewHost { DemoBackup: { } backup }) vm.SetBackup(backup);

        if (host.Silent)
        {
            // /quiet & /passive: no visible window; the ViewModel still gets a window handle.
            var hidden = new Window
            {
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                Width = 0,
                Height = 0,
                ShowActivated = false,
            };
            // EnsureHandle creates the native handle without showing the window, so Hwnd is set
            // before StartDetect is queued.
            vm.Hwnd = new WindowInteropHelper(hidden).EnsureHandle();
            // BeginInvoke queues StartDetect; it runs once app.Run starts the dispatcher loop.
            app.Dispatcher.BeginInvoke(new Action(vm.StartDetect));
        }
        else
        {
            var win = new MainWindow(vm);
            // SourceInitialized fires before Loaded, so Hwnd is already set when StartDetect runs
            // below.
            win.SourceInitialized += (_, _) => vm.Hwnd = new WindowInteropHelper(win).Handle;
            win.Loaded += (_, _) =>
            {
                host.CloseSplash();
                win.Activate();
                // Setting Topmost on and then off brings the window to the front without leaving
                // it pinned above others.
                win.Topmost = true;
                win.Topmost = false;
                win.Focus();
                vm.StartDetect();
                // The screenshot walk is started and its task discarded, so Loaded returns without
                // awaiting it.
                if (host.ScreenshotDir is not null) _ = win.WalkAndCaptureAsync(host);
            };
            win.Show();
        }

        app.Run();
        return exit;
    }

    /// <summary>
    /// Özellik listesi: önce features.json dosyası, yoksa önizlemede yerleşik bir örnek.
    /// </summary>
    private static FeatureManifest LoadFeatures(IInstallerHost host)
    {
        // A preview host's FeaturesJson path is inserted ahead of features.json beside the
        // executable; the first existing file wins.
        var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, "features.json") };
        if (host is PreviewHost preview && preview.FeaturesJson is not null)
            candidates.Insert(0, preview.FeaturesJson);
        foreach (var path in candidates)
        {
            if (File.Exists(path)) return FeatureManifest.Parse(File.ReadAllText(path));
        }

        // Outside preview a missing file throws, which RunWizard catches and replaces with the
        // minimal manifest.
        if (host.IsPreview) return PreviewFeatures();
        throw new FileNotFoundException("features.json");
    }

    /// <summary>Önizlemeler ve testler için örnek özellik listesi.</summary>
    private static FeatureManifest PreviewFeatures()
    {
        // The sample is serialized to JSON so it goes through the same FeatureManifest.Parse path
        // as a real file.
        var json = JsonSerializer.Serialize(new
        {
            version = "1.5.2741",
            coreBytes = 347_609_463L,
            msiBytes = 1_310_000_000L,
            drivers = new[]
            {
                new { id = "DrvIec101", title = "IEC 60870-5-101", bytes = 9_800_000L },
                new { id = "DrvIec104", title = "IEC 60870-5-104", bytes = 9_900_000L },
                new { id = "DrvIec61850", title = "IEC 61850 (MMS)", bytes = 12_400_000L },
                new { id = "DrvDnp3", title = "DNP3", bytes = 11_200_000L },
                new { id = "DrvModbus", title = "Modbus TCP / RTU", bytes = 9_100_000L },
                new { id = "DrvS7", title = "Siemens S7", bytes = 8_700_000L },
                new { id = "DrvOpcUa", title = "OPC UA (istemci + sunucu)", bytes = 21_300_000L },
                new { id = "DrvMqtt", title = "MQTT (istemci + aracı)", bytes = 13_600_000L },
                new { id = "DrvSnmp", title = "SNMP (sorgu + trap)", bytes = 8_900_000L },
                new { id = "DrvBacnet", title = "BACnet/IP", bytes = 8_800_000L },
                new { id = "DrvEthernetIp", title = "EtherNet/IP (Logix)", bytes = 8_600_000L },
                new { id = "DrvAds", title = "Beckhoff ADS", bytes = 8_500_000L },
            },
        });
        return FeatureManifest.Parse(json);
    }
}
