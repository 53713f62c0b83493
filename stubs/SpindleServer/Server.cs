// A stand-in for the Spindle server: its start, sign-in and tokens, the account, and the live-sync hub.
// It also stands in for the one outside sign-in provider it lists (google): a page asking for an email.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.SignalR;
using Spindle.Core;

namespace SpindleServer;

public static class Server
{
    /// <summary>Starts the server on 127.0.0.1 at the port of <c>--urls</c> (0 picks a free one; <c>app.Urls</c> tells which) and returns it running.</summary>
    public static async Task<WebApplication> StartAsync(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = new Uri((builder.Configuration["urls"] ?? "http://127.0.0.1:5080").Split(';')[0]).Port;
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Services.AddSingleton<Store>();
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            foreach (var converter in SpindleApiClient.JsonOptions.Converters) o.SerializerOptions.Converters.Add(converter);
        });
        builder.Services.AddSignalR();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<Store>();
        store.Load();
        var hub = app.Services.GetRequiredService<IHubContext<SyncHub>>();

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            var live = path.StartsWithSegments("/api/hubs/sync");
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header[7..] : context.Request.Query["access_token"].ToString();
            await store.Gate.WaitAsync();
            try
            {
                var caller = store.Authenticate(token);
                if (caller is null && !path.StartsWithSegments("/api/auth") && !path.StartsWithSegments("/api/server"))
                {
                    await Http.Fail(401, "Please sign in again.").ExecuteAsync(context);
                    return;
                }
                context.Items["caller"] = caller;
                if (!live) await next();
                if (!live && !HttpMethods.IsGet(context.Request.Method)) store.Save();
            }
            finally { store.Gate.Release(); }

            if (live) await next();
            var writer = context.Request.Headers["X-Sync-Connection"].ToString();
            foreach (var change in context.Items["changes"] as List<SyncChange> ?? [])
                await hub.Clients.GroupExcept(change.WorkspaceId.ToString(), writer).SendAsync("Changed", change);
        });

        app.MapHub<SyncHub>("/api/hubs/sync");
        var api = app.MapGroup("/api");
        MapAccount(api, store);
        Tracking.Map(api, store);
        Reports.Map(api, store);
        Agents.Map(app, api, store);

        await app.StartAsync();
        return app;
    }

    private static void MapAccount(RouteGroupBuilder api, Store store)
    {
        api.MapGet("/server", () => new ServerInfo(Hosted: false, store.RegistrationOpen, TermsUrl: "", PrivacyUrl: "", [new("google", "Google")]));

        api.MapPost("/auth/register", (RegisterRequest r) =>
        {
            if (!store.RegistrationOpen) return Http.Fail(403, "This server doesn't take new accounts.");
            var email = r.Email.Trim();
            if (!email.Contains('@')) return Http.Fail(400, "Enter a valid email address.");
            if (r.Password.Length < 8) return Http.Fail(400, "Choose a password of at least 8 characters.");
            if (store.Users.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                return Http.Fail(409, "There's already an account with this email. Sign in instead.");
            return Results.Ok(store.SignIn(Open(store, email, r.Password, r.FullName, r.TimeZone), r.DeviceName));
        });

        api.MapPost("/auth/login", (LoginRequest r) =>
            store.Users.FirstOrDefault(u => u.Email.Equals(r.Email.Trim(), StringComparison.OrdinalIgnoreCase) && u.Password == r.Password) is { } user
                ? Results.Ok(store.SignIn(user, r.DeviceName))
                : Http.Fail(401, "The email or password is wrong."));

        api.MapPost("/auth/refresh", (RefreshRequest r) =>
            store.Sessions.FirstOrDefault(s => s.RefreshToken == r.RefreshToken && s.RefreshExpiresAt > DateTimeOffset.UtcNow) is { } session
                ? Results.Ok(store.Rotate(session))
                : Http.Fail(401, "Your session has ended. Please sign in again."));

        api.MapPost("/auth/logout", (RefreshRequest r) =>
        {
            store.Sessions.RemoveAll(s => s.RefreshToken == r.RefreshToken);
            return Results.NoContent();
        });

        // No mail leaves the stand-in; the answer is the same whether or not the address has an account.
        api.MapPost("/auth/forgot-password", () => Results.NoContent());

        // The provider's side: without an email, a page asking for one; with it, back to the redirect with a
        // one-time code bound to the PKCE challenge.
        api.MapGet("/auth/external/{provider}", (string provider, string code_challenge, string redirect_uri, string? email) =>
        {
            if (provider != "google") return Http.Fail(404, "This server doesn't offer that sign-in.");
            // Any address typed into this page signs in as that address, with no password and no
            // check that the person owns it; Google's own page makes the person prove they hold
            // the account before it hands back a code.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
                return Results.Content($"""
                    <form><h1>Sign in with Google</h1><input name="email" type="email" placeholder="you@example.com" autofocus>
                    <input type="hidden" name="code_challenge" value="{HtmlEncoder.Default.Encode(code_challenge)}">
                    <input type="hidden" name="redirect_uri" value="{HtmlEncoder.Default.Encode(redirect_uri)}">
                    <button>Continue</button></form>
                    """, "text/html");
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            // A code stays here until it is exchanged and has no time limit; Google's
            // authorization codes are short-lived and stop working after a few minutes.
            store.ExternalCodes[code] = (email.Trim(), code_challenge);
            // The redirect carries only the code, and redirect_uri is used as it arrives; Google
            // also sends back any state value the request carried, and it refuses a redirect_uri
            // that isn't registered for the client.
            return Results.Redirect($"{redirect_uri}?code={code}");
        });

        api.MapPost("/auth/external/exchange", (ExternalExchangeRequest r) =>
        {
            // The challenge is always rebuilt the S256 way (the SHA-256 of the verifier in
            // base64url without padding), and no code_challenge_method is read, so a challenge
            // sent as plain never matches; Google accepts both S256 and plain.
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(r.CodeVerifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (!store.ExternalCodes.Remove(r.Code, out var issued) || issued.Challenge != challenge)
                return Http.Fail(400, "This sign-in has expired or wasn't started here. Try again.", "invalid_code");
            var user = store.Users.FirstOrDefault(u => u.Email.Equals(issued.Email, StringComparison.OrdinalIgnoreCase));
            if (user is null && !store.RegistrationOpen) return Http.Fail(403, "This server doesn't take new accounts.");
            var tokens = store.SignIn(user ?? Open(store, issued.Email, null, null, null), r.DeviceName);
            return Results.Ok(new ExternalSignInResponse
            {
                AccessToken = tokens.AccessToken, AccessTokenExpiresAt = tokens.AccessTokenExpiresAt,
                RefreshToken = tokens.RefreshToken, RefreshTokenExpiresAt = tokens.RefreshTokenExpiresAt, NewAccount = user is null,
            });
        });

        api.MapGet("/me", (HttpContext c) => Me(store, c.Me().User));

        api.MapPut("/me/profile", (HttpContext c, ProfileRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.FullName)) return Http.Fail(400, "Enter your name.");
            var user = c.Me().User;
            user.FullName = r.FullName.Trim();
            if (!string.IsNullOrWhiteSpace(r.TimeZone)) user.TimeZone = r.TimeZone;
            return Results.Ok(Me(store, user));
        });

        api.MapPut("/me/preferences", (HttpContext c, PreferencesRequest r) =>
        {
            var user = c.Me().User;
            user.Preferences = new PreferencesResponse
            {
                WeekStart = r.WeekStart, DateFormat = r.DateFormat, TimeFormat = r.TimeFormat, DurationFormat = r.DurationFormat,
                PomodoroEnabled = r.PomodoroEnabled, PomodoroMinutes = r.PomodoroMinutes,
                PomodoroBreakMinutes = r.PomodoroBreakMinutes, PomodoroAutoStop = r.PomodoroAutoStop,
            };
            return Me(store, user);
        });

        api.MapPost("/me/password", (HttpContext c, ChangePasswordRequest r) =>
        {
            var user = c.Me().User;
            if (r.CurrentPassword != user.Password) return Http.Fail(400, "The current password is wrong.");
            if (r.NewPassword.Length < 8) return Http.Fail(400, "Choose a new password of at least 8 characters.");
            user.Password = r.NewPassword;
            store.Sessions.RemoveAll(s => s.UserId == user.Id && s != c.Me().Session);
            return Results.NoContent();
        });

        api.MapGet("/me/sessions", (HttpContext c) => store.Sessions
            .Where(s => s.UserId == c.Me().User.Id)
            .Select(s => new { s.Id, s.DeviceName, s.LastActiveAt, IsCurrent = s == c.Me().Session }));

        api.MapDelete("/me/sessions/{id:guid}", (HttpContext c, Guid id) =>
            store.Sessions.RemoveAll(s => s.Id == id && s.UserId == c.Me().User.Id) > 0
                ? Results.NoContent()
                : Http.Fail(404, "That device is already signed out."));

        api.MapPost("/me/sessions/revoke-others", (HttpContext c) =>
        {
            store.Sessions.RemoveAll(s => s.UserId == c.Me().User.Id && s != c.Me().Session);
            return Results.NoContent();
        });

        api.MapGet("/workspaces/{wid:guid}/settings", (HttpContext c, Guid wid) =>
            store.Refuse(c, wid, out var ws) ?? Results.Ok(ws.Settings));

        api.MapGet("/workspaces/{wid:guid}/members", (HttpContext c, Guid wid) =>
            store.Refuse(c, wid, out var ws) ?? Results.Ok(ws.Members
                .Select(m => (User: store.Users.First(u => u.Id == m.Key), m.Value.Role, m.Value.Joined))
                .Select(m => new MemberResponse { UserId = m.User.Id, FullName = m.User.FullName, Email = m.User.Email, Role = m.Role, JoinedAt = m.Joined })));

        // The stand-in has no way to make groups, so every workspace has none.
        api.MapGet("/workspaces/{wid:guid}/groups", (HttpContext c, Guid wid) =>
            store.Refuse(c, wid, out _) ?? Results.Ok(Array.Empty<GroupResponse>()));
    }

    /// <summary>A new account (without a password where it signs in through a provider), with its own organization and workspace.</summary>
    private static User Open(Store store, string email, string? password, string? fullName, string? timeZone)
    {
        var name = string.IsNullOrWhiteSpace(fullName) ? email.Split('@')[0] : fullName.Trim();
        var user = new User { Email = email, Password = password, FullName = name, TimeZone = string.IsNullOrWhiteSpace(timeZone) ? "UTC" : timeZone };
        var organization = new Organization { Name = $"{name}'s organization", OwnerId = user.Id };
        var workspace = new Workspace { OrganizationId = organization.Id, Settings = new() { Name = $"{name}'s workspace", Currency = "EUR" } };
        workspace.Members[user.Id] = (WorkspaceRole.Admin, DateTimeOffset.UtcNow);
        store.Users.Add(user);
        store.Organizations.Add(organization);
        store.Workspaces.Add(workspace);
        return user;
    }

    private static MeResponse Me(Store store, User user)
    {
        var workspaces = store.WorkspacesOf(user).ToArray();
        return new MeResponse
        {
            Id = user.Id, Email = user.Email, EmailConfirmed = true, FullName = user.FullName, TimeZone = user.TimeZone,
            Preferences = user.Preferences, DefaultWorkspaceId = workspaces.FirstOrDefault()?.Id,
            AgentActivity = user.Agent, HasPassword = user.Password is not null,
            Organizations = [.. store.Organizations.Where(o => workspaces.Any(w => w.OrganizationId == o.Id)).Select(o => new OrganizationSummary
            {
                Id = o.Id, Name = o.Name, Access = o.Access,
                Role = o.OwnerId == user.Id ? OrganizationRole.Owner : OrganizationRole.Member,
            })],
            Workspaces = [.. workspaces.Select(w => new WorkspaceSummary { Id = w.Id, OrganizationId = w.OrganizationId, Name = w.Settings.Name, Role = w.Members[user.Id].Role })],
        };
    }
}

