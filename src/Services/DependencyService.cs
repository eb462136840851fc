using System.Diagnostics;
using Serilog;

namespace BrameRen.Services;

/// <summary>
/// Installs the runtimes the game needs from the redistributables that the Install channel puts in
/// the game's Redist folder.
/// </summary>
public static class DependencyService
{
    public static Task EnsureDirectX9Installed() =>
        EnsureInstalled("DirectX 9", "d3dx9_43.dll", "DXSETUP.exe", "/silent");

    public static Task EnsureVcRedistX86Installed() =>
        EnsureInstalled("VC++ x86 runtime", "vcruntime140.dll", "vc_redist.x86.exe", "/install /quiet /norestart");

    private static async Task EnsureInstalled(string name, string runtimeFile, string installer, string arguments)
    {
        // The game is 32-bit, so its runtimes live in the 32-bit system folder.
        var runtimePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), runtimeFile);
        if (File.Exists(runtimePath))
        {
            Log.Information("{name} is already installed", name);
            return;
        }

        Log.Information("Installing {name}", name);
        // Through the shell, because the installers ask for elevation themselves.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.CurrentDirectory, "Redist", installer),
            Arguments = arguments,
            UseShellExecute = true,
        });
        await process!.WaitForExitAsync();

        // 3010 means installed, with a restart needed to finish.
        if (process.ExitCode is not (0 or 3010))
            throw new ApplicationException($"Failed to install {name}: installer exit code {process.ExitCode}");

        Log.Information("Installed {name} with exit code {exitCode}", name, process.ExitCode);
    }
}
