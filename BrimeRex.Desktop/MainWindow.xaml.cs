/*
 * Main launcher window: it checks and updates the game client, shows news and server status, and
 * starts the game. Each check builds a ClientUpdater from Launcher.json, fetches the feed and runs
 * the update on the thread pool, while a UI timer shows the latest progress report. The shared
 * flags working, gameRunning and checkingPresence stop these async paths from running twice at
 * once. Closing the window cancels the lifetime token, which ends any pending network or wait
 * call. Command-line switches switch the window into screenshot or verification modes that write
 * results to a folder and then close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrimeRex.Core;

namespace BrimeRex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cancelled only in WindowClosing. Every catch filtered on its IsCancellationRequested treats
    /// the resulting cancellation as a normal shutdown and shows nothing.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Re-polls server presence every 15 seconds once the first normal check has finished. It is
    /// started only on the interactive path in WindowLoaded.
    /// </summary>
    readonly DispatcherTimer presenceTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Install folder of the launcher. The game executable, Launcher.json and the .launcher log
    /// folder are all resolved against it.
    /// </summary>
    readonly string root = AppContext.BaseDirectory;
    ClientUpdater? updater;
    LauncherFeed? feed;
    ClientManifest? manifest;
    /// <summary>
    /// Reentrancy guards. working covers CheckAsync, checkingPresence covers RefreshPresenceAsync,
    /// and gameRunning is set only while a test-mode game is being awaited.
    /// </summary>
    bool working, checkingPresence, gameRunning;
    /// <summary>
    /// Stays null until a test-mode game exits. It is then written as gameExit in result.json.
    /// </summary>
    int? lastGameExit;
    bool graphicalTest;
    /// <summary>
    /// Earliest UTC time at which DisplayProgress will repaint again.
    /// </summary>
    DateTime nextProgress;

    public MainWindow()
    {
        InitializeComponent();
        // The check also calls RefreshPresenceAsync, so overlapping calls rely on its
        // checkingPresence guard.
        presenceTimer.Tick += async (_, _) => await RefreshPresenceAsync();
    }

    async void WindowLoaded(object sender, RoutedEventArgs args)
    {
        string[] arguments = Environment.GetCommandLineArgs();
        // --smoke-test with a folder renders the window with fixed sample data and saves a
        // screenshot, without touching the network.
        if (arguments is { Length: 3 } && arguments[1] == "--smoke-test")
        {
            await CaptureAsync(arguments[2]);
            return;
        }
        if (arguments is { Length: 3 } && (arguments[1] == "--verify-client" || arguments[1] == "--test-play"))
        {
            string output = arguments[2];
            Directory.CreateDirectory(output);
            await CheckAsync();
            // A client that updated fine but whose feed status is maintenance or offline leaves
            // Play disabled, so it counts as not ready.
            bool ready = manifest is not null && PlayButton.IsEnabled;
            if (ready && arguments[1] == "--test-play")
            {
                graphicalTest = true;
                await PlayAsync();
                // With --test-play, success also needs the launched game to exit with code 0.
                ready = lastGameExit == 0 && manifest is not null;
            }
            LauncherJson.Write(Path.Combine(output, "result.json"), new
            {
                ready,
                release = manifest?.Release,
                version = manifest?.Version,
                gameExit = lastGameExit,
                root,
                notice = NoticeText.Text,
            });
            await SaveCaptureAsync(Path.Combine(output, "launcher.png"));
            // Exit code 1 signals that verification or play failed.
            Environment.ExitCode = ready ? 0 : 1;
            Close();
            return;
        }
        await CheckAsync();
        presenceTimer.Start();
    }

    /// <summary>
    /// Finds processes named like the game executable. It returns true when one runs from this
    /// install, and also when its path can't be read (null or Win32Exception). An unreadable
    /// process is treated as open, so a check is refused instead of overwriting files in use. A
    /// process with the same name whose readable path is elsewhere is ignored.
    /// </summary>
    bool IsGameOpen()
    {
        string program = manifest?.GameExecutable ?? "Game.exe";
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(program)))
            using (process)
                try
                {
                    string? path = process.MainModule?.FileName;
                    if (path is null || Path.GetFullPath(path).Equals(ClientPaths.Below(root, program), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Win32Exception)
                {
                    return true;
                }
        return false;
    }

    async Task CheckAsync(bool full = false)
    {
        // Calls made while a check or a test game is running return at once without queuing.
        if (working || gameRunning) return;
        working = true;
        PlayButton.IsEnabled = RepairButton.IsEnabled = false;
        RetryButton.Visibility = Visibility.Collapsed;
        try
        {
            if (IsGameOpen())
                throw new IOException("Feche o jogo para verificar e atualizar o cliente.");
            // Settings are re-read from Launcher.json on every check, so edits take effect on
            // Retry or Repair. The previous updater is disposed first.
            updater?.Dispose();
            updater = new ClientUpdater(LauncherJson.Read<LauncherSettings>(Path.Combine(root, "Launcher.json")));
            Operation.Text = "Consultando a versão publicada…";
            feed = await updater.FeedAsync(lifetime.Token);
            await DisplayContentAsync();
            // Runs without being awaited, so a slow status query doesn't delay the update.
            _ = RefreshPresenceAsync();
            // UpdateAsync reports from a worker thread into this holder. The 80 ms UI timer takes
            // only the newest report, so intermediate reports are dropped instead of flooding the
            // dispatcher.
            LatestProgress updates = new();
            DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(80) };
            timer.Tick += (_, _) =>
            {
                UpdateProgress? progress = updates.Take();
                if (progress is not null) DisplayProgress(progress);
            };
            timer.Start();
            UpdateResult result;
            try
            {
                // full is true only from Repair, and is passed to the updater unchanged.
                result = await Task.Run(() => updater.UpdateAsync(root, feed, full, updates, lifetime.Token));
            }
            finally
            {
                // Stopped even if the update throws, so the timer doesn't keep polling after the
                // check ends.
                timer.Stop();
            }
            manifest = result.Manifest;
            VersionText.Text = "vers. " + manifest.Version;
            Operation.Text = "Cliente atualizado • pronto para jogar";
            FileProgress.Value = TotalProgress.Value = 100;
            Percentage.Text = "100%";
            // Only the maintenance and offline statuses block play. Any other status string, auto
            // included, enables it.
            PlayButton.IsEnabled = feed.Content.Status is not ("maintenance" or "offline");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // On failure PlayButton stays disabled. Retry re-runs the whole check.
            Operation.Text = "Não foi possível concluir a verificação";
            NoticeText.Text = error.Message;
            Notice.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Visible;
            Log(error);
        }
        finally
        {
            working = false;
            // Repair is re-enabled after success and after failure, unless a test game is running.
            RepairButton.IsEnabled = !gameRunning;
        }
    }

    void DisplayProgress(UpdateProgress progress)
    {
        // Repaints at most every 80 ms. The report where CompletedFiles equals TotalFiles always
        // passes, so the final state is never skipped.
        if (DateTime.UtcNow < nextProgress && progress.CompletedFiles != progress.TotalFiles) return;
        nextProgress = DateTime.UtcNow.AddMilliseconds(80);
        Operation.Text = progress.Stage + (progress.File.Length > 0 ? " • " + progress.File : "");
        // Uses bytes when a byte total is known, and otherwise the file count. Example: 50 of 200
        // bytes gives 25%.
        double itemPercent = progress.TotalBytes > 0 ? progress.DownloadedBytes * 100.0 / progress.TotalBytes
            : progress.TotalFiles > 0 ? progress.CompletedFiles * 100.0 / progress.TotalFiles : 0;
        FileProgress.Value = Math.Clamp(itemPercent, 0, 100);
        // Maps the stage onto the overall bar: verifying fills 0–30, downloading fills 30–90,
        // applying jumps to 95. Example: downloading at 25% gives 30 + 15 = 45. Unknown stages use
        // the item percentage directly.
        TotalProgress.Value = progress.Stage switch
        {
            "Verificando arquivos" => itemPercent * .30,
            "Baixando atualização" => 30 + itemPercent * .60,
            "Aplicando atualização" => 95,
            _ => itemPercent,
        };
        // The text shows the item percentage, not the overall one.
        Percentage.Text = itemPercent.ToString("N0") + "%";
    }

    async Task DisplayContentAsync()
    {
        if (feed is null || updater is null) return;
        CastleName.Text = feed.Content.Castle.Name;
        CastleClan.Text = "Clan: " + (feed.Content.Castle.Clan.Length > 0 ? feed.Content.Castle.Clan : "—");
        BellatraName.Text = feed.Content.Bellatra.Name;
        BellatraClan.Text = "Clan: " + (feed.Content.Bellatra.Clan.Length > 0 ? feed.Content.Bellatra.Clan : "—");
        NoticeText.Text = feed.Content.StatusMessage;
        Notice.Visibility = NoticeText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        List<NewsCard> cards = [];
        // Only the two most recent entries become cards. The first card falls back to
        // img_noticia1.png and the second to img_noticia2.png.
        foreach (NewsEntry entry in feed.Content.News.OrderByDescending(news => news.Published).Take(2))
        {
            ImageSource picture = Asset(cards.Count == 0 ? "img_noticia1.png" : "img_noticia2.png");
            if (entry.Image.Length > 0)
                try
                {
                    using MemoryStream stream = new(await updater.ImageAsync(entry.Image, lifetime.Token));
                    BitmapImage image = new();
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the using-disposed
                    // MemoryStream can be released. Freeze makes the image usable across threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // The image is decoded straight to 768×512 to limit memory use for large
                    // pictures.
                    image.DecodePixelWidth = 768;
                    image.DecodePixelHeight = 512;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    picture = image;
                }
                catch (Exception error) when (error is IOException or HttpRequestException or InvalidDataException or ArgumentException or NotSupportedException)
                {
                    Log(error);
                }
            cards.Add(new NewsCard(entry, picture));
        }
        NewsCards.ItemsSource = cards;
    }

    async Task RefreshPresenceAsync()
    {
        // Does nothing before the first updater exists, and does nothing after the window starts
        // closing.
        if (updater is null || checkingPresence || lifetime.IsCancellationRequested) return;
        checkingPresence = true;
        try
        {
            // A feed status other than auto overrides the live query. Only online gets the green
            // dot; maintenance, offline and unknown values get amber.
            string mode = feed?.Content.Status ?? "auto";
            if (mode != "auto")
            {
                ServerStatus.Text = mode == "maintenance" ? "Servidor em manutenção"
                    : mode == "offline" ? "Servidor offline" : "Servidor online";
                StatusDot.Fill = new SolidColorBrush(mode == "online"
                    ? Color.FromRgb(87, 212, 136) : Color.FromRgb(236, 181, 93));
                return;
            }

            ServerPresence presence = await updater.PresenceAsync(lifetime.Token);
            ServerStatus.Text = presence.Message;
            StatusDot.Fill = new SolidColorBrush(presence.Online ? Color.FromRgb(87, 212, 136) : Color.FromRgb(236, 181, 93));
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or JsonException or OperationCanceledException or ObjectDisposedException)
        {
            ServerStatus.Text = "Status indisponível";
            StatusDot.Fill = Brushes.DarkGoldenrod;
        }
        finally
        {
            checkingPresence = false;
        }
    }

    static ImageSource Asset(string name) => new BitmapImage(new Uri("pack://application:,,,/Assets/" + name));

    async void Play(object sender, RoutedEventArgs args) => await PlayAsync();

    async Task PlayAsync()
    {
        // Refuses to launch before a successful check has set manifest, or while a check or a test
        // game is running.
        if (manifest is null || working || gameRunning) return;
        try
        {
            ProcessStartInfo start = new(ClientPaths.Below(root, manifest.GameExecutable))
            {
                WorkingDirectory = root,
                UseShellExecute = false,
            };
            // Host and port from the manifest reach the game through environment variables. The
            // port is formatted with the invariant culture so it has no locale separators.
            start.Environment["LANMEFEN_GAME_HOST"] = manifest.GameHost;
            start.Environment["LANMEFEN_GAME_PORT"] = manifest.GamePort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (graphicalTest)
            {
                start.ArgumentList.Add("--graphics-runtime-tests");
                start.Environment["LANMEFEN_GRAPHICS_SERVER"] = manifest.GameHost;
            }
            using GameLaunchProcess game = GameLaunchProcess.Start(start);
            // In normal play the launcher closes as soon as the game starts. Only the graphical
            // test waits for the game to exit.
            if (!graphicalTest)
            {
                Close();
                return;
            }
            gameRunning = true;
            PlayButton.IsEnabled = RepairButton.IsEnabled = false;
            Operation.Text = "Jogo em execução";
            WindowState = WindowState.Minimized;
            // Closing the launcher cancels this wait. The catch below then returns silently and
            // lastGameExit stays null.
            await game.WaitForExitAsync(lifetime.Token);
            lastGameExit = game.ExitCode;
            gameRunning = false;
            WindowState = WindowState.Normal;
            if (game.ExitCode != 0)
                throw new IOException("O jogo foi encerrado com erro (" + game.ExitCode + "). Consulte os logs do cliente.");
            // After a clean exit the client is checked again, which re-enables Play.
            await CheckAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Clears the flag whether the launch or the game itself failed.
            gameRunning = false;
            NoticeText.Text = error.Message;
            Notice.Visibility = Visibility.Visible;
            RetryButton.Visibility = Visibility.Visible;
            Log(error);
        }
    }

    void OpenLink(object sender, RoutedEventArgs args)
    {
        if (feed is null) return;
        // Button Tag chooses the feed link. Any unrecognised tag opens the Discord link.
        string url = (string)((Button)sender).Tag switch
        {
            "Website" => feed.Content.Links.Website,
            "Forum" => feed.Content.Links.Forum,
            "Registration" => feed.Content.Links.Registration,
            "Support" => feed.Content.Links.Support,
            _ => feed.Content.Links.Discord,
        };
        Browse(url);
    }

    void Browse(string url)
    {
        // An empty link from the feed is ignored, with no notice.
        if (url.Length == 0) return;
        try
        {
            // Runs before the browser is started. If it throws, the message is shown and nothing
            // opens.
            ClientPaths.Link(url);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            NoticeText.Text = error.Message;
            Notice.Visibility = Visibility.Visible;
        }
    }

    void ReadNews(object sender, MouseButtonEventArgs args)
    {
        if (((FrameworkElement)sender).DataContext is not NewsCard card) return;
        // Entries without a URL open an in-app dialog with the title and summary instead.
        if (card.Entry.Url.Length > 0) Browse(card.Entry.Url);
        else
        {
            TextBlock body = new() { Text = card.Title + "\n\n" + card.Summary, TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(24) };
            Window window = new() { Title = card.Title, Width = 620, Height = 380, Background = new SolidColorBrush(Color.FromRgb(14,30,39)), Owner = this,
                Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ShowDialog();
        }
    }

    void AllNews(object sender, RoutedEventArgs args)
    {
        if (feed is null) return;
        StackPanel panel = new() { Margin = new Thickness(24) };
        // Lists every entry, newest first, with its publish date in local time. This differs from
        // the cards, which show two.
        foreach (NewsEntry entry in feed.Content.News.OrderByDescending(news => news.Published))
        {
            StackPanel item = new();
            item.Children.Add(new TextBlock { Text = entry.Published.LocalDateTime.ToString("dd/MM/yyyy") + " • " + entry.Label,
                Foreground = Brushes.LightSlateGray, FontSize = 12 });
            item.Children.Add(new TextBlock { Text = entry.Title, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 12) });
            item.Children.Add(new TextBlock { Text = entry.Summary, FontSize = 14, TextWrapping = TextWrapping.Wrap });
            if (entry.Url.Length > 0)
            {
                Button read = new() { Content = "Saiba mais", Style = (Style)FindResource("LinkButton"), Margin = new Thickness(0, 12, 0, 0) };
                // The lambda captures this iteration's entry, so each button opens its own URL.
                read.Click += (_, _) => Browse(entry.Url);
                item.Children.Add(read);
            }
            panel.Children.Add(new Border { Child = item, Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 16),
                CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Color.FromRgb(23,44,53)) });
        }
        Window window = new() { Title = "Lanmefen • Notícias", Width = 720, Height = 560, Background = new SolidColorBrush(Color.FromRgb(14,30,39)), Owner = this,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.ShowDialog();
    }

    void DragWindow(object sender, MouseButtonEventArgs args)
    {
        // Walks up the visual tree from the clicked element. Presses inside a button or a list
        // don't start a drag, so their clicks still work.
        for (DependencyObject? source = args.OriginalSource as DependencyObject; source is not null; source = VisualTreeHelper.GetParent(source))
            if (source is Button or ItemsControl) return;
        // Only the left button on a bare Image, Border or Grid begins DragMove.
        if (args.OriginalSource is Image or Border or Grid && args.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    void Minimize(object sender, RoutedEventArgs args) => WindowState = WindowState.Minimized;
    void CloseLauncher(object sender, RoutedEventArgs args) => Close();
    async void Retry(object sender, RoutedEventArgs args) => await CheckAsync();
    async void Repair(object sender, RoutedEventArgs args) => await CheckAsync(full: true);

    void WindowClosing(object sender, CancelEventArgs args)
    {
        // Cancels in-flight feed, update, image and game-wait calls, so their continuations don't
        // touch a window that is closing.
        lifetime.Cancel();
        presenceTimer.Stop();
    }

    void Log(Exception error)
    {
        try
        {
            string folder = Path.Combine(root, ".launcher");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "launcher.log");
            // Once the log passes 2 MiB (2,097,152 bytes), it becomes launcher.log.previous,
            // replacing any older copy, and a new log starts. Only the exception message is
            // written, without a stack trace.
            if (File.Exists(path) && new FileInfo(path).Length > 2_097_152) File.Move(path, path + ".previous", overwrite: true);
            File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + " " + error.Message + Environment.NewLine);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Fills every visible field with fixed sample content, saves a screenshot and closes.
    /// </summary>
    async Task CaptureAsync(string destination)
    {
        Directory.CreateDirectory(destination);
        NewsCards.ItemsSource = new[]
        {
            new NewsCard(new NewsEntry("update","Uma nova era em Lanmefen","Confira as novidades da atualização e prepare seu personagem.","PATCH 1.0","","",DateTimeOffset.UtcNow),Asset("img_noticia1.png")),
            new NewsCard(new NewsEntry("event","Novos desafios aguardam","Eventos, recompensas e aventuras para toda a comunidade.","EVENTOS","","",DateTimeOffset.UtcNow),Asset("img_noticia2.png")),
        };
        CastleName.Text = "Lanmefen"; CastleClan.Text = "Clan: Guardiões";
        BellatraName.Text = "Lanmefen"; BellatraClan.Text = "Clan: Lanmefen";
        ServerStatus.Text = "Servidor online"; StatusDot.Fill = Brushes.MediumSeaGreen;
        PlayButton.IsEnabled = true;
        Operation.Text = "Cliente atualizado • pronto para jogar";
        VersionText.Text = "vers. 1.0.0"; FileProgress.Value = TotalProgress.Value = 100;
        await SaveCaptureAsync(Path.Combine(destination, "launcher.png"));
        Close();
    }

    async Task SaveCaptureAsync(string path)
    {
        // Yields until the dispatcher is idle, so pending layout, binding and image work is done
        // before rendering.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        UpdateLayout();
        // Renders at 96 DPI at the window's logical size. The PNG therefore has one pixel per
        // device-independent unit, whatever the screen scaling.
        RenderTargetBitmap bitmap = new((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);
        PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Single-slot mailbox between the updater thread and the UI timer. Report overwrites
    /// atomically, and Take returns the latest report and clears it, so each one is displayed at
    /// most once.
    /// </summary>
    sealed class LatestProgress : IProgress<UpdateProgress>
    {
        UpdateProgress? latest;
        public void Report(UpdateProgress value) => Interlocked.Exchange(ref latest, value);
        public UpdateProgress? Take() => Interlocked.Exchange(ref latest, null);
    }
}
