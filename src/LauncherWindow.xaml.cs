using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BRANOREN;

// The launcher's one screen: the catalog published by the site and the launcher's own update.
public partial class LauncherWindow : Window
{
    // Cancelled on close, so no request or download outlives the window.
    private readonly CancellationTokenSource closing = new();
    private LauncherUpdate.Release? release;

    public LauncherWindow() => InitializeComponent();

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        LauncherUpdate.RemoveTemporaryInstallers();
        try
        {
            ShowCatalog(await ProjectWeb.Fetch(closing.Token));
        }
        catch (Exception ex) when (IsSiteFailure(ex))
        {
            Report(ex);
        }

        // Checked even when the catalog failed: a newer launcher may be what reads a newer catalog.
        try
        {
            release = await LauncherUpdate.Check(closing.Token);
            if (release is null)
                return;
            UpdateText.Text = $"Доступна версия лаунчера {release.Version}";
            UpdateButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (IsSiteFailure(ex))
        {
            Report(ex);
        }
    }

    private void ShowCatalog(Catalog catalog)
    {
        var settings = catalog.Settings;
        Title = NameText.Text = ProjectWeb.DisplayName(settings.Name);
        TaglineText.Text = settings.Tagline;
        DescriptionText.Text = ProjectWeb.DisplayDescription(settings.Description);
        if (ProjectWeb.Https(settings.LogoUrl) is { } logo)
            Logo.Source = new BitmapImage(logo);

        ServerList.ItemsSource = catalog.Servers;
        NewsList.ItemsSource = catalog.News;
        foreach (var link in catalog.Links)
        {
            var button = new Button { Content = link, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 0, 6) };
            button.Click += OnOpen;
            Target(button, ProjectWeb.Https(link.Url));
            LinkPanel.Children.Add(button);
        }
        Target(GtaButton, ProjectWeb.Https(settings.GtaUrl));
        Target(MtaButton, ProjectWeb.Https(settings.MtaUrl));
    }

    private void OnServerSelected(object sender, SelectionChangedEventArgs e)
    {
        var server = ServerList.SelectedItem as Server;
        EndpointText.Text = server?.Endpoint;
        Target(PlayButton, server?.ConnectUri());
    }

    private void OnNewsSelected(object sender, SelectionChangedEventArgs e)
    {
        var item = NewsList.SelectedItem as NewsItem;
        NewsDate.Text = item?.CreatedAt;
        NewsBody.Text = item?.Body;
        Target(MoreButton, ProjectWeb.Https(item?.Url ?? ""));
    }

    // A button opens the URI it holds, and is enabled only while it holds one.
    private static void Target(Button button, Uri? uri)
    {
        button.Tag = uri;
        button.IsEnabled = uri is not null;
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // Fails when nothing handles the scheme, such as mtasa:// without MTA installed.
        try { ProjectWeb.Open((Uri)((Button)sender).Tag); }
        catch (System.ComponentModel.Win32Exception ex) { Report(ex); }
    }

    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        // Disabled once clicked, so one release is never downloaded twice at once; there is no retry.
        UpdateButton.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        try
        {
            var installer = await LauncherUpdate.Download(release!,
                new Progress<int>(percent => UpdateProgress.Value = percent), closing.Token);
            LauncherUpdate.StartInstaller(installer);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Download and StartInstaller fail with file, process and site errors alike; each is shown.
            Report(ex);
        }
    }

    private static bool IsSiteFailure(Exception e) =>
        e is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException;

    private void Report(Exception e) => StatusText.Text = e.Message;

    private void OnClosed(object? sender, EventArgs e) => closing.Cancel();
}
