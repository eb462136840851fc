/*
 * Drives the launcher's main window. Update reads the updater config and the channel manifest,
 * then brings the game files up to date while reporting progress through bound properties. Play
 * starts the game and closes the launcher once the game has exited. Play and the channel handler
 * read config and manifest, which only Update fills, so Update must finish first. Each setting is
 * held in a selected-option property whose change handler merges that one value into a cached
 * GameConfig and writes it back. LoadGameConfig fills those properties from disk and raises a flag
 * so its own assignments are not written back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Serilog;
using BrameRen.Models;
using BrameRen.Services;

namespace BrameRen.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Starts with the three built-in channels. Update replaces this list with the same three plus
    /// any extra channels named in the updater config.
    /// </summary>
    [ObservableProperty] private List<GameChannel> gameChannelOptions = [GameChannel.Live, GameChannel.Test, GameChannel.Legacy];
    [ObservableProperty] private GameChannel selectedGameChannelOption;

    /// <summary>
    /// Set false at the start of every long operation. It becomes true again only when Update,
    /// Verify or a channel switch succeeds, so after a failure it stays false.
    /// </summary>
    [ObservableProperty] private bool canPlay;
    [ObservableProperty] private string progressDescription = "Getting information from server";
    [ObservableProperty] private long progressMax = 1;
    [ObservableProperty] private long progressCurrent;
    [ObservableProperty] private NewsViewModel news = new();

    public IReadOnlyList<ConfigOption<GameLanguage>> LanguageOptions { get; } =
    [
        new("English", GameLanguage.en_US),
        new("German", GameLanguage.de_DE),
        new("French", GameLanguage.fr_FR),
        new("Russian", GameLanguage.ru_RU),
    ];

    public IReadOnlyList<ConfigOption<GameDirectX>> DirectXOptions { get; } =
    [
        new("DirectX 9", GameDirectX.DirectX9),
        new("DirectX 10", GameDirectX.DirectX10),
        new("DirectX 11", GameDirectX.DirectX11),
    ];

    public IReadOnlyList<ConfigOption<(int Width, int Height)>> ResolutionOptions { get; } =
    [
        new("1024 x 768", (1024, 768)),
        new("1280 x 720", (1280, 720)),
        new("1280 x 800", (1280, 800)),
        new("1366 x 768", (1366, 768)),
        new("1440 x 900", (1440, 900)),
        new("1600 x 900", (1600, 900)),
        new("1680 x 1050", (1680, 1050)),
        new("1920 x 1080", (1920, 1080)),
        new("2560 x 1440", (2560, 1440)),
    ];

    public IReadOnlyList<ConfigOption<double>> UiScaleOptions { get; } =
    [
        new("100%", 1.0),
        new("125%", 1.25),
        new("150%", 1.5),
        new("175%", 1.75),
    ];

    [ObservableProperty] private ConfigOption<GameLanguage> selectedLanguageOption;
    [ObservableProperty] private ConfigOption<GameDirectX> selectedDirectXOption;
    [ObservableProperty] private ConfigOption<(int Width, int Height)> selectedResolutionOption;
    [ObservableProperty] private ConfigOption<double> selectedUiScaleOption;
    [ObservableProperty] private bool fullscreen;

    /// <summary>
    /// Each Saved flag is set true for two seconds by ShowChangedFeedback after its matching
    /// setting changes.
    /// </summary>
    [ObservableProperty] private bool gameChannelSaved;
    [ObservableProperty] private bool languageSaved;
    [ObservableProperty] private bool directXSaved;
    [ObservableProperty] private bool resolutionSaved;
    [ObservableProperty] private bool uiScaleSaved;
    [ObservableProperty] private bool fullscreenSaved;

    public event Action? RequestClose;
    public event Action? RequestHide;

    /// <summary>
    /// Progress&lt;T&gt; captures the synchronization context current at construction and runs its
    /// callback there. Built in the constructor, it can copy download progress into bound
    /// properties from whatever thread the file service reports on.
    /// </summary>
    private readonly Progress<(string Description, long CurrentProgress, long MaxProgress)> progress;
    /// <summary>
    /// Both stay unset until Update reads them. Play, Verify's callers and the channel handler
    /// dereference them.
    /// </summary>
    private UpdaterConfig config;
    private ChannelManifestV2 manifest;
    /// <summary>
    /// Last GameConfig read or written by this view model. UpdateGameConfig merges each change into
    /// it instead of rereading the file.
    /// </summary>
    private GameConfig? currentGameConfig;
    /// <summary>
    /// True while LoadGameConfig assigns the selected options. It tells UpdateGameConfig to ignore
    /// the change handlers those assignments fire.
    /// </summary>
    private bool isLoadingGameConfig;

    public MainViewModel()
    {
        progress = new(value =>
        {
            ProgressCurrent = value.CurrentProgress;
            ProgressMax = value.MaxProgress;
            ProgressDescription = value.Description;
            Log.Information(value.Description);
        });

        // The flag is set and the file read begins before the method's first await, so the load
        // goes on after the constructor returns.
        LoadGameConfig();
    }

    [RelayCommand]
    private async Task SelectLanguage(GameLanguage newLanguage)
    {
        try
        {
            // Reads the file from disk rather than the cache, and replaces only Language in the
            // copy.
            var newGameConfig = await GameConfigService.Read() with { Language = newLanguage };
            await GameConfigService.Write(newGameConfig);
            // The settings build on this cache, so a later change keeps the new language.
            currentGameConfig = newGameConfig;
            await MessageBoxManager.GetMessageBoxStandard("Information", "Language successfully changed", ButtonEnum.Ok, Icon.Success)
                .ShowAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while setting language");
            await MessageBoxManager.GetMessageBoxStandard("Error", "Error while setting language: " + ex.Message, ButtonEnum.Ok, Icon.Error)
                .ShowAsync();
        }
    }


    [RelayCommand]
    private async Task Verify()
    {
        CanPlay = false;
        ProgressDescription = "Verifying";

        try
        {
            // Checks the selected channel together with the Install channel, so base install files
            // are restored as well as channel files.
            await FileService.CheckAndUpdateChannels([SelectedGameChannelOption, GameChannel.Install], progress);

            ProgressDescription = "Deleting extra files";
            // Runs only after both channels have been checked.
            await FileService.DeleteExtraFiles();

            ProgressDescription = "Done verifying";
            CanPlay = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while verifying");
            await MessageBoxManager.GetMessageBoxStandard("Updater error", "Error while verifying: " + ex.Message, ButtonEnum.Ok, Icon.Error)
                .ShowAsync();
        }
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the URL with its default handler; a URL is
    /// not an executable that can be started directly. The next three commands work the same way.
    /// </summary>
    [RelayCommand]
    private static async Task Smj() =>
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://cards.example",
            UseShellExecute = true,
        });

    [RelayCommand]
    private static async Task Wiki() =>
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://wiki.example",
            UseShellExecute = true,
        });

    [RelayCommand]
    private static async Task Forum() =>
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://forum.example",
            UseShellExecute = true,
        });

    [RelayCommand]
    private static async Task Discord() =>
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://discord.gg/example",
            UseShellExecute = true,
        });


    [RelayCommand]
    private async Task Play()
    {
        CanPlay = false;
        ProgressDescription = "Starting game";

        try
        {
            // Trim removes the space the raw-string template leaves around its text, including the
            // trailing one left when the additional parameters are blank.
            var gameProcessInfo = new ProcessStartInfo
            {
                FileName = @".\BattleForge.exe", Arguments =
                    $"""
                     -online {manifest.StartupParameters} {config.AdditionalStartupParameters}
                     """.Trim(), WorkingDirectory = Environment.CurrentDirectory,
            };
            var gameProcess = Process.Start(gameProcessInfo);

            // The window is hidden while the game runs rather than closed, so this method can
            // still log the exit code and show the error dialog.
            RequestHide?.Invoke();

            await gameProcess!.WaitForExitAsync();

            if (gameProcess.ExitCode is 0)
                Log.Information("""
                                Game process has exited at {exitTime} with exit code {exitCode}
                                """,
                    gameProcess.ExitTime,
                    gameProcess.ExitCode);
            else
                Log.Error("""
                          Game process has exited at {exitTime} with exit code {exitCode}
                          """,
                    gameProcess.ExitTime,
                    gameProcess.ExitCode);

            // Only for a nonzero exit, the full argument line is logged to help diagnose the
            // failure, and a topmost dialog with a support link is shown.
            if (gameProcess.ExitCode is not 0)
            {
                Log.Information($"""
                                 Game start arguments: "{string.Join(" ", ["-online", manifest.StartupParameters, config.AdditionalStartupParameters])}"
                                 """);

                await MessageBoxManager.GetMessageBoxCustom(new()
                    {
                        ContentTitle = "Game error",
                        ContentMessage =
                            "The game closed unexpectedly :-(\nPlease try running the updater again.\nIf you keep seeing this message, contact support.",
                        Icon = MsBox.Avalonia.Enums.Icon.Error,
                        Topmost = true,
                        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen,
                        HyperLinkParams = new()
                        {
                            Text = "Discord - Technical Support",
                            Action = () =>
                            {
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName =
                                        "https://discord.com/channels/000000000000000000/000000000000000000",
                                    UseShellExecute = true,
                                });
                            },
                        },
                    })
                    .ShowAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while starting game");
            await MessageBoxManager.GetMessageBoxStandard("Updater error", "Error while starting game: " + ex.Message, ButtonEnum.Ok, Icon.Error)
                .ShowAsync();
        }
        finally
        {
            // Runs on success, game error and exception alike. Because the dialogs above are
            // awaited, the launcher closes only after the user dismisses them.
            RequestClose?.Invoke();
        }
    }

    [RelayCommand]
    private async Task Update()
    {
        CanPlay = false;

        try
        {
            config = await UpdaterConfigService.Read();

            var channelOptions = new List<GameChannel> { GameChannel.Live, GameChannel.Test, GameChannel.Legacy };
            // Extra channels come from the updater config and are appended after the built-in
            // three.
            channelOptions.AddRange(config.AdditionalGameChannelOptions);
            GameChannelOptions = channelOptions;
            // The handler for this property does nothing here: config.GameChannel already equals
            // the assigned value, so this call neither writes nor downloads.
            SelectedGameChannelOption = config.GameChannel;

            var manifestList = await ManifestService.GetManifests([config.GameChannel]);
            // Only one channel is requested, so the first manifest is the selected channel's.
            manifest = manifestList.First();

            // A first install is assumed when no install time was recorded or the game executable
            // is missing from the working directory. In that case the Install channel and
            // dependencies are fetched too, and the time is saved so later starts update only the
            // channel.
            if (config.InstallTimestamp is null || !File.Exists("BattleForge.exe"))
            {
                await FileService.CheckAndUpdateChannels([GameChannel.Install, config.GameChannel], progress);
                await InstallDependencies(progress);
                config = config with { InstallTimestamp = DateTime.Now };
                await UpdaterConfigService.Write(config);
            }
            else
            {
                await FileService.CheckAndUpdateChannels([config.GameChannel], progress);
            }

            // Can start the patcher and close the window, which happens before CanPlay is set
            // below.
            CheckNewUpdater();

            CanPlay = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while updating");
            await MessageBoxManager.GetMessageBoxStandard("Updater error", "Error while updating: " + ex.Message, ButtonEnum.Ok, Icon.Error)
                .ShowAsync();
        }
    }

    /// <summary>
    /// Reports progress as steps out of two: 0/2 before DirectX 9, 1/2 before the VC++ runtime, and
    /// 2/2 when both are done.
    /// </summary>
    private static async Task InstallDependencies(IProgress<(string description, long currentProgress, long maxProgress)>? progress = null)
    {
        progress?.Report(("Installing DirectX9", 0, 2));
        await DependencyService.EnsureDirectX9Installed();
        progress?.Report(("Installing VcRedistX86", 1, 2));
        await DependencyService.EnsureVcRedistX86Installed();
        progress?.Report(("Done installing dependencies", 2, 2));
    }

    private void CheckNewUpdater()
    {
        // The .upd file is looked up relative to the current directory, named after the running
        // app domain plus ".exe.upd".
        if (File.Exists(AppDomain.CurrentDomain.FriendlyName + ".exe.upd"))
        {
            Log.Information("Updating updater");
            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                // Elevation by verb exists only on Windows; other shells refuse every verb but open.
                Verb = OperatingSystem.IsWindows() ? "runas" : "",
                FileName = ".\\Patcher.exe",
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = $"/pid{Environment.ProcessId}",
            };

            Process.Start(startInfo);

            RequestClose?.Invoke();
        }
    }

    private async Task LoadGameConfig()
    {
        isLoadingGameConfig = true;
        try
        {
            currentGameConfig = await GameConfigService.Read();

            // A stored value with no matching option falls back to the first entry. For DirectX
            // the fallback is the last entry, DirectX 11.
            SelectedLanguageOption = LanguageOptions.FirstOrDefault(option => option.Value == currentGameConfig.Language) ?? LanguageOptions.First();
            SelectedDirectXOption = DirectXOptions.FirstOrDefault(option => option.Value == currentGameConfig.DirectX) ?? DirectXOptions.Last();
            // Tuples compare field by field, so a stored (1920, 1080) selects "1920 x 1080".
            SelectedResolutionOption = ResolutionOptions.FirstOrDefault(option => option.Value == currentGameConfig.Resolution) ?? ResolutionOptions.First();
            // Doubles are matched with a tolerance of 0.001. A stored 1.2499 selects 125%, while a
            // stored 1.3 matches nothing and falls back to 100%.
            SelectedUiScaleOption = UiScaleOptions.FirstOrDefault(option => Math.Abs(option.Value - currentGameConfig.UiScale) < 0.001) ?? UiScaleOptions.First();
            Fullscreen = currentGameConfig.Fullscreen;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while loading game config");
        }
        finally
        {
            // Reset in finally so that a failed read does not leave later setting changes ignored.
            isLoadingGameConfig = false;
        }
    }

    private async Task UpdateGameConfig(
        GameLanguage? language = null,
        GameDirectX? directX = null,
        (int Width, int Height)? resolution = null,
        double? uiScale = null,
        bool? fullscreen = null)
    {
        // The check runs before any await, so the synchronous handler calls fired by
        // LoadGameConfig's assignments return here.
        if (isLoadingGameConfig)
            return;

        // Falls back to reading the file when no config has been cached yet, for example when the
        // initial load failed.
        var baseGameConfig = currentGameConfig ?? await GameConfigService.Read();
        // A null argument keeps the base value. For example, fullscreen: true alone changes only
        // Fullscreen, and a null selection changes nothing.
        var newGameConfig = baseGameConfig with
        {
            Language = language ?? baseGameConfig.Language,
            DirectX = directX ?? baseGameConfig.DirectX,
            Resolution = resolution ?? baseGameConfig.Resolution,
            UiScale = uiScale ?? baseGameConfig.UiScale,
            Fullscreen = fullscreen ?? baseGameConfig.Fullscreen,
        };

        // Record equality compares every field, so choosing the value already stored writes
        // nothing.
        if (newGameConfig != baseGameConfig)
        {
            try
            {
                // The cache is updated before the write, so a change made while it is pending
                // builds on this one. If the write fails, the catch reloads from disk and the UI
                // goes back to the stored values.
                currentGameConfig = newGameConfig;
                await GameConfigService.Write(newGameConfig);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while updating game config");
                await MessageBoxManager.GetMessageBoxStandard("Configuration error", "Error while updating configuration: " + ex.Message, ButtonEnum.Ok, Icon.Error)
                    .ShowAsync();
                // Reloading resets the selected options to what is on disk, and its flag stops
                // those assignments from starting another write.
                await LoadGameConfig();
            }
        }
    }

    /// <summary>
    /// Shows the flag for two seconds and then clears it. Callers discard the task so the handler
    /// does not wait.
    /// </summary>
    private static async Task ShowChangedFeedback(Action<bool> setter)
    {
        setter(true);
        await Task.Delay(2000);
        setter(false);
    }

    async partial void OnSelectedGameChannelOptionChanged(GameChannel value)
    {
        // This async void handler catches its own errors, which would otherwise end the launcher:
        // a switch before Update has read the config, or a failed download.
        try
        {
            // Equal values leave the handler with nothing to do, which is the case when Update
            // assigns the channel it just read.
            if (config.GameChannel != value)
            {
                config = config with { GameChannel = value };
                CanPlay = false;

                // The new channel is saved before the download, so if the download fails it is
                // still selected on the next start.
                await UpdaterConfigService.Write(config);

                // Only the new channel is checked here; the Install channel is fetched only during
                // Update and Verify.
                await FileService.CheckAndUpdateChannels([config.GameChannel], progress);

                var manifestList = await ManifestService.GetManifests([config.GameChannel]);
                // Refreshed so that Play uses the new channel's startup parameters.
                manifest = manifestList.First();

                CanPlay = true;

                _ = ShowChangedFeedback(v => GameChannelSaved = v);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error while changing channel");
            await MessageBoxManager.GetMessageBoxStandard("Updater error", "Error while changing channel: " + ex.Message, ButtonEnum.Ok, Icon.Error)
                .ShowAsync();
        }
    }

    partial void OnSelectedLanguageOptionChanged(ConfigOption<GameLanguage>? value)
    {
        // Discarded tasks: the write and the two-second indicator run without blocking the
        // property setter. The four handlers below follow the same pattern.
        _ = UpdateGameConfig(language: value?.Value);
        _ = ShowChangedFeedback(v => LanguageSaved = v);
    }

    partial void OnSelectedDirectXOptionChanged(ConfigOption<GameDirectX>? value)
    {
        _ = UpdateGameConfig(directX: value?.Value);
        _ = ShowChangedFeedback(v => DirectXSaved = v);
    }

    partial void OnSelectedResolutionOptionChanged(ConfigOption<(int Width, int Height)>? value)
    {
        _ = UpdateGameConfig(resolution: value?.Value);
        _ = ShowChangedFeedback(v => ResolutionSaved = v);
    }

    partial void OnSelectedUiScaleOptionChanged(ConfigOption<double>? value)
    {
        _ = UpdateGameConfig(uiScale: value?.Value);
        _ = ShowChangedFeedback(v => UiScaleSaved = v);
    }

    partial void OnFullscreenChanged(bool value)
    {
        _ = UpdateGameConfig(fullscreen: value);
        _ = ShowChangedFeedback(v => FullscreenSaved = v);
    }
}
