/*
 * Drives the server's MCP endpoint at /api/mcp with the C# MCP client over the in-memory test
 * server, authenticating with API keys created through the admin REST API. Connect puts the
 * credential header on an HttpClient that the transport reuses for every request. Raw calls a tool
 * and returns its result unchecked. Call also requires exactly one non-error text block and
 * deserializes it. One test walks every tool in an administrator's order, one checks that bad
 * input comes back as readable error results, and one posts bare JSON-RPC to see which credentials
 * get a 401.
 */
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using WorldTreasureHunt.Domain.Events;
using WorldTreasureHunt.Server.Admin;
using WorldTreasureHunt.Server.Controllers;
using WorldTreasureHunt.Server.Mcp;

namespace WorldTreasureHunt.Tests;

public class McpTests
{
    /// <summary>
    /// Creates a key through the administrator's REST API and returns only its secret, which is
    /// what the MCP endpoint accepts as a credential.
    /// </summary>
    private static async Task<string> NewKey(TestApp app) =>
        (await app.Admin().Send<CreatedApiKey>(HttpMethod.Post, "/api/api-keys", new ApiKeyCreate { Name = "assistant" })).Secret;

    /// <summary>An MCP client of the endpoint, over the test server, sending the given header.</summary>
    private static Task<McpClient> Connect(TestApp app, string header, string value)
    {
        // The header goes on the client's defaults rather than on the transport, so it rides on
        // every request of the streamable HTTP session, including the initialize handshake.
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Add(header, value);
        return McpClient.CreateAsync(new HttpClientTransport(
            new HttpClientTransportOptions { Endpoint = new Uri(http.BaseAddress!, "/api/mcp"), TransportMode = HttpTransportMode.StreamableHttp }, http));
    }

    /// <summary>
    /// Leaves IsError unchecked, so callers can inspect failed calls as well as successful ones.
    /// </summary>
    private static async Task<CallToolResult> Raw(McpClient mcp, string tool, Dictionary<string, object?> arguments) =>
        await mcp.CallToolAsync(tool, arguments);

    private static async Task<T> Call<T>(McpClient mcp, string tool, Dictionary<string, object?> arguments)
    {
        var result = await Raw(mcp, tool, arguments);
        // Every tool is expected to answer with exactly one text block holding JSON, and
        // Assert.Single fails on zero or several.
        var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
        // The text is the assertion message, so a failing tool shows the server's own explanation
        // in the test output.
        Assert.True(result.IsError is not true, text);
        // Deserializes with the MCP library's default JSON options, the same family the server
        // side uses.
        return JsonSerializer.Deserialize<T>(text, McpJsonUtilities.DefaultOptions)!;
    }

    [Fact]
    public async Task An_api_key_does_the_administrators_work_through_the_tools()
    {
        using var app = new TestApp();
        await using var mcp = await Connect(app, "X-Api-Key", await NewKey(app));
        Assert.Equal(HuntTools.Instructions, mcp.ServerInstructions);
        // Twelve is exactly the number of distinct tools this test calls below, so adding a tool
        // without covering it here breaks the count.
        Assert.Equal(12, (await mcp.ListToolsAsync()).Count);

        var hunt = await Call<HuntDetail>(mcp, "create_hunt", new() { ["hunt"] = Samples.Hunt() });
        Assert.Equal("Two capitals", Assert.Single(await Call<List<HuntSummary>>(mcp, "list_hunts", [])).Title);
        var read = await Call<HuntDetail>(mcp, "get_hunt", new() { ["huntId"] = hunt.Id });
        read.Title = "Two capitals, again";
        // A single update on a freshly created hunt moves its version from 1 to 2.
        Assert.Equal(2, (await Call<HuntDetail>(mcp, "update_hunt", new() { ["huntId"] = hunt.Id, ["hunt"] = read })).Version);

        var ev = await Call<EventDetail>(mcp, "create_event", new() { ["huntId"] = hunt.Id, ["name"] = "Evening", ["mode"] = "collaborative" });
        // No startsAt was passed, so the event starts at the test clock's current time and is
        // already Running, and a collaborative event has one team.
        Assert.Equal((EventMode.Collaborative, app.Clock.UtcNow, EventStatus.Running, 1), (ev.Mode, ev.StartsAt, ev.Status, ev.Teams.Count));
        Assert.Equal(ev.Id, Assert.Single(await Call<List<EventSummary>>(mcp, "list_events", [])).Id);
        // Every editable field is sent, with endsAt given as an explicit null.
        var updated = await Call<EventDetail>(mcp, "update_event", new()
        {
            ["eventId"] = ev.Id, ["name"] = "Late evening", ["startsAt"] = ev.StartsAt, ["endsAt"] = null, ["whereMaxAttempts"] = 5, ["whereCooldownSeconds"] = 60,
        });
        Assert.Equal(("Late evening", 5, 60), (updated.Name, updated.WhereMaxAttempts, updated.WhereCooldownSeconds));

        var invitation = await Call<McpInvitation>(mcp, "add_player", new() { ["eventId"] = ev.Id, ["name"] = "Anna" });
        // The link is built from the test server's base address plus the token, so it must match
        // the token exactly.
        Assert.Equal($"http://localhost/gioca/{invitation.Token}", invitation.Link);
        var renewed = await Call<McpInvitation>(mcp, "regenerate_player_link", new() { ["eventId"] = ev.Id, ["playerId"] = invitation.Player.Id });
        // Regenerating issues a different token for the same player id.
        Assert.NotEqual(invitation.Token, renewed.Token);
        var revoked = await Call<PlayerStatusInfo>(mcp, "revoke_player", new() { ["eventId"] = ev.Id, ["playerId"] = invitation.Player.Id });
        Assert.Equal(PlayerStatus.Revoked, revoked.Status);

        var closed = await Call<EventDetail>(mcp, "close_event", new() { ["eventId"] = ev.Id });
        Assert.Equal((EventStatus.Closed, EventClosure.Manual), (closed.Status, closed.ClosedReason));
        // Revoking a player and then closing the event still leaves that player listed in the
        // event's detail.
        Assert.Equal("Anna", Assert.Single((await Call<EventDetail>(mcp, "get_event", new() { ["eventId"] = ev.Id })).Players).Name);
    }

