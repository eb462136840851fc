/*
 * Drives MainViewModel and NewsViewModel through each job the launcher offers, against a fresh
 * game folder from Stage and the local server that serves the copied stubs data. The tests then
 * check the files, configs and opened programs that result. Each test starts either from
 * Stage.Installed, a game folder after a full first update, or from Stage.NewGameFolder with
 * hand-written files. Results that can arrive after a command returns are polled with Stage.Until.
 * Dialogs are answered in advance with Stage.AnswerDialog, whose task yields the dialog's title
 * and texts.
 */
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using BrameRen.Models;
using BrameRen.Services;
using BrameRen.ViewModels;

namespace BrameRen.Tests;

/// <summary>One test for each job of the launcher, run as the window runs them.</summary>
public class JobTests
{
    [AvaloniaFact]
    public async Task FirstStartInstallsTheInstallChannelTheChannelAndTheRuntimes()
    {
        // Installed itself asserts CanPlay, so a failed first update already fails here.
        var viewModel = await Stage.Installed();

        Assert.Equal([GameChannel.Live, GameChannel.Test, GameChannel.Legacy], viewModel.GameChannelOptions);
        Assert.True(File.Exists("BattleForge.exe"));
        Assert.True(File.Exists("Data/Maps/map-01.pak"));
        Assert.NotNull((await UpdaterConfigService.Read()).InstallTimestamp);
        // The installers and the final progress text may appear only after UpdateCommand
        // completes, so both are polled rather than read once.
        await Stage.Until(() => Stage.Opened().Contains("Redist/DXSETUP.exe") && Stage.Opened().Contains("Redist/vc_redist.x86.exe"));
        await Stage.Until(() => viewModel.ProgressDescription == "Done installing dependencies");
    }

    [AvaloniaFact]
    public async Task LaterStartDownloadsOnlyTheChannelsMissingOrChangedFiles()
    {
        Stage.NewGameFolder();
        // A config with an install timestamp makes this a later start. The extra Internal channel
        // in the last argument is expected to join the channel options, as asserted below.
        await UpdaterConfigService.Write(new UpdaterConfig(GameChannel.Live, null, DateTime.Now, [GameChannel.Internal]));
        // This differs from the served file but must stay untouched, which shows the install
        // channel is not fetched again; base.pak staying absent shows the same.
        File.WriteAllText("BattleForge.exe", "installed");
        Directory.CreateDirectory("Data");
        // A local file whose content differs from the server's live file must be replaced.
        File.WriteAllText("Data/live.pak", "changed");

        var viewModel = new MainViewModel();
        await viewModel.UpdateCommand.ExecuteAsync(null);

        Assert.Equal([GameChannel.Live, GameChannel.Test, GameChannel.Legacy, GameChannel.Internal], viewModel.GameChannelOptions);
        Assert.Equal(File.ReadAllText(Path.Combine(Stage.Data, "live/Data/live.pak")), File.ReadAllText("Data/live.pak"));
        Assert.True(File.Exists("Data/Maps/map-01.pak"));
        Assert.False(File.Exists("Data/base.pak"));
        Assert.Equal("installed", File.ReadAllText("BattleForge.exe"));
        Assert.True(viewModel.CanPlay);
    }

