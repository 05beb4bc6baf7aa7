using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WorldTreasureHunt.Server.Controllers;

/// <summary>Unauthenticated system endpoints: version, health and the SPA's client configuration.</summary>
[ApiController]
[AllowAnonymous]
[Route("api/system")]
public class SystemController(IConfiguration _configuration) : ControllerBase {
  /// <summary>The application version, as plain text.</summary>
  [HttpGet("version")]
  public IActionResult Version() {
    // The null-forgiving operator assumes "Version" is configured; a missing value is not handled
    // here.
    return Content(_configuration["Version"]!, "text/plain");
  }

  /// <summary>
  /// Liveness probe: an empty success response means the process answers HTTP.
  /// </summary>
  [HttpGet("heartbeat")]
  public IActionResult Heartbeat() {
    // Touches no database or dependency, so success only shows that the process serves HTTP.
    return NoContent();
  }

  /// <summary>Configuration the SPA needs before authenticating: OIDC settings, Google Maps API key and Cesium ion token.</summary>
  [HttpGet("client-config")]
  public ActionResult<ClientConfig> GetClientConfig() {
    // Only these named values are copied out, so no other configuration entry reaches the
    // unauthenticated client.
    IConfigurationSection oidc = _configuration.GetSection("Authentication:Oidc");
    IConfigurationSection maps = _configuration.GetSection("Maps");

    // Missing settings serialize as null rather than failing the request.
    return new ClientConfig {
      Authority = oidc["Authority"],
      Audience = oidc["Audience"],
      ClientId = oidc["ClientId"],
      GoogleApiKey = maps["GoogleApiKey"],
      CesiumIonToken = maps["CesiumIonToken"]
    };
  }
}

/// <summary>Client configuration for the SPA.</summary>
public class ClientConfig {
  /// <summary>The OIDC authority.</summary>
  public string? Authority { get; set; }

  /// <summary>The OIDC audience.</summary>
  public string? Audience { get; set; }

  /// <summary>The OIDC client id.</summary>
  public string? ClientId { get; set; }

  /// <summary>The Google Maps API key.</summary>
  public string? GoogleApiKey { get; set; }

  /// <summary>The Cesium ion access token.</summary>
  public string? CesiumIonToken { get; set; }
}
