/*
 * Runs the launcher's main window. The Play handler reads the saved settings and makes sure the
 * vanilla version JSON, the client jar, the asset index and every asset object exist under the
 * installation folder. It then asks ClasspathBuilder for the Fabric classpath, adds or removes the
 * optional mod jars, and starts javaw with Fabric's KnotClient in offline mode. All downloads go
 * through one shared HttpClient and DownloadAsync, which skips any path already on disk, so a
 * later launch fetches only what is missing. The Settings handler acts on SettingsWindow's two
 * reset requests by deleting files, and the tray helpers hide the window while the game runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace MinecraftLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// MinecraftVersion names the versions subfolder and its files and filters the Modrinth
        /// query. Both constants go to ClasspathBuilder and into the --version argument, so
        /// changing MinecraftVersion points at a new folder and nothing already installed is
        /// reused.
        /// </summary>
        private const string MinecraftVersion = "1.21.1";
        private const string LoaderVersion = "0.16.9";
        /// <summary>
        /// One client for the whole process, shared by every download; the static constructor sets
        /// its User-Agent once, before any request can be made.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Non-null only while the window is hidden in the tray; RestoreFromTray treats null as
        /// nothing to restore.
        /// </summary>
        private System.Windows.Forms.NotifyIcon? trayIcon;

        static MainWindow()
        {
            // Modrinth просит каждого клиента представляться своим User-Agent.
            HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("LanvoRix");
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow { Owner = this };
            // Only a dialog that ends with DialogResult true goes on: Save, clean reinstall or
            // graphics reset. Cancel or closing the window does nothing here.
            if (settingsWindow.ShowDialog() != true)
                return;

            // Reloaded from disk because the reset buttons close the dialog without saving, so the
            // folder cleaned is the last saved installation path, not whatever was typed into the
            // dialog.
            var settings = LauncherSettings.Load();
            try
            {
                if (settingsWindow.ResetGraphicsRequested)
                {
                    // Minecraft запишет настройки графики по умолчанию при следующем запуске.
                    var optionsPath = Path.Combine(settings.InstallationPath, "options.txt");
                    if (File.Exists(optionsPath))
                        File.Delete(optionsPath);
                    StatusText.Text = "Настройки графики сброшены.";
                }

                // These four folders hold only downloaded files, which PlayButton_Click fetches
                // again when they are absent. The recursive delete also removes any jar put into
                // mods by hand.
                if (settingsWindow.CleanReinstallRequested)
                {
                    // Миры, скриншоты и options.txt остаются.
                    foreach (var folder in new[] { "libraries", "versions", "assets", "mods" })
                    {
                        var path = Path.Combine(settings.InstallationPath, folder);
                        if (Directory.Exists(path))
                            Directory.Delete(path, true);
                    }
                    StatusText.Text = "Файлы игры удалены. Они будут скачаны при следующем запуске игры.";
                }
            }
            catch (Exception ex)
            {
                // A failure, such as a file still in use, stops the remaining deletions and is
                // only reported. A partly deleted install is refilled on the next launch because
                // every download checks only whether its file exists.
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole install-and-start sequence so a second click cannot start a
            // second install into the same folder; finally turns it back on even after a failure.
            PlayButton.IsEnabled = false;
            try
            {
                var settings = LauncherSettings.Load();
                var gameDir = settings.InstallationPath;

                StatusText.Text = "Загрузка файлов игры...";
                // Order matters: the vanilla JSON must exist before ClasspathBuilder reads it, and
                // the asset index id returned here is passed to the game.
                var (vanillaJsonPath, clientJarPath, assetIndexId) = await InstallVanillaAsync(gameDir);

                StatusText.Text = "Сборка classpath Fabric...";
                var classpath = await new ClasspathBuilder(gameDir).BuildAsync(MinecraftVersion, LoaderVersion, vanillaJsonPath);
                // The client jar is appended after every entry the builder returned.
                classpath.Add(clientJarPath);

                StatusText.Text = "Установка модов...";
                await InstallModsAsync(settings);

                StatusText.Text = "Запуск игры...";
                // -Xmx takes the saved value in megabytes, so 4096 gives -Xmx4096M. Classpath
                // entries are joined with Path.PathSeparator, which is ';' on Windows. The bare
                // name "javaw" means Java must be found without a full path.
                var startInfo = new ProcessStartInfo("javaw", new[]
                {
                    $"-Xmx{settings.AllocatedMemoryMB}M",
                    "-cp", string.Join(Path.PathSeparator, classpath),
                    "net.fabricmc.loader.impl.launch.knot.KnotClient",
                    "--username", Environment.UserName,
                    "--version", $"fabric-loader-{LoaderVersion}-{MinecraftVersion}",
                    "--gameDir", gameDir,
                    "--assetsDir", Path.Combine(gameDir, "assets"),
                    "--assetIndex", assetIndexId,
                    "--accessToken", "0" // офлайн-игра: у лаунчера нет входа в аккаунт
                })
                {
                    WorkingDirectory = gameDir
                };
                var game = Process.Start(startInfo)!;
                StatusText.Text = "Игра запущена.";

                if (settings.MinimizeToTrayOnPlay)
                {
                    MinimizeToTray();
                    // Without EnableRaisingEvents the Exited event never fires, and the window
                    // would stay in the tray until the user double-clicks the icon.
                    game.EnableRaisingEvents = true;
                    // Exited is raised off the UI thread, so RestoreFromTray is sent back to it
                    // through the Dispatcher.
                    game.Exited += (_, _) => Dispatcher.Invoke(RestoreFromTray);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не удалось запустить игру.";
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                PlayButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns the vanilla JSON path, the client jar path and the asset index id. Mojang's
        /// manifest is requested only when the version JSON is missing. The client jar, the index
        /// and every object go through DownloadAsync, so files already installed cause no requests.
        /// </summary>
        private static async Task<(string VanillaJsonPath, string ClientJarPath, string AssetIndexId)> InstallVanillaAsync(string gameDir)
        {
            var versionDir = Path.Combine(gameDir, "versions", MinecraftVersion);
            var vanillaJsonPath = Path.Combine(versionDir, $"{MinecraftVersion}.json");
            if (!File.Exists(vanillaJsonPath))
            {
                using var manifest = JsonDocument.Parse(await HttpClient.GetStringAsync("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json"));
                var entry = manifest.RootElement.GetProperty("versions").EnumerateArray()
                    .First(v => v.GetProperty("id").GetString() == MinecraftVersion);
                await DownloadAsync(entry.GetProperty("url").GetString()!, vanillaJsonPath);
            }

            using var version = JsonDocument.Parse(File.ReadAllText(vanillaJsonPath));
            var clientJarPath = Path.Combine(versionDir, $"{MinecraftVersion}.jar");
            await DownloadAsync(version.RootElement.GetProperty("downloads").GetProperty("client").GetProperty("url").GetString()!, clientJarPath);

            var assetIndex = version.RootElement.GetProperty("assetIndex");
            var assetIndexId = assetIndex.GetProperty("id").GetString()!;
            var indexPath = Path.Combine(gameDir, "assets", "indexes", $"{assetIndexId}.json");
            await DownloadAsync(assetIndex.GetProperty("url").GetString()!, indexPath);

            using var index = JsonDocument.Parse(File.ReadAllText(indexPath));
            foreach (var asset in index.RootElement.GetProperty("objects").EnumerateObject())
            {
                var hash = asset.Value.GetProperty("hash").GetString()!;
                // Objects are stored and fetched by hash under a folder named after its first two
                // characters: a hash starting "3f9c" is saved to objects/3f/ followed by the full
                // hash.
                var prefix = hash.Substring(0, 2);
                await DownloadAsync($"https://resources.download.minecraft.net/{prefix}/{hash}", Path.Combine(gameDir, "assets", "objects", prefix, hash));
            }
            return (vanillaJsonPath, clientJarPath, assetIndexId);
        }

        /// <summary>
        /// Brings the mods folder in line with the mod switches. A disabled mod's jar is deleted,
        /// and an enabled one is downloaded from Modrinth only when its jar is missing. Each jar is
        /// saved under its project slug rather than the Modrinth file name, so the existence check
        /// finds it on later runs.
        /// </summary>
        private static async Task InstallModsAsync(LauncherSettings settings)
        {
            var modsDir = Path.Combine(settings.InstallationPath, "mods");
            Directory.CreateDirectory(modsDir);

            // malilib нужен Litematica.
            foreach (var (slug, enabled) in new[] { ("litematica", settings.EnableLitematica), ("malilib", settings.EnableLitematica), ("replaymod", settings.EnableReplayMod) })
            {
                var jarPath = Path.Combine(modsDir, $"{slug}.jar");
                if (!enabled)
                {
                    // File.Delete does not throw for a file that does not exist, so turning off a
                    // mod that was never installed does nothing.
                    File.Delete(jarPath);
                    continue;
                }
                // An existing jar is kept as it is; newer releases are never fetched over it.
                if (File.Exists(jarPath))
                    continue;

                // Modrinth takes these filters as URL-escaped JSON arrays, e.g.
                // loaders=%5B%22fabric%22%5D.
                var query = $"loaders={Uri.EscapeDataString("[\"fabric\"]")}&game_versions={Uri.EscapeDataString($"[\"{MinecraftVersion}\"]")}";
                using var versions = JsonDocument.Parse(await HttpClient.GetStringAsync($"https://api.modrinth.com/v2/project/{slug}/version?{query}"));
                // Takes the first version in the response. An empty array, meaning no Fabric build
                // for this game version, throws, and the launch ends with an error message.
                var files = versions.RootElement[0].GetProperty("files").EnumerateArray().ToList();
                // The file marked primary is preferred; the FirstOrDefault overload with a default
                // falls back to the first file when none is marked.
                var primary = files.FirstOrDefault(f => f.GetProperty("primary").GetBoolean(), files[0]);
                await DownloadAsync(primary.GetProperty("url").GetString()!, jarPath);
            }
        }

        // Уже скачанный файл повторно не скачивается.
        private static async Task DownloadAsync(string url, string path)
        {
            // The body is downloaded in full before anything is written, so a failed request
            // leaves no file behind and the next call tries again.
            if (File.Exists(path))
                return;
            // Creates missing parent folders such as assets/objects/3f; does nothing when they
            // already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, await HttpClient.GetByteArrayAsync(url));
        }

        /// <summary>
        /// Makes a new tray icon each time. A double-click on it and the game's exit both lead to
        /// RestoreFromTray, and whichever comes first restores the window.
        /// </summary>
        private void MinimizeToTray()
        {
            trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "LanvoRix",
                Visible = true
            };
            trayIcon.DoubleClick += (_, _) => RestoreFromTray();
            Hide();
        }

        private void RestoreFromTray()
        {
            // Handles whichever trigger comes second: after a restore by double-click, the game's
            // later exit finds null and returns.
            if (trayIcon == null)
                return;
            trayIcon.Dispose();
            trayIcon = null;
            Show();
            Activate();
        }
    }
}