    [AvaloniaFact]
    public async Task PlayStartsTheGameWithTheStartupParametersHidesAndCloses()
    {
        Stage.NewGameFolder();
        await UpdaterConfigService.Write(new UpdaterConfig(GameChannel.Live, "-windowed", null, []));
        var viewModel = new MainViewModel();
        await viewModel.UpdateCommand.ExecuteAsync(null);
        var hidden = false;
        var closed = false;
        viewModel.RequestHide += () => hidden = true;
        viewModel.RequestClose += () => closed = true;

        await viewModel.PlayCommand.ExecuteAsync(null);

        // The server's part comes from the data folder's startup-parameters.txt, trimmed as the
        // server trims it into the manifest.
        var parameters = File.ReadAllText(Path.Combine(Stage.Data, "startup-parameters.txt")).Trim();
        // game.log is expected to hold the command line: -online first, then the server's startup
        // parameters, then the config's own.
        Assert.Equal($"-online {parameters} -windowed\n", File.ReadAllText("game.log"));
        Assert.True(hidden);
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task VerifyRepairsTheChannelsAndDeletesExtraPakFilesOnYes()
    {
        var viewModel = await Stage.Installed();
        File.WriteAllText("Data/base.pak", "broken");
        Directory.CreateDirectory("Data/Old");
        File.WriteAllText("Data/Old/old.pak", "no channel names it");

        // Set up before the command, since it catches the next window that opens while Verify is
        // still being awaited.
        var dialog = Stage.AnswerDialog("Yes");
        await viewModel.VerifyCommand.ExecuteAsync(null);

        // Only Data/Old/old.pak counts as extra. base.pak is named by the install channel, so it
        // is repaired rather than deleted.
        Assert.Contains("Found 1 extra .pak files", await dialog);
        // Answering Yes removes the emptied folder as well as the file.
        Assert.False(Directory.Exists("Data/Old"));
        Assert.Equal(File.ReadAllText(Path.Combine(Stage.Data, "install/Data/base.pak")), File.ReadAllText("Data/base.pak"));
        Assert.True(viewModel.CanPlay);
    }

    [AvaloniaFact]
    public async Task SwitchingTheChannelSavesItAndUpdatesItsFiles()
    {
        var viewModel = await Stage.Installed();

        // Setting the option alone starts the save and the update; nothing returns a task, so
        // GameChannelSaved is polled.
        viewModel.SelectedGameChannelOption = GameChannel.Test;

        await Stage.Until(() => viewModel.GameChannelSaved);
        Assert.Equal(GameChannel.Test, (await UpdaterConfigService.Read()).GameChannel);
        Assert.True(File.Exists("Data/test.pak"));
        Assert.True(viewModel.CanPlay);

        // A channel the server does not have ends in the error dialog, with the launcher still open.
        Directory.Move(Path.Combine(Stage.Data, "legacy"), Path.Combine(Stage.Data, "legacy.gone"));
        try
        {
            // With no button text, the error dialog is simply closed.
            var dialog = Stage.AnswerDialog();
            viewModel.SelectedGameChannelOption = GameChannel.Legacy;
            Assert.Contains("Error while changing channel: ", await dialog);
        }
        finally
        {
            // Restored in finally so that later tests still find the legacy channel in the shared
            // data copy.
            Directory.Move(Path.Combine(Stage.Data, "legacy.gone"), Path.Combine(Stage.Data, "legacy"));
        }
        // The failed switch leaves Play disabled.
        Assert.False(viewModel.CanPlay);
    }

    [AvaloniaFact]
    public async Task GameSettingsShowTheGameConfigAndWriteJustTheChangedKey()
    {
        Stage.NewGameFolder();
        var configPath = Path.Combine(Stage.Documents, "config.json");
        // The assertions below expect maxshader 1024 to show as the DirectX 10 option.
        File.WriteAllText(configPath, """
            {"application": {"language": "de_DE", "maxshader": 1024, "screenwidth": 1920, "screenheight": 1080, "fullscreen": true, "volume": 7},
             "gui": {"ui_scale": 1.25}}
            """);

        var viewModel = new MainViewModel();
        // The settings are filled in after the constructor returns, so the first one is polled.
        await Stage.Until(() => viewModel.SelectedLanguageOption is not null);
        Assert.Equal(GameLanguage.de_DE, viewModel.SelectedLanguageOption.Value);
        Assert.Equal(GameDirectX.DirectX10, viewModel.SelectedDirectXOption.Value);
        Assert.Equal((1920, 1080), viewModel.SelectedResolutionOption.Value);
        Assert.Equal(1.25, viewModel.SelectedUiScaleOption.Value);
        Assert.True(viewModel.Fullscreen);

        // Index 1 of the resolution options is expected to be 1280 by 720, as checked below.
        viewModel.SelectedResolutionOption = viewModel.ResolutionOptions[1];

        // The setter does not await the save, so the file is polled for the new height.
        await Stage.Until(() => File.ReadAllText(configPath).Contains("720"));
        var application = JsonNode.Parse(File.ReadAllText(configPath))!["application"]!;
        Assert.Equal((1280, 720), ((int)application["screenwidth"]!, (int)application["screenheight"]!));
        // Keys the change does not touch, such as language and volume, keep their values.
        Assert.Equal("de_DE", (string?)application["language"]);
        Assert.Equal(7, (int)application["volume"]!);
        Assert.True(viewModel.ResolutionSaved);

        // A language set by its command stays when another setting is changed afterwards.
        var dialog = Stage.AnswerDialog();
        await viewModel.SelectLanguageCommand.ExecuteAsync(GameLanguage.fr_FR);
        Assert.Contains("Language successfully changed", await dialog);
        viewModel.Fullscreen = false;
        // The polled text relies on the file being written with a space after each colon.
        await Stage.Until(() => File.ReadAllText(configPath).Contains("\"fullscreen\": false"));
        Assert.Equal("fr_FR", (string?)JsonNode.Parse(File.ReadAllText(configPath))!["application"]!["language"]);
    }

    [AvaloniaFact]
    public async Task NewsShowsTheServersItemsInTheirWindowWithPinnedItemsApart()
    {
        Stage.NewGameFolder();

        var news = new NewsViewModel();

        // NewGameFolder left no local manifest and no cache, so the items checked here are
        // expected to be the server's.
        await Stage.Until(() => !news.IsLoading);
        var pinned = Assert.Single(news.StaticNewsItems);
        Assert.True(pinned.HasImage);
        // The image lies in a subfolder on the server, and so in the cache.
        Assert.True(File.Exists(Path.Combine(Stage.Temp, "tmp", AppDomain.CurrentDomain.FriendlyName, "images", "placeholder.png")));
        Assert.Equal(5, news.NewsItems.Count);
        // This item must be dropped by the CanShow filter in NewsViewModel.
        Assert.DoesNotContain(news.NewsItems, item => item.Title == "Last year's event");
        Assert.True(news.ShowCarousel);
        Assert.False(news.HasStatusMessage);

        // Opened reads opened.log in the game folder, where the URLs handed to the shell are
        // expected to land.
        news.NewsItems[0].OpenCommand.Execute(null);
        await Stage.Until(() => Stage.Opened().Contains("https://forum.example/new-map"));
    }

    [AvaloniaFact]
    public async Task LinksOpenTheirPagesInTheBrowser()
    {
        Stage.NewGameFolder();
        var viewModel = new MainViewModel();

        await viewModel.SmjCommand.ExecuteAsync(null);
        await viewModel.WikiCommand.ExecuteAsync(null);
        await viewModel.ForumCommand.ExecuteAsync(null);
        await viewModel.DiscordCommand.ExecuteAsync(null);

        // The pages may open after the commands return, so the number of logged lines is polled
        // first.
        await Stage.Until(() => Stage.Opened().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length == 4);
        // Sorting makes the check independent of which page opened first.
        Assert.Equal(["https://cards.example", "https://discord.gg/example", "https://forum.example", "https://wiki.example"],
            Stage.Opened().Split('\n', StringSplitOptions.RemoveEmptyEntries).Order());
    }

    [AvaloniaFact]
    public async Task ANewLauncherIsLeftAsUpdAndThePatcherTakesOver()
    {
        // The launcher's file name is the test host's own, so the served file counts as the
        // running launcher.
        var launcher = AppDomain.CurrentDomain.FriendlyName + ".exe";
        // With the file in the live channel's data, the first update downloads a new launcher.
        File.WriteAllText(Path.Combine(Stage.Data, "live", launcher), "new launcher");
        try
        {
            Stage.NewGameFolder();
            var viewModel = new MainViewModel();
            var closed = false;
            viewModel.RequestClose += () => closed = true;

            await viewModel.UpdateCommand.ExecuteAsync(null);

            // The new launcher is expected as .upd beside the old one's name, while the launcher
            // closes and Patcher.exe is started.
            Assert.Equal("new launcher", File.ReadAllText(launcher + ".upd"));
            Assert.False(File.Exists(launcher));
            Assert.True(closed);
            await Stage.Until(() => Stage.Opened().Contains(@".\Patcher.exe"));
        }
        finally
        {
            // Removed in finally so that later tests' updates do not pick up a launcher again.
            File.Delete(Path.Combine(Stage.Data, "live", launcher));
        }
    }
}
