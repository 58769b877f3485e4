// Stand-in for the maker's update server, which can't be had. Settings (environment variables):
// UPDATE_SERVER_URL (default http://127.0.0.1:5187), UPDATE_SERVER_TRACKS (default: the tracks
// folder beside this program) and UPDATE_SERVER_THROTTLE (bytes per second, 0 for no limit).
using UpdateServer;

var app = UpdateServerApp.Create(
    Environment.GetEnvironmentVariable("UPDATE_SERVER_URL") is { Length: > 0 } url ? url : "http://127.0.0.1:5187",
    Environment.GetEnvironmentVariable("UPDATE_SERVER_TRACKS") is { Length: > 0 } tracks ? tracks : Path.Combine(AppContext.BaseDirectory, "tracks"),
    long.TryParse(Environment.GetEnvironmentVariable("UPDATE_SERVER_THROTTLE"), out var throttle) ? throttle : 0);
app.Run();
