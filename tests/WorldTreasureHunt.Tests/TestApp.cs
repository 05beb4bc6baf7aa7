using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using WorldTreasureHunt.Server.Admin;
using WorldTreasureHunt.Server.Live;
using WorldTreasureHunt.Server.Services;

namespace WorldTreasureHunt.Tests;

/// <summary>The server as Program joins it, over a temporary SQLite file, trusting tokens the tests sign.</summary>
public class TestApp(params (string Key, string Value)[] settings) : WebApplicationFactory<Program>
{
    private static readonly SymmetricSecurityKey SigningKey = new(new byte[32]);

    public string DatabasePath { get; } = Path.Combine(Path.GetTempPath(), $"wth-test-{Guid.NewGuid():N}.db");

    /// <summary>The server's clock, which the tests move.</summary>
    public TestClock Clock { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DataBase", $"Filename={DatabasePath}");
        foreach (var (key, value) in settings)
            builder.UseSetting(key, value);
        builder.ConfigureTestServices(services =>
        {
            services.AddSingleton<TimeProvider>(Clock);
            // The updater works in fixed folders; its own test runs it alone.
            services.Remove(services.Single(d => d.ImplementationType == typeof(UpdaterService)));
            services.PostConfigure<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme, options =>
            {
                options.TokenValidationParameters.ValidIssuer = "tests";
                options.TokenValidationParameters.IssuerSigningKey = SigningKey;
            });
        });
    }

    /// <summary>A client carrying a bearer token for the subject, with the administrator role unless told otherwise.</summary>
    public HttpClient Admin(string subject = "alice", bool administrator = true)
    {
        var claims = new Dictionary<string, object> { ["sub"] = subject };
        if (administrator) claims["application/role"] = "administrator";
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = "tests",
            Audience = "world-treasure-hunt",
            Claims = claims,
            SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256),
        });
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>A player's page: redeems the invitation and keeps the session cookie.</summary>
    public async Task<HttpClient> Play(string token)
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var response = await client.PostAsJsonAsync("/api/play/start", new { token });
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}");
        client.DefaultRequestHeaders.Add("Cookie", response.Headers.GetValues("Set-Cookie").Single().Split(';')[0]);
        return client;
    }

    /// <summary>The page's connection to the live hub, with what it receives.</summary>
    public async Task<(HubConnection Connection, Channel<string?> Changed, Channel<int> Superseded)> Live(HttpClient page)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(Server.BaseAddress, PlayHub.Path), options =>
            {
                options.Transports = HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => Server.CreateHandler();
                options.Headers["Cookie"] = page.DefaultRequestHeaders.GetValues("Cookie").Single();
            })
            .Build();
        var changed = Channel.CreateUnbounded<string?>();
        var superseded = Channel.CreateUnbounded<int>();
        connection.On<string?>(PlayHub.ChangedMethod, notice => changed.Writer.TryWrite(notice));
        connection.On<int>(PlayHub.SupersededMethod, epoch => superseded.Writer.TryWrite(epoch));
        await connection.StartAsync();
        return (connection, changed, superseded);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(DatabasePath) + "*"))
            File.Delete(file);
    }
}

public static class HttpExtensions
{
    /// <summary>The next message of a live channel, within a few seconds.</summary>
    public static Task<T> Next<T>(this Channel<T> channel) => channel.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>Sends the body as JSON and reads the answer, failing with the server's message on an error status.</summary>
    public static async Task<T> Send<T>(this HttpClient client, HttpMethod method, string path, object? body = null)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) });
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>The status and body of an answer.</summary>
    public static async Task<(int Status, string Body)> Call(this HttpClient client, HttpMethod method, string path, object? body = null)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) });
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }
}

public class TestClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

    public DateTime UtcNow => Now.UtcDateTime;

    public override DateTimeOffset GetUtcNow() => Now;
}

public static class Samples
{
    /// <summary>Two steps: the arena in Rome, then the tower in Paris; each What is the place seen looking east.</summary>
    public static HuntInput Hunt() => new()
    {
        Title = "Two capitals",
        StartLatitude = 45.4642,
        StartLongitude = 9.19,
        Steps = [Step("Gladiators", 41.8902, 12.4922, "Arena"), Step("Iron lady", 48.8584, 2.2945, "Tower")],
    };

    private static StepInput Step(string where, double latitude, double longitude, string what) => new()
    {
        WhereText = where,
        WhereLatitude = latitude,
        WhereLongitude = longitude,
        WhereToleranceKm = 1,
        WhatText = what,
        TargetLatitude = latitude,
        TargetLongitude = longitude,
        TargetHeading = 90,
    };
}
