using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrameRen.ViewModels;
using BrameRen.Tests;
using UpdateServer;

[assembly: AvaloniaTestApplication(typeof(Stage))]
// The launcher works in the current directory, which is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrameRen.Tests;

/// <summary>
/// What the launcher finds on a player's machine: a game folder as the current directory, the
/// Documents folder, the stand-in server on a copy of stubs/data, the stand-in game and opener.
/// </summary>
public static class Stage
{
    public static readonly string Stubs = FindStubs();
    public static readonly string Temp = Directory.CreateTempSubdirectory("brameren-tests").FullName;
    public static readonly string Data = Path.Combine(Temp, "data");
    public static readonly string Documents = Path.Combine(Temp, "home", "Documents", "BattleForge");

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    // The dialogs need a desktop lifetime; the launcher's App would open its own window in one.
    private sealed class TestApp : Application
    {
        public override void RegisterServices()
        {
            ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime();
            base.RegisterServices();
        }

        public override void Initialize() => Styles.Add(new FluentTheme());
    }

    [ModuleInitializer]
    internal static void Start()
    {
        // Documents and the temp folder are read from HOME and TMPDIR.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Temp, "home"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Temp, "tmp"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory(Path.Combine(Temp, "tmp"));
        Directory.CreateDirectory(Documents);
        foreach (var file in Directory.EnumerateFiles(Path.Combine(Stubs, "data"), "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(Data, Path.GetRelativePath(Path.Combine(Stubs, "data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        StubServer.Start(Data, port);
        Environment.SetEnvironmentVariable("BRAMEREN_SERVER", $"http://127.0.0.1:{port}");
    }

    private static string FindStubs()
    {
        var folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder)!;
        return Path.Combine(folder, "stubs");
    }

    /// <summary>
    /// A new empty game folder as the current directory, holding the stand-in game, with no
    /// updater or game config and no news cache left from another test.
    /// </summary>
    public static void NewGameFolder()
    {
        var game = Directory.CreateTempSubdirectory("game").FullName;
        Environment.CurrentDirectory = game;
        File.Copy(Path.Combine(Stubs, "game"), Path.Combine(game, @".\BattleForge.exe"));
        File.SetUnixFileMode(Path.Combine(game, @".\BattleForge.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        foreach (var file in Directory.EnumerateFiles(Documents)) File.Delete(file);
        var cache = Path.Combine(Temp, "tmp", AppDomain.CurrentDomain.FriendlyName);
        if (Directory.Exists(cache)) Directory.Delete(cache, true);
    }

    /// <summary>A game folder after the first start's update has run to its end.</summary>
    public static async Task<MainViewModel> Installed()
    {
        NewGameFolder();
        var viewModel = new MainViewModel();
        await viewModel.UpdateCommand.ExecuteAsync(null);
        Assert.True(viewModel.CanPlay);
        return viewModel;
    }

    public static string Opened() => File.Exists("opened.log") ? File.ReadAllText("opened.log") : "";

    /// <summary>Waits, letting the UI thread run what was posted to it, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Answers the next dialog that opens by clicking the button with the given text, or closes it
    /// when no button is given; returns its title and texts.
    /// </summary>
    public static Task<string> AnswerDialog(string? button = null)
    {
        var answered = new TaskCompletionSource<string>();
        IDisposable? subscription = null;
        subscription = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) =>
        {
            subscription!.Dispose();
            var window = (Window)sender!;
            // The dialog's content is there once the layout that follows the opening has run.
            Dispatcher.UIThread.Post(() =>
            {
                var visuals = window.GetVisualDescendants().ToList();
                answered.SetResult(string.Join("\n", visuals.OfType<TextBox>().Select(text => text.Text).Prepend(window.Title)));
                if (button is null)
                {
                    window.Close();
                    return;
                }
                var clicked = visuals.OfType<Button>().First(b => b.IsVisible && Equals(b.Content, button));
                clicked.Command!.Execute(clicked.CommandParameter);
            }, DispatcherPriority.Background);
        });
        return answered.Task;
    }
}
