/*
 * STAND-IN for the game's sandbox server: it answers only what the launcher asks of it, the two
 * calls of the launcher API, and hosts no game. Accounts live in memory.
 *   dotnet run --project stubs/SandboxServer -- --urls http://127.0.0.1:PORT
 *       [--games acb,acr]  the games it hosts (both by default)
 *       [--ready acb]      which of those are ready (all hosted ones by default)
 *       [--registration closed]
 */
using System.Collections.Concurrent;

var app = WebApplication.CreateBuilder(args).Build();
string[] List(string value) => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var hosted = List(app.Configuration["games"] ?? "acb,acr");
var ready = app.Configuration["ready"] is { } r ? List(r) : hosted;
var registrationOpen = app.Configuration["registration"] != "closed";
var accounts = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

app.MapPost("/launcher/status", (Login q, HttpRequest http) =>
{
    var exists = accounts.TryGetValue(q.Username ?? "", out var password);
    app.Logger.LogInformation("status: {Game} for \"{User}\" (account {Exists})", q.Game, q.Username, exists);
    return new
    {
        sandboxUrl = $"{http.Scheme}://{http.Host}/",
        games = hosted.ToDictionary(g => g, ready.Contains),
        account = string.IsNullOrWhiteSpace(q.Username) ? null
            : new { exists, passwordMatches = exists ? password == q.Password : (bool?)null, registrationOpen },
    };
});

app.MapPost("/launcher/register", (Login q) =>
{
    var (ok, message) = !registrationOpen ? (false, "This server takes no new registrations.")
        : string.IsNullOrWhiteSpace(q.Username) || string.IsNullOrEmpty(q.Password) ? (false, "A username and a password are needed.")
        : accounts.TryAdd(q.Username, q.Password) ? (true, $"Account \"{q.Username}\" created.")
        : (false, $"The name \"{q.Username}\" is taken.");
    app.Logger.LogInformation("register: \"{User}\": {Message}", q.Username, message);
    return new { ok, message };
});

app.Run();

record Login(string? Game, string? Username, string? Password);
