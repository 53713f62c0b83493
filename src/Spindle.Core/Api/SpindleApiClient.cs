/*
 * Wraps an HttpClient for an API server, keeping a signed-in session and exposing typed calls for
 * reports, time entries, projects, clients, tags, tasks, account settings and agent proposals.
 * Login, register, restore and external exchange obtain tokens anonymously through SendRawAsync;
 * AcceptTokensAsync keeps them in memory and persists the refresh token through the session store.
 * Authenticated calls go through SendAsync, which asks AccessTokenAsync for a token, refreshing it
 * when it is close to expiry, and retries once after a 401. All reads and writes of the token
 * state happen under one semaphore. A session must exist before any authenticated call, otherwise
 * an Unauthorized ApiException is thrown.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Spindle.Core;

public sealed class SpindleApiClient
{
    /// <summary>
    /// Relative paths such as "/api/me" are resolved against this client's BaseAddress, which the
    /// constructor requires to be absolute.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Only the refresh token reaches the store, so the access token is lost when the process ends
    /// and restoring always needs a refresh round trip.
    /// </summary>
    private readonly ISessionStore _store;
    /// <summary>
    /// A single-permit gate around every read or replacement of _tokens. SemaphoreSlim is not
    /// reentrant, so code already holding it must call RefreshCoreAsync, AcceptTokensAsync or
    /// ClearSessionAsync directly. Calling AccessTokenAsync or a public session method from inside
    /// it would wait forever.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);
    /// <summary>
    /// Null means signed out. IsAuthenticated reports exactly this, and AccessTokenAsync throws
    /// Unauthorized while it is null.
    /// </summary>
    private AuthTokensResponse? _tokens;

    /// <summary>Sent to the server as the X-Sync-Connection header on every request.</summary>
    public string? SyncConnectionId { get; internal set; }

    public SpindleApiClient(HttpClient http, ISessionStore store)
    {
        // Without an absolute base address, every relative path used below would fail to resolve,
        // so the error is raised once here instead of on each request.
        if (http.BaseAddress is null || !http.BaseAddress.IsAbsoluteUri)
            throw new ArgumentException("HttpClient.BaseAddress must be an absolute API server URL.", nameof(http));
        _http = http;
        _store = store;
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. Enums are written
    /// as camelCase strings, and integer values are still accepted when reading them.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() => new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    /// <summary>
    /// One shared instance serializes every request body and deserializes every response, so both
    /// directions agree on naming and enum format.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = CreateOptions();

    public Uri ServerUri => _http.BaseAddress!;
    public bool IsAuthenticated => _tokens is not null;

    /// <summary>
    /// Raised after every token acceptance, including silent refreshes, and after every clearing.
    /// It fires while _sessionGate is held, so a handler that blocks synchronously on a gated
    /// method deadlocks.
    /// </summary>
    public event EventHandler? SessionChanged;

    public Task LoginAsync(LoginRequest request, CancellationToken ct = default) => SignInAsync("/api/auth/login", request, ct);
    public Task RegisterAsync(RegisterRequest request, CancellationToken ct = default) => SignInAsync("/api/auth/register", request, ct);

    /// <summary>
    /// Sends the credentials without a bearer token. Any non-success status throws before _tokens
    /// changes, so a failed sign-in leaves the previous session untouched. Holding the gate stops a
    /// concurrent refresh from overwriting the new tokens.
    /// </summary>
    private async Task SignInAsync(string path, object body, CancellationToken ct)
    {
        await _sessionGate.WaitAsync(ct);
        try
        {
            using var response = await SendRawAsync(HttpMethod.Post, path, body, token: null, ct);
            await EnsureSuccessAsync(response, ct);
            var tokens = await ReadAsync<AuthTokensResponse>(response, ct);
            await AcceptTokensAsync(tokens, ct);
        }
        finally { _sessionGate.Release(); }
    }

    /// <summary>Refreshes the session from persisted storage. False when no usable session exists.</summary>
    public async Task<bool> RestoreSessionAsync(CancellationToken ct = default)
    {
        await _sessionGate.WaitAsync(ct);
        try
        {
            // A null result means nothing was ever saved or the store was cleared, and no request
            // is sent.
            var stored = await _store.LoadAsync(ct);
            if (stored is null) return false;
            try
            {
                // Exchanges the stored refresh token for a new pair and saves whatever refresh
                // token the response carries.
                await RefreshCoreAsync(stored.RefreshToken, ct);
                return true;
            }
            catch (ApiException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // Only 401 and 403 discard the stored session. Other API errors, and network
                // exceptions that are not ApiException, propagate and keep the stored token so a
                // later restore can try again.
                await ClearSessionAsync(ct);
                return false;
            }
        }
        finally { _sessionGate.Release(); }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        await _sessionGate.WaitAsync(ct);
        try
        {
            // Captured before ClearSessionAsync sets _tokens to null, which would lose it.
            var token = _tokens?.RefreshToken;
            // Local sign-out happens first, so the client is signed out even when the server call
            // below fails or throws.
            await ClearSessionAsync(ct);
            if (token is null) return;
            try
            {
                // The refresh token goes in the body and no bearer header is sent, so logout works
                // even when the access token has expired.
                using var response = await SendRawAsync(HttpMethod.Post, "/api/auth/logout",
                    new RefreshRequest { RefreshToken = token }, token: null, ct);
                await EnsureSuccessAsync(response, ct);
            }
            catch (ApiException) { }
        }
        finally { _sessionGate.Release(); }
    }

    /// <summary>
    /// Memory is cleared before the store, and the event fires last, so handlers observe
    /// IsAuthenticated as false.
    /// </summary>
    private async Task ClearSessionAsync(CancellationToken ct)
    {
        _tokens = null;
        await _store.ClearAsync(ct);
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The in-memory tokens are set before persisting. If SaveAsync throws, the session stays
    /// usable for this process but the event is not raised.
    /// </summary>
    private async Task AcceptTokensAsync(AuthTokensResponse tokens, CancellationToken ct)
    {
        _tokens = tokens;
        await _store.SaveAsync(new StoredSession(tokens.RefreshToken), ct);
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Callers must already hold _sessionGate. This method neither takes the gate nor clears the
    /// session on failure; ApiException for a rejected refresh reaches the caller, which decides
    /// what to clear.
    /// </summary>
    private async Task RefreshCoreAsync(string refreshToken, CancellationToken ct)
    {
        using var response = await SendRawAsync(HttpMethod.Post, "/api/auth/refresh",
            new RefreshRequest { RefreshToken = refreshToken }, token: null, ct);
        await EnsureSuccessAsync(response, ct);
        var tokens = await ReadAsync<AuthTokensResponse>(response, ct);
        await AcceptTokensAsync(tokens, ct);
    }

    /// <summary>Returns a usable access token, refreshing it when near expiry or when the server rejected it.</summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken ct = default) => await AccessTokenAsync(null, ct);

    /// <summary>
    /// rejectedToken is the token a request was just refused with. A refresh happens only if that
    /// token is still current. Example: two requests get 401 with token A; the first caller
    /// refreshes to B, and the second finds B current, not A, so it returns B without refreshing
    /// again.
    /// </summary>
    private async Task<string> AccessTokenAsync(string? rejectedToken, CancellationToken ct)
    {
        await _sessionGate.WaitAsync(ct);
        try
        {
            var tokens = _tokens ?? throw new ApiException(HttpStatusCode.Unauthorized, "Please sign in again.");
            // A 30-second margin refreshes early. Example: a token expiring 20 seconds from now
            // satisfies expiry <= now + 30s and is refreshed. One expiring in 60 seconds is
            // returned as is.
            if (tokens.AccessTokenExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30) || rejectedToken == tokens.AccessToken)
            {
                try { await RefreshCoreAsync(tokens.RefreshToken, ct); }
                catch (ApiException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    // A rejected refresh token means the session cannot be renewed, so it is
                    // dropped and the Unauthorized or Forbidden error is rethrown to the caller.
                    await ClearSessionAsync(ct);
                    throw;
                }
            }
            // Non-null here: either nothing changed or RefreshCoreAsync succeeded and
            // AcceptTokensAsync replaced _tokens.
            return _tokens!.AccessToken;
        }
        finally { _sessionGate.Release(); }
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, string? token, CancellationToken ct, string? version = null)
    {
        // The request message is disposed when this method returns. The returned response is
        // separate and belongs to the caller.
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);
        // The version is sent as a quoted strong entity tag in If-Match. Example: version abc
        // becomes the header value "abc".
        if (!string.IsNullOrEmpty(version)) request.Headers.IfMatch.Add(new EntityTagHeaderValue("\"" + version + "\""));
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // TryAddWithoutValidation adds the connection id without header format checks, and only
        // while SyncConnectionId is set.
        if (SyncConnectionId is { } cid) request.Headers.TryAddWithoutValidation("X-Sync-Connection", cid);
        // Returns as soon as headers arrive, with the body still streaming. Callers must read the
        // content before disposing the response, which is why each caller wraps it in using.
        return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    /// <summary>Sends with the access token, retrying once with a token refreshed after an unexpected rejection.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct, string? version = null)
    {
        // This method does not hold the gate itself. Only the token lookups inside
        // AccessTokenAsync are serialized, so requests run concurrently.
        var token = await AccessTokenAsync(null, ct);
        var response = await SendRawAsync(method, path, body, token, ct, version);
        // A 401 can arrive even with an unexpired token, for example when the server revoked it.
        // The request is rebuilt with the same body and version and sent once more.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            // Passing the rejected token forces a refresh unless another caller already replaced
            // it. A second 401 is not retried and falls into the error branch below.
            token = await AccessTokenAsync(token, ct);
            response = await SendRawAsync(method, path, body, token, ct, version);
        }
        if (!response.IsSuccessStatusCode)
        {
            // The error body is read before disposal, because disposing the response would make
            // the content unreadable.
            var error = await ApiException.FromResponseAsync(response, ct);
            response.Dispose();
            throw error;
        }
        return response;
    }

    /// <summary>
    /// Leaves the response open so the caller can still read the body on success. On failure,
    /// ApiException captures the body.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode) throw await ApiException.FromResponseAsync(response, ct);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        var value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct);
        // A body of JSON null, which deserializes to null, becomes a JsonException instead of a
        // null result.
        return value ?? throw new JsonException("The server returned an empty response.");
    }

    public async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, ct);
        return await ReadAsync<T>(response, ct);
    }

    public async Task<T> PostAsync<T>(string path, object? body, CancellationToken ct = default, string? version = null)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body, ct, version);
        return await ReadAsync<T>(response, ct);
    }

    public async Task<T> PutAsync<T>(string path, object? body, CancellationToken ct = default, string? version = null)
    {
        using var response = await SendAsync(HttpMethod.Put, path, body, ct, version);
        return await ReadAsync<T>(response, ct);
    }

    /// <summary>
    /// Only the status matters. SendAsync has already thrown on failure, and the body is discarded
    /// unread.
    /// </summary>
    public async Task DeleteAsync(string path, CancellationToken ct = default, string? version = null)
    {
        using var response = await SendAsync(HttpMethod.Delete, path, null, ct, version);
    }

    /// <summary>
    /// Untyped POST: any success status is enough, and no response body is parsed.
    /// </summary>
    public async Task PostAsync(string path, object? body = null, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body, ct);
    }

    /// <summary>
    /// The "D" format gives the hyphenated 36-character form used in every workspace path.
    /// </summary>
    private static string Workspace(Guid id) => $"/api/workspaces/{id:D}";
    /// <summary>
    /// Converts to UTC and formats round-trip "O", which ends in "+00:00" for a DateTimeOffset.
    /// Escaping turns '+' into %2B and ':' into %3A, so a query parser cannot read the plus as a
    /// space.
    /// </summary>
    private static string Instant(DateTimeOffset value) => Uri.EscapeDataString(value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));

    // Reports

    public Task<SummaryReport> GetSummaryReportAsync(Guid workspaceId, SummaryReportRequest request, CancellationToken ct = default)
        => PostAsync<SummaryReport>(Workspace(workspaceId) + "/reports/summary", request, ct);

    /// <summary>
    /// The export format is escaped so values with reserved characters stay inside the format
    /// parameter.
    /// </summary>
    public Task<ExportFile> ExportSummaryReportAsync(Guid workspaceId, SummaryReportRequest request, string format, CancellationToken ct = default)
        => ExportAsync(Workspace(workspaceId) + "/reports/summary/export?format=" + Uri.EscapeDataString(format), request, ct);

    public Task<DetailedReport> GetDetailedReportAsync(Guid workspaceId, DetailedReportRequest request, CancellationToken ct = default)
        => PostAsync<DetailedReport>(Workspace(workspaceId) + "/reports/detailed", request, ct);

    public Task<ExportFile> ExportDetailedReportAsync(Guid workspaceId, DetailedReportRequest request, string format, CancellationToken ct = default)
        => ExportAsync(Workspace(workspaceId) + "/reports/detailed/export?format=" + Uri.EscapeDataString(format), request, ct);

    public Task<WeeklyReport> GetWeeklyReportAsync(Guid workspaceId, WeeklyReportRequest request, CancellationToken ct = default)
        => PostAsync<WeeklyReport>(Workspace(workspaceId) + "/reports/weekly", request, ct);

    public Task<ExportFile> ExportWeeklyReportAsync(Guid workspaceId, WeeklyReportRequest request, string format, CancellationToken ct = default)
        => ExportAsync(Workspace(workspaceId) + "/reports/weekly/export?format=" + Uri.EscapeDataString(format), request, ct);

    /// <summary>
    /// Authenticated POST whose response is binary file content, not JSON.
    /// </summary>
    private async Task<ExportFile> ExportAsync(string path, object? body, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body, ct);
        var disposition = response.Content.Headers.ContentDisposition;
        // The extended FileNameStar value is preferred over the plain FileName. "report" is used
        // when the response has no Content-Disposition or neither name.
        var fileName = disposition?.FileNameStar ?? disposition?.FileName ?? "report";
        // Surrounding quotes are stripped, then Path.GetFileName drops directory parts. Example: a
        // header name "../out/data.csv" becomes "data.csv".
        fileName = Path.GetFileName(fileName.Trim('"'));
        var content = await response.Content.ReadAsByteArrayAsync(ct);
        // Falls back to a generic binary media type when the response has no Content-Type.
        return new ExportFile(content, fileName, response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream");
    }

    // Account and workspaces

    public Task<MeResponse> GetMeAsync(CancellationToken ct = default) => GetAsync<MeResponse>("/api/me", ct);
    /// <summary>
    /// No separate endpoint is used: the list comes from the Workspaces property of the /api/me
    /// response, so it costs a full profile fetch.
    /// </summary>
    public async Task<WorkspaceSummary[]> GetWorkspacesAsync(CancellationToken ct = default) => (await GetMeAsync(ct)).Workspaces;
    public Task<WorkspaceSettingsResponse> GetWorkspaceSettingsAsync(Guid workspaceId, CancellationToken ct = default) => GetAsync<WorkspaceSettingsResponse>(Workspace(workspaceId) + "/settings", ct);
    public Task<MeResponse> UpdateProfileAsync(ProfileRequest request, CancellationToken ct = default) => PutAsync<MeResponse>("/api/me/profile", request, ct);
    public Task<MeResponse> UpdatePreferencesAsync(PreferencesRequest request, CancellationToken ct = default) => PutAsync<MeResponse>("/api/me/preferences", request, ct);

    // Time entries

    public Task<TimeEntryResponse[]> GetTimeEntriesAsync(Guid workspaceId, DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default)
        => GetAsync<TimeEntryResponse[]>($"{Workspace(workspaceId)}/time-entries?from={Instant(from)}&to={Instant(to)}", ct);

    /// <summary>
    /// A 404 is turned into null, so a missing entry is not an error. Any other failure still
    /// throws.
    /// </summary>
    public async Task<TimeEntryResponse?> GetTimeEntryAsync(Guid workspaceId, Guid entryId, CancellationToken ct = default)
    {
        try
        {
            return await GetAsync<TimeEntryResponse>($"{Workspace(workspaceId)}/time-entries/{entryId:D}", ct);
        }
        catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public async Task<TimeEntryResponse?> GetCurrentTimeEntryAsync(CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/me/time-entries/current", null, ct);
        // A 204 No Content means no entry is currently running, so null is returned without
        // touching the empty body.
        return response.StatusCode == HttpStatusCode.NoContent ? null : await ReadAsync<TimeEntryResponse>(response, ct);
    }

    public Task<TimeEntryResponse> CreateTimeEntryAsync(Guid workspaceId, CreateTimeEntryRequest request, CancellationToken ct = default)
        => PostAsync<TimeEntryResponse>(Workspace(workspaceId) + "/time-entries", request, ct);

    /// <summary>
    /// The entry's Version goes out as If-Match, letting the server refuse the update when the
    /// entry changed since it was read.
    /// </summary>
    public Task<TimeEntryResponse> UpdateTimeEntryAsync(Guid workspaceId, TimeEntryResponse current, TimeEntryRequest request, CancellationToken ct = default)
        => PutAsync<TimeEntryResponse>($"{Workspace(workspaceId)}/time-entries/{current.Id:D}", request, ct, current.Version);

    /// <summary>
    /// The version is optional here. When null or empty, no If-Match header is sent and the stop is
    /// unconditional.
    /// </summary>
    public Task<TimeEntryResponse> StopTimeEntryAsync(Guid workspaceId, Guid entryId, DateTimeOffset? stop = null, CancellationToken ct = default, string? version = null)
        => PostAsync<TimeEntryResponse>($"{Workspace(workspaceId)}/time-entries/{entryId:D}/stop", new StopTimeEntryRequest { Stop = stop }, ct, version);

    /// <summary>
    /// Like UpdateTimeEntryAsync, the entry's Version is sent as If-Match on the delete.
    /// </summary>
    public Task DeleteTimeEntryAsync(Guid workspaceId, TimeEntryResponse entry, CancellationToken ct = default)
        => DeleteAsync($"{Workspace(workspaceId)}/time-entries/{entry.Id:D}", ct, entry.Version);

    public Task<TimeEntryResponse[]> BulkUpdateTimeEntriesAsync(Guid workspaceId, BulkUpdateTimeEntriesRequest request, CancellationToken ct = default)
        => PostAsync<TimeEntryResponse[]>(Workspace(workspaceId) + "/time-entries/bulk-update", request, ct);

    /// <summary>
    /// Bulk deletion is a POST carrying the id list in its body, not an HTTP DELETE.
    /// </summary>
    public Task BulkDeleteTimeEntriesAsync(Guid workspaceId, Guid[] ids, CancellationToken ct = default)
        => PostAsync(Workspace(workspaceId) + "/time-entries/bulk-delete", new BulkDeleteTimeEntriesRequest { Ids = ids }, ct);

    public Task<TimeEntrySuggestion[]> GetTimeEntrySuggestionsAsync(Guid workspaceId, string search, int limit = 10, CancellationToken ct = default)
        => GetAsync<TimeEntrySuggestion[]>($"{Workspace(workspaceId)}/time-entries/suggestions?search={Uri.EscapeDataString(search)}&limit={limit}", ct);

    /// <summary>
    /// The projectId parameter is added only when a value is given, using the default Guid format,
    /// which is also the hyphenated form.
    /// </summary>
    public Task<string[]> GetDescriptionSuggestionsAsync(Guid workspaceId, string search, Guid? projectId, int limit = 8, CancellationToken ct = default)
        => GetAsync<string[]>($"{Workspace(workspaceId)}/time-entries/descriptions?search={Uri.EscapeDataString(search)}{(projectId is { } projectIdValue ? $"&projectId={projectIdValue}" : "")}&limit={limit}", ct);

    public Task<SplitSuggestionResponse[]> GetSplitSuggestionsAsync(Guid workspaceId, DateTimeOffset from, DateTimeOffset to, CancellationToken ct = default)
        => GetAsync<SplitSuggestionResponse[]>($"{Workspace(workspaceId)}/time-entries/split-suggestions?from={Instant(from)}&to={Instant(to)}", ct);

    public Task DismissSplitSuggestionAsync(Guid workspaceId, Guid entryId, CancellationToken ct = default)
        => PostAsync($"{Workspace(workspaceId)}/time-entries/{entryId:D}/split-suggestion/dismiss", null, ct);

    // Projects and clients

    public Task<ProjectResponse[]> GetProjectsAsync(Guid workspaceId, bool includeArchived = false, CancellationToken ct = default)
        => GetAsync<ProjectResponse[]>(Workspace(workspaceId) + "/projects?includeArchived=" + includeArchived.ToString().ToLowerInvariant(), ct);

    public Task<ProjectResponse> CreateProjectAsync(Guid workspaceId, ProjectRequest request, CancellationToken ct = default)
        => PostAsync<ProjectResponse>(Workspace(workspaceId) + "/projects", request, ct);

    public Task<ProjectResponse> UpdateProjectAsync(Guid workspaceId, Guid id, ProjectRequest request, CancellationToken ct = default)
        => PutAsync<ProjectResponse>($"{Workspace(workspaceId)}/projects/{id:D}", request, ct);

    public Task DeleteProjectAsync(Guid workspaceId, Guid id, CancellationToken ct = default)
        => DeleteAsync($"{Workspace(workspaceId)}/projects/{id:D}", ct);

    /// <summary>
    /// The restore flag picks between the restore and archive paths. An empty anonymous object
    /// sends the body "{}" instead of no body.
    /// </summary>
    public Task<ProjectResponse> ArchiveProjectAsync(Guid workspaceId, Guid id, bool restore = false, CancellationToken ct = default)
        => PostAsync<ProjectResponse>($"{Workspace(workspaceId)}/projects/{id:D}/{(restore ? "restore" : "archive")}", new { }, ct);

    /// <summary>
    /// bool.ToString gives "True" or "False", so it is lowercased to send "true" or "false".
    /// </summary>
    public Task<ClientResponse[]> GetClientsAsync(Guid workspaceId, bool includeArchived = false, CancellationToken ct = default)
        => GetAsync<ClientResponse[]>(Workspace(workspaceId) + "/clients?includeArchived=" + includeArchived.ToString().ToLowerInvariant(), ct);

    public Task<ClientResponse> CreateClientAsync(Guid workspaceId, ClientRequest request, CancellationToken ct = default)
        => PostAsync<ClientResponse>(Workspace(workspaceId) + "/clients", request, ct);

    public Task<ClientResponse> UpdateClientAsync(Guid workspaceId, Guid id, ClientRequest request, CancellationToken ct = default)
        => PutAsync<ClientResponse>($"{Workspace(workspaceId)}/clients/{id:D}", request, ct);

    public Task DeleteClientAsync(Guid workspaceId, Guid id, CancellationToken ct = default)
        => DeleteAsync($"{Workspace(workspaceId)}/clients/{id:D}", ct);

    /// <summary>
    /// Same archive and restore switch as projects, with an empty JSON object as the body.
    /// </summary>
    public Task<ClientResponse> ArchiveClientAsync(Guid workspaceId, Guid id, bool restore = false, CancellationToken ct = default)
        => PostAsync<ClientResponse>($"{Workspace(workspaceId)}/clients/{id:D}/{(restore ? "restore" : "archive")}", new { }, ct);

    // Tags

    public Task<TagResponse[]> GetTagsAsync(Guid workspaceId, CancellationToken ct = default)
        => GetAsync<TagResponse[]>(Workspace(workspaceId) + "/tags", ct);

    public Task<TagResponse> CreateTagAsync(Guid workspaceId, TagRequest request, CancellationToken ct = default)
        => PostAsync<TagResponse>(Workspace(workspaceId) + "/tags", request, ct);

    public Task<TagResponse> UpdateTagAsync(Guid workspaceId, Guid id, TagRequest request, CancellationToken ct = default)
        => PutAsync<TagResponse>($"{Workspace(workspaceId)}/tags/{id:D}", request, ct);

    public Task DeleteTagAsync(Guid workspaceId, Guid id, CancellationToken ct = default)
        => DeleteAsync($"{Workspace(workspaceId)}/tags/{id:D}", ct);

    // Project tasks

    public Task<TaskResponse> CreateTaskAsync(Guid workspaceId, Guid projectId, TaskRequest request, CancellationToken ct = default)
        => PostAsync<TaskResponse>($"{Workspace(workspaceId)}/projects/{projectId:D}/tasks", request, ct);

    public Task<TaskResponse> UpdateTaskAsync(Guid workspaceId, Guid projectId, Guid taskId, TaskRequest request, CancellationToken ct = default)
        => PutAsync<TaskResponse>($"{Workspace(workspaceId)}/projects/{projectId:D}/tasks/{taskId:D}", request, ct);

    public Task DeleteTaskAsync(Guid workspaceId, Guid projectId, Guid taskId, CancellationToken ct = default)
        => DeleteAsync($"{Workspace(workspaceId)}/projects/{projectId:D}/tasks/{taskId:D}", ct);

    /// <summary>
    /// Anonymous and ungated, so it works before any sign-in and does not wait on session
    /// operations.
    /// </summary>
    public async Task<ServerInfo> GetServerInfoAsync(CancellationToken ct = default)
    {
        using var response = await SendRawAsync(HttpMethod.Get, "/api/server", body: null, token: null, ct);
        await EnsureSuccessAsync(response, ct);
        return await ReadAsync<ServerInfo>(response, ct);
    }

    /// <summary>
    /// Anonymous POST whose body serializes as {"email":...} under the camelCase options.
    /// </summary>
    public async Task ForgotPasswordAsync(string email, CancellationToken ct = default)
    {
        using var response = await SendRawAsync(HttpMethod.Post, "/api/auth/forgot-password", new { email }, token: null, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <summary>
    /// Holds the gate like the other sign-in paths, so the new tokens cannot race with a refresh.
    /// Returns the server's NewAccount flag after the tokens are accepted.
    /// </summary>
    public async Task<bool> ExchangeExternalSignInAsync(ExternalExchangeRequest request, CancellationToken ct = default)
    {
        await _sessionGate.WaitAsync(ct);
        try
        {
            using var response = await SendRawAsync(HttpMethod.Post, "/api/auth/external/exchange", request, token: null, ct);
            await EnsureSuccessAsync(response, ct);
            var result = await ReadAsync<ExternalSignInResponse>(response, ct);
            // The exchange response is copied field by field into the same token shape the other
            // sign-in paths store.
            await AcceptTokensAsync(new AuthTokensResponse
            {
                AccessToken = result.AccessToken,
                AccessTokenExpiresAt = result.AccessTokenExpiresAt,
                RefreshToken = result.RefreshToken,
                RefreshTokenExpiresAt = result.RefreshTokenExpiresAt
            }, ct);
            return result.NewAccount;
        }
        finally { _sessionGate.Release(); }
    }

    /// <summary>
    /// Unlike the anonymous auth calls above, this one requires an active session and goes through
    /// the retrying SendAsync.
    /// </summary>
    public Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken ct = default)
        => PostAsync("/api/me/password", request, ct);

    // Agent activity, repository links and work proposals

    public Task<AgentActivitySettingsResponse> GetAgentActivitySettingsAsync(CancellationToken ct = default)
        => GetAsync<AgentActivitySettingsResponse>("/api/me/agent-activity/settings", ct);

    public Task<AgentActivitySettingsResponse> UpdateAgentActivitySettingsAsync(AgentActivitySettingsRequest request, CancellationToken ct = default)
        => PutAsync<AgentActivitySettingsResponse>("/api/me/agent-activity/settings", request, ct);

    /// <summary>
    /// includeNoProject is always true, so links without a project are requested too.
    /// </summary>
    public Task<RepositoryLinkResponse[]> GetRepositoryLinksAsync(CancellationToken ct = default)
        => GetAsync<RepositoryLinkResponse[]>("/api/me/agent-activity/links?includeNoProject=true", ct);

    public async Task LinkRepositoryAsync(Guid workspaceId, RepositoryLinkRequest request, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Put, Workspace(workspaceId) + "/agent-activity/links", request, ct);
    }

    /// <summary>
    /// Serializes as {"deviceId":...,"sessions":[...]}. Elements are declared as object, so each is
    /// written using its runtime type's properties.
    /// </summary>
    public async Task UploadAgentSessionsAsync(Guid deviceId, IReadOnlyList<object> sessions, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Put, "/api/me/agent-activity/sessions", new { deviceId, sessions }, ct);
    }

    public Task<AgentProposalsResponse> GetAgentProposalsAsync(Guid workspaceId, CancellationToken ct = default)
        => GetAsync<AgentProposalsResponse>(Workspace(workspaceId) + "/agent-proposals", ct);

    public Task<AppliedAgentProposalResponse> ApplyAgentProposalAsync(Guid workspaceId, Guid proposalId, CancellationToken ct = default)
        => PostAsync<AppliedAgentProposalResponse>($"{Workspace(workspaceId)}/agent-proposals/{proposalId:D}/apply", new { }, ct);

    /// <summary>
    /// Resolves a proposal as saved, optionally tied to an entry. A null entryId is still sent as a
    /// JSON null property.
    /// </summary>
    public Task SavedAgentProposalAsync(Guid workspaceId, Guid proposalId, Guid? entryId, CancellationToken ct = default)
        => PostAsync($"{Workspace(workspaceId)}/agent-proposals/{proposalId:D}/resolve", new { state = "saved", entryId }, ct);

    public Task DiscardAgentProposalAsync(Guid workspaceId, Guid proposalId, CancellationToken ct = default)
        => PostAsync($"{Workspace(workspaceId)}/agent-proposals/{proposalId:D}/resolve", new { state = "discarded" }, ct);

    /// <summary>
    /// A null body means the request goes out with no content at all.
    /// </summary>
    public Task ReopenAgentProposalAsync(Guid workspaceId, Guid proposalId, CancellationToken ct = default)
        => PostAsync($"{Workspace(workspaceId)}/agent-proposals/{proposalId:D}/reopen", null, ct);

    /// <summary>
    /// Returns the ids of dismissed split suggestions for the signed-in account across workspaces,
    /// as the path carries no workspace id.
    /// </summary>
    public Task<Guid[]> GetSplitSuggestionDismissalsAsync(CancellationToken ct = default)
        => GetAsync<Guid[]>("/api/me/agent-activity/dismissals", ct);
}
