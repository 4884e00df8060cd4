// Stand-in for the TalkExplorer API server; the real server can't be had.
// Its state lives in memory, loaded at start from data.json; screenshots come from screenshots/ and
// from uploads, update files from updates/. Every reply is computed from that state and the request.
// Sign-in is a plain stand-in.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace ApiServerStub;

public static class ApiServer
{
    public const string DefaultUrl = "http://localhost:3000";
    private const string CookieName = "better-auth.session_token";
    private static readonly string[] Statuses = { "pending", "done", "rejected", "missed" };

    /// <summary>The server with its routes, listening on --urls or on DefaultUrl.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var state = new ServerState(Path.Combine(AppContext.BaseDirectory, "data.json"));
        app.UseWebSockets();
        MapAuth(app, state);
        MapAgreements(app, state);
        MapBlacklist(app, state);
        MapScreenshots(app, state);
        MapUpdates(app, state);
        app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }));
        return app;
    }

    private static IResult Message(int status, string message) =>
        Results.Json(new { message }, statusCode: status);

    // ── Sign-in ──
    private static void MapAuth(WebApplication app, ServerState state)
    {
        app.MapPost("/auth/api/sign-in/email", (SignInRequest body, HttpResponse response) =>
        {
            if (string.IsNullOrEmpty(body.Email) || string.IsNullOrEmpty(body.Password))
                return Message(400, "Email and password are required");
            var user = state.Data.Users.FirstOrDefault(u =>
                string.Equals(u.Email, body.Email, StringComparison.OrdinalIgnoreCase) && u.Password == body.Password);
            if (user == null) return Message(401, "Invalid email or password");

            var session = state.CreateSession(user.Id);
            response.Headers.Append("Set-Cookie",
                $"{CookieName}={Uri.EscapeDataString(state.SignedValue(session.Token))}; Path=/; HttpOnly; SameSite=Lax");
            return Results.Ok(new { token = session.Token, user = UserJson(user) });
        });

        app.MapGet("/auth/api/get-session", (HttpRequest request) =>
            state.Authenticate(request) is { } session
                ? Results.Ok(new { session, user = UserJson(state.User(session)) })
                : Message(401, "Unauthorized"));

        app.MapGet("/auth/api/organization/list", (HttpRequest request) =>
            state.Authenticate(request) is { } session
                ? Results.Ok(state.Data.Organizations.Where(o => state.User(session).OrganizationIds.Contains(o.Id)))
                : Message(401, "Unauthorized"));

        app.MapPost("/auth/api/organization/set-active", (HttpRequest request, SetActiveRequest body) =>
        {
            if (state.Authenticate(request) is not { } session) return Message(401, "Unauthorized");
            if (body.OrganizationId == null || !state.User(session).OrganizationIds.Contains(body.OrganizationId))
                return Message(403, "Not a member of this organization");
            session.ActiveOrganizationId = body.OrganizationId;
            return Results.Ok(session);
        });
    }

    private static object UserJson(UserRecord user) => new { id = user.Id, email = user.Email, name = user.Name };

    // ── Agreements of the session's active organisation ──
    private static void MapAgreements(WebApplication app, ServerState state)
    {
        app.MapGet("/agreements/current-list", (HttpRequest request, int? page, int? limit) =>
        {
            if (state.Authenticate(request) is not { } session) return Message(401, "Unauthorized");
            int p = Math.Max(1, page ?? 1), l = Math.Clamp(limit ?? 50, 1, 100);
            lock (state)
            {
                var all = state.Data.Agreements
                    .Where(a => a.OrganizationId == session.ActiveOrganizationId)
                    .OrderByDescending(a => a.CreatedDate)
                    .ToList();
                return Results.Ok(new
                {
                    data = all.Skip((p - 1) * l).Take(l).Select(AgreementJson),
                    metadata = new { total = all.Count, page = p, limit = l },
                });
            }
        });

        app.MapPatch("/agreements/{id}", async (HttpRequest request, string id, JsonElement body) =>
        {
            if (state.Authenticate(request) is not { } session) return Message(401, "Unauthorized");
            object reply;
            lock (state)
            {
                var agreement = state.Agreement(session, id);
                if (agreement == null) return Message(404, $"Agreement {id} not found");

                string? Text(string name) =>
                    body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                var status = Text("status");
                if (status != null && !Statuses.Contains(status)) return Message(400, $"Unknown status: {status}");
                DateTime? dueDate = null;
                if (Text("dueDate") is { } due)
                {
                    if (!DateTime.TryParse(due, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
                        return Message(400, $"Invalid dueDate: {due}");
                    dueDate = parsed;
                }

                agreement.Status = status ?? agreement.Status;
                agreement.Content = Text("content") ?? agreement.Content;
                agreement.GivenTo = Text("givenTo") ?? agreement.GivenTo;
                if (body.TryGetProperty("dueDate", out var dueElement))
                    agreement.DueDate = dueElement.ValueKind == JsonValueKind.Null ? null : dueDate;
                agreement.UpdatedDate = DateTime.UtcNow;
                reply = AgreementJson(agreement);
            }
            await state.AnnounceAsync(session.ActiveOrganizationId);
            return Results.Ok(reply);
        });

        app.MapDelete("/agreements/{id}", async (HttpRequest request, string id) =>
        {
            if (state.Authenticate(request) is not { } session) return Message(401, "Unauthorized");
            lock (state)
            {
                var agreement = state.Agreement(session, id);
                if (agreement == null) return Message(404, $"Agreement {id} not found");
                state.Data.Agreements.Remove(agreement);
            }
            await state.AnnounceAsync(session.ActiveOrganizationId);
            return Results.NoContent();
        });

        app.Map("/ws", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) return Message(400, "WebSocket request expected");
            if (state.Authenticate(context.Request) is not { } session) return Message(401, "Unauthorized");
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var listener = new Listener(socket, session);
            state.Listeners[listener] = true;
            try
            {
                var buffer = new byte[1024];
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
            catch (Exception) { }
            finally { state.Listeners.TryRemove(listener, out _); }
            return Results.Empty;
        });
    }

    private static object AgreementJson(AgreementRecord a) => new
    {
        id = a.Id, content = a.Content, givenTo = a.GivenTo, source = a.Source, status = a.Status,
        dueDate = a.DueDate, createdDate = a.CreatedDate, updatedDate = a.UpdatedDate, screenshotId = a.ScreenshotId,
    };

    // ── Blacklist ──
    private static void MapBlacklist(WebApplication app, ServerState state)
    {
        IResult? Denied(HttpRequest request, string orgId, out UserRecord user)
        {
            user = null!;
            if (state.Authenticate(request) is not { } session) return Message(401, "Unauthorized");
            user = state.User(session);
            return user.OrganizationIds.Contains(orgId) ? null : Message(403, "Not a member of this organization");
        }

        app.MapGet("/blacklist/{orgId}", (HttpRequest request, string orgId) =>
        {
            if (Denied(request, orgId, out _) is { } denied) return denied;
            lock (state) return Results.Ok(state.Data.Blacklist.Where(b => b.OrganizationId == orgId).ToList());
        });

        app.MapPost("/blacklist/{orgId}", (HttpRequest request, string orgId, PhraseRequest body) =>
        {
            if (Denied(request, orgId, out var user) is { } denied) return denied;
            var phrase = body.Phrase?.Trim();
            if (string.IsNullOrEmpty(phrase)) return Message(400, "Phrase is required");
            lock (state)
            {
                if (state.Data.Blacklist.Any(b => b.OrganizationId == orgId &&
                                                  string.Equals(b.Phrase, phrase, StringComparison.OrdinalIgnoreCase)))
                    return Message(409, "Phrase already in the blacklist");
                var entry = new BlacklistRecord
                {
                    Id = ServerState.NewId("bl"), OrganizationId = orgId, Phrase = phrase,
                    CreatedBy = user.Id, CreatedAt = DateTime.UtcNow.ToString("O"),
                };
                state.Data.Blacklist.Add(entry);
                return Results.Json(entry, statusCode: 201);
            }
        });

        app.MapDelete("/blacklist/{orgId}/{id}", (HttpRequest request, string orgId, string id) =>
        {
            if (Denied(request, orgId, out _) is { } denied) return denied;
            lock (state)
                return state.Data.Blacklist.RemoveAll(b => b.OrganizationId == orgId && b.Id == id) > 0
                    ? Results.NoContent()
                    : Message(404, $"Entry {id} not found");
        });
    }

    // ── Screenshots ──
    private static void MapScreenshots(WebApplication app, ServerState state)
    {
        app.MapPost("/screenshots", async (HttpRequest request) =>
        {
            if (state.Authenticate(request) is null) return Message(401, "Unauthorized");
            if (!request.HasFormContentType) return Message(400, "Multipart form expected");
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0) return Message(400, "File is required");
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            var id = ServerState.NewId("scr");
            state.Uploads[id] = (bytes.ToArray(), file.ContentType ?? "application/octet-stream");
            return Results.Json(new { id }, statusCode: 201);
        }).DisableAntiforgery();

        app.MapGet("/screenshots/{id}/view", (HttpRequest request, string id) =>
        {
            if (state.Authenticate(request) is null) return Message(401, "Unauthorized");
            if (state.Uploads.TryGetValue(id, out var upload)) return Results.Bytes(upload.Bytes, upload.ContentType);
            var folder = Path.Combine(AppContext.BaseDirectory, "screenshots");
            foreach (var (extension, contentType) in new[] { (".png", "image/png"), (".jpg", "image/jpeg") })
            {
                var path = Path.Combine(folder, Path.GetFileName(id) + extension);
                if (File.Exists(path)) return Results.Bytes(File.ReadAllBytes(path), contentType);
            }
            return Message(404, $"Screenshot {id} not found");
        });
    }

    // ── Update feed (AutoUpdateService) ──
    private static void MapUpdates(WebApplication app, ServerState state)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "updates");

        app.MapGet("/appcast_windows.xml", (HttpRequest request) =>
        {
            XNamespace sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
            var items = state.Data.Updates.OrderByDescending(u => Version.Parse(u.Version)).Select(u =>
            {
                using var file = File.OpenRead(Path.Combine(folder, Path.GetFileName(u.File)));
                return new XElement("item",
                    new XElement(sparkle + "version", u.Version),
                    new XElement("description", u.Notes),
                    new XElement("enclosure",
                        new XAttribute("url", $"{request.Scheme}://{request.Host}/updates/{Uri.EscapeDataString(u.File)}"),
                        new XAttribute("sha256", Convert.ToHexStringLower(SHA256.HashData(file))),
                        new XAttribute("length", file.Length),
                        new XAttribute("type", "application/octet-stream")));
            });
            var feed = new XDocument(new XElement("rss",
                new XAttribute("version", "2.0"), new XAttribute(XNamespace.Xmlns + "sparkle", sparkle.NamespaceName),
                new XElement("channel", new XElement("title", "TalkExplorer"), items)));
            return Results.Text(feed.ToString(), "application/xml", Encoding.UTF8);
        });

        app.MapGet("/updates/{file}", (string file) =>
        {
            var path = Path.Combine(folder, Path.GetFileName(file));
            return state.Data.Updates.Any(u => u.File == file) && File.Exists(path)
                ? Results.Bytes(File.ReadAllBytes(path), "application/octet-stream")
                : Message(404, $"Update file {file} not found");
        });
    }
}

