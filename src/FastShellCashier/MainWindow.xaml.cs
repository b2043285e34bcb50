/*
 * Hosts a WebView2 panel in a WPF window and works out which server address to load into it. On
 * Loaded, StartAsync creates the WebView2 environment with its own profile folder, then
 * ConnectAsync uses an address saved in a text file under local app data, or else runs UDP
 * discovery and saves the result. The overlay shows status text until a navigation succeeds, while
 * a failed navigation or a failed search shows the error view with manual entry. Retry deletes the
 * saved address and searches again, and manual entry saves whatever was typed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using FastShellNative.Services;
using WpfMessageBox = System.Windows.MessageBox;

namespace FastShellCashier
{
    public partial class MainWindow : Window
    {
        private static readonly string UserDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FastShellCashier", "WebView2");
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FastShellCashier", "server.txt");

        public MainWindow()
        {
            InitializeComponent();
            // Startup waits for Loaded so that the named controls used by the Show helpers already
            // exist.
            Loaded += async (_, _) => await StartAsync();
        }

        // ---------------------------------------------------------------
        // Startup: init WebView2, then connect
        // ---------------------------------------------------------------
        private async Task StartAsync()
        {
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null, UserDataDir);
                await Web.EnsureCoreWebView2Async(env);
                // Subscribed once, so every later Navigate, including retries and manual entry,
                // reports through this handler, the only caller of ShowWeb.
                Web.CoreWebView2.NavigationCompleted += (_, e) =>
                {
                    if (e.IsSuccess) ShowWeb();
                    else ShowError("Не удалось открыть панель. Сервер недоступен?");
                };
            }
            catch (Exception ex)
            {
                App.Log("WebView2 init failed: " + ex);
                ShowError("Ошибка инициализации WebView2: " + ex.Message);
                // Skips connecting, because Navigate depends on the Web.CoreWebView2 instance set
                // up in this block.
                return;
            }

            await ConnectAsync();
        }

        // ---------------------------------------------------------------
        // Saved address first, then discovery
        // ---------------------------------------------------------------
        private async Task ConnectAsync()
        {
            ShowStatus("Поиск сервера в сети…");

            // Check saved address first
            string? savedAddr = ReadSavedServer();
            // A saved address is used without probing it, so a stale one only shows up as a failed
            // navigation, which Retry resolves by clearing it.
            if (!string.IsNullOrWhiteSpace(savedAddr))
            {
                ShowStatus("Подключение к серверу…");
                Navigate(savedAddr);
                return;
            }

            // UDP discovery (~8 s timeout)
            var url = await DiscoveryService.DiscoverServerAsync();
            if (!string.IsNullOrWhiteSpace(url))
            {
                // Saved before the page loads, so the next launch skips the discovery wait even if
                // this navigation then fails.
                SaveServer(url);
                ShowStatus("Сервер найден. Открываю панель…");
                Navigate(url);
            }
            else
            {
                ShowError("Сервер не найден в сети. Проверьте, что сервер FastShell запущен, или введите адрес вручную.");
            }
        }

        private void Navigate(string baseUrl)
        {
            try
            {
                Web.CoreWebView2.Navigate(baseUrl.TrimEnd('/') + "/");
            }
            catch (Exception ex)
            {
                ShowError("Неверный адрес: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // UI helpers
        // ---------------------------------------------------------------
        private async void Retry_Click(object sender, RoutedEventArgs e)
        {
            // Clear saved address and re-run full discovery
            ClearSavedServer();
            await ConnectAsync();
        }

        private void ConnectManual_Click(object sender, RoutedEventArgs e)
        {
            string addr = (AddrInput.Text ?? "").Trim();
            if (!addr.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !addr.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                addr = "http://" + addr;
            }
            // Persisted before navigation is known to work, so a mistyped address is reused at
            // startup until Retry clears it.
            SaveServer(addr);
            ShowStatus("Подключение к серверу…");
            Navigate(addr);
        }

        private void ShowStatus(string text)
        {
            Overlay.Visibility = Visibility.Visible;
            Web.Visibility      = Visibility.Collapsed;
            StatusText.Text     = text;
            ManualBox.Visibility = Visibility.Collapsed;
        }

        private void ShowError(string text)
        {
            Overlay.Visibility = Visibility.Visible;
            Web.Visibility      = Visibility.Collapsed;
            StatusText.Text     = text;
            // Only this line differs from ShowStatus, which keeps manual entry hidden.
            ManualBox.Visibility = Visibility.Visible;  // show manual entry
        }

        private void ShowWeb()
        {
            // StatusText and ManualBox keep their last values; they are hidden together with the
            // overlay.
            Overlay.Visibility = Visibility.Collapsed;
            Web.Visibility      = Visibility.Visible;
        }

        // ---------------------------------------------------------------
        // Server address persistence
        // ---------------------------------------------------------------
        private static string? ReadSavedServer()
        {
            try
            {
                // A missing or unreadable file yields null, which sends ConnectAsync on to
                // discovery.
                return File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath).Trim() : null;
            }
            catch { return null; }
        }

        private static void SaveServer(string url)
        {
            try
            {
                // Any failure here is swallowed, so the address is simply not remembered and the
                // current connection attempt goes on.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                File.WriteAllText(ConfigPath, url.Trim());
            }
            catch { }
        }

        private static void ClearSavedServer()
        {
            try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); }
            catch { }
        }
    }
}
