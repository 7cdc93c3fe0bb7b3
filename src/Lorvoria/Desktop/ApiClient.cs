/*
 * Wraps one HttpClient pointed at a fixed server that adds client headers and, when a token is
 * held, a Bearer header to every request under /api. Session state (Token, Email, FullySignedIn)
 * is restored from SessionStore at construction. AdoptSession replaces it when an /auth/ response
 * carries a token, and SignOutLocal clears it on sign-out or on a 401. LoginAsync fetches a
 * challenge, solves the proof-of-work off the calling thread when asked, then posts credentials
 * through SendAsync, whose response handling adopts the session. SendAsync turns failures into
 * Result values, while DownloadAsync and UploadAsync throw on rejected paths and let network
 * errors propagate.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Lorvoria.Desktop;

/// Logic mirror of the browser portal's API engine.
/// The desktop app speaks exactly what the browser portal speaks
/// (proof-of-work challenge, Bearer session), so auth behaves identically.
internal sealed class ApiClient
{
    public static readonly string Server =
        Environment.GetEnvironmentVariable("QUAVITOR_SERVER") ?? "https://app.ticketing.example";
    private readonly HttpClient _http;
    /// <summary>
    /// Set by LoginAsync and read by AdoptSession to decide whether a completed session is saved to
    /// SessionStore.
    /// </summary>
    private bool _remember;

    /// <summary>
    /// Three-part assembly version, such as 1.2.3, falling back to 1.0.0 when none is present; it
    /// is sent in the User-Agent.
    /// </summary>
    public static readonly string Version =
        typeof(ApiClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public string? Token { get; private set; }
    public string? Email { get; private set; }
    /// True when we hold a REAL session (the portal's "OK" state).
    /// A pending MFA/setup step (Token set, FullySignedIn false) must never
    /// be mistaken for being signed in.
    public bool FullySignedIn { get; private set; }

    /// <summary>
    /// Raised by AdoptSession after every accepted token, and by SignOutLocal only when a token was
    /// held. Because the callers use ConfigureAwait(false), handlers may run off the UI thread.
    /// </summary>
    public event Action? SessionChanged;

    public ApiClient()
    {
        _http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            UseCookies = false // session travels as Bearer
        })
        {
            // 190 seconds is above SendAsync's 125-second clamp and UploadAsync's 3-minute budget,
            // so the per-call token is normally the one that expires first.
            BaseAddress = new Uri(Server),
            Timeout = TimeSpan.FromSeconds(190)
        };
        _remember = true;
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("QuaviTorDesktop", Version));
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("(Windows)"));
        _http.DefaultRequestHeaders.Add("X-Lorvoria-Client", "quavitor-desktop");

        // Restore a remembered session silently.
        var saved = SessionStore.Load();
        // A restored session counts as fully signed in without asking the server. If it has
        // expired, the first 401 from SendAsync clears it.
        if (saved is not null)
        {
            Token = saved.Token;
            Email = saved.Email;
            FullySignedIn = true;
        }
    }

    /// <summary>
    /// Status 0 means no HTTP response was used (bad path, timeout, network failure, unsolved
    /// check). A non-null Error marks failure, and Data can still hold the parsed error body.
    /// </summary>
    public record Result(int Status, JsonNode? Data, string? Error);

    /// Generic JSON request with Bearer auth.
    public async Task<Result> SendAsync(string method, string path, JsonNode? body, int timeoutSec = 30)
    {
        // Keeps every request under BaseAddress plus /api: "/tickets/5" becomes "/api/tickets/5",
        // while "//host", anything with "://" and any ".." are rejected.
        if (!path.StartsWith('/') || path.StartsWith("//") || path.Contains("://") || path.Contains(".."))
            return new Result(0, null, "Invalid path");

        using var req = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), "/api" + path);
        if (!string.IsNullOrEmpty(Token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        // The caller's timeout is clamped to 5–125 seconds, so 200 becomes 125 and 1 becomes 5.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Clamp(timeoutSec, 5, 125)));
        HttpResponseMessage res;
        try { res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return new Result(0, null, "Lorvoria took too long to answer. Check your connection and try again."); }
        catch (HttpRequestException) { return new Result(0, null, "Can't reach Lorvoria. Check your internet connection."); }

        using (res)
        {
            var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonNode? parsed = null;
            // A body that is not JSON leaves parsed null, so an error message then falls back to
            // the status-based texts.
            try { parsed = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch { }
            int status = (int)res.StatusCode;
            if (status >= 400)
            {
                var detail = parsed?["detail"];
                // A string detail is shown as-is and an object or array detail is serialized.
                // Otherwise the text comes from the status: a bare 404 gives "Request failed
                // (404)".
                var msg = detail is JsonValue v ? v.ToString()
                    : detail is not null ? detail.ToJsonString()
                    : status == 429 ? "Too many requests. Wait a moment and try again."
                    : status >= 500 ? "Lorvoria had a problem handling that request. Try again shortly."
                    : $"Request failed ({status})";
                // On the login endpoint a 401 means wrong credentials rather than a dead session,
                // so the session is kept.
                if (status == 401 && !path.StartsWith("/auth/login"))
                    SignOutLocal(); // server says the session is dead
                return new Result(status, parsed, msg);
            }
            // MFA / fresh-device verify responses carry the new Bearer
            // ({ok, mfa_stage, token}). Only auth endpoints do this.
            if (path.StartsWith("/auth/") && parsed is JsonObject jo)
                AdoptSession(jo);
            return new Result(status, parsed, null);
        }
    }

    /// Streams a binary response to disk without buffering it in memory.
    public async Task DownloadAsync(string path, string destination)
    {
        if (!path.StartsWith('/') || path.StartsWith("//") || path.Contains("://") || path.Contains(".."))
            throw new InvalidOperationException("Invalid path");
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api" + path);
        if (!string.IsNullOrEmpty(Token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // ResponseHeadersRead returns once the headers arrive, so the body is copied as it streams
        // within a two-hour budget.
        using var cts = new CancellationTokenSource(TimeSpan.FromHours(2));
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException($"Download failed ({(int)res.StatusCode}).");
        var part = destination + ".part"; // never leave a half-written file at the target
        using (var src = await res.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
        using (var dst = File.Create(part))
            await src.CopyToAsync(dst, cts.Token).ConfigureAwait(false);
        // The target is replaced only after the full copy succeeds, overwriting any existing file.
        File.Move(part, destination, overwrite: true);
    }

    /// Sends the request body as RAW bytes with the given content type
    /// (octet-stream when it can't be parsed) instead of base64-in-JSON.
    public async Task<Result> UploadAsync(string path, byte[] data, string contentType)
    {
        if (!path.StartsWith('/') || path.StartsWith("//") || path.Contains("://") || path.Contains(".."))
            throw new InvalidOperationException("Invalid path");
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api" + path)
        {
            Content = new ByteArrayContent(data)
        };
        // An unparseable type, such as an empty string, falls back to application/octet-stream.
        req.Content.Headers.ContentType = MediaTypeHeaderValue.TryParse(contentType, out var mt)
            ? mt : new MediaTypeHeaderValue("application/octet-stream");
        if (!string.IsNullOrEmpty(Token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        // Unlike SendAsync, timeouts and network errors here surface as exceptions rather than
        // Result values.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        using var res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
        var text = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        JsonNode? parsed = null;
        try { parsed = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch { }
        // The error text prefers the body's "detail", then "error", then a generic message with
        // the status.
        if (!res.IsSuccessStatusCode)
            return new Result((int)res.StatusCode, parsed, (parsed as JsonObject)?["detail"]?.ToString()
                ?? (parsed as JsonObject)?["error"]?.ToString() ?? $"Upload failed ({(int)res.StatusCode}).");
        return new Result((int)res.StatusCode, parsed, null);
    }

    /// Login with the same invisible proof-of-work the portal uses:
    /// fetch a challenge, solve it, then POST login carrying the signed
    /// challenge fields.
    public async Task<Result> LoginAsync(string email, string password, bool remember)
    {
        _remember = remember;
        // Clearing the token first means the challenge request is sent without an old Bearer
        // header.
        Token = null; FullySignedIn = false;

        var ch = await SendAsync("GET", "/auth/challenge?purpose=login&email=" + Uri.EscapeDataString(email), null);
        if (ch.Error is not null) return ch;

        var body = new JsonObject { ["email"] = email, ["password"] = password };
        var cb = ch.Data as JsonObject;
        var cid = cb?["challenge_id"]?.ToString() ?? "";
        var needCap = cb?["require_captcha"]?.GetValue<bool>() ?? false;
        // The proof-of-work is solved only when the server requires it and supplied a challenge
        // id; otherwise plain credentials are posted.
        if (needCap && cid.Length > 0)
        {
            var nonce = cb!["nonce"]!.ToString();
            var diff = cb["difficulty"]!.GetValue<int>();
            // Task.Run keeps the hash loop, up to about 50 million iterations, off the calling
            // thread.
            var counter = await Task.Run(() => SolveProofOfWork(nonce, diff));
            if (counter < 0)
                return new Result(0, null, "Couldn't complete the security check. Try again.");
            body["challenge_id"] = cid;
            body["challenge_nonce"] = nonce;
            body["challenge_counter"] = counter;
            body["challenge_sig"] = cb["sig"]!.ToString();
        }
        // Since the path starts with /auth/, a successful response passes through AdoptSession
        // inside SendAsync.
        return await SendAsync("POST", "/auth/login", body, timeoutSec: 45);
    }

    /// SHA-256("<nonce>:<counter>") must have `difficulty` leading zero bits.
    internal static long SolveProofOfWork(string nonce, int difficulty)
    {
        Span<byte> hash = stackalloc byte[32];
        for (long c = 0; c <= 50_000_000; c++)
        {
            SHA256.HashData(Encoding.UTF8.GetBytes($"{nonce}:{c}"), hash);
            if (LeadingZeroBits(hash) >= difficulty) return c;
        }
        return -1;
    }

    /// <summary>
    /// Each zero byte adds 8. For the first nonzero byte, the 32-bit leading-zero count minus 24
    /// gives its zero bits. For bytes 00 00 1F the result is 16 + (27 − 24) = 19, and an all-zero
    /// hash gives 256.
    /// </summary>
    private static int LeadingZeroBits(ReadOnlySpan<byte> hash)
    {
        int count = 0;
        foreach (var b in hash)
        {
            if (b == 0) { count += 8; continue; }
            int lz = 32;
            for (uint v = b; v != 0; v >>= 1) lz--;
            return count + lz - 24;
        }
        return count;
    }

    private void AdoptSession(JsonObject o)
    {
        if (o["token"] is not JsonValue tv) return;
        var t = tv.ToString();
        // Tokens of 20 characters or fewer are ignored, leaving the current session untouched.
        if (t is null || t.Length <= 20) return; // empty token = cookie-only session
        Token = t;
        // Keeps the previous email when the response omits one.
        Email = o["email"]?.ToString() ?? Email;
        // A missing mfa_stage counts as "ok". Any other stage keeps the token but leaves
        // FullySignedIn false.
        FullySignedIn = (o["mfa_stage"]?.ToString() ?? "ok") == "ok";
        if (FullySignedIn && _remember && Email is not null)
            SessionStore.Save(t, Email);
        SessionChanged?.Invoke();
    }

    public async Task SignOutAsync()
    {
        if (Token is not null)
        {
            // Logout is best effort, and the local session is cleared afterwards whether or not it
            // succeeds.
            try { await SendAsync("POST", "/auth/logout", new JsonObject(), timeoutSec: 10); }
            catch { }
        }
        SignOutLocal();
    }

    /// <summary>
    /// Clears the stored session every time, but leaves Email in place and raises SessionChanged
    /// only if a token was actually held.
    /// </summary>
    private void SignOutLocal()
    {
        bool was = Token is not null;
        Token = null;
        FullySignedIn = false;
        SessionStore.Clear();
        if (was) SessionChanged?.Invoke();
    }
}
