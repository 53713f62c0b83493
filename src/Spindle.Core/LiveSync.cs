using System.Net;
using Microsoft.AspNetCore.SignalR.Client;

namespace Spindle.Core;

public sealed class LiveSync : IAsyncDisposable
{
    private readonly SpindleApiClient _client;
    private readonly HubConnection _connection;
    // Guards the connection lifecycle so StartAsync (connect + join a group), WatchAsync
    // (switch groups) and StopAsync (stop) cannot interleave.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Guid? _workspace;

    public LiveSync(SpindleApiClient client)
    {
        _client = client;
        // The connection carries real-time sync for the life of the app; it is not a request,
        // so it has no timeout. Cancellation rides the group-join and stop calls instead.
        _connection = new HubConnectionBuilder()
            .WithUrl(new Uri(client.ServerUri, "/api/hubs/sync"), options =>
                options.AccessTokenProvider = async () =>
                    await client.GetAccessTokenAsync(CancellationToken.None))
            .WithAutomaticReconnect(new ReconnectPolicy())
            .Build();

        _connection.On<SyncChange>("Changed", change => Changed?.Invoke(change));
        // The connection id is cleared while the connection is down, so requests do not carry a
        // stale id for echo suppression.
        _connection.Reconnecting += _ =>
        {
            _client.SyncConnectionId = null;
            return Task.CompletedTask;
        };
        _connection.Closed += _ =>
        {
            _client.SyncConnectionId = null;
            return Task.CompletedTask;
        };
        // A new connection means a new connection id and fresh group membership, so the client
        // must learn the id (for echo suppression) and rejoin the active workspace.
        _connection.Reconnected += async _ =>
        {
            // Behind the gate, so a workspace switch running now is not undone by rejoining the one it left.
            await _gate.WaitAsync();
            try
            {
                _client.SyncConnectionId = _connection.ConnectionId;
                if (_workspace is { } workspace)
                {
                    await FollowAsync(workspace, CancellationToken.None);
                }
            }
            finally
            {
                _gate.Release();
            }

            // The event is raised after the gate is released, so its handlers can call WatchAsync
            // without deadlocking. If rejoining throws, the event is not raised.
            Reconnected?.Invoke();
        };
    }

    // Retries quickly first so a brief blip recovers near-instantly while a long outage backs
    // off to a steady 30-second retry. The finite default schedule gives up after a few
    // attempts, leaving this client permanently disconnected and never syncing again.
    private sealed class ReconnectPolicy : IRetryPolicy
    {
        /// <summary>
        /// Delays run 0, 2, 5 and 15 seconds, then 30 seconds from then on. It never returns null,
        /// so the connection keeps retrying.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
            => TimeSpan.FromSeconds(retryContext.PreviousRetryCount switch
            {
                0 => 0,
                1 => 2,
                2 => 5,
                3 => 15,
                _ => 30
            });
    }

    public bool IsConnected => _connection.State == HubConnectionState.Connected;

    public event Action<SyncChange>? Changed;

    public event Action? Reconnected;

    public async Task StartAsync(Guid workspaceId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The workspace is recorded before connecting, so a later reconnect rejoins it even if
            // this start fails to join.
            _workspace = workspaceId;
            if (_connection.State == HubConnectionState.Disconnected)
            {
                await _connection.StartAsync(ct);
            }

            _client.SyncConnectionId = _connection.ConnectionId;
            // If the connection is reconnecting rather than connected, joining is left to the
            // Reconnected handler, which reads _workspace.
            if (IsConnected)
            {
                await FollowAsync(workspaceId, ct);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task WatchAsync(Guid workspaceId, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var previous = _workspace;
            // The workspace is recorded even while disconnected, and the next start or reconnect
            // joins it.
            _workspace = workspaceId;
            if (!IsConnected)
            {
                return;
            }

            // The old group is left first so its changes stop arriving. Calling again with the
            // same workspace only rejoins it.
            if (previous is { } old && old != workspaceId)
            {
                await _connection.InvokeAsync("Unwatch", old, ct);
            }

            await FollowAsync(workspaceId, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task FollowAsync(Guid workspaceId, CancellationToken ct)
    {
        // A false answer means the server refused the group. It is reported like a 404 from the
        // API.
        var joined = await _connection.InvokeAsync<bool>("Watch", workspaceId, ct);
        if (!joined)
        {
            throw new ApiException(HttpStatusCode.NotFound,
                "This workspace is no longer available.", null, null, null);
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _client.SyncConnectionId = null;
            await _connection.StopAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stopping goes through the gate first, and the gate is disposed last because StopAsync uses
    /// it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        await _connection.DisposeAsync();
        _gate.Dispose();
    }
}
