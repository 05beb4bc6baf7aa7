/*
 * Exposes the hunt administration as MCP tools that a model can call: each tool logs the caller
 * and its main argument, builds or validates its input, then calls the admin service inside Run.
 * Run turns argument errors and client-side HTTP errors (status below 500) into McpException, so
 * the model receives their message; any other exception passes through unchanged. Check validates
 * data annotations, and validates each step of a hunt separately. Times are normalized to UTC
 * before validation. Invitation results get an absolute link built from the current HTTP request.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Cloud.Dralenex.Shared.Web.Exceptions;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using WorldTreasureHunt.Domain.Events;
using WorldTreasureHunt.Server.Admin;

namespace WorldTreasureHunt.Server.Mcp;

/// <summary>MCP tools to administer hunts, events and players.</summary>
[McpServerToolType]
public class HuntTools(AdminService _admin,
    IHttpContextAccessor _httpContext,
    TimeProvider _time,
    ILogger<HuntTools> _logger)
{
    /// <summary>Instructions the client shows to the model.</summary>
    public const string Instructions =
        """
        World Treasure Hunt: a virtual treasure hunt across the planet inside Google Street View. These tools
        manage the hunt library, events and players, like the administrator pages. Nothing can be deleted here.

        Hunts (library):
        - A hunt has a title, a description, a start point (startLatitude/startLongitude/startHeading: the
          player starts in Street View at the outdoor panorama nearest to it, within 1 km) and ordered steps.
        - Each step has two parts. "Where" (whereText): a riddle about a place, never its coordinates; the
          player answers by dropping a pin on a globe, and it is correct within whereToleranceKm of
          whereLatitude/whereLongitude (feedback bands at 3x, 10x, 30x, 100x the tolerance; limited
          attempts, then a cooldown). Once solved, the player "hyperjumps" to the outdoor Street View
          panorama nearest to the where point (Google's NEAREST search, which may pick a user photosphere).
        - "What" (whatText): what to look for there; the player frames it in Street View and presses
          Action. It is correct when the player stands within targetDistanceMeters of
          targetLatitude/targetLongitude, looks within targetAngleDegrees of targetHeading (degrees from
          north, clockwise) and within targetAngleDegrees of targetPitch (degrees, 0 = horizon, positive up).
          Use targetAngleDegrees 180 to accept any direction. targetPano is the Street View panorama id the
          target was set from (optional, for the editor). Defaults: 25 m and 10 degrees.
        - The target is usually the panorama where the player lands (or a few steps away) and the heading
          towards the object. Coordinates are WGS84 decimal degrees.
        - update_hunt replaces the hunt and all its steps and bumps its version; events already created
          keep their own frozen copy.

        Events and players:
        - An event copies a hunt (later library changes do not touch it). Mode "competitive": one team per
          player and a leaderboard; "collaborative": one shared team. Times are UTC (ISO 8601). An event
          runs from startsAt until endsAt (optional), until it is closed by hand or when every team finished.
        - add_player returns an invitation link token once (only its hash is stored): give the link to the
          player. path is relative to the public site; link prefixes it with the origin this MCP server was
          called on, which is the site itself when the server is reached through the site URL.
        - revoke_player ends a player's access at once; regenerate_player_link replaces the token.
        """;

    /// <summary>Every hunt of the library.</summary>
    [McpServerTool(Name = "list_hunts", Title = "List hunts", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Lists the hunts of the library: id, title, version, step count, last update.")]
    public Task<List<HuntSummary>> ListHunts(CancellationToken cancellationToken)
    {
        // Logging happens before Run, so every call is recorded even when the admin call then
        // fails; tools without an argument log null.
        Log("list_hunts", null);
        // The lambda defers the admin call into Run, so an exception it throws, even
        // synchronously, is filtered and translated there.
        return Run(() => _admin.ListHunts(cancellationToken));
    }

    /// <summary>One complete hunt.</summary>
    [McpServerTool(Name = "get_hunt", Title = "Get a hunt", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Returns a hunt with all its steps, answers and targets included.")]
    public Task<HuntDetail> GetHunt(
        [System.ComponentModel.Description("Hunt id, from list_hunts.")] Guid huntId,
        CancellationToken cancellationToken)
    {
        // The id is logged as received, before anything checks that it exists.
        Log("get_hunt", huntId);
        // Whatever the admin service throws for this id is filtered by Run: argument errors and
        // HttpException below 500 reach the model as McpException.
        return Run(() => _admin.GetHunt(huntId, cancellationToken));
    }

    /// <summary>Adds a hunt to the library.</summary>
    [McpServerTool(Name = "create_hunt", Title = "Create a hunt", Destructive = false, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Adds a hunt to the library. See the server instructions for the meaning of every step field.")]
    public Task<HuntDetail> CreateHunt(
        [System.ComponentModel.Description("The hunt: title, description, start point and ordered steps.")]
        HuntInput hunt,
        CancellationToken cancellationToken)
    {
        // The null-conditional keeps logging from throwing when the model sends no hunt; the null
        // is then rejected by Check inside Run, not by a NullReferenceException here.
        Log("create_hunt", hunt?.Title);
        return Run(() => {
            // Check runs inside the lambda so that its ArgumentException is caught by Run and
            // reported to the model instead of failing the call outright.
            Check(hunt);
            return _admin.CreateHunt(hunt, cancellationToken);
        });
    }

    /// <summary>Replaces a hunt and its steps.</summary>
    [McpServerTool(Name = "update_hunt", Title = "Replace a hunt", Destructive = true, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Replaces a hunt and all its steps (send the whole hunt, as from get_hunt) and bumps its version. " +
        "Existing events are not affected.")]
    public Task<HuntDetail> UpdateHunt(
        [System.ComponentModel.Description("Hunt id.")] Guid huntId,
        [System.ComponentModel.Description("The whole hunt: title, description, start point and every step.")]
        HuntInput hunt,
        CancellationToken cancellationToken)
    {
        // Only the id is logged here, not the title, since the hunt being replaced is identified
        // by it.
        Log("update_hunt", huntId);
        return Run(() => {
            // The whole replacement is validated before the admin service sees it, so a bad step
            // leaves the stored hunt untouched at this layer.
            Check(hunt);
            return _admin.UpdateHunt(huntId, hunt, cancellationToken);
        });
    }

    /// <summary>Every event.</summary>
    [McpServerTool(Name = "list_events", Title = "List events", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Lists the events, newest first: id, name, hunt title, mode, status (scheduled, running, closed), " +
        "times, players.")]
    public Task<List<EventSummary>> ListEvents(CancellationToken cancellationToken)
    {
        Log("list_events", null);
        // No input to validate, so the admin call goes straight into Run.
        return Run(() => _admin.ListEvents(cancellationToken));
    }

    /// <summary>One complete event with players and progress.</summary>
    [McpServerTool(Name = "get_event", Title = "Get an event", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Returns an event with its settings, players (status, last activity) and team progress (step index, " +
        "phase, attempts, cooldown, completion).")]
    public Task<EventDetail> GetEvent(
        [System.ComponentModel.Description("Event id, from list_events.")] Guid eventId,
        CancellationToken cancellationToken)
    {
        Log("get_event", eventId);
        // Same path as get_hunt: the id goes to the admin service unchecked and Run translates its
        // client errors.
        return Run(() => _admin.GetEvent(eventId, cancellationToken));
    }

    /// <summary>Creates an event from a hunt, with a frozen copy of it.</summary>
    [McpServerTool(Name = "create_event", Title = "Create an event", Destructive = false, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Creates an event from a hunt of the library (a frozen copy). Add players afterwards with add_player.")]
    public Task<EventDetail> CreateEvent(
        [System.ComponentModel.Description("Hunt id, from list_hunts.")] Guid huntId,
        [System.ComponentModel.Description("Event name, shown to the players.")] string name,
        [System.ComponentModel.Description(
            "competitive (one team per player, leaderboard) or collaborative (one shared team).")]
        EventMode mode,
        [System.ComponentModel.Description("Start, UTC ISO 8601. Default: now.")] DateTime? startsAt = null,
        [System.ComponentModel.Description("Optional end, UTC ISO 8601.")] DateTime? endsAt = null,
        [System.ComponentModel.Description("Attempts for each \"where\" before the cooldown (default 3).")] int whereMaxAttempts = Event.DefaultWhereMaxAttempts,
        [System.ComponentModel.Description("Cooldown after the attempts run out, in seconds (default 300).")] int whereCooldownSeconds = Event.DefaultWhereCooldownSeconds,
        CancellationToken cancellationToken = default)
    {
        // The event input is built outside Run; Utc cannot throw, so nothing here escapes the
        // error translation.
        Log("create_event", huntId);
        // An omitted startsAt becomes the current time from the injected TimeProvider, already
        // UTC; a time with Unspecified kind is taken as UTC as is, a Local one is converted.
        EventCreate input = new() {
            HuntId = huntId,
            Name = name,
            Mode = mode,
            StartsAt = Utc(startsAt) ?? _time.GetUtcNow().UtcDateTime,
            EndsAt = Utc(endsAt),
            WhereMaxAttempts = whereMaxAttempts,
            WhereCooldownSeconds = whereCooldownSeconds,
        };
        // Validation and the admin call share one Run, so annotation errors and client errors from
        // the service reach the model the same way.
        return Run(() => {
            Check(input);
            return _admin.CreateEvent(input, cancellationToken);
        });
    }

    /// <summary>Changes an event's settings.</summary>
    [McpServerTool(Name = "update_event", Title = "Update an event", Destructive = false, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Changes an event's name, times, attempts and cooldown (send all of them, as from get_event). " +
        "The hunt and the mode cannot change.")]
    public Task<EventDetail> UpdateEvent(
        [System.ComponentModel.Description("Event id.")] Guid eventId,
        [System.ComponentModel.Description("Event name.")] string name,
        [System.ComponentModel.Description("Start, UTC ISO 8601.")] DateTime startsAt,
        [System.ComponentModel.Description("Optional end, UTC ISO 8601; omit for no end.")] DateTime? endsAt,
        [System.ComponentModel.Description("Attempts for each \"where\" before the cooldown.")] int whereMaxAttempts,
        [System.ComponentModel.Description("Cooldown in seconds.")] int whereCooldownSeconds,
        CancellationToken cancellationToken)
    {
        // Unlike create_event, every setting is required here except endsAt, so the model must
        // resend unchanged values.
        Log("update_event", eventId);
        // startsAt is not nullable, so Utc always returns a value for it and the null-forgiving
        // Value access holds; endsAt stays null when omitted.
        EventUpdate input = new()
        {
            Name = name,
            StartsAt = Utc(startsAt)!.Value,
            EndsAt = Utc(endsAt),
            WhereMaxAttempts = whereMaxAttempts,
            WhereCooldownSeconds = whereCooldownSeconds,
        };
        return Run(() => {
            // Only the annotations of EventUpdate are checked here; the event id is validated by
            // the admin service.
            Check(input);
            return _admin.UpdateEvent(eventId, input, cancellationToken);
        });
    }

    /// <summary>Closes an event.</summary>
    [McpServerTool(Name = "close_event", Title = "Close an event", Destructive = true, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Closes an event by hand: nobody can play it any more. It cannot be reopened.")]
    public Task<EventDetail> CloseEvent(
        [System.ComponentModel.Description("Event id.")] Guid eventId,
        CancellationToken cancellationToken)
    {
        Log("close_event", eventId);
        // Closing goes straight to the admin service; its client errors become McpException like
        // the other tools.
        return Run(() => _admin.CloseEvent(eventId, cancellationToken));
    }

    /// <summary>Adds a player and returns the invitation link.</summary>
    [McpServerTool(Name = "add_player", Title = "Add a player", Destructive = false, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Adds a player to an event and returns the invitation link, shown only this once. In competitive mode " +
        "the player gets a team of their own. Names must be unique in the event.")]
    public Task<McpInvitation> AddPlayer(
        [System.ComponentModel.Description("Event id.")] Guid eventId,
        [System.ComponentModel.Description("Player name, shown on the leaderboard.")] string name,
        CancellationToken cancellationToken)
    {
        Log("add_player", eventId);
        // The name is wrapped in PlayerCreate so that its data annotations can be checked the same
        // way as the other inputs.
        PlayerCreate input = new() { Name = name };
        // The lambda is async because the invitation must be awaited before it can be turned into
        // an McpInvitation.
        return Run(async () => {
            Check(input);
            PlayerInvitation invitation = await _admin.CreatePlayer(eventId, input, cancellationToken);
            // The token in the invitation is returned to the model here, once, together with the
            // absolute link.
            return Link(invitation);
        });
    }

    /// <summary>Revokes a player's access: the player is left out of the game at once.</summary>
    [McpServerTool(Name = "revoke_player", Title = "Revoke a player", Destructive = true, Idempotent = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Revokes a player's link: the player is out of the game at once. It cannot be undone, but a new " +
        "player can be added.")]
    public Task<PlayerStatusInfo> RevokePlayer(
        [System.ComponentModel.Description("Event id.")] Guid eventId,
        [System.ComponentModel.Description("Player id, from get_event.")] Guid playerId,
        CancellationToken cancellationToken)
    {
        Log("revoke_player", playerId);
        // Only the player id is logged; the event id is passed on to the admin service unchecked.
        return Run(() => _admin.RevokePlayer(eventId, playerId, cancellationToken));
    }

    /// <summary>Replaces a player's token, so the old link stops working.</summary>
    [McpServerTool(Name = "regenerate_player_link", Title = "New link for a player", Destructive = true, OpenWorld = false)]
    [System.ComponentModel.Description(
        "Gives a player a new invitation link (shown only this once): the old link stops working and the open " +
        "session is closed. Progress is kept.")]
    public Task<McpInvitation> RegeneratePlayerLink(
        [System.ComponentModel.Description("Event id.")] Guid eventId,
        [System.ComponentModel.Description("Player id, from get_event.")] Guid playerId,
        CancellationToken cancellationToken)
    {
        Log("regenerate_player_link", playerId);
        return Run(async () => {
            // No Check here: the call carries only two ids, so the admin service is the only
            // source of argument errors.
            PlayerInvitation invitation = await _admin.RegenerateToken(eventId, playerId, cancellationToken);
            // Same conversion as add_player, so the new token also gets an absolute link.
            return Link(invitation);
        });
    }

    /// <summary>The invitation with its full link, from the origin the MCP server was called on.</summary>
    private McpInvitation Link(PlayerInvitation invitation)
    {
        // HttpContext is null when no HTTP request is in progress; Link is then left null and only
        // the relative Path is returned.
        HttpRequest? request = _httpContext.HttpContext?.Request;
        // The link is the request scheme, "://", the host (with its port if present), then the
        // invitation path appended with no separator added, so the path must begin with a slash
        // for the link to be well formed.
        return new McpInvitation {
            Player = invitation.Player,
            Token = invitation.Token,
            Path = invitation.Path,
            Link = request == null ? null : $"{request.Scheme}://{request.Host}{invitation.Path}",
        };
    }

    // Checks data annotations such as required, length and range
    private static void Check(object? input)
    {
        // A missing argument becomes an ArgumentException, which Run reports to the model as
        // "Missing input.".
        if (input == null) throw new ArgumentException("Missing input.");
        // For a hunt, the hunt and each of its steps are validated as separate items, because
        // Validator does not descend into collection elements; a null Steps list yields just the
        // hunt itself.
        object[] items = input is HuntInput hunt
            ? [hunt, .. hunt.Steps ?? []]
            : [input];
        // The loop stops at the first invalid item, so only that item's errors are reported.
        foreach (object item in items)
        {
            // A fresh list for each item keeps the reported messages limited to the failing item.
            List<ValidationResult> errors = [];
            // With validateAllProperties true, every attribute is checked, not only Required; a
            // null step gives "Null step.", otherwise all messages of the item are joined with
            // spaces.
            if (item == null || !Validator.TryValidateObject(item, new ValidationContext(item), errors, true))
                throw new ArgumentException(item == null ? "Null step." : string.Join(" ", errors.Select(e => e.ErrorMessage)));
        }
    }

    /// <summary>
    /// A time back in UTC: the bodies the server would read as local do not depend on the machine running it.
    /// </summary>
    private static DateTime? Utc(DateTime? value) => value?.Kind switch {
        null => null,
        DateTimeKind.Utc => value.Value,
        DateTimeKind.Local => value.Value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value!.Value, DateTimeKind.Utc),
    };

    // Errors the model can act on (bad ids, forbidden, missing targets) are returned, not hidden
    private static async Task<T> Run<T>(Func<Task<T>> action)
    {
        // Awaiting inside the try also catches exceptions thrown synchronously by the action, not
        // only faults of the returned task.
        try { return await action(); }
        catch (HttpException e) when (e.StatusCode < 500)
        {
            // Client-side HTTP errors, such as bad ids or forbidden access, keep their message;
            // 5xx errors are not caught and propagate unchanged.
            throw new McpException(e.Message, e);
        }
        catch (ArgumentException e)
        {
            // This also catches subclasses such as ArgumentNullException, whether thrown by Check
            // or by the admin service.
            throw new McpException(e.Message, e);
        }
    }

    /// <summary>Who called the tool with which arguments.</summary>
    private void Log(string tool, object? argument)
    {
        // The caller is named by the "name" claim of the authenticated user; "?" is logged when
        // there is no HTTP context or no such claim.
        string key = _httpContext.HttpContext?.User.FindFirstValue("name") ?? "?";
        // Structured logging keeps tool, key and argument as separate fields; the argument may be
        // null, a Guid or a title.
        _logger.LogInformation("MCP {Tool} by API key {Key}: {Argument}", tool, key, argument);
    }
}

/// <summary>An invitation and the absolute link to its page.</summary>
public class McpInvitation : PlayerInvitation
{
    /// <summary>The invitation link: shown only this once.</summary>
    public string? Link { get; set; }
}
