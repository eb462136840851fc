/*
 * Checks the edge cases under the launcher's jobs. These cover server, game and installer
 * failures, dialog answers that keep files or roll settings back, and local, empty and broken news
 * manifests. FileService, UpdaterConfigService, DependencyService and RateProgress are also called
 * directly. Tests that need the UI thread and its dialogs are AvaloniaFact, and the ones calling
 * services alone are plain Fact. Environment variables a test changes are put back in finally,
 * because the tests share one process.
 */
using Avalonia.Headless.XUnit;
using BrameRen.Models;
using BrameRen.Services;
using BrameRen.Utils;
using BrameRen.ViewModels;

namespace BrameRen.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [AvaloniaFact]
    public async Task AnUnreachableServerEndsTheUpdateInItsErrorDialog()
    {
        Stage.NewGameFolder();
        // The earlier value, which points at the local server, is kept so that it can be restored.
        var server = Environment.GetEnvironmentVariable("BRAMEREN_SERVER");
        // Port 9 (discard) has no listener here.
        Environment.SetEnvironmentVariable("BRAMEREN_SERVER", "http://127.0.0.1:9");
        try
        {
            var viewModel = new MainViewModel();
            // OK dismisses the error dialog that the failed update opens.
            var dialog = Stage.AnswerDialog("OK");
            await viewModel.UpdateCommand.ExecuteAsync(null);

            Assert.Contains("Error while updating", await dialog);
            // After the failed update, Play stays disabled.
            Assert.False(viewModel.CanPlay);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRAMEREN_SERVER", server);
        }
    }

    [AvaloniaFact]
    public async Task AGameThatExitsWithAnErrorShowsTheGameErrorDialogAndTheLauncherStillCloses()
    {
        var viewModel = await Stage.Installed();
        var closed = false;
        viewModel.RequestClose += () => closed = true;
        // This variable is expected to make the game exit with a non-zero code, so Play takes its
        // error path.
        Environment.SetEnvironmentVariable("BRAMEREN_GAME_EXIT_CODE", "3");
        try
        {
            var dialog = Stage.AnswerDialog();
            await viewModel.PlayCommand.ExecuteAsync(null);

            Assert.StartsWith("Game error", await dialog);
            // The launcher closes even after showing the error dialog.
            Assert.True(closed);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRAMEREN_GAME_EXIT_CODE", null);
        }
    }

    [AvaloniaFact]
    public async Task VerifyKeepsExtraPakFilesOnNo()
    {
        var viewModel = await Stage.Installed();
        File.WriteAllText("Data/old.pak", "no channel names it");

        var dialog = Stage.AnswerDialog("No");
        await viewModel.VerifyCommand.ExecuteAsync(null);

        // Awaiting the dialog confirms it was shown before the file's survival after No is
        // checked.
        await dialog;
        Assert.True(File.Exists("Data/old.pak"));
    }

    [AvaloniaFact]
    public async Task ChangingASettingBeforeTheGamesFirstRunSaysSoAndGoesBack()
    {
        Stage.NewGameFolder();
        var viewModel = new MainViewModel();
        await Stage.Until(() => viewModel.SelectedLanguageOption is not null);

        var dialog = Stage.AnswerDialog("OK");
        // Index 1 is another language than the en_US default, and it is refused because the game
        // has no config yet.
        viewModel.SelectedLanguageOption = viewModel.LanguageOptions[1];

        Assert.Contains("Game must be launched at least once", await dialog);
        // The selection is reset to en_US asynchronously, hence the polling.
        await Stage.Until(() => viewModel.SelectedLanguageOption.Value == GameLanguage.en_US);
        // The refused change writes no game config at all.
        Assert.False(File.Exists(Path.Combine(Stage.Documents, "config.json")));
    }

    [AvaloniaFact]
    public async Task ALocalNewsManifestWinsAndAFailureOrAnEmptyListShowsAStatus()
    {
        Stage.NewGameFolder();
        // A manifest in the game folder is read instead of the server's, so Local is the only item
        // expected.
        File.WriteAllText("manifest-news.json", """
            {"Items": [{"TitleText": "Local", "DescriptionText": "", "ShowTimestamp": 0, "HideTimestamp": 4102444800,
                        "LinkUrl": "https://forum.example/local", "IsPinned": false}]}
            """);
        var local = new NewsViewModel();
        await Stage.Until(() => !local.IsLoading);
        Assert.Equal("Local", Assert.Single(local.NewsItems).Title);
        // An empty DescriptionText makes HasSummary false.
        Assert.False(local.NewsItems[0].HasSummary);
        Assert.False(local.ShowStaticNews);

        File.WriteAllText("manifest-news.json", """{"Items": []}""");
        var empty = new NewsViewModel();
        await Stage.Until(() => !empty.IsLoading);
        // An empty item list ends loading with the no-news status.
        Assert.True(empty.HasStatusMessage);

        File.WriteAllText("manifest-news.json", "{");
        var broken = new NewsViewModel();
        await Stage.Until(() => !broken.IsLoading);
        // Unparseable JSON reaches the catch in LoadNews, and since nothing was shown, the failure
        // status is set.
        Assert.Equal("News could not be loaded", broken.StatusMessage);
    }

    [Fact]
    public async Task MissingAndChangedFilesAreCollectedAndUpToDateOnesAreNot()
    {
        Stage.NewGameFolder();
        File.WriteAllText("same.pak", "same");
        File.WriteAllText("changed.pak", "old");
        // This is the hash of the text "same", so only same.pak is up to date. changed.pak is
        // listed with the same hash but holds other content.
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData("same"u8));
        var url = new Uri("http://127.0.0.1/unused");
        var manifest = new ChannelManifestV2(DateTime.Now, "", "live",
        [
            new("same.pak", hash, 4, null, url),
            new("changed.pak", hash, 4, null, url),
            new("Data/missing.pak", hash, 4, null, url),
        ]);

        // The same manifest twice: a file that two channels list is collected once.
        var collected = await FileService.CollectUpdates([manifest, manifest]);

        // Sorting makes the check independent of the order of collection.
        Assert.Equal(["changed.pak", "Data/missing.pak"], collected.Select(file => file.Path).Order());
    }

    [Fact]
    public async Task AManifestPathOutsideTheGameFolderIsRefused()
    {
        Stage.NewGameFolder();
        // A relative path that climbs out of the game folder.
        var file = new FileUpdateInfoV2("../outside.pak", "", 1, null, new Uri("http://127.0.0.1/unused"));

        await Assert.ThrowsAsync<ApplicationException>(() => FileService.DownloadFiles([file]));
        // Nothing may be written beside the game folder, not even a partial file with a suffix.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Environment.CurrentDirectory)!, "outside.pak*"));
    }

    [Fact]
    public async Task AMalformedUpdaterConfigIsResetToDefaultsAndWrittenBack()
    {
        Stage.NewGameFolder();
        var path = Path.Combine(Stage.Documents, "updater-config.json");
        File.WriteAllText(path, "{ not json");

        var config = await UpdaterConfigService.Read();

        Assert.Equal(GameChannel.Live, config.GameChannel);
        Assert.Null(config.InstallTimestamp);
        // A second read gives the same channel and the bad text is gone from the file, so the
        // defaults were written back.
        Assert.Equal(config.GameChannel, (await UpdaterConfigService.Read()).GameChannel);
        Assert.DoesNotContain("not json", File.ReadAllText(path));
    }

    [Fact]
    public async Task ARuntimeThatIsThereIsKeptAndAFailingInstallerNamesItsRuntime()
    {
        Stage.NewGameFolder();
        // Linux has no 32-bit system folder, so the runtime's file is looked for in the game folder.
        File.WriteAllText("d3dx9_43.dll", "");
        await DependencyService.EnsureDirectX9Installed();
        // No installer was started, so nothing was logged as opened.
        Assert.Equal("", Stage.Opened());

        // An executable installer is run itself rather than handed to the opener.
        Directory.CreateDirectory("Redist");
        // The script exits with 1603, which is neither 0 nor 3010, so EnsureInstalled throws with
        // the runtime's name.
        File.WriteAllText("Redist/vc_redist.x86.exe", "#!/bin/sh\nexit 1603\n");
        // The file must be executable to be run directly.
        File.SetUnixFileMode("Redist/vc_redist.x86.exe", UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var error = await Assert.ThrowsAsync<ApplicationException>(DependencyService.EnsureVcRedistX86Installed);
        Assert.Contains("VC++ x86", error.Message);
    }

    [Fact]
    public async Task RateProgressReportsTheLatestValueWithRateAndTimeLeftOnlyAfterTheFirstReport()
    {
        var calls = new List<(long Current, long Max, double Rate, TimeSpan TimeLeft)>();
        // Ticks every 20 ms keep the test short.
        var progress = new RateProgress<long>(TimeSpan.FromMilliseconds(20), (current, max, rate, timeLeft) =>
        {
            lock (calls) calls.Add((current, max, rate, timeLeft));
        });
        await Task.Delay(100);
        // Ticks ran during the delay, but none calls back before a report.
        lock (calls) Assert.Empty(calls);

        ((IProgress<(long, long)>)progress).Report((10, 40));
        ((IProgress<(long, long)>)progress).Report((20, 40));
        await Stage.Until(() => { lock (calls) return calls.Count > 0; });
        progress.Dispose();
        // A second Dispose returns early at the disposed flag.
        progress.Dispose();

        var (current, max, rate, timeLeft) = calls[^1];
        // Only the latest report is kept, so the last call sees (20, 40).
        Assert.Equal((20, 40), (current, max));
        Assert.True(rate > 0);
        // Time left is the remaining amount over the rate: 40 - 20 = 20 units at rate r gives 20 /
        // r seconds.
        Assert.Equal(20 / rate, timeLeft.TotalSeconds, 0.01);
    }
}
