/*
 * Runs the real UpdaterService against a minimal web server on the loopback interface that serves
 * a manifest and a zip package built in memory. The test checks in order that an equal version
 * skips the download, that a package whose hash does not match the manifest is rejected, that a
 * matching newer package is extracted into a version-named folder beside the install directory,
 * and that consolidation deletes an older version folder. Files are written into the real install
 * directory, so the finally block removes the extracted folder.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using WorldTreasureHunt.Server.Services;

namespace WorldTreasureHunt.Tests;

public class UpdaterTests
{
    /// <summary>The folder UpdaterService installs into, as it computes it.</summary>
    private static readonly string InstallDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));

    /// <summary>
    /// The updater reads only these two settings here: its own current version and where to fetch
    /// the manifest.
    /// </summary>
    private static UpdaterService Updater(string version, string manifestUri) =>
        new(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Version"] = version, ["UpdaterManifestUri"] = manifestUri })
            .Build());

    [Fact]
    public async Task The_updater_extracts_a_newer_package_only_and_removes_older_version_folders()
    {
        // Versions keep their dot as the decimal point under a culture that writes a comma.
        CultureInfo.CurrentCulture = new CultureInfo("it-IT");
        var package = new MemoryStream();
        // The package holds a single entry, server/VERSION.txt, so after extraction the test can
        // read back which version landed.
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("server/VERSION.txt").Open()))
            writer.Write("20991231.1");
        await using var updateServer = WebApplication.Create();
        updateServer.Urls.Add("http://127.0.0.1:0");
        var sha256 = "00";
        updateServer.MapGet("/manifest.json", (HttpRequest request) =>
            new { Version = "20991231.1", PackageUri = $"http://{request.Host}/package.zip", Sha256 = sha256 });
        updateServer.MapGet("/package.zip", () => Results.File(package.ToArray(), "application/zip"));
        await updateServer.StartAsync();
        var manifest = $"{updateServer.Urls.Single()}/manifest.json";
        var extracted = Path.Combine(InstallDirectory, "20991231.1");
        try
        {
            // The current version equals the manifest's, so nothing is downloaded, extracted or
            // left in ./Updates.
            await Updater("20991231.1", manifest).CheckForUpdateAsync();
            Assert.False(Directory.Exists(extracted));
            Assert.Empty(Directory.GetFiles("./Updates"));

            // A package that is not the one the manifest vouches for is not installed.
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater("20261214.1", manifest).CheckForUpdateAsync());
            Assert.False(Directory.Exists(extracted));

            // The manifest now carries the real SHA-256 of the package bytes as hex, so the same
            // check succeeds.
            sha256 = Convert.ToHexString(SHA256.HashData(package.ToArray()));
            await Updater("20261214.1", manifest).CheckForUpdateAsync();
            Assert.Equal("20991231.1", File.ReadAllText(Path.Combine(extracted, "server", "VERSION.txt")));

            // A folder named for a version below the current one, created only for consolidation
            // to remove.
            var older = Directory.CreateDirectory(Path.Combine(InstallDirectory, "20200101.1")).FullName;
            Updater("20261214.1", manifest).ConsolidateUpdate();
            // Consolidation deletes the older folder and keeps the newer extracted one.
            Assert.False(Directory.Exists(older));
            Assert.True(Directory.Exists(extracted));
        }
        finally
        {
            // The install directory lies outside the temporary folder, so the extracted version
            // must be removed even when an assertion fails.
            if (Directory.Exists(extracted)) Directory.Delete(extracted, true);
        }
    }
}
