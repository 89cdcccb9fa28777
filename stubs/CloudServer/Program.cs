// Stands in for the Garvivo cloud: the HTTP endpoints the client calls, on 127.0.0.1 only (port from --urls or ASPNETCORE_URLS).
using System.Globalization;
using System.Net;
using Garvivo.CloudClient;
using Garvivo.CloudServer;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.AspNetCore.Server.Kestrel", LogLevel.Error); // we bind 127.0.0.1 ourselves, whatever --urls names

int port = 5080;
var urls = builder.Configuration["urls"];
if (!string.IsNullOrEmpty(urls) && Uri.TryCreate(urls.Split(';')[0].Replace("*", "localhost").Replace("+", "localhost"), UriKind.Absolute, out var firstUrl))
    port = firstUrl.Port;
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));

// The client decodes raw protobuf-net messages with the default runtime model: encode them the same way.
CloudSerializationManager.SetTypeModel(ProtoBuf.Meta.RuntimeTypeModel.Default);

var store = new CloudStore();
var app = builder.Build();

app.Lifetime.ApplicationStarted.Register(() =>
{
    foreach (var address in app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses)
        Console.WriteLine("Garvivo cloud stand-in listening on " + address + "/");
});

// Some client paths start with '/', giving "//" after the base address: collapse them. Log each call.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    while (path.Contains("//"))
        path = path.Replace("//", "/");
    ctx.Request.Path = path;
    await next();
    Console.WriteLine(ctx.Request.Method + " " + path + ctx.Request.QueryString + " -> " + ctx.Response.StatusCode);
});
app.UseRouting(); // after the path is mended

static IResult Proto(object message)
{
    var output = new MemoryStream();
    CloudSerializationManager.Serialize(output, message);
    return Results.Bytes(output.ToArray(), "application/octet-stream");
}

static IResult Code(HttpStatusCode code) => Results.StatusCode((int)code);

