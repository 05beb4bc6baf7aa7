namespace Cloud.Dralenex.Shared.Models;

/// <summary>
/// The update manifest published by the update server.
/// </summary>
public class UpdateManifest
{
    /// <summary>
    /// The published version; it also names the folder the package is extracted into.
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// Where the package of that version is downloaded from.
    /// </summary>
    public string PackageUri { get; set; }

    /// <summary>
    /// The SHA-256 of the package, in hexadecimal: a package that does not match it is not installed.
    /// </summary>
    public string Sha256 { get; set; }
}