/// <summary>The live-sync hub: a connection watches one workspace and hears of every change made there from elsewhere.</summary>
public sealed class SyncHub(Store store) : Hub
{
    public async Task<bool> Watch(Guid workspaceId)
    {
        await store.Gate.WaitAsync();
        try
        {
            var caller = (Caller)Context.GetHttpContext()!.Items["caller"]!;
            if (!store.WorkspacesOf(caller.User).Any(w => w.Id == workspaceId)) return false;
        }
        finally { store.Gate.Release(); }
        await Groups.AddToGroupAsync(Context.ConnectionId, workspaceId.ToString());
        return true;
    }

    public Task Unwatch(Guid workspaceId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, workspaceId.ToString());
}

public static class Http
{
    /// <summary>A refusal as a problem body the client turns into its message: title, detail and, where given, a code.</summary>
    public static IResult Fail(int status, string detail, string? code = null) =>
        Results.Problem(detail, statusCode: status, extensions: code is null ? null : new Dictionary<string, object?> { ["code"] = code });

    public static Caller Me(this HttpContext context) => (Caller)context.Items["caller"]!;

    /// <summary>Notes a change, sent to the workspace's other connections once the request is done.</summary>
    public static void Changed(this HttpContext context, Guid workspaceId, string kind, Guid? id)
    {
        if (context.Items["changes"] is not List<SyncChange> changes) context.Items["changes"] = changes = [];
        changes.Add(new SyncChange(workspaceId, kind, id));
    }
}