static long SphereArg(HttpContext ctx, string name = "sphere") =>
    long.TryParse(ctx.Request.Query[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;

Account Caller(HttpContext ctx) => store.Authenticate(ctx.Request.Headers.Authorization.ToString());

async Task<IFormCollection> Form(HttpContext ctx) =>
    ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;

// Every call but login/register carries the TokenAuth header of a signed-in account; others get 401.
IResult Authed(HttpContext ctx, Func<Account, IResult> handle)
{
    var caller = Caller(ctx);
    return caller == null ? Code(HttpStatusCode.Unauthorized) : handle(caller);
}

// (Handlers that read a form run as request delegates: they execute their result themselves.)
async Task AuthedAsync(HttpContext ctx, Func<Account, Task<IResult>> handle)
{
    var caller = Caller(ctx);
    await (caller == null ? Code(HttpStatusCode.Unauthorized) : await handle(caller)).ExecuteAsync(ctx);
}

// --- sign-in: the raw password is the Authorization header ---

IResult SignIn(HttpContext ctx, bool register)
{
    var (code, info) = register
        ? store.Register(ctx.Request.Query["email"], ctx.Request.Headers.Authorization.ToString(), ctx.Request.Query["install_id"])
        : store.Login(ctx.Request.Query["email"], ctx.Request.Headers.Authorization.ToString(), ctx.Request.Query["install_id"]);
    return code == HttpStatusCode.OK ? Proto(info) : Code(code);
}

app.MapPost("/user/login/login", ctx => SignIn(ctx, false).ExecuteAsync(ctx));
app.MapPost("/user/login/register", ctx => SignIn(ctx, true).ExecuteAsync(ctx));

// --- the sphere list and the picture list the client syncs after sign-in ---

app.MapGet("/user/spheres", (HttpContext ctx) => Authed(ctx, caller =>
    Proto(store.SphereListFor(caller, ctx.Request.Query["lifetime_id"],
        long.TryParse(ctx.Request.Query["log_position"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pos) ? pos : -1))));

app.MapGet("/picture/list", (HttpContext ctx) => Authed(ctx, caller =>
    Proto(store.PictureList(caller, ctx.Request.Query["shared"] == "true", ctx.Request.Query["lifetime_id"]))));

// --- spheres ---

app.MapPost("/sphere/create_key", (HttpContext ctx) => Authed(ctx, caller =>
    Proto(new CreateKeyResponse { Key = store.CreateKey(caller) })));

app.MapPost("/sphere/create", (HttpContext ctx) => AuthedAsync(ctx, async caller =>
{
    var form = await Form(ctx);
    if (form == null)
        return Code(HttpStatusCode.BadRequest);
    var (code, id) = store.Create(caller, form["key"], form["name"], form["public"] == "true");
    return code == HttpStatusCode.OK ? Proto(new CreateResponse { Id = id }) : Code(code);
}));

app.MapGet("/sphere/get_metadata", (HttpContext ctx) => Authed(ctx, caller =>
{
    var (code, sphere) = store.Metadata(caller, SphereArg(ctx));
    return code == HttpStatusCode.OK ? Proto(sphere) : Code(code);
}));

// One id answers one UpdateCheckResponse; several answer a list of those the caller may read.
app.MapGet("/sphere/update_check", (HttpContext ctx) => Authed(ctx, caller =>
{
    var ids = ctx.Request.Query["sphere"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0).ToList();
    if (ids.Count == 0)
        return Code(HttpStatusCode.BadRequest);
    if (ids.Count == 1)
    {
        var (code, answer) = store.UpdateCheck(caller, ids[0]);
        return code == HttpStatusCode.OK ? Proto(answer) : Code(code);
    }
    var list = new UpdateCheckResponseList();
    foreach (var id in ids)
    {
        var (code, answer) = store.UpdateCheck(caller, id);
        if (code == HttpStatusCode.OK)
            list.Responses.Add(answer);
    }
    return Proto(list);
}));

app.MapGet("/sphere/download", (HttpContext ctx) => Authed(ctx, caller =>
{
    var (code, bytes) = store.Download(caller, SphereArg(ctx));
    return code == HttpStatusCode.OK ? Results.Bytes(bytes, "application/octet-stream") : Code(code);
}));

app.MapPost("/sphere/edit/save-v2", (HttpContext ctx) => AuthedAsync(ctx, async caller =>
{
    var form = await Form(ctx);
    var file = form?.Files["sphere"];
    if (file == null)
        return Code(HttpStatusCode.BadRequest);
    var body = new MemoryStream();
    await file.CopyToAsync(body);
    var (code, answer) = store.Save(caller, SphereArg(ctx), ctx.Request.Query["base_version"], ctx.Request.Query["app_log_pos"], body.ToArray());
    return code == HttpStatusCode.OK ? Proto(answer) : Code(code);
}));

app.MapPost("/sphere/rename", (HttpContext ctx) => AuthedAsync(ctx, async caller =>
{
    var form = await Form(ctx);
    if (form == null || !long.TryParse(form["sphere"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        return Code(HttpStatusCode.BadRequest);
    return Code(store.Rename(caller, id, form["name"]));
}));

app.MapPost("/sphere/set_public", (HttpContext ctx) => Authed(ctx, caller =>
    Code(store.SetPublic(caller, SphereArg(ctx), ctx.Request.Query["public"] == "true"))));

app.MapPost("/sphere/delete", (HttpContext ctx) => Authed(ctx, caller =>
    Code(store.Delete(caller, SphereArg(ctx)))));

// --- search: the caller's own spheres by title (or also by meltetix text), public spheres by either ---

app.MapGet("/user/spheres_search", (HttpContext ctx) => Authed(ctx, caller =>
    Proto(new SearchResults { Results = store.Search(caller, ctx.Request.Query["query"], false, false) })));

app.MapGet("/user/spheres_search_full_text", (HttpContext ctx) => Authed(ctx, caller =>
    Proto(new SearchResults { Results = store.Search(caller, ctx.Request.Query["query"], false, true) })));

app.MapGet("/public/spheres", (HttpContext ctx) => Authed(ctx, caller =>
    Proto(new SearchResults { Results = store.Search(caller, ctx.Request.Query["query"], true, true) })));

// --- trips: uploaded gzipped, answered plain ---

app.MapPost("/trips/edit/save", (HttpContext ctx) => AuthedAsync(ctx, async caller =>
{
    var form = await Form(ctx);
    var file = form?.Files["trips"];
    if (file == null)
        return Code(HttpStatusCode.BadRequest);
    var body = new MemoryStream();
    await file.CopyToAsync(body);
    return Code(store.SaveTrips(caller, body.ToArray()));
}));

app.MapGet("/trips/retrieve", (HttpContext ctx) => Authed(ctx, caller => Proto(store.TripsOf(caller))));

app.MapGet("/public/trips", (HttpContext ctx) => Authed(ctx, caller => Proto(store.PublicTrips())));

// --- test control, called only by tests: set an account paid (or free with ?paid=false) ---

app.MapPost("/stub/accounts/{email}/paid", (string email, HttpContext ctx) =>
    store.SetPaid(email, ctx.Request.Query["paid"] != "false") ? Results.Ok() : Results.NotFound());

app.MapCollaboration(store); // live collaboration: Collaboration.cs
app.MapPictures(store); // picture upload, bucket and web image search: Pictures.cs
app.MapLinks(store); // sphere links: Links.cs

app.Run();
