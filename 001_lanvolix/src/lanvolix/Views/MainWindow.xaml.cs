using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LanvoLix.Bootstrapper;
using LanvoLix.Services;
using LanvoLix.ViewModels;
using Page = LanvoLix.ViewModels.Page;

namespace LanvoLix.Views;

/// <summary>
/// Sihirbaz penceresi. Tüm durum <see cref="MainViewModel"/>'dedir; burada yalnız bağlanamayan parçalar var:
/// şifre kutusu, bağlantılar, pencere kapanışı ve önizleme ekran görüntüleri.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Önizleme yürüyüşünde en çok kaç sayfa geçilir.</summary>
    private const int MaxWalkSteps = 20;

    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Closing += OnClosing;
    }

    /// <summary>Kapatma düğmesi: bitmişse kapanır, değilse sihirbaz iptal onayını sorar.</summary>
    private void OnClosing(object? sender, CancelEventArgs e) => e.Cancel = !_vm.OnWindowClosing();

    /// <summary>PasswordBox bağlanamaz: metni view model'e elle verilir.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_vm.Password != PasswordInput.Password) _vm.Password = PasswordInput.Password;
    }

    /// <summary>"Göster" açıkken yazılan metin gizli kutuya da geçer; kapatınca kaybolmaz.</summary>
    private void OnPasswordTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (PasswordInput.Password != PasswordText.Text) PasswordInput.Password = PasswordText.Text;
    }

    /// <summary>Denetim satırlarındaki indirme bağlantıları (Tag = adres); yalnız https açılır.</summary>
    private void OnLinkClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkContentElement { Tag: string url } && url.Length > 0) Prereq.Open(url);
    }

    // ==================== Önizleme ekran görüntüleri ====================

    /// <summary>
    /// Önizlemede (screenshots=DIR) sihirbazın İleri ile ulaştığı her sayfanın PNG'sini
    /// <see cref="IInstallerHost.ScreenshotDir"/>'e yazar: 01-Welcome.png, 02-Location.png, …
    /// Hazır sayfasında İleri kurulumu başlatır; İlerleme ve ardından gelen Bitti/Hata sayfası da çekilir.
    /// İleri kapalıysa ya da sayfa değişmezse durur.
    /// </summary>
    public async Task WalkAndCaptureAsync(IInstallerHost host)
    {
        string? dir = host.ScreenshotDir;
        if (string.IsNullOrWhiteSpace(dir)) return;
        try
        {
            Directory.CreateDirectory(dir);
            int shot = 0;
            for (int i = 0; i < MaxWalkSteps; i++)
            {
                var page = _vm.Page;
                if (page == Page.Progress)
                {
                    await SettleAsync(1500);
                    Capture(dir, ++shot, page);
                    // Önizleme motoru kurulumu birkaç saniyede bitirir (ya da "fail" ile düşer).
                    if (!await WaitForAsync(() => _vm.Page != Page.Progress, 300_000)) break;
                    continue;
                }

                // Sayfa hazır olana dek (algılama, denetimler…) bekle; olmazsa yine de çek ve dur.
                await SettleAsync(700);
                await WaitForAsync(() => _vm.NextEnabled, 15_000);
                await SettleAsync(300);
                Capture(dir, ++shot, page);

                if (page is Page.Finish or Page.Failed or Page.Starting) break;
                if (!_vm.NextEnabled || !_vm.NextCommand.CanExecute(null)) break;
                _vm.NextCommand.Execute(null);
                await SettleAsync(300);
                if (_vm.Page == page) break;
            }
            host.Log($"ekran goruntuleri: {shot} sayfa -> {dir}");
        }
        catch (Exception ex)
        {
            host.Log("ekran goruntusu alinamadi: " + ex.Message);
        }
    }

    /// <summary>Bekler, sonra arayüzün çizilmesini (boşta önceliği) bekler.</summary>
    private async Task SettleAsync(int ms)
    {
        await Task.Delay(ms);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
    }

    private static async Task<bool> WaitForAsync(Func<bool> done, int timeoutMs)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) return false;
            await Task.Delay(200);
        }
        return true;
    }

    /// <summary>Pencere içeriğini NN-Sayfa.png olarak kaydeder.</summary>
    private void Capture(string dir, int number, Page page)
    {
        if (Content is not FrameworkElement root) return;
        root.UpdateLayout();
        if (root.ActualWidth < 1 || root.ActualHeight < 1) return;

        var dpi = VisualTreeHelper.GetDpi(root);
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(root.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(root.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(root);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(Path.Combine(dir, $"{number:00}-{page}.png"));
        encoder.Save(file);
    }
}
