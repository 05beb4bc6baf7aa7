using Cloud.Dralenex.Shared.Web.Middlewares;
using Microsoft.EntityFrameworkCore;
using WorldTreasureHunt.Data;
using WorldTreasureHunt.Server.Admin;
using WorldTreasureHunt.Server.Game;
using WorldTreasureHunt.Server.Live;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<WorldTreasureHuntDbContext>();
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddScoped<AdminService>();
builder.Services.AddScoped<GameService>();
builder.Services.AddSingleton<IPlayNotifier, PlayNotifier>();
builder.Services.AddControllers();
builder.Services.AddSignalR();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<WorldTreasureHuntDbContext>().Database.Migrate();
}

app.UseHttpException();
app.MapControllers();

app.Run();
