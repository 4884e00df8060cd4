using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalkExplorer.Services;

/// <summary>
/// Авторизация через Better Auth API.
///
/// Цепочка при входе:
/// 1. POST /auth/api/sign-in/email → токен (возможно только long-lived cookie)
/// 2. GET /auth/api/get-session → активная session.token + userId + activeOrganizationId
/// 3. (если orgId пустой) GET /auth/api/organization/list → org id
/// 4. POST /auth/api/organization/set-active → активировать org для bearer
/// </summary>
public class AuthService : System.ComponentModel.INotifyPropertyChanged
{
    private static readonly Lazy<AuthService> _instance = new(() => new AuthService());
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static AuthService Shared => _instance.Value;

    private string _token = "";
    private string _email = "";
    private string _userId = "";
    private string _organizationId = "";

    /// <summary>
    /// Полный токен из cookie (signed: token.timestamp.HMAC), либо токен из JSON, если cookie не пришёл.
    /// Используется для аутентификации, загрузки файлов и запросов к серверу.
    /// </summary>
    public string Token
    {
        get => _token;
        private set
        {
            _token = value;
            OnPropertyChanged(nameof(Token));
        }
    }

    /// <summary>
    /// Последнее сырое значение заголовка Set-Cookie из ответа на вход.
    /// </summary>
    private string _cookieToken = "";

    /// <summary>
    /// Short session token extracted from JSON body.
    /// Used for get-session validation which expects raw token without signature.
    /// </summary>
    private string _shortToken = "";

    public string Email
    {
        get => _email;
        private set
        {
            _email = value;
            OnPropertyChanged(nameof(Email));
        }
    }

    public string UserId
    {
        get => _userId;
        private set
        {
            _userId = value;
            OnPropertyChanged(nameof(UserId));
        }
    }

    public string OrganizationId
    {
        get => _organizationId;
        private set
        {
            _organizationId = value;
            OnPropertyChanged(nameof(OrganizationId));
        }
    }

