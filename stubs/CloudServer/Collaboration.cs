// Stands in for the Garvivo cloud's live-collaboration calls: sphere/edit/start-v2, set_collaboration_info-v2,
// connect_key_check, keepalive, stop, and the end of a session by save-v2 with stop_editing_id. It names one list server,
// on 127.0.0.1 (the stand-in in stubs/ListServer). Live collaboration is Premium: a free account is refused (402).
using System.Globalization;
using System.Net;
using Garvivo.CloudClient;

namespace Garvivo.CloudServer;

public static class Collaboration
{
    /// <summary>Minutes a host may go without a keepalive (sent every 2) before its session is dropped.</summary>
    public const int SessionTimeoutMinutes = 5;

    public const string ListServerIp = "127.0.0.1";

    private sealed class Session
    {
        public string EditingId;
        public string HostEmail;
        public byte[] Certificate;
        public List<string> CodesV4 = new();
        public List<string> CodesV6 = new();
        public DateTime LastSeen;
        public readonly Dictionary<string, string> Keys = new(); // connection key -> joiner's email
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<long, Session> Sessions = new(); // cloud id -> the session being edited

    /// <summary>Registers the collaboration routes on the cloud stand-in.</summary>
    public static void MapCollaboration(this WebApplication app, CloudStore store)
    {
        Account Caller(HttpContext ctx) => store.Authenticate(ctx.Request.Headers.Authorization.ToString());

        // A save that ends the editing (stop_editing_id) ends the session too.
        app.Use(async (ctx, next) =>
        {
            await next();
            if (ctx.Request.Path == "/sphere/edit/save-v2" && ctx.Response.StatusCode == (int)HttpStatusCode.OK)
                End(Arg(ctx.Request.Query["sphere"]), ctx.Request.Query["stop_editing_id"]);
        });

        app.MapPost("/sphere/edit/start-v2", async ctx =>
        {
            var caller = Caller(ctx);
            var id = Arg(ctx.Request.Query["sphere"]);
            byte[] certificate = null;
            if (ctx.Request.HasFormContentType)
            {
                var file = (await ctx.Request.ReadFormAsync()).Files["certificate"];
                if (file != null)
                {
                    var body = new MemoryStream();
                    await file.CopyToAsync(body);
                    certificate = body.ToArray();
                }
            }
            await Start(store, caller, id, ctx.Request.Query["editing_id"], certificate).ExecuteAsync(ctx);
        });

        app.MapPost("/sphere/edit/set_collaboration_info-v2", async ctx =>
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            IResult result;
            if (Caller(ctx) == null)
                result = Results.StatusCode((int)HttpStatusCode.Unauthorized);
            else if (form == null)
                result = Results.StatusCode((int)HttpStatusCode.BadRequest);
            else
                result = Results.StatusCode((int)WithSession(Arg(form["sphere"]), form["editing_id"], s =>
                {
                    s.CodesV4 = Codes(form["connection_codes_ipv4"]);
                    s.CodesV6 = Codes(form["connection_codes_ipv6"]);
                    Console.WriteLine("collaboration on " + form["sphere"] + ": codes " + string.Join(",", s.CodesV4.Concat(s.CodesV6)));
                }));
            await result.ExecuteAsync(ctx);
        });

        app.MapGet("/sphere/edit/connect_key_check", (HttpContext ctx) =>
        {
            if (Caller(ctx) == null)
                return Results.StatusCode((int)HttpStatusCode.Unauthorized);
            var answer = new PermissionCheckResponse();
            var code = WithSession(Arg(ctx.Request.Query["sphere"]), ctx.Request.Query["editing_id"], s =>
            {
                answer.Valid = s.Keys.TryGetValue(ctx.Request.Query["key"].ToString(), out var email);
                if (answer.Valid && ctx.Request.Query["send_info"] == "true")
                    answer.userEmail = email;
            });
            return code == HttpStatusCode.OK ? Proto(answer) : Results.StatusCode((int)code);
        });

        app.MapPost("/sphere/edit/keepalive", async ctx =>
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            var code = Caller(ctx) == null ? HttpStatusCode.Unauthorized
                : form == null ? HttpStatusCode.BadRequest
                : WithSession(Arg(form["sphere"]), form["editing_id"], s => { });
            await Results.StatusCode((int)code).ExecuteAsync(ctx);
        });

