/*
 * Runs an MCP server over stdio that advertises usage instructions to clients and registers the
 * tools found in the bridge's assembly. Before the host starts, it points console output at stderr
 * and builds the headless engine on a cache directory. It then hands that engine to the shared
 * bridge singleton, so the engine is in place before any request is served. It tries a startup
 * login from environment variables or a credentials file, and echoes bridge events to stderr.
 * After the host stops, the engine's pending trips are flushed.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using Garvivo.Headless;

// Garvivo's headless engine exposed as a Model Context Protocol (MCP) server over stdio.
// stdout is the MCP channel, so all other output goes to stderr.

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Console.Out now writes to stderr, so stray Console.WriteLine calls anywhere in the
        // process cannot interleave with protocol messages on stdout.
        Console.SetOut(Console.Error);

        var builder = Host.CreateApplicationBuilder(args);
        // A Trace threshold sends every log level to stderr rather than letting lower levels reach
        // stdout.
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);

        // Tools are discovered by reflection over the assembly that contains GarvivoBridge, so new
        // tool classes there are picked up without being registered here.
        builder.Services.AddMcpServer(o =>
            {
                // The verbatim text is sent to connecting clients as guidance, so the tool and
                // parameter names it mentions must match the registered tools.
                o.ServerInstructions =
@"Garvivo is a spatial thinking tool. A SPHERE holds THORTS (short ideas) gathered into GROUPS on its surface,
joined by typed PATHS (relationships). CATEGORIES are a cross-cutting COLOUR dimension, independent of groups.
ARRANGEMENTS are alternate saved layouts of the same content. Spatial placement IS meaning here: put related
things near each other and use paths/categories/arrangements to express structure, not a flat list.

How to work:
- Call `snapshot` FIRST to see what exists, and use only ids from it when targeting thorts/groups/categories.
- Place new thorts IN CONTEXT: pass `groupId` to add into a group, or `nearMeltetixId`/`nearGroupId` to sit beside
  related content. With NO placement a meltetix scatters to empty space, far from everything.
- New sphere: `create_sphere` THEN `open_sphere` (create does not open it as the editable session).
- CATEGORIES (the colour dimension): a sphere starts with ~7 unnamed colour categories that are deliberately
  PASTEL. Give them meaning with `rename_category` (e.g. 'Risk', 'Opportunity', 'Context', 'Action'), then apply
  with `set_category` (NAME or id). KEEP THEM PASTEL — do NOT recolour them to strong colours: pastel meltetix
  backgrounds let the full-colour PATHS and the dark meltetix TEXT read clearly over them. Reserve strong/full colours
  for path types (`recolour_path_type`). Only recolour a category if you truly need a different hue — keep it
  pastel; if you must use a strong/dark background, pass a whitish text colour too. You rarely need `add_category`.
- GROUPS TAKE CATEGORIES TOO (`set_group_category`), from the SAME palette — it colours the group's boundary circle
  and name plate, so a group's meaning is legible from far out, before any meltetix text is readable. Colour the GROUP
  when the whole cluster means one thing (the 'Risks' group red); colour THORTS when the dimension cuts across groups.
  The two are independent — colouring a group does not colour its thorts. A group with no category wears the theme's
  group colour, which is its default; `set_group_category(groupId, 'none')` is how you put it back.
- LAYOUT (Garvivo's signature is SPATIAL — make it look composed, not scattered): thorts in a group auto-form a
  HEXAGONAL lattice; let them, or use `arrange_group` for a deliberate line/ring/square when the meaning calls for it.
  Keep RELATED groups near each other on regular/large spheres (snapshot.radius >= 140, the default) and SPREAD them
  on small spheres (radius < 90). After building connected structure, call `arrange` to position groups so PATHS
  DON'T CROSS (it untangles chains/stars/trees/cycles). `relayout`/`coagulate` are the raw layout passes;
  `create_arrangement` reframes the same thorts non-destructively. These are guidelines, not rules.
- FINDING CONTENT: `search_spheres` searches everything the user can access — their OWN spheres, spheres SHARED with
  them, and the PUBLIC library of other people's spheres (scope 'mine' | 'public' | 'all'). Use it to discover related
  insight before building, then `open_sphere` a result (by its sphereId) to read it. Insight builds on insight.
- COMPOSING SPHERES: a sphere isn't an island. `link_sphere` makes a TWO-WAY neighbourhood link between the open sphere
  and ANOTHER on YOUR account (both editable). `embed_sphere` makes a ONE-WAY embedded sphere and works for ANY accessible
  sphere INCLUDING PUBLIC ones by other authors — the way to build a meta-analysis from others' insight: search_spheres →
  embed_sphere each result into a hub → `connect` the embedded portals with pathsteps → Garvivo forms a virtual network
  the viewer can navigate. A single journey can SPAN linked/embedded spheres (give a trip step a `networkSphereId`).
- SAVING: a PUBLIC sphere saves on any account; a PRIVATE sphere needs a paid tier (Premium/Subscriber/Trial/
  paid-org) or `save` is rejected as frozen.
- For a multi-step task (build a sphere, summarise, categorise, reframe, merge groups, tidy), call the `cookbook`
  tool first — it returns the proven step-by-step recipe.";
            })
            .WithStdioServerTransport()
            .WithToolsFromAssembly(typeof(GarvivoBridge).Assembly);

        // The engine runs headlessly here on its own cache root.
        var root = Environment.GetEnvironmentVariable("GARVIVO_CACHE")
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvivoMcp");
        // The cache root comes from GARVIVO_CACHE if set, otherwise from a GarvivoMcp folder under
        // the local application data directory; the credentials file default is resolved against
        // this same root.
        var engine = new HeadlessEngine(root);
        // This must happen before the host runs, because the engine is only reachable through the
        // bridge singleton.
        GarvivoBridge.Instance.Init(engine);

        // Optional startup login. Credentials come from (in order): GARVIVO_EMAIL / GARVIVO_PASSWORD env vars,
        // else a credentials file (GARVIVO_CREDENTIALS, or credentials.json in the cache root).
        // With neither present the server just starts without logging in.
        var email = Environment.GetEnvironmentVariable("GARVIVO_EMAIL");
        var password = Environment.GetEnvironmentVariable("GARVIVO_PASSWORD");
        // The file is consulted when either value is missing, and it fills only the blanks. For
        // example, if GARVIVO_EMAIL is set but the password is not, the environment email is kept
        // and only the password is taken from the file.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            var credsPath = Environment.GetEnvironmentVariable("GARVIVO_CREDENTIALS")
                           ?? Path.Combine(root, "credentials.json");
            // A missing file is skipped without a message, which leads to the "not logged in" line
            // below.
            if (File.Exists(credsPath))
            {
                try
                {
                    // The document is disposed by using. Parse or read errors are caught below,
                    // logged, and startup continues.
                    using var doc = JsonDocument.Parse(File.ReadAllText(credsPath));
                    var root_ = doc.RootElement;
                    // GetString returns null for a JSON null and throws for non-string values; the
                    // catch absorbs that throw.
                    if (string.IsNullOrEmpty(email) && root_.TryGetProperty("email", out var ce)) email = ce.GetString();
                    if (string.IsNullOrEmpty(password) && root_.TryGetProperty("password", out var cp)) password = cp.GetString();
                    // This line is printed even when the file held neither property.
                    Console.Error.WriteLine("[creds] using credentials file " + credsPath);
                }
                catch (Exception e) { Console.Error.WriteLine("[creds] could not read " + credsPath + ": " + e.Message); }
            }
        }
        // Login is attempted only when both values are non-empty after the environment and file
        // lookups.
        if (!string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(password))
        {
            // The returned code is only logged. A failed login does not stop the server from
            // starting.
            var code = await engine.LoginAsync(email, password);
            Console.Error.WriteLine("[creds] login -> " + code);
        }
        else
        {
            Console.Error.WriteLine("[creds] no credentials (set GARVIVO_EMAIL/PASSWORD or create credentials.json) — not logged in.");
        }

        // The handler is attached after login, so only events raised from this point on are
        // echoed.
        GarvivoBridge.Instance.Event += evt =>
        {
            // Flushing after each event makes the line appear immediately, and the empty catch
            // keeps a failed write from propagating to whatever raised the event.
            try { Console.Error.WriteLine("[garvivo event] " + evt.GetRawText()); Console.Error.Flush(); }
            catch { /* never let a debug write throw into the engine */ }
        };
        // This call returns only when the host shuts down.
        await builder.Build().RunAsync();
        // This is reached only if RunAsync returns without throwing; an exception from the host
        // skips the flush.
        await engine.FlushTripsAsync(); // the headless caller owns the trip flush before exit
    }
}