    /// <summary>
    /// When true, HandleUnauthorized() silently logs out without showing a popup.
    /// Used during app shutdown (Exit/Restart) when expected 401s occur.
    /// </summary>
    public bool SuppressUnauthorizedPopup { get; set; }
    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set
        {
            _isAuthenticated = value;
            OnPropertyChanged(nameof(IsAuthenticated));
        }
    }

    public event EventHandler<bool>? AuthStateChanged;

    private readonly string _authFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalkExplorer", "auth.dat");

    private AuthService() { LoadSavedAuth(); }

    // ── Sign In ───────────────────────────────────────────────────

    public async System.Threading.Tasks.Task SignInAsync(string email, string password, string baseURL)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            throw new Exception(L("auth.invalid_credentials"));

        var cleanURL = baseURL.TrimEnd('/');
        var url = $"{cleanURL}/auth/api/sign-in/email";

        var bodyObj = new { email, password, rememberMe = true };
        var jsonBody = JsonSerializer.Serialize(bodyObj);
        var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        Log($"POST {url}");
        Log($"BODY: {{email: \"{email}\", password: \"***\", rememberMe: true}}");

        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = content;
            request.Headers.Add("Origin", cleanURL);
            response = await _httpClient.SendAsync(request);
        }
        catch (HttpRequestException ex)
        {
            Log($"NETWORK ERROR: {ex.Message}");
            throw new Exception($"{L("errors.network_error")}: {ex.Message}");
        }
        catch (System.Threading.Tasks.TaskCanceledException)
        {
            Log("TIMEOUT");
            throw new Exception($"{L("errors.network_error")} (timeout)");
        }

        var responseBody = await response.Content.ReadAsStringAsync();
        var statusCode = (int)response.StatusCode;

        // Log response
        Log($"STATUS: {statusCode}");
        foreach (var h in response.Headers)
            Log($"  HDR {h.Key}: {string.Join(", ", h.Value)}");
        var truncBody = responseBody.Length > 2000 ? responseBody[..2000] + "..." : responseBody;
        Log($"BODY: {truncBody}");

        // Extract cookie session token — it IS the bearer token
        string? cookieToken = null;
        if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
        {
            foreach (var cookie in cookies)
            {
                Log($"COOKIE: {Trunc(cookie, 120)}");
                // Remember the last raw Set-Cookie value
                _cookieToken = cookie;

                if (cookie.StartsWith("better-auth.session_token="))
                {
                    var semicolon = cookie.IndexOf(';');
                    var tokenPart = semicolon > 0 ? cookie[26..semicolon] : cookie[26..];

                    cookieToken = Uri.UnescapeDataString(tokenPart);
                    Log($"COOKIE TOKEN (full signed): {Trunc(cookieToken, 40)}");
                }
            }
        }

        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = ExtractErrorMessage(responseBody, statusCode);
            Log($"FAIL: {statusCode} — {errorMessage}");
            throw new Exception(errorMessage);
        }

        // ── Parse JSON: token + user ──
        string? jsonToken = null, jsonUserId = null, jsonEmail = null;

        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            Log($"JSON keys: [{string.Join(", ", Props(root))}]");

            // JSON has "token" (Better Auth session token)
            // Note: this is a DIFFERENT token from the cookie — used for get-session validation
            jsonToken = Str(root, "token");

            // Fallback: token inside a "session" object
            if (string.IsNullOrEmpty(jsonToken) && root.TryGetProperty("session", out var sess))
            {
                jsonToken = Str(sess, "token");
                jsonUserId = Str(sess, "userId");
                Log("token from session object");
            }
            // accessToken fallback (OIDC style)
            if (string.IsNullOrEmpty(jsonToken))
                jsonToken = Str(root, "accessToken");

            // User data
            if (root.TryGetProperty("user", out var user))
            {
                Log($"user keys: [{string.Join(", ", Props(user))}]");
                if (jsonUserId == null) jsonUserId = Str(user, "id");
                jsonEmail = Str(user, "email");
            }

            // Direct fields in root
            if (jsonUserId == null) jsonUserId = Str(root, "userId");

            Log($"PARSED: token={Trunc(jsonToken, 20)}, userId={jsonUserId ?? "NULL"}, email={jsonEmail ?? "NULL"}");
        }
        catch (JsonException ex)
        {
            Log($"JSON ERROR: {ex.Message}");
            throw new Exception($"{L("auth.auth_error")}: JSON parse error");
        }

        if (string.IsNullOrEmpty(jsonToken))
        {
            Log("TOKEN IS EMPTY!");
            throw new Exception($"{L("auth.auth_error")} (no token in response)");
        }

        // Cookie token = better-auth.session_token value from Set-Cookie header (already URL-decoded).
        _shortToken = jsonToken;   // unsigned token from JSON body — used only for get-session validation
        Token = cookieToken ?? jsonToken;   // use cookie token if available, fallback to JSON token

        Email = jsonEmail ?? email;
        UserId = jsonUserId ?? "";
        Log($"Token: short={Trunc(jsonToken, 16)}, full={Trunc(Token, 16)}, from={(cookieToken != null ? "cookie" : "json-only")}");
        Log("Step 1 OK — token received");

        // ── Get session → orgId ──
        var orgId = "";
        try
        {
            var session = await FetchSessionAsync(jsonToken, cleanURL);
            orgId = session?.ActiveOrganizationId ?? "";
            Log($"Session orgId = \"{orgId}\"");
        }
        catch (Exception ex)
        {
            Log($"get-session error: {ex.Message}");
        }

        // ── If orgId still empty → fetch org list directly ──
        if (string.IsNullOrEmpty(orgId))
        {
            Log("orgId empty → fetching org list...");
            try
            {
                var orgs = await FetchOrganizationsAsync(jsonToken, cleanURL);
                if (orgs?.Count > 0)
                {
                    orgId = orgs[0].Id ?? "";
                    Log($"Using first org: {orgId} ({orgs[0].Name})");
                }
            }
            catch (Exception ex)
            {
                Log($"org/list error: {ex.Message}");
            }
        }

        OrganizationId = orgId;
        IsAuthenticated = true;
        SaveAuth();

        // ── Activate org on server ──
        if (!string.IsNullOrEmpty(orgId))
        {
            await SetActiveOrganizationAsync(orgId, cleanURL);
            // Migrate agreement data from global file → per-org file
            AgreementStorage.Shared.SetCurrentUser(UserId);
        }

        AuthStateChanged?.Invoke(this, true);
        Log($"DONE: {email} logged in (org: {OrganizationId})");
    }

    /// <summary>
    /// Извлекает сообщение об ошибке из ответа сервера.
    /// Better Auth возвращает {"message": "..."} или {"error": {"message": "..."}}
    /// </summary>
    private string ExtractErrorMessage(string responseBody, int statusCode)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;

            // Better Auth format: {"message": "Invalid credentials"}
            var message = Str(root, "message") ?? Str(root, "error");
            if (!string.IsNullOrEmpty(message))
                return message;

            // Nested: {"error": {"message": "..."}}
            if (root.TryGetProperty("error", out var errObj) &&
                errObj.ValueKind == JsonValueKind.Object)
            {
                var nested = Str(errObj, "message");
                if (!string.IsNullOrEmpty(nested))
                    return nested;
            }
        }
        catch
        {
            // Not JSON — return status description
        }

        return statusCode switch
        {
            400 or 401 => L("auth.invalid_credentials"),
            403 => "Access denied (403)",
            404 => "Endpoint not found (404) — check server URL",
            429 => "Too many requests — try again later",
            >= 500 => $"Server error ({statusCode})",
            _ => $"Error {statusCode}"
        };
    }

    // ── Get Session ─────────────────────────────────────────────
    private int _lastSessionStatusCode;

    private async System.Threading.Tasks.Task<SessionInfo?> FetchSessionAsync(string token, string baseURL)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{baseURL}/auth/api/get-session");
        req.Headers.Authorization = new("Bearer", token);
        req.Headers.Add("Origin", baseURL);
        var resp = await _httpClient.SendAsync(req);
        _lastSessionStatusCode = (int)resp.StatusCode;
        var body = await resp.Content.ReadAsStringAsync();

        Log($"get-session: {(int)resp.StatusCode}");
        if (!resp.IsSuccessStatusCode) { Log($"get-session body: {Trunc(body, 500)}"); return null; }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Response might not be a JSON object
            Log($"get-session type: {root.ValueKind}, keys: [{string.Join(", ", Props(root))}]");

            if (root.ValueKind != JsonValueKind.Object)
            {
                Log("get-session: response is not JSON object, skipping");
                return null;
            }

            // Session object: at root or under "session" key
            var el = root;
            if (root.TryGetProperty("session", out var sess) && sess.ValueKind == JsonValueKind.Object)
            {
                Log($"session keys: [{string.Join(", ", Props(sess))}]");
                el = sess;
            }

            return new SessionInfo
            {
                Id = Str(el, "id"),
                Token = Str(el, "token"),
                UserId = Str(el, "userId"),
                ActiveOrganizationId = Str(el, "activeOrganizationId")
            };
        }
        catch (Exception ex)
        {
            Log($"get-session parse: {ex.Message}");
            return null;
        }
    }

    // ── Fetch Organizations ───────────────────────────────────────
    private async System.Threading.Tasks.Task<List<OrgInfo>?> FetchOrganizationsAsync(string token, string baseURL)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{baseURL}/auth/api/organization/list");
        req.Headers.Authorization = new("Bearer", token);
        req.Headers.Add("Origin", baseURL);
        var resp = await _httpClient.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        Log($"org/list: {(int)resp.StatusCode}, body: {Trunc(body, 500)}");
        if (!resp.IsSuccessStatusCode) return null;
        return JsonSerializer.Deserialize<List<OrgInfo>>(body, _jsonOptions);
    }

    // ── Set Active Organization ─────────────────────────────────
    private async System.Threading.Tasks.Task SetActiveOrganizationAsync(string orgId, string baseURL)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { organizationId = orgId });

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{baseURL}/auth/api/organization/set-active");
            req.Headers.Authorization = new("Bearer", Token);
            req.Headers.Add("Origin", baseURL);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var resp = await _httpClient.SendAsync(req);

            if (resp.IsSuccessStatusCode)
            {
                Log($"set-active OK: {orgId}");
            }
            else
            {
                Log($"set-active FAIL: {(int)resp.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            Log($"set-active error: {ex.Message}");
        }
    }

    // ── Logout ─────────────────────────────────────────────────
    public void Logout()
    {
        // Flush pending screenshots BEFORE clearing auth
        ScreenshotQueue.Shared.Flush(reason: "logout", forceNow: true);

        // Dismiss any visible reminder — no point showing it after logout
        FloatingNotificationService.Shared.DismissAll();

        Token = "";
        Email = "";
        UserId = "";
        OrganizationId = "";
        _cookieToken = _shortToken = "";  // Clear all cached token references
        IsAuthenticated = false;
        ClearAuth();
        AgreementStorage.Shared.ClearCurrentUser();
        AuthStateChanged?.Invoke(this, false);
        Log("Logged out");
    }

    /// <summary>
    /// Handle 401 response: clear session and notify user.
    /// Prevents infinite loops — only one handler allowed at a time.
    /// </summary>
    private bool _isHandlingUnauthorized;

    public void HandleUnauthorized(bool suppressPopup = false)
    {
        if (Interlocked.Exchange(ref _isHandlingUnauthorized, true)) return;

        if (SuppressUnauthorizedPopup) suppressPopup = true;

        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            Logout();

            if (!suppressPopup)
            {
                System.Windows.MessageBox.Show(
                    "session.expired_message".Localized(),
                    "session.expired_title".Localized(),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        });

        _isHandlingUnauthorized = false;
    }

    // ── Session Validation ───────────────────────────────────────

    /// <summary>
    /// Validate current session against the server.
    /// Calls HandleUnauthorized() if the session is expired/invalid.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> ValidateSessionAsync()
    {
        if (!IsAuthenticated || string.IsNullOrEmpty(Token))
            return false;

        try
        {
            var baseURL = SettingsStorage.Shared.ApiBaseURL.TrimEnd('/');
            if (string.IsNullOrEmpty(baseURL)) return false;

            Log("Validating session...");
            // get-session is called with the raw session token saved from the JSON body at login,
            // falling back to the full token when no short token is available.
            var validationToken = !string.IsNullOrEmpty(_shortToken) ? _shortToken : Token;
            _lastSessionStatusCode = 0;
            Log("Using " + (!string.IsNullOrEmpty(_shortToken) ? "short" : "full") + " token for validation");
            var session = await FetchSessionAsync(validationToken, baseURL);
            if (session != null && !string.IsNullOrEmpty(session.Token))
            {
                Log("Session valid (get-session OK)");
                return true;
            }

            // get-session failed with a server error, but a short token is cached — keep the cached session
            if (session == null && _lastSessionStatusCode >= 500 && !string.IsNullOrEmpty(_shortToken))
            {
                Log($"get-session returned server error {_lastSessionStatusCode} — keeping cached session");
                return true;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The server could not be reached (network down or timeout), so the cached session is kept.
            Log("Validation failed, keeping cached session: " + ex.Message);
            return true;
        }
        catch (Exception ex)
        {
            Log("Validation failed: " + ex.Message);
        }

        // Session could not be confirmed → log out silently
        HandleUnauthorized(suppressPopup: true);
        return false;
    }

    // ── Token for cookie ──────────────────────────────────────────

    public string? GetCookieToken() => string.IsNullOrEmpty(_cookieToken) ? null : _cookieToken;

    // ── Persistence ──────────────────────────────────────────────

    private void SaveAuth()
    {
        try
        {
            var persist = new AuthPersist
            {
                Token = Token, ShortToken = _shortToken, Email = Email, UserId = UserId,
                OrganizationId = OrganizationId
            };
            var json = JsonSerializer.Serialize(persist);
            var encrypted = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(_authFile)!);
            File.WriteAllBytes(_authFile, encrypted);
        }
        catch (Exception ex) { Log("Save error: " + ex.Message); }
    }

    private void LoadSavedAuth()
    {
        if (!File.Exists(_authFile)) return;
        try
        {
            var encrypted = File.ReadAllBytes(_authFile);
            var json = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
            var p = JsonSerializer.Deserialize<AuthPersist>(json, _jsonOptions);
            if (p != null && !string.IsNullOrEmpty(p.Token))
            {
                Token = p.Token;
                _shortToken = p.ShortToken ?? "";
                Email = p.Email ?? "";
                UserId = p.UserId ?? "";
                OrganizationId = p.OrganizationId ?? "";
                IsAuthenticated = true;

                // Ensure per-org data file exists for restored session
                if (!string.IsNullOrEmpty(UserId))
                    AgreementStorage.Shared.SetCurrentUser(UserId);

                Log($"Restored session for {Email} (shortToken={(string.IsNullOrEmpty(_shortToken) ? "NO" : "YES")})");
            }
        }
        catch (Exception ex) { Log("Load error: " + ex.Message); ClearAuth(); }
    }

    private void ClearAuth()
    {
        try { if (File.Exists(_authFile)) File.Delete(_authFile); } catch { }
    }

    // ── Helpers ──────────────────────────────────────────────────

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Localization shortcut — same as LocalizationService.Shared.GetString(key).
    /// </summary>
    private static string L(string key) => LocalizationService.Shared.GetString(key);

    private static string? Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static IEnumerable<string> Props(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) yield break;
        foreach (var p in el.EnumerateObject())
            yield return $"{p.Name}:{p.Value.ValueKind}";
    }

    private static string Trunc(string? s, int max) =>
        s == null ? "NULL" : s.Length > max ? s[..max] + "..." : s;

    // ── Logging ──────────────────────────────────────────────────
    private static void Log(string msg) => Console.WriteLine("[Auth] " + MaskSensitive(msg));

    /// <summary>
    /// Masks sensitive data in log strings: tokens, session cookies.
    /// Use before writing any user-facing log body or request data.
    /// </summary>
    public static string MaskSensitive(string text)
    {
        // Mask token in JSON body
        text = Regex.Replace(text, "\"token\"\\s*:\\s*\"[^\"]*\"", "\"token\":\"***\"");
        // Mask Bearer token
        text = Regex.Replace(text, "Bearer\\s+[A-Za-z0-9%._\\-+/=]+", "Bearer ***");
        // Mask session cookie value
        text = Regex.Replace(text, "better-auth\\.session_token=[^;\\s\"]+", "better-auth.session_token=***");
        return text;
    }

    private bool _isAuthenticated = false;

    // ── Nested DTOs ──

    private class AuthPersist
    {
        public string? Token { get; set; }
        public string? ShortToken { get; set; }
        public string? Email { get; set; }
        public string? UserId { get; set; }
        public string? OrganizationId { get; set; }
    }

    private class SessionInfo
    {
        public string? Id { get; set; }
        public string? Token { get; set; }
        public string? UserId { get; set; }
        public string? ActiveOrganizationId { get; set; }
    }

    private class OrgInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Slug { get; set; }
    }
}
