/*
 * Brings local game files in line with remote channel manifests. Manifests are fetched, each
 * listed file is hashed with MD5 to collect missing or changed ones, and those are streamed in
 * parallel to a temporary .upd file that then replaces the target. CheckAndUpdateChannels runs
 * fetch, collect and download in that order and turns each stage's counts into text progress
 * reports. DeleteExtraFiles separately checks the .pak files on disk against every channel's
 * manifest and, once the user agrees, removes unlisted ones and then empty folders. Paths are
 * taken relative to the process's current directory.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Linq;
using System.Security.Cryptography;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Serilog;
using BrameRen.Models;
using BrameRen.Utils;

namespace BrameRen.Services;

public static class FileService
{
    /// <summary>
    /// Returns every manifest file whose local MD5 differs from the manifest hash or whose file is
    /// missing. A file listed in two manifests is hashed twice but collected once, so no two download
    /// workers write the same file.
    /// </summary>
    public static async Task<IReadOnlyCollection<FileUpdateInfoV2>> CollectUpdates(
        IList<ChannelManifestV2> manifests,
        IProgress<(int current, int max)>? filesProgress = null)
    {
        var filesToUpdate = new ConcurrentBag<FileUpdateInfoV2>(); // Need to use concurrent because of parallel execution
        // Duplicates across manifests are counted too, so the progress maximum equals the number
        // of hashes computed, not the number of distinct files.
        int totalCount = manifests.Sum(m => m.Files.Count);
        int processedCount = 0;
        
        // Half the logical processors, held between 2 and 8: 1 core gives 2, 12 give 6, 32 give 8.
        await Parallel.ForEachAsync(manifests.SelectMany(m => m.Files), new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 2, 8)
        }, async (file, ct) =>
        {
            // Only missing-file and missing-folder errors are caught below; any other I/O error,
            // such as denied access, escapes and faults the whole ForEachAsync, so CollectUpdates
            // throws.
            try
            {
                // The path is opened as given, relative to the current directory, with a 1 MB
                // buffer and a sequential-scan hint for one front-to-back read.
                await using var stream = new FileStream(
                    file.Path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    1024 * 1024, // 1 MB
                    FileOptions.SequentialScan | FileOptions.Asynchronous);

                var hash = await MD5.HashDataAsync(stream, ct);
                // Lowercase hex compared ordinally, so a manifest hash counts as a match only if
                // it is also lowercase hex.
                var hashString = Convert.ToHexStringLower(hash);

                if (!hashString.Equals(file.Hash))
                {
                    filesToUpdate.Add(file);
                    Log.Information("Collected file: {path}", file.Path);
                }
            }
            // If the file doesn't exist
            catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
            {
                filesToUpdate.Add(file);
                Log.Information("Collected file: {path}", file.Path);
            }

            // Update progress
            var current = Interlocked.Increment(ref processedCount);
            // The shared counter advances once per file, after it is hashed or found missing.
            filesProgress?.Report((current, totalCount));
        });

        // Send last update progress just in case
        filesProgress?.Report((processedCount, totalCount));
        
        // Keeps one entry per path, whichever the bag yields first; the bag's order is not the
        // manifests' order.
        return filesToUpdate.DistinctBy(file => file.Path).ToList();
    }

    /// <summary>
    /// Each file is written to a sibling .upd path and then moved over the target, with the same
    /// parallel limit as hashing; one failed download faults the whole call, while files already
    /// moved stay moved.
    /// </summary>
    public static async Task DownloadFiles(
        IReadOnlyCollection<FileUpdateInfoV2> filesToUpdate,
        IProgress<(long bytesCurrent, long bytesMax)>? bytesProgress = null)
    {
        // The maximum is the sum of the manifests' UncompressedSize, while progress counts bytes
        // read from the responses, so the two meet only when the served bytes match those sizes.
        long totalCount = filesToUpdate.Sum(f => f.UncompressedSize);
        long processedCount = 0;
        
        await Parallel.ForEachAsync(filesToUpdate, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 2, 8)
        }, async (file, ct) =>
        {
            Log.Information("Downloading file {path}", file.Path);
            
            // A path outside the game directory throws here, before any folder is created or
            // request sent.
            var localPath = ResolveGamePath(file.Path);
            var directory = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
            // rather than held in memory; a non-success status throws on the next line.
            using var response = await Http.Client.GetAsync(file.Url,
                HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            
            // To help with self-updating
            var tempPath = localPath + ".upd";
        
            await using var remoteStream = await response.Content.ReadAsStreamAsync(ct);
            // FileMode.Create truncates any .upd left by an earlier run; the real target is
            // untouched until the move.
            await using var localStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.Asynchronous);
            
            // The pool may hand out a larger array; ReadAsync fills up to its full length and only
            // bytesRead bytes are written. The finally returns it even when a read or write
            // throws.
            var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
            try
            {
                int bytesRead;
                while ((bytesRead = await remoteStream.ReadAsync(buffer, ct)) > 0)
                {
                    await localStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);

                    // All workers share processedCount, so the sum is across files: two workers
                    // each reading 64 KB report 128 KB.
                    var current = Interlocked.Add(ref processedCount, bytesRead);
                    bytesProgress?.Report((current, totalCount));
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
            // Closed before the move: Windows cannot move a file that is open without delete sharing.
            await localStream.DisposeAsync();

            // The running updater's own file is locked, so its update is left as .upd
            // Any other file is overwritten
            if (!file.Path.Contains(AppDomain.CurrentDomain.FriendlyName))
            {
                // Reached only when the manifest path does not contain the app's name as a
                // substring, in any folder. Clearing attributes such as read-only lets the
                // overwriting move succeed.
                if (File.Exists(localPath)) File.SetAttributes(localPath, FileAttributes.Normal);
                File.Move(tempPath, localPath, true);
            }
        });
        
        // Send last update progress just in case
        bytesProgress?.Report((processedCount, totalCount));
    }

    /// <summary>
    /// With base C:\Game, data/a.pak gives relative data\a.pak and is accepted; ../x gives ..\x and
    /// throws; a path on another drive stays rooted after GetRelativePath and throws; a relative
    /// result of exactly .. is the parent itself.
    /// </summary>
    private static string ResolveGamePath(string path)
    {
        var baseDir = Path.GetFullPath(Environment.CurrentDirectory);
        var fullPath = Path.GetFullPath(path, baseDir);
        var relative = Path.GetRelativePath(baseDir, fullPath);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            throw new ApplicationException($"File path is outside the game directory: {path}");
        return fullPath;
    }

    public static async Task DeleteExtraFiles()
    {
        // Every channel's manifest is fetched, so a .pak listed by any channel is kept.
        var manifests = await ManifestService.GetManifests(Enum.GetValues<GameChannel>());

        // Manifest paths are made full against the current directory and compared ignoring case,
        // matching the full paths EnumerateFiles returns for that absolute directory.
        var gameFiles = manifests
            .SelectMany(m => m.Files)
            .Select(f => Path.GetFullPath(f.Path, Environment.CurrentDirectory))
            .ToFrozenSet(StringComparer.OrdinalIgnoreCase);

        var filesToDelete = Directory
            .EnumerateFiles(Environment.CurrentDirectory, "*.pak", SearchOption.AllDirectories)
            .Where(f => !gameFiles.Contains(f))
            .ToList();
        
        // Nothing to delete - return
        if (filesToDelete.Count == 0) return;

        // Nothing is deleted unless the answer is Yes; any other answer logs each skipped path.
        if (await MessageBoxManager.GetMessageBoxStandard(
                    "Delete extra files",
                    $"Found {filesToDelete.Count} extra .pak files to delete.\n\n" +
                    "Do you want to delete them now?",
                    ButtonEnum.YesNo,
                    Icon.Warning)
                .ShowAsync() != ButtonResult.Yes)
        {
            // User declined - needs logging
            foreach (var file in filesToDelete) 
                Log.Information("Skip extra file: {path}", file);
            
            return;
        }
        
        // Delete files
        foreach (var file in filesToDelete)
        {
            try
            {
                // The read-only attribute is cleared first so File.Delete does not refuse the
                // file; a failure on one file is logged and the loop continues.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
                Log.Information("Deleted extra file: {path}", file);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to delete extra file: {path}", file);
            }
        }
        
        // Delete empty dirs
        foreach (var directory in Directory.EnumerateDirectories(Environment.CurrentDirectory, "*", SearchOption.AllDirectories)
                     .OrderByDescending(d => d.Length)
                     .ToList())
        {
            // Folders are ordered longest path first, so a\b is handled before a, and a parent
            // emptied by removing its child goes in the same pass. The list is built before any
            // deletion, and any empty folder under the game directory is removed, not only ones
            // that held deleted files.
            if (Directory.EnumerateFileSystemEntries(directory).Any()) continue;
            try
            {
                Directory.Delete(directory);
                Log.Information("Deleted extra directory: {path}", directory);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to delete extra directory: {path}", directory);
            }
        }
    }

    /// <summary>
    /// All stages report through one callback as (text, current, max); checking and downloading
    /// each go through a RateProgress whose callback formats the count, rate and time left it is
    /// given.
    /// </summary>
    public static async Task CheckAndUpdateChannels(GameChannel[] channels,
        IProgress<(string operation, long currentValue, long maxValue)>? progress = null)
    {
        // Reports of (0, 1) and (1, 1) mark the edges of the counted stages on a 0-to-1 scale.
        progress?.Report(("Getting information from server", 0, 1));
        var manifests = await ManifestService.GetManifests(channels);
        
        using var collectProgress = new RateProgress<int>(TimeSpan.FromMilliseconds(500),
            (cur, max, rate, time) => progress?.Report(
                ($"Checking files: {cur} / {max} files  •  {(long)rate} files/s  •  {time.ToReadableTimeLeft()}",
                cur,
                max)));
        var files = await CollectUpdates(manifests, collectProgress);
        // Disposed here, ahead of the "Done checking files" report, rather than when the method
        // returns.
        collectProgress.Dispose();
        
        progress?.Report(("Done checking files", 1, 1));
        // With nothing to download, "Done checking files" is the last report.
        if (files.Count > 0)
        {
            using var downloadProgress = new RateProgress<long>(TimeSpan.FromMilliseconds(500),
                (cur, max, rate, time) => progress?.Report(
                    ($"Downloading files: {cur.ToReadableSize()} / {max.ToReadableSize()}  •  {((long)rate).ToReadableSize()}/s  •  {time.ToReadableTimeLeft()}",
                        cur,
                        max)));
            await DownloadFiles(files, downloadProgress);
            downloadProgress.Dispose();
            
            progress?.Report(("Done downloading files", 1, 1));
        }
    }
}