    [Fact]
    public async Task Tool_mistakes_come_back_as_errors_the_model_can_read()
    {
        using var app = new TestApp();
        // Same kind of key as the first test, but sent as a bearer token in Authorization instead
        // of X-Api-Key.
        await using var mcp = await Connect(app, "Authorization", $"Bearer {await NewKey(app)}");
        var blank = Samples.Hunt();
        // Index 1 is the second sample step, and a whitespace-only WhatText is meant to trip the
        // required-field check.
        blank.Steps[1].WhatText = " ";
        var hunt = await Call<HuntDetail>(mcp, "create_hunt", new() { ["hunt"] = Samples.Hunt() });

        async Task<string> Error(string tool, Dictionary<string, object?> arguments)
        {
            var result = await Raw(mcp, tool, arguments);
            Assert.True(result.IsError is true);
            return Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
        }

        // Only the tail is compared, so any prefix the tool-error wrapper adds before the server's
        // message does not matter.
        Assert.EndsWith("Evento non trovato.", await Error("get_event", new() { ["eventId"] = Guid.NewGuid() }));
        Assert.EndsWith("The WhatText field is required.", await Error("create_hunt", new() { ["hunt"] = blank }));
        // Zero falls below the lower bound of 1, and the range message names int.MaxValue as the
        // upper bound.
        Assert.EndsWith("The field WhereMaxAttempts must be between 1 and 2147483647.",
            await Error("create_event", new() { ["huntId"] = hunt.Id, ["name"] = "E", ["mode"] = "competitive", ["whereMaxAttempts"] = 0 }));
    }

    [Fact]
    public async Task The_endpoint_refuses_missing_wrong_revoked_and_foreign_credentials()
    {
        using var app = new TestApp();
        var admin = app.Admin();
        var created = await admin.Send<CreatedApiKey>(HttpMethod.Post, "/api/api-keys", new ApiKeyCreate { Name = "old" });
        await admin.Call(HttpMethod.Delete, $"/api/api-keys/{created.Key.Id}");
        // A bare JSON-RPC tools/list request, sent without an MCP handshake: authentication must
        // reject it before any protocol handling.
        var list = new { jsonrpc = "2.0", id = 1, method = "tools/list" };

        async Task<int> Status(string? header, string? value)
        {
            var http = app.CreateClient();
            if (header != null) http.DefaultRequestHeaders.Add(header, value);
            return (await http.Call(HttpMethod.Post, "/api/mcp", list)).Status;
        }

        // Three cases, in order: no credential, a real secret with one extra character, and the
        // deleted key's exact secret.
        Assert.Equal(401, await Status(null, null));
        Assert.Equal(401, await Status("X-Api-Key", created.Secret + "x"));
        Assert.Equal(401, await Status("X-Api-Key", created.Secret));
        // An administrator's token is a bearer without the wth_ prefix: left to other schemes, so refused here.
        Assert.Equal(401, await Status("Authorization", admin.DefaultRequestHeaders.Authorization!.ToString()));
    }
}
