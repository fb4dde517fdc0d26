// Stand-in for the Albatross relay server, which cannot be had here. Written from its clients
// (Albatross.Core/src/Transport.cs Relay, ControlService and HostService):
// - a host registers on the WebSocket /host?key=<device key>&platform=<platform> and gets its
//   9-digit id as one text {"id":"…"}; a device key keeps its id while the relay runs;
// - a controller on the WebSocket /connect?id=<id> is paired with the host waiting under that id
//   (404 when none, 409 while it is in a session, 429 after too many attempts); the host then
//   gets one text {"peer":"connected"}, and from there on every message passes raw both ways,
//   close status and reason included;
// - GET /presence?ids=a,b answers {"<id>":{"online":…,"platform":…}}.
// Run: dotnet run --project stubs/Relay -- --urls http://127.0.0.1:8765
using RelayStub;

RelayServer.Create(args).Run();

namespace RelayStub
{
    using System.Collections.Concurrent;
    using System.Net.WebSockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;

    public static class RelayServer
    {
        /// <summary>Attempts on one id within an hour before /connect answers 429.</summary>
        public const int MaxAttempts = 10;

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var relay = new State();
            app.UseWebSockets();
            app.Map("/host", relay.HostAsync);
            app.Map("/connect", relay.ConnectAsync);
            app.MapGet("/presence", (string? ids) => relay.Presence(ids));
            return app;
        }

        sealed class Host(WebSocket socket)
        {
            public WebSocket Socket { get; } = socket;
            public readonly byte[] Buffer = new byte[64 * 1024];
            /// <summary>Started at registration, to see the host leave; a paired session takes it over.</summary>
            public Task<WebSocketReceiveResult> FirstRead = Task.FromResult<WebSocketReceiveResult>(null!);
            /// <summary>0 waiting, 1 paired with a controller, 2 gone or replaced.</summary>
            public int Phase;
            public readonly TaskCompletionSource Welcomed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        sealed class State
        {
            readonly Dictionary<string, string> ids = [];                       // device key → id
            readonly ConcurrentDictionary<string, string?> platforms = new();    // id → platform
            readonly ConcurrentDictionary<string, Host> hosts = new();           // id → latest registration
            readonly ConcurrentDictionary<string, List<DateTime>> attempts = new();

            public async Task HostAsync(HttpContext context)
            {
                var key = context.Request.Query["key"].ToString();
                if (!context.WebSockets.IsWebSocketRequest || key.Length == 0) { context.Response.StatusCode = 400; return; }
                string? id;
                lock (ids)
                    if (!ids.TryGetValue(key, out id))
                    {
                        do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
                        while (ids.ContainsValue(id));
                        ids[key] = id;
                    }
                var platform = context.Request.Query["platform"].ToString();
                platforms[id] = platform.Length > 0 ? platform : null;

                var socket = await context.WebSockets.AcceptWebSocketAsync();
                var host = new Host(socket);
                host.FirstRead = socket.ReceiveAsync(host.Buffer, CancellationToken.None);
                // Listed before the host learns its id, so a controller given that id finds it.
                // The newest registration of a device wins: an older one still waiting is closed.
                Host? old = null;
                hosts.AddOrUpdate(id, host, (_, previous) => { old = previous; return host; });
                if (old != null && Interlocked.CompareExchange(ref old.Phase, 2, 0) == 0)
                    _ = old.Socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "remplacé", CancellationToken.None).ContinueWith(_ => { });
                await socket.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { id })), WebSocketMessageType.Text, true, CancellationToken.None)
                    .ContinueWith(_ => host.Welcomed.TrySetResult());

                await Task.WhenAny(host.FirstRead, host.Done.Task).ContinueWith(_ => { });
                // Paired: the controller's side pumps this socket until the session ends.
                if (Interlocked.CompareExchange(ref host.Phase, 2, 0) == 1) await host.Done.Task;
                hosts.TryRemove(new KeyValuePair<string, Host>(id, host));
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ContinueWith(_ => { });
            }

            public async Task ConnectAsync(HttpContext context)
            {
                var id = context.Request.Query["id"].ToString();
                if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
                if (TooMany(id)) { context.Response.StatusCode = 429; return; }
                if (!hosts.TryGetValue(id, out var host) || Interlocked.CompareExchange(ref host.Phase, 1, 0) is var phase && phase == 2)
                { context.Response.StatusCode = 404; return; }
                if (phase == 1) { context.Response.StatusCode = 409; return; }

                using var controller = await context.WebSockets.AcceptWebSocketAsync();
                try
                {
                    await host.Welcomed.Task;
                    await host.Socket.SendAsync(Encoding.UTF8.GetBytes("{\"peer\":\"connected\"}"), WebSocketMessageType.Text, true, CancellationToken.None);
                    var up = Pump(controller, host.Socket, new byte[64 * 1024], null);
                    var down = Pump(host.Socket, controller, host.Buffer, host.FirstRead);
                    await Task.WhenAny(up, down);
                    // One side has closed; the other has a little while to answer its close.
                    await Task.WhenAny(Task.WhenAll(up, down), Task.Delay(TimeSpan.FromSeconds(10)));
                }
                catch (Exception) { }
                finally
                {
                    if (controller.State != WebSocketState.Closed) controller.Abort();
                    if (host.Socket.State != WebSocketState.Closed) host.Socket.Abort();
                    host.Done.TrySetResult();
                }
            }

            /// <summary>Forwards each frame as it comes, so message boundaries and order are kept at any size.</summary>
            static async Task Pump(WebSocket from, WebSocket to, byte[] buffer, Task<WebSocketReceiveResult>? first)
            {
                try
                {
                    while (true)
                    {
                        var result = await (first ?? from.ReceiveAsync(buffer, CancellationToken.None));
                        first = null;
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            var status = result.CloseStatus is null or WebSocketCloseStatus.Empty ? WebSocketCloseStatus.NormalClosure : result.CloseStatus.Value;
                            await to.CloseOutputAsync(status, result.CloseStatusDescription, CancellationToken.None);
                            return;
                        }
                        await to.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None);
                    }
                }
                catch (Exception)
                {
                    // A side that dropped without a close takes the other with it.
                    from.Abort();
                    to.Abort();
                }
            }

            bool TooMany(string id)
            {
                var now = DateTime.UtcNow;
                var list = attempts.GetOrAdd(id, _ => []);
                lock (list)
                {
                    list.RemoveAll(t => now - t > TimeSpan.FromHours(1));
                    list.Add(now);
                    return list.Count > MaxAttempts;
                }
            }

            public IResult Presence(string? ids) => Results.Json((ids ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct()
                .ToDictionary(id => id, id => new { online = hosts.ContainsKey(id), platform = platforms.GetValueOrDefault(id) }));
        }
    }
}