/// <summary>The stand-in's state: data.json's records, the sessions and the open sockets.</summary>
internal class ServerState
{
    public StubData Data { get; }
    public ConcurrentDictionary<string, (byte[] Bytes, string ContentType)> Uploads { get; } = new();
    public ConcurrentDictionary<Listener, bool> Listeners { get; } = new();
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);

    public ServerState(string dataPath)
    {
        Data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(dataPath), JsonSerializerOptions.Web)
               ?? throw new InvalidDataException($"{dataPath} holds no data");
    }

    public static string NewId(string prefix) => $"{prefix}_{Guid.NewGuid():N}";

    public Session CreateSession(string userId)
    {
        var session = new Session
        {
            Id = NewId("ses"),
            Token = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 32),
            UserId = userId,
        };
        _sessions[session.Token] = session;
        return session;
    }

    /// <summary>The cookie form of a token: token.signature, the signature an HMAC of the token.</summary>
    public string SignedValue(string token) =>
        $"{token}.{Convert.ToBase64String(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(token)))}";

    /// <summary>The session of a Bearer header holding either the session token or its signed value.</summary>
    public Session? Authenticate(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = header[7..].Trim();
        var dot = token.IndexOf('.');
        if (dot >= 0)
        {
            if (SignedValue(token[..dot]) != token) return null;
            token = token[..dot];
        }
        return _sessions.GetValueOrDefault(token);
    }

    public UserRecord User(Session session) => Data.Users.First(u => u.Id == session.UserId);

    public AgreementRecord? Agreement(Session session, string id) =>
        Data.Agreements.FirstOrDefault(a => a.Id == id && a.OrganizationId == session.ActiveOrganizationId);

    /// <summary>Tells the organisation's open sockets that its agreements changed.</summary>
    public async Task AnnounceAsync(string? organizationId)
    {
        var message = Encoding.UTF8.GetBytes("{\"type\":\"agreements.changed\"}");
        foreach (var listener in Listeners.Keys.Where(l => l.Session.ActiveOrganizationId == organizationId))
        {
            await listener.Gate.WaitAsync();
            try { await listener.Socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception) { }
            finally { listener.Gate.Release(); }
        }
    }
}

