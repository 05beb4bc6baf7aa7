using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Cloud.Dralenex.Shared.Models;

namespace Cloud.Dralenex.Shared.Services;

/// <summary>
/// Reads the update manifest and tells whether it names a version newer than the running one.
/// </summary>
public abstract class ManifestUpdateCheckerBase
{
    protected readonly Logger _log = LogManager.GetCurrentClassLogger();

    private readonly string _manifestUri;
    private readonly decimal _currentVersion;

    protected ManifestUpdateCheckerBase(string manifestUri, decimal currentVersion)
    {
        _manifestUri = manifestUri;
        _currentVersion = currentVersion;
    }

    /// <summary>
    /// Downloads the manifest at the manifest URI.
    /// </summary>
    /// <returns>The manifest when its version is newer than the current version, else null.</returns>
    public async Task<UpdateManifest> GetAvailableUpdateAsync(CancellationToken cancellationToken)
    {
        using var client = new HttpClient();

        var manifest = await client.GetFromJsonAsync<UpdateManifest>(_manifestUri, cancellationToken);

        if (manifest == null || decimal.Parse(manifest.Version, CultureInfo.InvariantCulture) <= _currentVersion)
        {
            _log.Info($"No update available: remote version '{manifest?.Version}', current version '{_currentVersion}'.");

            return null;
        }

        return manifest;
    }
}
