/*
 * Keeps a self-hosted service up to date by repeatedly asking the base manifest checker for a
 * newer version, downloading its package and checking its SHA-256 against the manifest. The
 * package is then extracted into a folder named after the version and, on Windows, the service is
 * pointed at the new executable and restarted. ExecuteAsync first starts ConsolidateUpdate in the
 * background to delete version folders older than the running version, then runs
 * CheckForUpdateAsync immediately and again on every timer tick. Paths and the service name come
 * from the constructor, and the download folder is wiped at the start of every check.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Polly;
using Cloud.Dralenex.Shared.Models;
using Cloud.Dralenex.Shared.Services;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace Cloud.Dralenex.Shared.Web.Services;

/// <summary>
/// Service launched at startup to check if updates are available.
/// </summary>
public abstract class SelfHostedUpdaterServiceBase : ManifestUpdateCheckerBase
{
    /// <summary>
    /// Interval duration between two checks.
    /// </summary>
    protected static readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(20);

    private string _manifestUri;
    private decimal _currentVersion;
    private string _downloadPath;
    private string _installDirectory;
    private string _windowsServiceName;

    protected SelfHostedUpdaterServiceBase(string manifestUri, decimal currentVersion, string downloadPath, string installDirectory, string windowsServiceName)
        : base(manifestUri, currentVersion)
    {
        _manifestUri = manifestUri;
        _currentVersion = currentVersion;
        _downloadPath = downloadPath;
        _installDirectory = installDirectory;
        _windowsServiceName = windowsServiceName;
    }

    /// <summary>
    /// Does nothing by default; subclasses override it to receive the "Found update" and "Update
    /// extracted" progress messages sent during CheckForUpdateAsync.
    /// </summary>
    protected virtual Task NotifyAsync(string title, string message, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Triggered when the application host is ready to start the service.
    /// </summary>
    /// <param name="stoppingToken">Indicates that the start process has been aborted.</param>
    protected async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.Info($"Update checker started. Check interval: {_checkInterval}.");

        // Consolidation runs on the thread pool so its retry waits, which can total minutes, do
        // not hold back the first check; its exceptions are logged here rather than left
        // unobserved.
        _ = Task.Run(() =>
        {
            try { ConsolidateUpdate(); }
            catch (Exception e) { _log.Error(e, "Consolidate update failed."); }
        }, stoppingToken);

        using var periodicTimer = new PeriodicTimer(_checkInterval);

        // The do-while makes the first check run at startup instead of after the first 20-minute
        // interval.
        do
        {
            // A failed check, including a hash mismatch, is only logged, and the loop carries on
            // so the next tick tries again.
            try { await CheckForUpdateAsync(stoppingToken); }
            catch (Exception e) { _log.Error(e, "Update check failed."); }
        }
        while (await periodicTimer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>
    /// Reconfigures the Windows service to launch from the new version's directory and restarts it.
    /// </summary>
    protected virtual async Task ReconfigureAndRestartAsync(string unzipPath, string version, CancellationToken cancellationToken)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            //NOOP. Only implemented on Windows for now
            return;
        }

        // The path is quoted so an install directory containing spaces stays one executable path;
        // for example, install directory C:\apps, version 12345678.2 and service Svc give
        // "C:\apps\12345678.2\Svc.exe".
        var binPath = $"\"{Path.Combine(unzipPath, _windowsServiceName + ".exe")}\"";

        _log.Info($"Reconfiguring service '{_windowsServiceName}' to use '{binPath}'.");

        var scProcessInfo = new ProcessStartInfo
        {
            FileName = "sc.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        scProcessInfo.ArgumentList.Add("config");
        scProcessInfo.ArgumentList.Add(_windowsServiceName);
        // sc.exe expects "binPath=" and its value as two separate tokens, which ArgumentList
        // passes without further quoting.
        scProcessInfo.ArgumentList.Add("binPath=");
        scProcessInfo.ArgumentList.Add(binPath);

        using (var scProcess = Process.Start(scProcessInfo))
        {
            await scProcess.WaitForExitAsync(cancellationToken);

            // A nonzero exit code is only logged; the restart below still happens, so the service
            // would come back on its previous binary path.
            if (scProcess.ExitCode == 0)
            {
                _log.Info($"Reconfigured service '{_windowsServiceName}' to use '{binPath}'.");
            }
            else
            {
                _log.Error($"Failed to reconfigure service '{_windowsServiceName}' (sc.exe exited with code {scProcess.ExitCode}).");
            }
        }

        _log.Info("Restarting.");

        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell",
            // fire-and-forget: Restart-Service blocks until this service stops
            ArgumentList = { "-NoProfile", "-Command", $"Restart-Service -Name '{_windowsServiceName?.Replace("'", "''")}'" },
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }

    /// <inheritdoc cref="ManifestUpdateCheckerBase.GetAvailableUpdateAsync(System.Threading.CancellationToken)" />
    public async Task CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        _log.Info($"Checking for updates. Current version '{_currentVersion}'. Manifest URI: '{_manifestUri}'.");

        // Deleting and recreating the folder means each check starts with an empty download area,
        // even when no update is found.
        if (Directory.Exists(_downloadPath))
        {
            Directory.Delete(_downloadPath, true);
        }
        Directory.CreateDirectory(_downloadPath);

        using var client = new HttpClient();

        var remoteManifest = await GetAvailableUpdateAsync(cancellationToken);

        // A null manifest means there is nothing to install, so the method ends with only the
        // empty download folder created.
        if (remoteManifest == null)
            return;

        var remoteVersion = remoteManifest.Version;

        _log.Info($"Proceeding with update to remote version '{remoteVersion}'.");

        await NotifyAsync("Found update", $"Found update. Remote version: '{remoteVersion}', current version '{_currentVersion}'. Proceeding with update.", cancellationToken);

        // The package file is named after the version, for example 12345678.2.zip.
        var toBeInstalledFilePath = Path.Combine(_downloadPath, $"{remoteVersion}.zip");

        if (File.Exists(toBeInstalledFilePath))
        {
            File.Delete(toBeInstalledFilePath);

            _log.Info($"Deleted '{toBeInstalledFilePath}'.");

            await Task.Delay(500, cancellationToken); // launched a few ms after deletion of the old zip, if same filename - we must wait or could corrupt zip
        }

        using (var stream = File.OpenWrite(toBeInstalledFilePath))
        {
            await (await client.GetStreamAsync(remoteManifest.PackageUri, cancellationToken)).CopyToAsync(stream, cancellationToken);

            _log.Info($"Downloaded new package in '{toBeInstalledFilePath}'.");
        }

        // Only the package the manifest vouches for is installed: its SHA-256 must be the published one.
        using (var stream = File.OpenRead(toBeInstalledFilePath))
        {
            // Convert.ToHexString produces uppercase hex, so the comparison ignores case to accept
            // a lowercase hash in the manifest; a mismatch throws before anything is extracted.
            if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)), remoteManifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Package '{toBeInstalledFilePath}' does not match the SHA-256 of the manifest; version '{remoteVersion}' is not installed.");
        }

        // Naming the folder after the version lets ConsolidateUpdate later recognise and remove it
        // when its name has the eight-digits, dot, digits form.
        var unzipPath = Path.Combine(_installDirectory, remoteVersion);

        // A folder left from an earlier attempt at the same version is removed so extraction
        // starts from an empty directory.
        if (Directory.Exists(unzipPath))
        {
            Directory.Delete(unzipPath, true);

            _log.Info($"Deleted '{unzipPath}'.");

            await Task.Delay(500, cancellationToken); // if download even a few ms after deletion of the old zip, if same filename - must wait or could corrupt extracted zip
        }

        Directory.CreateDirectory(unzipPath);

        using (var archive = ArchiveFactory.OpenArchive(toBeInstalledFilePath))
        {
            // Directory entries are skipped because ExtractFullPath recreates each file's folders
            // from its entry path.
            foreach (var entry in archive.Entries.Where(entry => !entry.IsDirectory))
            {
                entry.WriteToDirectory(unzipPath, new ExtractionOptions
                {
                    ExtractFullPath = true,
                    Overwrite = true
                });
            }
        }

        _log.Info($"Package content extracted to '{unzipPath}'.");

        await NotifyAsync("Update extracted", $"Version '{remoteVersion}' has been extracted. Reconfiguring and restarting.", cancellationToken);

        // On macOS and Linux the new version stays extracted but nothing is reconfigured or
        // restarted.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            _log.Warn("Self-update reconfiguration is not implemented on this platform.");

            return;
        }

        await ReconfigureAndRestartAsync(unzipPath, remoteVersion, cancellationToken);
    }

    /// <summary>
    /// Removes old update version folders. Use at startup when service is running.
    /// </summary>
    public void ConsolidateUpdate()
    {
        _log.Info($"Consolidating updates in '{_installDirectory}'. Current version '{_currentVersion}'.");

        var directories = Directory.GetDirectories(_installDirectory);

        foreach (var directoryPath in directories)
        {
            // The pattern is tested against the full path and requires it to end in eight digits,
            // a dot and any further digits, such as ...\12345678.2.
            var folderNameIsVersion = Regex.IsMatch(directoryPath, @"\d{8}\.\d*$");

            // The last path segment is parsed with the invariant culture so the dot is read as the
            // decimal separator on any machine locale; with current version 12345678.3, folder
            // 12345678.2 is deleted and folder 12345678.3 is kept.
            if (folderNameIsVersion && decimal.Parse(directoryPath.Split(Path.DirectorySeparatorChar).Last(), CultureInfo.InvariantCulture) < _currentVersion)
            {
                try
                {
                    // Up to 10 retries, 30 seconds apart, give a still-running old process up to
                    // five minutes to release its files. DirectoryNotFoundException is excluded
                    // because the folder is already gone, so it reaches the catch below at once.
                    Policy.Handle<IOException>(ex => ex is not DirectoryNotFoundException)
                          .WaitAndRetry(10, _ => TimeSpan.FromSeconds(30),
                              onRetry: (ex, delay, attempt, _) =>
                                  _log.Warn($"Old version directory '{directoryPath}' still in use, retrying in {delay} (attempt {attempt}/10): {ex.Message}"))
                          .Execute(() =>
                          {
                              Directory.Delete(directoryPath, true);
                              _log.Info($"Deleted old version directory '{directoryPath}'.");
                          });
                }
                catch (IOException e)
                {
                    // Only IOException is caught, so other failures such as
                    // UnauthorizedAccessException end the loop over the remaining folders and
                    // reach the caller.
                    _log.Warn($"Could not delete old version directory '{directoryPath}' after retries, will retry on next restart: {e.Message}");
                }
            }
        }

        _log.Info("Consolidation complete.");
    }
}