        app.MapPost("/sphere/edit/stop", async ctx =>
        {
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            var code = Caller(ctx) == null ? HttpStatusCode.Unauthorized
                : form == null ? HttpStatusCode.BadRequest
                : End(Arg(form["sphere"]), form["editing_id"]) ? HttpStatusCode.OK : HttpStatusCode.NotFound;
            await Results.StatusCode((int)code).ExecuteAsync(ctx);
        });
    }

    /// <summary>The first editor of a sphere hosts (Start, with the list server); while its session lives, later editors
    /// are told to join it (Xlarge, with a connection key of their own, its codes and its certificate).</summary>
    private static IResult Start(CloudStore store, Account caller, long id, string editingId, byte[] certificate)
    {
        if (caller == null)
            return Results.StatusCode((int)HttpStatusCode.Unauthorized);
        var (code, sphere) = store.Metadata(caller, id);
        if (code != HttpStatusCode.OK)
            return Results.StatusCode((int)code);
        if (!sphere.canEdit)
            return Results.StatusCode((int)HttpStatusCode.Forbidden);
        if (!caller.Paid)
            return Results.StatusCode((int)HttpStatusCode.PaymentRequired);

        var response = new EditResponse();
        lock (Gate)
        {
            if (Sessions.TryGetValue(id, out var session) && session.LastSeen < DateTime.UtcNow.AddMinutes(-SessionTimeoutMinutes))
            {
                Sessions.Remove(id);
                session = null;
            }
            if (session != null && session.EditingId != editingId)
            {
                var key = Guid.NewGuid().ToString("N");
                session.Keys[key] = caller.Email;
                response.ResponseType = ResponseType.Xlarge;
                response.EditingID = key;
                response.Editor = session.HostEmail;
                response.DelayUntilStable = 5000;
                response.ConnectionCodesIPv4s.AddRange(session.CodesV4);
                response.ConnectionCodesIPv6s.AddRange(session.CodesV6);
                response.TlsCertificate = session.Certificate;
                Console.WriteLine("collaboration on " + id + ": " + caller.Email + " joins " + session.HostEmail);
                return Proto(response);
            }
            if (session == null)
            {
                session = new Session
                {
                    EditingId = string.IsNullOrEmpty(editingId) ? Guid.NewGuid().ToString() : editingId,
                    HostEmail = caller.Email,
                    Certificate = certificate,
                    LastSeen = DateTime.UtcNow,
                };
                Sessions[id] = session;
                Console.WriteLine("collaboration on " + id + ": " + caller.Email + " hosts");
            }
            response.ResponseType = ResponseType.Start;
            response.EditingID = session.EditingId;
            response.ListServersIPv4s.Add(new ListServer { Location = "local", Ip = ListServerIp });
            return Proto(response);
        }
    }

    /// <summary>Runs <paramref name="use"/> on the sphere's live session when editingId names it (and keeps it alive); 404 otherwise.</summary>
    private static HttpStatusCode WithSession(long id, string editingId, Action<Session> use)
    {
        lock (Gate)
        {
            if (!Sessions.TryGetValue(id, out var session) || string.IsNullOrEmpty(editingId) || session.EditingId != editingId)
                return HttpStatusCode.NotFound;
            session.LastSeen = DateTime.UtcNow;
            use(session);
            return HttpStatusCode.OK;
        }
    }

    private static bool End(long id, string editingId)
    {
        lock (Gate)
        {
            if (!Sessions.TryGetValue(id, out var session) || string.IsNullOrEmpty(editingId) || session.EditingId != editingId)
                return false;
            Sessions.Remove(id);
            Console.WriteLine("collaboration on " + id + ": ended by " + session.HostEmail);
            return true;
        }
    }

    private static long Arg(string value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;

    private static List<string> Codes(string joined) =>
        (joined ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private static IResult Proto(object message)
    {
        var output = new MemoryStream();
        CloudSerializationManager.Serialize(output, message);
        return Results.Bytes(output.ToArray(), "application/octet-stream");
    }
}
