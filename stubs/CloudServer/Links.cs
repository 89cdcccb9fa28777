// Stands in for the Garvivo cloud's sphere links: sphere/link/add joins two spheres of the caller both ways. The link set
// and links version then show in both spheres' get_metadata, update_check and user/spheres answers.
using System.Globalization;
using System.Net;

namespace Garvivo.CloudServer;

public static class Links
{
    /// <summary>Registers the link routes on the cloud stand-in.</summary>
    public static void MapLinks(this WebApplication app, CloudStore store)
    {
        app.MapPost("/sphere/link/add", ctx =>
        {
            var caller = store.Authenticate(ctx.Request.Headers.Authorization.ToString());
            var code = caller == null ? HttpStatusCode.Unauthorized : store.AddLink(caller, Arg(ctx.Request.Query["first"]), Arg(ctx.Request.Query["second"]));
            return Results.StatusCode((int)code).ExecuteAsync(ctx);
        });
    }

    private static long Arg(string value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
}

public partial class CloudStore
{
    /// <summary>Links two spheres the caller owns, both ways: 404 unknown, 403 not the caller's, 400 a sphere to itself. Idempotent.</summary>
    public HttpStatusCode AddLink(Account caller, long first, long second)
    {
        lock (_gate)
        {
            var code = Owned(caller, first, out var a);
            StoredSphere b = null;
            if (code == HttpStatusCode.OK)
                code = Owned(caller, second, out b);
            if (code != HttpStatusCode.OK)
                return code;
            if (first == second)
                return HttpStatusCode.BadRequest;
            if (a.Links.Add(second))
            {
                a.LinkChanges++;
                Bump(a);
            }
            if (b.Links.Add(first))
            {
                b.LinkChanges++;
                Bump(b);
            }
            return HttpStatusCode.OK;
        }
    }
}