internal record Listener(WebSocket Socket, Session Session)
{
    public SemaphoreSlim Gate { get; } = new(1, 1);
}

public class Session
{
    public string Id { get; set; } = "";
    public string Token { get; set; } = "";
    public string UserId { get; set; } = "";
    public string? ActiveOrganizationId { get; set; }
}

public record SignInRequest(string? Email, string? Password, bool? RememberMe);
public record SetActiveRequest(string? OrganizationId);
public record PhraseRequest(string? Phrase);

public class StubData
{
    public List<UserRecord> Users { get; set; } = new();
    public List<OrganizationRecord> Organizations { get; set; } = new();
    public List<AgreementRecord> Agreements { get; set; } = new();
    public List<BlacklistRecord> Blacklist { get; set; } = new();
    public List<UpdateRecord> Updates { get; set; } = new();
}

public class UserRecord
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> OrganizationIds { get; set; } = new();
}

public record OrganizationRecord(string Id, string Name, string Slug);

public class AgreementRecord
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string Content { get; set; } = "";
    public string GivenTo { get; set; } = "";
    public string Source { get; set; } = "other";
    public string Status { get; set; } = "pending";
    public DateTime? DueDate { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? UpdatedDate { get; set; }
    public string? ScreenshotId { get; set; }
}

public class BlacklistRecord
{
    public string Id { get; set; } = "";
    public string OrganizationId { get; set; } = "";
    public string Phrase { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public string CreatedAt { get; set; } = "";
}

public record UpdateRecord(string Version, string File, string Notes);
