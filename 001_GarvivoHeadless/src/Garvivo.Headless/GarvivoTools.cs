/*
 * Exposes the running Garvivo app's editing, layout, categorising, journey and in-app presence
 * commands as MCP tools. Most tools pack their arguments into an anonymous object, await
 * Bridge.Call with a command string, and hand the app's reply text back unchanged, so the client
 * sees whatever JSON the app produced. A few do more. cookbook answers locally with fixed text.
 * create_sphere chains a create call with an open call. set_categories and set_group_categories
 * send one bridge call per id and tally the replies. save rewrites an HTTP 400 failure into a
 * structured error. Replies are read as JSON objects with an "ok" flag and a "result" member, and
 * the replies built here keep that shape.
 */
namespace Garvivo.Headless;

using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;

/// <summary>
/// Garvivo tools, discoverable by a connected MCP client.
///
/// Each tool is a thin wrapper that forwards the call to the live Garvivo
/// app over the local bridge — this layer never mutates the sphere directly.
/// </summary>
[McpServerToolType]
public static class GarvivoTools
{
    /// <summary>
    /// Every tool reaches the app through this property. It reads GarvivoBridge.Instance on each
    /// access instead of caching it in a field, so the class holds no state of its own. All tools
    /// use whatever instance that member returns at the moment of the call.
    /// </summary>
    static GarvivoBridge Bridge => GarvivoBridge.Instance;

    /// <summary>
    /// The Name in each attribute is the tool name clients invoke, and the Description is the text
    /// they read to decide when and how to use it. Changing either changes what connected clients
    /// see. The tool name usually matches the bridge command string; set_categories and
    /// set_group_categories are the exceptions. Ping sends its command with no payload and returns
    /// the reply untouched, which makes it the cheapest check that the bridge answers at all.
    /// </summary>
    [McpServerTool(Name = "ping"), Description("Check the connection to the running Garvivo app. Returns pong if reachable.")]
    public static Task<string> Ping() => Bridge.Call("ping");

    /// <summary>
    /// Cookbook never touches the bridge: it wraps a constant string in an already-completed task.
    /// It therefore answers even when the app is unreachable and ping would fail. The recipes name
    /// other tools by their Name values and mention parameters such as isPublic, groupId,
    /// nearMeltetixId and networkSphereId. Renaming a tool or one of those parameters leaves this
    /// text pointing clients at something that no longer exists, so the two have to change
    /// together.
    /// </summary>
    [McpServerTool(Name = "cookbook"), Description("Step-by-step recipes for common multi-step Garvivo tasks: build a sphere from a topic, summarise a sphere, categorise, reframe into a new arrangement, bring groups together/merge, tidy the layout. Call this FIRST when the user asks for one of these, then follow the recipe with the individual tools.")]
    public static Task<string> Cookbook() => Task.FromResult(
        "Garvivo cookbook — recipes for common multi-step tasks. Always `snapshot` first and use only ids from it." +
        "\n\nBUILD A SPHERE FROM A TOPIC" +
        "\n  create_sphere (isPublic:true so it saves on any account) -> open_sphere -> add the ideas (add_thorts for a batch" +
        "\n  into a group, or add_meltetix to place one IN CONTEXT via groupId / nearMeltetixId / nearGroupId) -> connect related" +
        "\n  ideas with typed paths (leads-to, supports, causes, ...) -> relayout (or coagulate) -> save. Aim for clusters of" +
        "\n  related thorts, not a flat list." +
        "\n\nSUMMARISE A SPHERE" +
        "\n  snapshot -> read the groups/thorts and pick the key themes -> add_meltetix x~5 capturing the takeaways ->" +
        "\n  create_group(those new ids) -> rename_group 'Summary'." +
        "\n\nCATEGORISE A SPHERE (colour by a cross-cutting dimension)" +
        "\n  snapshot -> the categorySet holds unnamed PASTEL colours: rename_category each to a meaningful name (a" +
        "\n  cross-cutting scheme like Context / Opportunity / Risk / Action reads well) -> set_categories(ids, NAME) once per" +
        "\n  category (one call colours many thorts — far faster than set_category each). Categories cut ACROSS groups, so one" +
        "\n  group can hold several colours. KEEP the backgrounds PASTEL (rename, don't recolour) so paths + dark text stay" +
        "\n  legible over them; full colours belong on path types. (Prefer naming the existing palette over add_category.)" +
        "\n\nCOLOUR-CODE THE GROUPS THEMSELVES (the whole-sphere legend)" +
        "\n  When each group means one thing, colour the GROUP rather than its thorts: snapshot -> rename_category the palette" +
        "\n  colours to your scheme -> set_group_categories(groupIds, NAME) once per category. This is the view that reads when" +
        "\n  zoomed OUT — boundary circles and name plates carry the colour, so the sphere's structure is legible before any" +
        "\n  meltetix text is. Combine with a meltetix-level dimension for a two-layer read (groups = what this cluster IS, meltetix" +
        "\n  colours = a dimension cutting across all of them). Use `none` to put a group back on the theme colour." +
        "\n\nREFRAME INTO A NEW ARRANGEMENT (non-destructive)" +
        "\n  create_arrangement 'by <dimension>' -> switch_arrangement to it -> re-lay-out with move_group / move_meltetix to" +
        "\n  position things along the new dimension (read each group's `location` from snapshot; (x,y,z) is a DIRECTION" +
        "\n  vector projected onto the sphere -> move toward a target location, or the midpoint of several). The original" +
        "\n  arrangement is untouched; switch back any time." +
        "\n\nBRING GROUPS TOGETHER / MERGE" +
        "\n  snapshot to read group `location`s -> move_group one toward the other's location (or both toward their" +
        "\n  midpoint). To physically gather specific thorts into one cluster, create_group with their ids." +
        "\n\nTIDY THE LAYOUT" +
        "\n  arrange = the smart tidy: reduces path crossings AND keeps related groups together — prefer it whenever there are" +
        "\n  paths. coagulate = compact each group into a hex lattice without spreading groups. relayout = also spread groups" +
        "\n  apart. Use coagulate/relayout for raw packing/spreading when there's nothing connected to untangle." +
        "\n\nLAY OUT A CONNECTED STRUCTURE CLEANLY (avoid crossing paths)" +
        "\n  build the thorts/groups -> connect them with typed paths -> arrange. `arrange` detects each connected cluster's" +
        "\n  shape (chain -> a line in order; star/hub -> hub centred with spokes; tree -> layered; cycle -> a ring) and" +
        "\n  positions the groups so the paths draw with few/no crossings, keeping related groups together. Use `arrange_group`" +
        "\n  to shape one group (hex is the default/signature; line for a sequence, ring for a cycle). Pass style/spacing to" +
        "\n  force a shape or set tightness. Some crossings may be unavoidable." +
        "\n\nBUILD A GUIDED JOURNEY (Present-mode trip)" +
        "\n  create_trip 'Name' -> for each stop in your narrative: add_trip_step(tripId, description, arrangementId?," +
        "\n  focusGroupId?/focusMeltetixId?). Each step shows ONE arrangement + frames one focus + your narration. To tell a" +
        "\n  story ACROSS spatial views, give consecutive steps DIFFERENT arrangementIds (the journey switches arrangement as" +
        "\n  it plays). Authoring works everywhere; PLAYING a journey is in-app (Present mode) only — tell the user to open it." +
        "\n\nSPAN A JOURNEY ACROSS LINKED SPHERES" +
        "\n  link_sphere(otherSphereId) to join the two spheres -> add_trip_step(..., networkSphereId: <linked sphere id>) for" +
        "\n  the stop that should show the neighbour (neighbourhood framing is applied automatically). The journey then travels" +
        "\n  from this sphere out to its linked companion — one tour across a whole set of spheres.");

    /// <summary>
    /// Takes no arguments and returns the app's reply verbatim; nothing here parses, trims or
    /// filters it. Many other descriptions tell clients to read ids, group locations, arrangements
    /// and category sets from this output. The ids every targeting tool expects therefore originate
    /// in this reply.
    /// </summary>
    [McpServerTool(Name = "snapshot"), Description("Get the current sphere as JSON: thorts (id, text, groupId, categoryId), groups (id, location, meltetixIds), paths (from, to, relationship), arrangements, and the category set. Call this first to see what exists, and use ONLY ids from it when targeting groupId/meltetixId/connect/category.")]
    public static Task<string> Snapshot() => Bridge.Call("snapshot");

    /// <summary>
    /// Passes straight through with no payload. The descriptions of open_sphere, link_sphere and
    /// delete_sphere point clients here for sphere ids.
    /// </summary>
    [McpServerTool(Name = "list_spheres"), Description("List the user's spheres (returns their ids).")]
    public static Task<string> ListSpheres() => Bridge.Call("list_spheres");

    /// <summary>
    /// The three arguments travel under their own names. scope and limit fall back to "all" and 25
    /// when a client omits them. Neither is validated here, so an unknown scope word or a zero or
    /// negative limit reaches the app as given. An empty query goes out as an empty string, not
    /// null.
    /// </summary>
    [McpServerTool(Name = "search_spheres"), Description("Search ALL spheres the user can access by text: their OWN spheres, spheres SHARED with them, and the PUBLIC library of other people's spheres. scope = 'mine' (own + shared-with-me), 'public' (the public library), or 'all' (default = both). Each result row gives sphereId, cloudId, title, owner, and flags ownedByMe / sharedWithMe / public / paywalled / canCopy / canEdit. Use a returned sphereId with open_sphere to read it, or with embed_sphere to add it (including a PUBLIC sphere by another author) into the current sphere as an embedded sphere.")]
    public static Task<string> SearchSpheres(
        [Description("Text to match (titles/content, like the app's search). Empty returns top/recent results.")] string query,
        [Description("'mine' (own + shared), 'public', or 'all' (default).")] string scope = "all",
        [Description("Max results to return (default 25).")] int limit = 25)
        => Bridge.Call("search_spheres", new { query, scope, limit });

    /// <summary>
    /// Makes two bridge calls in order: create, then open. isPublic leaves under the member name
    /// public; the @ prefix is only C# syntax for using a keyword as an identifier. The first await
    /// sits outside the try, so an exception from the create call propagates to the client instead
    /// of being turned into a reply.
    /// </summary>
    [McpServerTool(Name = "create_sphere"), Description("Create a new sphere and make it the current one (subsequent add_meltetix/connect/etc. target it). 'name' is the title; 'isPublic' publishes it (default false).")]
    public static async Task<string> CreateSphere(
        [Description("The sphere's title.")] string name,
        [Description("Publish the sphere publicly (default false).")] bool isPublic = false)
    {
        // Create it, then open it so the app's CURRENT sphere is this one —
        // otherwise following add_meltetix calls would target whatever was open before.
        var created = await Bridge.Call("create_sphere", new { name, @public = isPublic });
        // The try covers reading the create reply and the open call together. A parse error lands
        // in the catch. So does the exception TryGetProperty throws when "result" is not a JSON
        // object. Because the open call is inside the try, an exception thrown by it is also
        // swallowed. In every one of these cases the create reply is returned.
        try
        {
            // The parsed document is disposed when the try block exits. newId is a string taken
            // out with GetString, so it remains valid for the open call made inside the same
            // block.
            using var doc = JsonDocument.Parse(created);
            var root = doc.RootElement;
            // Walks ok, then result, then sphereId. Opening happens only when ok is the JSON
            // literal true (not the string "true" or 1) and sphereId is a non-empty string.
            // Example: {"ok":true,"result":{"sphereId":"abc"}} opens "abc". A sphereId of "" or a
            // numeric sphereId skips the open and returns the create reply.
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True &&
                root.TryGetProperty("result", out var result) && result.TryGetProperty("sphereId", out var idEl) &&
                idEl.ValueKind == JsonValueKind.String && idEl.GetString() is { Length: > 0 } newId)
            {
                // In this branch the client receives open_sphere's reply, not create_sphere's. The
                // create reply is dropped, so the client sees the new sphere's id only if the open
                // reply carries it.
                return await Bridge.Call("open_sphere", new { sphereId = newId });
            }
        }
        catch { /* not JSON / unexpected shape — just return the create result */ }
        // Reached when creation reported failure, when the reply lacked a usable sphereId, or when
        // parsing or opening threw. In none of these cases is an open_sphere call completed, and
        // the client sees the create reply alone.
        return created;
    }

    /// <summary>
    /// Forwards the id as a string with no check. create_sphere issues this same command internally
    /// after creating, so both paths depend on the app treating it as "make this the current
    /// sphere".
    /// </summary>
    [McpServerTool(Name = "open_sphere"), Description("Open an existing sphere (by its id) and make it the current one.")]
    public static Task<string> OpenSphere([Description("The sphere id (from list_spheres).")] string sphereId)
        => Bridge.Call("open_sphere", new { sphereId });

    /// <summary>
    /// The non-empty and no-'/' rules in the description are not enforced here. The name goes out
    /// as given, and any rejection comes back in the app's reply.
    /// </summary>
    [McpServerTool(Name = "rename_sphere"), Description("Rename the current sphere (its title). Name must be non-empty and contain no '/'.")]
    public static Task<string> RenameSphere([Description("The new sphere title.")] string name)
        => Bridge.Call("rename_sphere", new { name });

    /// <summary>
    /// The same flag create_sphere sends as a member named public travels here under the name
    /// isPublic. The two bridge commands therefore expect different keys for the same idea, and
    /// changing one payload does not change the other.
    /// </summary>
    [McpServerTool(Name = "set_sphere_public"), Description("Publish or unpublish the current sphere. Publishing (isPublic=true) makes it visible in the public listing; a non-public sphere owned by a free account is frozen (cannot cloud-save) — publishing it also enables saving.")]
    public static Task<string> SetSpherePublic([Description("True to publish, false to make private.")] bool isPublic)
        => Bridge.Call("set_sphere_public", new { isPublic });

    /// <summary>
    /// nearGroupId is optional, and the anonymous object carries it even when null. The link is
    /// made from whichever sphere is current when the call arrives, so an earlier open_sphere or
    /// create_sphere decides the source.
    /// </summary>
    [McpServerTool(Name = "link_sphere"), Description("Link the current sphere to ANOTHER sphere (by its id) — a bidirectional 'neighbourhood' link, the same as the app's 'Add Link to Sphere'. The two spheres become neighbours the viewer can travel between, and a single journey can SPAN both: add a trip step with networkSphereId set to the linked sphere to show it in the neighbourhood view. Optionally anchor the link near a group (nearGroupId). Returns the linked sphere's id. Both spheres must be on your account. Use this to build a connected SET of spheres, not just one — e.g. a hub sphere linked to several sub-topic spheres.")]
    public static Task<string> LinkSphere(
        [Description("The id of the other sphere to link to (from list_spheres / create_sphere).")] string sphereId,
        [Description("Optional group id on the CURRENT sphere to anchor the link portal near.")] string? nearGroupId = null)
        => Bridge.Call("link_sphere", new { sphereId, nearGroupId });

    /// <summary>
    /// The payload has the same shape as link_sphere (sphereId plus an optional nearGroupId), but
    /// the command string differs. sphereId is declared as a string, so a numeric cloud id has to
    /// be sent as text and is forwarded without conversion.
    /// </summary>
    [McpServerTool(Name = "embed_sphere"), Description("EMBED another sphere into the current sphere as an EMBEDDED sphere — a ONE-WAY (parent->child) reference, the app's 'drag a sphere onto your sphere' behaviour. Works for ANY sphere you can access, INCLUDING PUBLIC spheres by OTHER authors (this is the key difference from link_sphere, which is a two-way link and needs both spheres on your own account). Returns the embedded portal meltetix's id (embeddedMeltetixId). Then CONNECT two embedded spheres with a pathstep (the `connect` tool, using their embeddedMeltetixId values): Garvivo forms a VIRTUAL NETWORK so clicking either lets the viewer navigate between them as linked spheres. This is how you compose other people's public spheres into a meta-analysis network on a hub sphere.")]
    public static Task<string> EmbedSphere(
        [Description("The sphere to embed: its id or numeric cloudId (e.g. from search_spheres).")] string sphereId,
        [Description("Optional group id on the CURRENT sphere to place the embedded sphere near.")] string? nearGroupId = null)
        => Bridge.Call("embed_sphere", new { sphereId, nearGroupId });

    /// <summary>
    /// All five optional hints travel in one payload, null when omitted. The app therefore decides
    /// which of groupId, nearMeltetixId, nearGroupId and placement wins when several are given.
    /// This wrapper neither rejects conflicting combinations nor checks that link is an http(s)
    /// URL.
    /// </summary>
    [McpServerTool(Name = "add_meltetix"), Description("Add a meltetix (a single short idea) to the current sphere. Place it IN CONTEXT: pass 'groupId' to add it into an existing group (thorts in a group auto-arrange into Garvivo's signature HEXAGONAL lattice), or 'nearMeltetixId'/'nearGroupId' to place its new group adjacent to what it relates to. With no hint, a new group is positioned by the sphere's style (large spheres keep related content clustered, small spheres spread); override with 'placement'. Returns the new meltetix's id.")]
    public static Task<string> AddMeltetix(
        [Description("The meltetix text — one short idea. Plain text; highlight a key word with a leading # (e.g. \"#smaller parts\"). No Markdown.")] string text,
        [Description("Existing group id to add this meltetix into (optional).")] string? groupId = null,
        [Description("Existing meltetix id to place this new meltetix near (optional).")] string? nearMeltetixId = null,
        [Description("Existing group id to place this new meltetix near (optional).")] string? nearGroupId = null,
        [Description("An http(s) URL to attach to the meltetix (optional; never invent URLs).")] string? link = null,
        [Description("Position a NEW group when no near hint is given: 'spread' (around the sphere) or 'cluster' (near existing groups); omit for the radius-aware default. Ignored when adding into an existing group or near a target.")] string? placement = null)
        => Bridge.Call("add_meltetix", new { text, groupId, nearMeltetixId, nearGroupId, link, placement });

    /// <summary>
    /// The whole texts array goes out in a single bridge call, unlike set_categories, which loops
    /// in this process. An empty array or one containing repeated texts is forwarded as is.
    /// </summary>
    [McpServerTool(Name = "add_thorts"), Description("Add MANY thorts in ONE call — much faster than repeated add_meltetix (use this for any batch). 'texts' is the list of meltetix texts (one short idea each). They all land in ONE group: pass 'groupId' to add them to an existing group, or omit it and they form a new group together (a hex lattice). Returns the new meltetix ids in order, plus the id of the group they are in.")]
    public static Task<string> AddThorts(
        [Description("The meltetix texts — one short idea each.")] string[] texts,
        [Description("Existing group id to add all of them into (optional; omit to make them a new group of their own).")] string? groupId = null,
        [Description("Position the NEW group when no groupId is given: 'spread' or 'cluster'; omit for the radius-aware default.")] string? placement = null)
        => Bridge.Call("add_thorts", new { texts, groupId, placement });

    /// <summary>
    /// Forwards the id together with the complete replacement text. Nothing here trims it or
    /// rejects an empty string.
    /// </summary>
    [McpServerTool(Name = "set_meltetix_text"), Description("Change the text of an existing meltetix.")]
    public static Task<string> SetMeltetixText(
        [Description("The meltetix id.")] string meltetixId,
        [Description("The new text.")] string text)
        => Bridge.Call("set_meltetix_text", new { meltetixId, text });

    /// <summary>
    /// Sends one command with the id. Removing the attached paths is left to the app; this layer
    /// issues no follow-up disconnect calls.
    /// </summary>
    [McpServerTool(Name = "delete_meltetix"), Description("Delete a meltetix (removes it and any paths to/from it).")]
    public static Task<string> DeleteMeltetix([Description("The meltetix id.")] string meltetixId)
        => Bridge.Call("delete_meltetix", new { meltetixId });

    /// <summary>
    /// The client-facing parameters are named from and to, but the payload renames them to fromId
    /// and toId. connect applies the same renaming, so both commands expect those keys from this
    /// layer.
    /// </summary>
    [McpServerTool(Name = "disconnect"), Description("Remove the relationship path between two nodes (meltetix or group ids).")]
    public static Task<string> Disconnect(
        [Description("The source node id.")] string from,
        [Description("The target node id.")] string to)
        => Bridge.Call("disconnect", new { fromId = from, toId = to });

    /// <summary>
    /// The ids and the optional placement go out in one call. An empty array, repeated ids, or ids
    /// not present in the current sphere are not caught here.
    /// </summary>
    [McpServerTool(Name = "create_group"), Description("Create a group from existing thorts (pass their ids) — this MOVES them into a new cluster, near where they were (its thorts form a hex lattice). Use to organise or regroup. Returns the new group id.")]
    public static Task<string> CreateGroup(
        [Description("The meltetix ids to gather into the group.")] string[] meltetixIds,
        [Description("Where to place the group if its thorts have no positions yet: 'spread' or 'cluster'; omit for the radius-aware default.")] string? placement = null)
        => Bridge.Call("create_group", new { meltetixIds, placement });

    /// <summary>
    /// x, y and z go out as given, without normalisation. Because the app treats them as a
    /// direction, any positive multiple names the same spot: (1,0,0) and (5,0,0) aim at the same
    /// point. The midpoint of locations (1,0,0) and (0,1,0) is (0.5,0.5,0), which points halfway
    /// between them.
    /// </summary>
    [McpServerTool(Name = "move_group"), Description("Move a group to a new position on the sphere. (x,y,z) is a direction vector that gets projected onto the sphere surface. To bring two groups together, move one toward the other's location (read groups[].location from snapshot), or move both toward their midpoint.")]
    public static Task<string> MoveGroup(
        [Description("The group id to move.")] string groupId,
        [Description("Target direction X.")] double x,
        [Description("Target direction Y.")] double y,
        [Description("Target direction Z.")] double z)
        => Bridge.Call("move_group", new { groupId, x, y, z });

    /// <summary>
    /// As in disconnect, from and to become fromId and toId. relationship is a free label and is
    /// not matched against existing path types here, so a misspelt label reaches the app unchanged.
    /// </summary>
    [McpServerTool(Name = "connect"), Description("Connect two nodes with a typed relationship path. 'from'/'to' may each be a meltetix OR a group id (supports meltetix->meltetix, meltetix->group, group->group). 'relationship' is the label, e.g. responds-to, supports, opposes, causes, depends-on, leads-to, contains.")]
    public static Task<string> Connect(
        [Description("The source node id (meltetix or group).")] string from,
        [Description("The target node id (meltetix or group).")] string to,
        [Description("The relationship label.")] string relationship)
        => Bridge.Call("connect", new { fromId = from, toId = to, relationship });

    /// <summary>
    /// Only meltetixId is required. An omitted groupId, x or y travels as null rather than an empty
    /// string or zero, so the payload distinguishes an omitted offset from an explicit 0.
    /// </summary>
    [McpServerTool(Name = "move_meltetix"), Description("Move a meltetix into an existing group (pass groupId) and/or reposition it within its group (pass x,y in group-tangent coords). Use to reorganise — e.g. pull a meltetix into the cluster it belongs to.")]
    public static Task<string> MoveMeltetix(
        [Description("The meltetix id.")] string meltetixId,
        [Description("Existing group id to move the meltetix into (optional).")] string? groupId = null,
        [Description("Within-group X offset (optional).")] double? x = null,
        [Description("Within-group Y offset (optional).")] double? y = null)
        => Bridge.Call("move_meltetix", new { meltetixId, groupId, x, y });

    /// <summary>
    /// Forwards the group id and the new label unchanged; an empty label is not rejected here.
    /// </summary>
    [McpServerTool(Name = "rename_group"), Description("Rename a group (set its label).")]
    public static Task<string> RenameGroup(
        [Description("The group id.")] string groupId,
        [Description("The new group label.")] string name)
        => Bridge.Call("rename_group", new { groupId, name });

    // ---- Arrangements (independent spatial layouts of the same nodes) ----

    [McpServerTool(Name = "create_arrangement"), Description("Create a NEW arrangement — a copy of the current layout that you can then rearrange independently (a non-destructive REFRAME: 'let's look at the same thorts a different way'). Returns the new arrangementId; call switch_arrangement to work in it.")]
    public static Task<string> CreateArrangement([Description("Name for the new arrangement/view.")] string name)
        => Bridge.Call("create_arrangement", new { name });

    /// <summary>
    /// This changes which arrangement later calls act on. The results of snapshot, move_group,
    /// arrange and similar tools therefore depend on whether this was called first and with which
    /// id.
    /// </summary>
    [McpServerTool(Name = "switch_arrangement"), Description("Switch which arrangement (layout/view) subsequent edits and snapshots operate on.")]
    public static Task<string> SwitchArrangement([Description("The arrangement id (from snapshot.arrangements).")] string arrangementId)
        => Bridge.Call("switch_arrangement", new { arrangementId });

    /// <summary>
    /// Forwards the id and new name; neither is checked against snapshot.arrangements here.
    /// </summary>
    [McpServerTool(Name = "rename_arrangement"), Description("Rename an arrangement (view).")]
    public static Task<string> RenameArrangement(
        [Description("The arrangement id.")] string arrangementId,
        [Description("The new name.")] string name)
        => Bridge.Call("rename_arrangement", new { arrangementId, name });

    /// <summary>
    /// The refusal to delete the last arrangement comes from the app and is reported in its reply.
    /// This wrapper sends the request whatever the id.
    /// </summary>
    [McpServerTool(Name = "delete_arrangement"), Description("Delete an arrangement (a whole spatial view). Refuses to delete the last one — a sphere always needs at least one arrangement.")]
    public static Task<string> DeleteArrangement([Description("The arrangement id (from snapshot.arrangements).")] string arrangementId)
        => Bridge.Call("delete_arrangement", new { arrangementId });

    /// <summary>
    /// Whether the array is a full permutation of the existing ids is not checked here. A partial,
    /// padded or repeated list goes out as given.
    /// </summary>
    [McpServerTool(Name = "reorder_arrangements"), Description("Reorder the arrangements (the order the app's view-switcher lists them in). 'arrangementIds' must be a permutation of ALL existing arrangement ids (from snapshot.arrangements) in the new order.")]
    public static Task<string> ReorderArrangements([Description("All arrangement ids, in the new order.")] string[] arrangementIds)
        => Bridge.Call("reorder_arrangements", new { arrangementIds });

    // ---- Categories (a cross-cutting dimension, separate from groups) ----

    [McpServerTool(Name = "set_category"), Description("Apply a category (a COLOUR, a cross-cutting dimension distinct from groups) to a meltetix. 'category' accepts a category NAME or id from snapshot.categorySet.categories. NOTE: a sphere starts with ~7 UNNAMED colour categories — name them first with rename_category (e.g. 'Risk', 'Opportunity'), then apply by name here. You rarely need add_category.")]
    public static Task<string> SetCategory(
        [Description("The meltetix id.")] string meltetixId,
        [Description("The category NAME or id (from snapshot.categorySet.categories, or snapshot.categorySets[].categories for another set).")] string category,
        [Description("Optional: which category SET (colouring dimension) - its id or name from snapshot.categorySets. Omit for the primary set.")] string? categorySetId = null)
        => Bridge.Call("set_category", new { meltetixId, category, categorySetId });

    /// <summary>
    /// Loops here instead of sending one batch command. Each id becomes its own set_category call,
    /// awaited one after another, so n ids cost n round-trips in sequence. A client that passes a
    /// long list waits for all of them before getting any reply.
    /// </summary>
    [McpServerTool(Name = "set_categories"), Description("Apply ONE category (name or id) to MANY thorts in a single call — much faster than repeated set_category. 'meltetixIds' is the list; 'category' the category name or id. To colour a sphere by several categories, call this once per category (e.g. set_categories(riskIds,'Risk') then set_categories(oppIds,'Opportunity')).")]
    public static async Task<string> SetCategories(
        [Description("The meltetix ids to categorise.")] string[] meltetixIds,
        [Description("The category NAME or id to apply to all of them.")] string category,
        [Description("Optional: which category SET (colouring dimension) - its id or name from snapshot.categorySets. Omit for the primary set.")] string? categorySetId = null)
    {
        // These counters form the whole summary. Every id ends in exactly one of them, so whenever
        // the method returns, applied plus failed equals the number of ids sent.
        int applied = 0, failed = 0;
        // A repeated id is sent twice and counted twice. An empty array sends nothing and yields
        // ok true with 0 applied and 0 failed. A failure does not stop the loop, so later ids are
        // still attempted.
        foreach (var id in meltetixIds)
        {
            // category and categorySetId are the same for every call; only meltetixId changes.
            // This await sits outside the try, so an exception from the bridge ends the whole
            // batch, and the counts gathered so far are lost with it.
            var res = await Bridge.Call("set_category", new { meltetixId = id, category, categorySetId });
            // Only the reading of each reply is guarded, so a reply that is not JSON counts as one
            // failure instead of aborting the batch.
            try
            {
                // Each reply's document is disposed at the end of its own iteration, so no parsed
                // reply outlives the check made on it.
                using var d = JsonDocument.Parse(res);
                // Success means an "ok" member holding the JSON literal true. A missing ok,
                // ok:false, or the string "true" all count as failed. TryGetProperty throws when
                // the root is an array or a scalar, and that too falls into the catch as a
                // failure.
                if (d.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True) applied++; else failed++;
            }
            catch { failed++; }
        }
        // Example: 5 ids where 4 replies say ok:true and 1 says ok:false give
        // {"ok":false,"result":{"applied":4,"failed":1}}. The individual replies, including any
        // error text, are discarded, so this summary does not say which ids failed.
        return JsonSerializer.Serialize(new
        {
            ok = failed == 0,
            result = new { applied, failed }
        });
    }

    /// <summary>
    /// An omitted category travels as null, and 'none' travels as that literal string. This layer
    /// does not map one to the other; both are left for the app to interpret.
    /// </summary>
    [McpServerTool(Name = "set_group_category"), Description("Apply a category (a COLOUR) to a whole GROUP — colours its boundary circle and its name plate, using the SAME category palette thorts use. Use it to make a group's MEANING visible at a glance (e.g. colour the 'Risks' group red and the 'Opportunities' group green), which reads from much further out than colouring the thorts inside it. This is distinct from set_category, which colours ONE meltetix: a group's colour and its members' colours are independent, and colouring the group does NOT colour the thorts in it (do both if you want them to agree). 'category' accepts a category NAME, id or colour word; pass 'none' (or omit it) to put the group back on the theme's group colour, which is its default and the only other state it has. NOTE: the change applies in EVERY arrangement, because a group is the same group in each layout.")]
    public static Task<string> SetGroupCategory(
        [Description("The group id (from snapshot.groups).")] string groupId,
        [Description("The category NAME, id or colour word — or 'none' to return the group to the theme colour.")] string? category = null,
        [Description("Optional: which category SET (colouring dimension) - its id or name from snapshot.categorySets. Omit for the primary set.")] string? categorySetId = null)
        => Bridge.Call("set_group_category", new { groupId, category, categorySetId });

    /// <summary>
    /// Follows the same pattern as SetCategories, with set_group_category as the command and
    /// groupId as the id member. The counting rules and the summary shape are identical, so clients
    /// can read both replies the same way.
    /// </summary>
    [McpServerTool(Name = "set_group_categories"), Description("Apply ONE category to MANY groups in a single call — faster than repeated set_group_category. A quick way to colour-code a whole sphere by theme: call it once per category with that category's groups.")]
    public static async Task<string> SetGroupCategories(
        [Description("The group ids to colour.")] string[] groupIds,
        [Description("The category NAME, id or colour word to apply to all of them (or 'none' to clear them).")] string? category = null,
        [Description("Optional: which category SET (colouring dimension) - its id or name from snapshot.categorySets. Omit for the primary set.")] string? categorySetId = null)
    {
        // Counts per group; as in SetCategories, applied plus failed equals the number of group
        // ids sent whenever the method returns.
        int applied = 0, failed = 0;
        // An empty array makes no bridge calls and reports ok true with 0 and 0. A repeated group
        // id is sent and counted twice, and a failed id does not end the loop.
        foreach (var id in groupIds)
        {
            // category may be null here. It is then sent as null on every call, which is how
            // omitting it at the tool level reaches each group. The await is unguarded, so a
            // bridge exception abandons the remaining ids.
            var res = await Bridge.Call("set_group_category", new { groupId = id, category, categorySetId });
            try
            {
                // The document is scoped to this iteration; nothing from one reply carries into
                // the next.
                using var d = JsonDocument.Parse(res);
                // The test is strict, as in SetCategories: only a literal JSON true counts as
                // applied, and every other reply counts as failed.
                if (d.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True) applied++; else failed++;
            }
            catch { failed++; }
        }
        // Example: groupIds ["g1","g2"], both replies ok:true, give
        // {"ok":true,"result":{"applied":2,"failed":0}}. One ok:false reply would flip the
        // top-level ok to false while applied stays at 1.
        return JsonSerializer.Serialize(new { ok = failed == 0, result = new { applied, failed } });
    }

    /// <summary>
    /// r, g and b are nullable and travel as null when omitted, which is what lets the app pick a
    /// colour itself. Nothing here checks the 0–255 range, or that the three channels are given
    /// together. name is optional as well and goes out as null.
    /// </summary>
    [McpServerTool(Name = "add_category"), Description("Add a named category (a COLOUR) to a category set - the primary set, or another set named by categorySetId (e.g. one made with add_category_set, to colour the sphere by a SECOND dimension). REUSE FIRST: when you give a name and the set still has a FREE unnamed starter colour (not the set's default, not applied to any meltetix or group), that starter is named instead of a new colour being made, so the returned id may be an existing one. Otherwise a new category is created. r,g,b (0-255) set its colour; omit them and a legible pastel is used (a category is NEVER left invisible). Returns its id; apply it with set_category / set_group_category, passing the same categorySetId.")]
    public static Task<string> AddCategory(
        [Description("Category name (optional).")] string? name = null,
        [Description("Red 0-255 (optional).")] int? r = null,
        [Description("Green 0-255 (optional).")] int? g = null,
        [Description("Blue 0-255 (optional).")] int? b = null,
        [Description("Optional: which category SET (colouring dimension) - its id or name from snapshot.categorySets. Omit for the primary set.")] string? categorySetId = null)
        => Bridge.Call("add_category", new { name, r, g, b, categorySetId });

    /// <summary>
    /// Forwards the category id and new name; the id form is required here, unlike set_category,
    /// which also accepts a name.
    /// </summary>
    [McpServerTool(Name = "rename_category"), Description("Rename a category — use this to give the sphere's starting UNNAMED colour palette meaning (e.g. name a colour 'Risk'), so set_category can target it by name.")]
    public static Task<string> RenameCategory(
        [Description("Category id (from snapshot.categorySet.categories).")] string categoryId,
        [Description("New name.")] string name)
        => Bridge.Call("rename_category", new { categoryId, name });

    /// <summary>
    /// The three background channels are required ints. The three text channels are optional and
    /// null when omitted. None of the six is range-checked here, so 300 or -1 reaches the app as
    /// sent.
    /// </summary>
    [McpServerTool(Name = "recolour_category"), Description("Recolour a category's BACKGROUND (r,g,b 0-255) and optionally its TEXT colour (textR,textG,textB). Garvivo convention: meltetix backgrounds are PASTEL so full-colour paths and dark text read well over them — the default 'Colours' set is ALREADY pastel, so usually just rename_category, don't recolour. If you DO set a strong/dark background, also pass a whitish text colour (e.g. white 255,255,255 or yellow 255,255,200).")]
    public static Task<string> RecolourCategory(
        [Description("Category id.")] string categoryId,
        [Description("Background red 0-255.")] int r,
        [Description("Background green 0-255.")] int g,
        [Description("Background blue 0-255.")] int b,
        [Description("Text red 0-255 (optional; set whitish text when the background is strong/dark).")] int? textR = null,
        [Description("Text green 0-255 (optional).")] int? textG = null,
        [Description("Text blue 0-255 (optional).")] int? textB = null)
        => Bridge.Call("recolour_category", new { categoryId, r, g, b, textR, textG, textB });

    /// <summary>
    /// Forwards the id alone; anything using the removed category is left for the app to resolve.
    /// </summary>
    [McpServerTool(Name = "remove_category"), Description("Remove a category from its set.")]
    public static Task<string> RemoveCategory([Description("Category id.")] string categoryId)
        => Bridge.Call("remove_category", new { categoryId });

    /// <summary>
    /// Sends only the name; the new set's id comes back in the app's reply.
    /// </summary>
    [McpServerTool(Name = "add_category_set"), Description("Add a new category SET — a separate colouring dimension. Returns its id. It starts with one category, 'New Category', which is its DEFAULT (every meltetix shows it until given another): rename it to the dimension's neutral value, then fill the set with add_category(categorySetId=<this id>) and apply with set_category / set_group_category passing the same categorySetId.")]
    public static Task<string> AddCategorySet([Description("Set name.")] string name)
        => Bridge.Call("add_category_set", new { name });

    /// <summary>
    /// Forwards id and name; the set may be named by id here, as the description asks.
    /// </summary>
    [McpServerTool(Name = "rename_category_set"), Description("Rename a category SET (a colouring dimension). Target by id from snapshot.categorySets.")]
    public static Task<string> RenameCategorySet(
        [Description("The category-set id (from snapshot.categorySets).")] string categorySetId,
        [Description("New name.")] string name)
        => Bridge.Call("rename_category_set", new { categorySetId, name });

    /// <summary>
    /// The last-set refusal belongs to the app; this wrapper forwards the request for any id.
    /// </summary>
    [McpServerTool(Name = "remove_category_set"), Description("Remove a category SET (a whole colouring dimension). Refuses to remove the last one — a sphere always needs at least one set.")]
    public static Task<string> RemoveCategorySet([Description("The category-set id (from snapshot.categorySets).")] string categorySetId)
        => Bridge.Call("remove_category_set", new { categorySetId });

    /// <summary>
    /// Forwards the id alone; the category's own set is found by the app, not by this layer.
    /// </summary>
    [McpServerTool(Name = "set_default_category"), Description("Make a category the default in its set.")]
    public static Task<string> SetDefaultCategory([Description("Category id.")] string categoryId)
        => Bridge.Call("set_default_category", new { categoryId });

    // ---- Path types (relationship types) ----

    [McpServerTool(Name = "rename_path_type"), Description("Rename a relationship/path type (by its current name or id) — renames it everywhere it is used.")]
    public static Task<string> RenamePathType(
        [Description("Current path-type name or id.")] string pathType,
        [Description("New name.")] string name)
        => Bridge.Call("rename_path_type", new { pathType, name });

    /// <summary>
    /// Unlike the other colour tools, r, g and b here carry no Description attributes, so clients
    /// see only their names and int types. The 0–255 range appears only in the tool's description
    /// and is not enforced.
    /// </summary>
    [McpServerTool(Name = "recolour_path_type"), Description("Recolour a relationship/path type (r,g,b 0-255), by its current name or id — affects every path of that type.")]
    public static Task<string> RecolourPathType(
        [Description("Current path-type name or id (from snapshot.pathTypes).")] string pathType,
        int r, int g, int b)
        => Bridge.Call("recolour_path_type", new { pathType, r, g, b });

    /// <summary>
    /// The permutation rule is not checked here; the list is forwarded as given.
    /// </summary>
    [McpServerTool(Name = "reorder_path_types"), Description("Reorder the relationship/path types (the order they appear in the app's path palette). 'pathTypes' must be a permutation of ALL existing path-type names or ids (from snapshot.pathTypes), in the new order.")]
    public static Task<string> ReorderPathTypes([Description("All path-type names or ids, in the new order.")] string[] pathTypes)
        => Bridge.Call("reorder_path_types", new { pathTypes });

    /// <summary>
    /// No arguments and no payload; the reply comes back unchanged.
    /// </summary>
    [McpServerTool(Name = "relayout"), Description("Re-run the engine's automatic layout to tidy positions after a batch of edits. This both coagulates thorts within groups (into hex lattices) AND spreads groups apart for readability.")]
    public static Task<string> Relayout() => Bridge.Call("relayout");

    /// <summary>
    /// No arguments and no payload; the reply is returned as the app sent it.
    /// </summary>
    [McpServerTool(Name = "coagulate"), Description("Coagulate only: tidy each group's thorts into a hexagonal lattice WITHOUT spreading the groups apart. Use this when you want compact, tightly-packed groups and to keep related groups close together. (Spreading groups out into lines/spirals also has value for expressing clean relationships — use a separate Arrangement for that. Relayout does both.)")]
    public static Task<string> Coagulate() => Bridge.Call("coagulate");

    /// <summary>
    /// formation defaults to "hex", so the app always receives a formation string. A name outside
    /// the listed six is forwarded without checking.
    /// </summary>
    [McpServerTool(Name = "arrange_group"), Description("Lay out ONE group's thorts into a formation: 'hex' (default — Garvivo's signature hexagonal lattice, which the engine maintains), 'line' (a sequence), 'ring' (a cycle), 'square' (a grid), 'star' (one meltetix at the centre, the rest in a ring around it), or 'freeform' (a loose spiral). Hex is the norm — pick another shape only when the meaning calls for it. (Style guide, not a rule.)")]
    public static Task<string> ArrangeGroup(
        [Description("The group id (from snapshot.groups).")] string groupId,
        [Description("Formation: hex (default), line, ring, square, star, or freeform.")] string formation = "hex")
        => Bridge.Call("arrange_group", new { groupId, formation });

    /// <summary>
    /// A null scope travels as null, which the description maps to the whole arrangement.
    /// reduceCrossings defaults to true, so a client has to send false explicitly to skip crossing
    /// reduction. style and spacing are free strings and are not validated.
    /// </summary>
    [McpServerTool(Name = "arrange"), Description("Tidy the sphere's layout to REDUCE PATH-STEP CROSSINGS and apply the spread/cluster style — call this AFTER building a connected structure (it makes the relationships much more readable). It finds each connected cluster of groups, detects its shape (chain, star/hub, tree, cycle), positions the groups so their paths draw with few or no crossings, and keeps related groups together; thorts linked within a group are placed adjacent on the hex lattice. Optional 'scope' limits it to specific group/meltetix ids (omit for the whole sphere). 'style' forces a shape (chain|star|tree|ring) instead of auto-detecting; 'spacing' = 'spread' or 'cluster' sets how far apart. Heuristic — some crossings can remain. This is a style guide: lines, rings and spread layouts are all fine when the meaning calls for them.")]
    public static Task<string> Arrange(
        [Description("Optional group/meltetix ids to arrange; omit for the whole current arrangement.")] string[]? scope = null,
        [Description("Force a cluster shape: chain, star, tree, or ring; omit to auto-detect each cluster.")] string? style = null,
        [Description("Tightness: 'spread' (groups further apart) or 'cluster' (closer); omit for the default.")] string? spacing = null,
        [Description("Reduce path-step crossings (default true).")] bool reduceCrossings = true)
        => Bridge.Call("arrange", new { scope, style, spacing, reduceCrossings });

    /// <summary>
    /// turnGroups defaults to true and maxGroupMoveDegrees to 10. The stated 0–45 limits are not
    /// enforced in this layer; the float is forwarded as given. scope behaves as in arrange.
    /// </summary>
    [McpServerTool(Name = "untangle"), Description("Remove unnecessary PATH-STEP CROSSINGS with the SMALLEST changes that do it, keeping the user's layout: (1) swap thorts between the slots their group already occupies, (2) turn a group about its own axis - it stays where it is and keeps its shape, (3) nudge a group a few degrees (never more than maxGroupMoveDegrees, never into another group's space). Unlike optimise_layout it does NOT re-place the groups. Use it after linking thorts across groups (connect already reorders for each new path), or to clean up a sphere whose paths criss-cross. Returns crossingsBefore/crossingsAfter plus `remaining` - the crossings it could not remove, named path by path, which usually means a group fanning out two ways that would be better SPLIT in two. The snapshot reports pathCrossings.")]
    public static Task<string> Untangle(
        [Description("Optional group/meltetix ids whose groups may be reordered; omit for every group in the current arrangement.")] string[]? scope = null,
        [Description("Also turn a group about its own axis (it stays where it is and keeps its shape). Default true.")] bool turnGroups = true,
        [Description("How far a group may be nudged from where it started, in degrees (0 = never move a group; default 10; max 45).")] float maxGroupMoveDegrees = 10f)
        => Bridge.Call("untangle", new { scope, turnGroups, maxGroupMoveDegrees });

    /// <summary>
    /// No arguments; sends only the command.
    /// </summary>
    [McpServerTool(Name = "distribute_groups"), Description("Spread ALL the sphere's groups as evenly as possible over the whole sphere surface (the app's 'Distribute Groups'). Unlike 'arrange', this IGNORES paths and just gives every group maximum room — use it for 'spread these out', 'space everything evenly', or to de-clutter a crowded sphere. It does not change grouping or thorts, only where the groups sit.")]
    public static Task<string> DistributeGroups() => Bridge.Call("distribute_groups");

    /// <summary>
    /// Sends one group id; which groups count as neighbours is decided by the app.
    /// </summary>
    [McpServerTool(Name = "encircle_group"), Description("Wagon-trail layout: arrange the groups that are PATH-CONNECTED to one core group in a ring AROUND it (the core stays put, its neighbours circle it like wagons camping for the night). A neighbour is any group with a path step to the core group or to a meltetix inside it. Use to make a hub-and-satellites relationship read clearly. Groups not connected to the core are left where they are.")]
    public static Task<string> EncircleGroup([Description("The core group id to encircle (from snapshot.groups).")] string groupId)
        => Bridge.Call("encircle_group", new { groupId });

    /// <summary>
    /// categorySetId is null when omitted. That null is what asks the app for the primary set.
    /// </summary>
    [McpServerTool(Name = "group_by_category"), Description("REORGANISE the sphere's groups by a category set: replace the current groups with ONE group per category, moving each meltetix into the group for its currently-applied category, and naming each group after its category (the app's built-in 'Group Thorts By Category'). This is the reliable way to 'regroup by category' / 'organise groups by colour' — one deterministic call, not manual create_group per category. Optional 'categorySetId' selects which set (from snapshot.categorySets); omit for the primary/applied set.")]
    public static Task<string> GroupByCategory([Description("Category set id (from snapshot.categorySets); omit for the primary/applied set.")] string? categorySetId = null)
        => Bridge.Call("group_by_category", new { categorySetId });

    /// <summary>
    /// Forwards the save and inspects only failures. A successful reply, or any failure other than
    /// HTTP 400, is returned unchanged.
    /// </summary>
    [McpServerTool(Name = "save"), Description("Save the current sphere to the cloud.")]
    public static async Task<string> Save()
    {
        // This await is outside the try, so an exception from the bridge reaches the client
        // instead of a reply.
        var raw = await Bridge.Call("save");
        // Only the reading of the reply is guarded. Any parse error, or an exception from calling
        // TryGetProperty on a non-object, lands in the catch and the raw reply is returned.
        try
        {
            // The document lives only inside the try; the method returns either raw or a freshly
            // serialised string, never data read from a disposed document.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // ok is true only for the JSON literal true. A missing flag counts as not ok here.
            bool ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            // The rewrite needs every one of these: ok not true, result present, and
            // result.httpStatus a number that fits an Int32 and equals 400. Example:
            // {"ok":false,"result":{"httpStatus":400}} becomes the frozen-sphere error, while
            // {"ok":false,"result":{"httpStatus":403}} is returned raw. An httpStatus sent as a
            // string makes TryGetInt32 throw, which also ends in the raw reply.
            if (!ok && root.TryGetProperty("result", out var res) &&
                res.TryGetProperty("httpStatus", out var st) && st.TryGetInt32(out var code) && code == 400)
            {
                // The app's reply is replaced entirely, so any detail it carried is discarded. The
                // client gets a fixed error whose code string, "sphere_frozen", does not vary and
                // can be matched.
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error = new
                    {
                        code = "sphere_frozen",
                        message = "Save rejected (HTTP 400): this sphere is frozen, so cloud sync is not permitted. That happens for a NON-PUBLIC sphere owned by a free account (no sphere-sync permission). To save it: make the sphere PUBLIC (create_sphere with isPublic=true), or use a sync-enabled account (Premium / Subscriber / Trial / paid-org member)."
                    }
                });
            }
        }
        catch { /* non-JSON or unexpected shape — fall through and return raw */ }
        // Reached for successes, non-400 failures and anything that could not be parsed.
        return raw;
    }

    /// <summary>
    /// Sends only the name; the trip id to use with add_trip_step comes back in the reply.
    /// </summary>
    [McpServerTool(Name = "create_trip"), Description("Create a new guided journey (a Present-mode 'trip') and return its id. A journey is an ordered sequence of view-steps you add with add_trip_step. The user plays it in the app's Present mode.")]
    public static Task<string> CreateTrip([Description("Name of the journey.")] string name)
        => Bridge.Call("create_trip", new { name });

    /// <summary>
    /// Of the ten parameters only tripId and description are required. Every optional one travels
    /// as null when omitted. The either-or between focusGroupId and focusMeltetixId is not enforced
    /// here, so both can be sent together. zoom is a nullable double, so "not given" stays distinct
    /// from 0. framing is a free string.
    /// </summary>
    [McpServerTool(Name = "add_trip_step"), Description("CROSS-SPHERE JOURNEYS: a step is stamped with whatever sphere is OPEN when you add it, and a journey lives in the USER'S own store rather than in any one sphere. So to make a journey that travels across several spheres, open_sphere the first one and add its steps, then open_sphere the next and add ITS steps to the SAME tripId. The spheres do NOT need to be linked for this. Do not reach for networkSphereId to do it - that only shows a neighbour alongside, it never travels. Add a step (a viewpoint) to a journey. Each step shows ONE arrangement + a focused meltetix or group + your narration; on playback the app flies to it, switches to that arrangement, and frames the focus. Build a journey as a sequence of these — e.g. a step per group, or step through several arrangements to tell a story across spatial views. Choose 'framing' to match what the viewpoint is COMMUNICATING (the zoom is set accordingly; the viewer can still adjust live). Give the step title WITHOUT a number prefix — the app numbers steps automatically (use 'The setup', not '1. The setup').")]
    public static Task<string> AddTripStep(
        [Description("The trip id (from create_trip).")] string tripId,
        [Description("The narration shown on this step — what the viewer should notice here.")] string description,
        [Description("Arrangement id (from snapshot.arrangements) to show on this step; omit to use the current arrangement.")] string? arrangementId = null,
        [Description("A group id to focus/frame on this step (optional).")] string? focusGroupId = null,
        [Description("A meltetix id to focus/frame on this step (optional; use this OR focusGroupId).")] string? focusMeltetixId = null,
        [Description("Short step title, NO number prefix (optional; defaults to 'Step N').")] string? name = null,
        [Description("Camera framing intent (sets the zoom): 'group' (default — read one group; the camera is fitted to that group's size, close for a small group, never further out than a large group's text stays readable), 'meltetix' (lift the focus meltetix off the sphere and read it close — needs focusMeltetixId), 'wide'/'overview' (a whole side of the sphere), 'neighbourhood' (zoom out to show the linked spheres around this one). Pick the one that matches the point the viewpoint is making.")] string? framing = null,
        [Description("Show a NEIGHBOURING sphere alongside this one, zoomed out so both are in view. It does NOT travel to that sphere - for a journey that VISITS another sphere, see the CROSS-SPHERE note in this tool's main description. The two must already be joined with link_sphere. Accepts the cloud id (the number in a spheres.example URL) or the local id; an id matching no sphere is REFUSED rather than stored.")] string? networkSphereId = null,
        [Description("Optional arrangement id on the neighbouring sphere to show; omit for its current arrangement.")] string? networkArrangementId = null,
        [Description("Camera distance override, replacing whatever `framing` would have chosen. SMALLER IS CLOSER (distance above the sphere's surface; the same on any size of sphere). Usually OMIT it: 'group' framing already fits the camera to the group (about 40-42 for a group of up to 7 thorts, about 65 for 8-19, at most about 75). Pass it only to deliberately frame closer or wider than that, e.g. 32-38 to read one or two thorts very close.")] double? zoom = null)
        => Bridge.Call("add_trip_step", new { tripId, description, arrangementId, focusGroupId, focusMeltetixId, name, framing, networkSphereId, networkArrangementId, zoom });

    /// <summary>
    /// No payload; the reply is returned untouched.
    /// </summary>
    [McpServerTool(Name = "list_trips"), Description("List the journeys (trips) on this sphere's account — id, name, and step count.")]
    public static Task<string> ListTrips() => Bridge.Call("list_trips");

    /// <summary>
    /// No payload; clients are told to call this before set_theme, but set_theme does not check
    /// names against it.
    /// </summary>
    [McpServerTool(Name = "list_themes"), Description("List the sphere THEMES you can apply by name, the surface TEXTURES that ship with the app, and the theme currently in force. A theme sets the ambient BACKDROP colour behind the sphere, the two-tone sphere SURFACE, and optionally a texture wrapped over it. Call this before set_theme so you pick something that exists.")]
    public static Task<string> ListThemes() => Bridge.Call("list_themes");

    /// <summary>
    /// All eleven optional values go out in one payload under their own names, null when omitted.
    /// The all-three-or-none rule for each colour triple is stated to clients but not checked. A
    /// partial triple such as backdropR alone therefore reaches the app as given, and channel
    /// values are not range-checked.
    /// </summary>
    [McpServerTool(Name = "set_theme"), Description("Set how the sphere LOOKS: a built-in theme by NAME (see list_themes: Grey on Blue, Purple, Blue, Bright, Red, Earth, Sun) and/or your own ambient backdrop colour, sphere surface colours, and surface texture. A named theme is the BASE and anything else you pass replaces part of it, so \"Earth but on a black backdrop\" is a single call. ONLY what you name changes; omit the rest and it stays as it was. Text and group-circle colours always carry over, so you cannot leave the sphere unreadable. Giving each sphere in a linked network its own theme lets a viewer tell where they are at a glance, before any text is legible.")]
    public static Task<string> SetTheme(
        [Description("A built-in theme name from list_themes (e.g. Earth, Purple). Optional - omit to keep the current colours and change only what you name below.")] string? theme = null,
        [Description("Backdrop (the ambient colour BEHIND the sphere) red 0-255. Pass all three of backdropR/G/B, or none.")] int? backdropR = null,
        [Description("Backdrop green 0-255.")] int? backdropG = null,
        [Description("Backdrop blue 0-255.")] int? backdropB = null,
        [Description("Sphere surface gradient colour 1, red 0-255. Pass all three of sphere1R/G/B, or none.")] int? sphere1R = null,
        [Description("Sphere colour 1 green 0-255.")] int? sphere1G = null,
        [Description("Sphere colour 1 blue 0-255.")] int? sphere1B = null,
        [Description("Sphere surface gradient colour 2, red 0-255. Pass all three of sphere2R/G/B, or none.")] int? sphere2R = null,
        [Description("Sphere colour 2 green 0-255.")] int? sphere2G = null,
        [Description("Sphere colour 2 blue 0-255.")] int? sphere2B = null,
        [Description("A texture wrapped over the sphere surface, from list_themes - the full name (Planets - Earth.jpg) or just earth, mars, moon, clouds, zones. Pass none to remove a texture and show the colours. Textures are strong: use one when the subject earns it, not by default.")] string? surfaceTexture = null)
        => Bridge.Call("set_theme", new
        {
            theme, backdropR, backdropG, backdropB,
            sphere1R, sphere1G, sphere1B, sphere2R, sphere2G, sphere2B, surfaceTexture
        });

    /// <summary>
    /// radius is forwarded as given. The 40–420 range in the description is not clamped or
    /// validated here.
    /// </summary>
    [McpServerTool(Name = "set_sphere_radius"), Description("Set how BIG the sphere is in the current arrangement (40-420; 140 is the default). A composition control, not a detail. A handful of groups spread over a large sphere reads as empty space rather than as structure: either give the sphere enough groups to earn its surface (roughly 15-20+ at radius 140 or more), or shrink the radius to fit the groups it has. It also steers placement - large spheres keep related groups clustered, small ones spread them out. Per-arrangement, so one framing can be tight and another roomy.")]
    public static Task<string> SetSphereRadius([Description("The radius, 40-420. The default is 140.")] double radius)
        => Bridge.Call("set_sphere_radius", new { radius });

    /// <summary>
    /// limit defaults to 12 and is not bounded here. The query is forwarded as the client wrote it.
    /// </summary>
    [McpServerTool(Name = "search_pictures"), Description("Search for a PICTURE to put on a meltetix. Returns candidates as {title, url, thumbnailUrl} - pass the url you want to set_meltetix_picture. IMPORTANT, this is a PHOTOGRAPH library: it has no portraits of named people, no diagrams, no logos and no charts. Searching for a person or a concept by its formal name returns generic stock imagery. Search instead for the MOOD or the OBJECT that evokes the idea - a meltetix about determinism does far better with \"railway tracks\" or \"falling dominoes\" than with \"determinism\". Pictures are punctuation, not decoration: a few well-chosen ones make a sphere memorable, one on every meltetix makes it noise.")]
    public static Task<string> SearchPictures(
        [Description("What to look for - a mood or an object, not an abstract noun or a person. E.g. \"tangled rope\", \"forked path\", \"empty theatre\".")] string query,
        [Description("How many candidates to return (default 12).")] int limit = 12)
        => Bridge.Call("search_pictures", new { query, limit });

    /// <summary>
    /// thumbnailUrl and name are nullable and travel as null when omitted. The url is not checked
    /// against earlier search_pictures results.
    /// </summary>
    [McpServerTool(Name = "set_meltetix_picture"), Description("Put a picture on a meltetix, using a url from search_pictures. The image is first copied into the user's own picture library (a meltetix stores a picture id, never a url), so this makes a network round-trip and the picture then belongs to them. Pass the thumbnailUrl from the same search result too: the full-size url sometimes refuses the fetch and the thumbnail is the fallback.")]
    public static Task<string> SetMeltetixPicture(
        [Description("The meltetix to put the picture on.")] string meltetixId,
        [Description("The image url, from a search_pictures result.")] string url,
        [Description("The thumbnailUrl from the SAME search result, used as a fallback if the full-size fetch fails. Optional but strongly recommended.")] string? thumbnailUrl = null,
        [Description("A short name for the picture in the user's library. Defaults to a generic name; something descriptive is kinder.")] string? name = null)
        => Bridge.Call("set_meltetix_picture", new { meltetixId, url, thumbnailUrl, name });

    /// <summary>
    /// Sends the id alone; the meltetix text is not part of the payload.
    /// </summary>
    [McpServerTool(Name = "clear_meltetix_picture"), Description("Take the picture off a meltetix, leaving its text alone.")]
    public static Task<string> ClearMeltetixPicture([Description("The meltetix to clear.")] string meltetixId)
        => Bridge.Call("clear_meltetix_picture", new { meltetixId });

    /// <summary>
    /// iterations defaults to 0 and capDegrees to 0.0. An omitted argument therefore reaches the
    /// app as zero, not null. The described default of 700 iterations and the whole-sphere
    /// behaviour both rest on the app reading 0 that way.
    /// </summary>
    [McpServerTool(Name = "optimise_layout"), Description("Lay the sphere out so that the pathsteps RUNNING BETWEEN GROUPS are as short as they can be: the total distance small, no single step long, no two groups crowding each other, and as few paths crossing as possible. Use it on a sphere whose groups are CONNECTED - it is the difference between a sphere that reads as related continents of thought and one where a path runs right across the far side for no reason. Complements `arrange`: that one gives each connected cluster a recognisable SHAPE (a chain becomes a line, a hub becomes a star), this one minimises DISTANCE. On a densely linked sphere, prefer this. ⚠️ DO NOT use it on an arrangement whose POSITIONS ALREADY CARRY MEANING - a spectrum, a timeline, a ranking, anything where where-a-group-sits IS the point. It would move them for readability and destroy the very thing that arrangement was made to show. It is for arrangements where position is free to serve legibility, which is most of them but emphatically not all. Nor is it the one right answer: an evenly spread sphere or a deliberate shape can read better, and different arrangements of the same sphere should not all look alike. The app does the geometry, so it costs one call however many groups there are. It returns its own score - totalLength, longestStep and closestGroups - so you can see whether it helped and try again with more iterations if not.")]
    public static Task<string> OptimiseLayout(
        [Description("Relaxation iterations. Omit for the default (700), which settles a 20-30 group sphere. Raise it for a big or densely connected one.")] int iterations = 0,
        [Description("FLAT MAP: fold the whole layout onto ONE FACE of the sphere, within this angular radius in degrees (try 55-70), and grow the sphere so nothing is crowded. The reader then sees the ENTIRE map at once with nothing behind the horizon - a poster rather than a globe - which is a genuinely different way to read the same content, and the answer to a pathstep running to a group you cannot see. Omit or 0 to use the whole sphere.")] double capDegrees = 0)
        => Bridge.Call("optimise_layout", new { iterations, capDegrees });

    /// <summary>
    /// No payload; it acts on the current sphere and arrangement at the moment of the call.
    /// </summary>
    [McpServerTool(Name = "arrange_links"), Description("Spread the open sphere links to OTHER spheres evenly around the current arrangement, so its neighbours do not pile up on one spot. Call it once per arrangement on each sphere, AFTER all of that sphere link_sphere / embed_sphere calls are done. Returns how many links were placed.")]
    public static Task<string> ArrangeLinks() => Bridge.Call("arrange_links");

    /// <summary>
    /// Sends a single id; the new group's placement is left to the app.
    /// </summary>
    [McpServerTool(Name = "separate_meltetix"), Description("Take ONE meltetix out of its group and give it a group of its own, leaving the rest of the group intact - the opposite of adding a meltetix into a group. Use it when an idea has outgrown the cluster it was filed under, or was grouped wrongly.")]
    public static Task<string> SeparateMeltetix([Description("The meltetix id to pull out of its group.")] string meltetixId)
        => Bridge.Call("separate_meltetix", new { meltetixId });

    /// <summary>
    /// The refusal to delete the open sphere is made by the app. This wrapper sends the delete for
    /// any id it is given, and cloud and local ids travel as the same string member.
    /// </summary>
    [McpServerTool(Name = "delete_sphere"), Description("PERMANENTLY delete a sphere by id. This cannot be undone and it removes the sphere for everyone it was shared with. Refuses the sphere that is currently OPEN - open a different one first. Only call this when the user has asked for that specific sphere to be deleted.")]
    public static Task<string> DeleteSphere([Description("The sphere id to delete - the cloud id (the number in a spheres.example URL) or the local id.")] string sphereId)
        => Bridge.Call("delete_sphere", new { sphereId });

    /// <summary>
    /// The step order in this reply is the order that the 0-based indices of edit_trip_step,
    /// delete_trip_step and reorder_trip_steps refer to.
    /// </summary>
    [McpServerTool(Name = "get_trip"), Description("Get one journey's steps (name, description, arrangement, focus) by id.")]
    public static Task<string> GetTrip([Description("The trip id.")] string tripId) => Bridge.Call("get_trip", new { tripId });

    /// <summary>
    /// Forwards the id alone; nothing here asks for confirmation.
    /// </summary>
    [McpServerTool(Name = "delete_trip"), Description("Delete a journey (trip) by id.")]
    public static Task<string> DeleteTrip([Description("The trip id.")] string tripId) => Bridge.Call("delete_trip", new { tripId });

    /// <summary>
    /// Forwards the trip id; playback happens in the live app, and the reply is only what the app
    /// reports back.
    /// </summary>
    [McpServerTool(Name = "play_trip"), Description("Start playing a journey in the app's Present mode (in-app only): flies through each step, switching to its arrangement + colours and framing its focus, showing the narration. Use after building a journey to present it live.")]
    public static Task<string> PlayTrip([Description("The trip id to play.")] string tripId) => Bridge.Call("play_trip", new { tripId });

    /// <summary>
    /// Forwards id and name unchanged.
    /// </summary>
    [McpServerTool(Name = "rename_trip"), Description("Rename a journey (trip).")]
    public static Task<string> RenameTrip([Description("The trip id.")] string tripId, [Description("The new journey name.")] string name) => Bridge.Call("rename_trip", new { tripId, name });

    /// <summary>
    /// The flag travels as isPublic, the same key set_sphere_public uses.
    /// </summary>
    [McpServerTool(Name = "set_trip_public"), Description("Publish or unpublish a journey (trip) — a public journey can be shared with viewers of the sphere.")]
    public static Task<string> SetTripPublic([Description("The trip id.")] string tripId, [Description("True to publish, false to make private.")] bool isPublic)
        => Bridge.Call("set_trip_public", new { tripId, isPublic });

    /// <summary>
    /// stepIndex is 0-based and not range-checked here. Each optional field is null when omitted,
    /// so the payload marks which fields were passed. As in add_trip_step, sending both focus ids
    /// is not prevented.
    /// </summary>
    [McpServerTool(Name = "edit_trip_step"), Description("Edit one step of a journey in place, by its 0-based index (see get_trip for the steps in order). Only the fields you pass are changed; omit the rest. focusGroupId and focusMeltetixId are mutually exclusive (the one you pass replaces the other). Passing a focus on a plain step (not raised, not neighbourhood) also re-fits its zoom to that group's size, as add_trip_step's 'group' framing does - pass the step's CURRENT focus to re-frame an older step without changing it. The step's sphere must be the one open.")]
    public static Task<string> EditTripStep(
        [Description("The trip id.")] string tripId,
        [Description("0-based index of the step to edit (order from get_trip).")] int stepIndex,
        [Description("New narration for the step (optional).")] string? description = null,
        [Description("New arrangement id to show on this step (optional).")] string? arrangementId = null,
        [Description("New group to focus on this step (optional).")] string? focusGroupId = null,
        [Description("New meltetix to focus on this step (optional; use this OR focusGroupId).")] string? focusMeltetixId = null,
        [Description("New step title (optional).")] string? name = null)
        => Bridge.Call("edit_trip_step", new { tripId, stepIndex, description, arrangementId, focusGroupId, focusMeltetixId, name });

    /// <summary>
    /// The index is forwarded unchecked. After a deletion, the indices of later steps shift, so a
    /// fresh get_trip gives the current numbering.
    /// </summary>
    [McpServerTool(Name = "delete_trip_step"), Description("Delete one step of a journey by its 0-based index (order from get_trip).")]
    public static Task<string> DeleteTripStep(
        [Description("The trip id.")] string tripId,
        [Description("0-based index of the step to delete.")] int stepIndex)
        => Bridge.Call("delete_trip_step", new { tripId, stepIndex });

    /// <summary>
    /// Example: order [2,0,1] puts current step 2 first, then old step 0, then old step 1. The
    /// array is not checked here for being a full permutation.
    /// </summary>
    [McpServerTool(Name = "reorder_trip_steps"), Description("Reorder a journey's steps. 'order' is the new sequence of the steps' current 0-based indices — a permutation of [0..stepCount). E.g. order=[2,0,1] moves the 3rd step to the front.")]
    public static Task<string> ReorderTripSteps(
        [Description("The trip id.")] string tripId,
        [Description("New sequence of the current step indices (a permutation of 0..count-1).")] int[] order)
        => Bridge.Call("reorder_trip_steps", new { tripId, order });

    // ---- In-app presence (drive the LIVE Garvivo app: show the user what you mean) ----

    [McpServerTool(Name = "navigate_to"), Description("Bring a meltetix or group to front-and-centre in the live app (the app's Think-mode camera focus) — an explicit 'look here'. In-app only. Use to draw the user's eye to a specific node as you talk through the sphere.")]
    public static Task<string> NavigateTo([Description("The meltetix or group id to focus on (from snapshot).")] string nodeId)
        => Bridge.Call("navigate_to", new { nodeId });

    /// <summary>
    /// mode is a free string. A value outside the six listed is forwarded and left for the app to
    /// reject.
    /// </summary>
    [McpServerTool(Name = "set_working_mode"), Description("Switch the app's working mode (in-app only): 'think' (build/edit the sphere), 'do' (action/kanban view), 'explore' (read-only browsing), 'present' (clean presentation view), 'archive', or 'none'. Use to set the stage before walking the user through a sphere. To play a specific guided journey, use play_trip instead (it enters Present-mode playback).")]
    public static Task<string> SetWorkingMode([Description("One of: think, do, explore, present, archive, none.")] string mode)
        => Bridge.Call("set_working_mode", new { mode });

    /// <summary>
    /// title is optional and null when omitted; text is required and forwarded unchanged.
    /// </summary>
    [McpServerTool(Name = "point_at_meltetix"), Description("Show a self-teaching callout in the live app that points at a specific meltetix with a short instruction (e.g. 'Type your thought here, then press Tab'). In-app only. Use to guide a new user's eye + hand to the next action. Call clear_callout to dismiss it.")]
    public static Task<string> PointAtMeltetix(
        [Description("The meltetix id to point at (from snapshot).")] string meltetixId,
        [Description("The instruction text shown in the callout body.")] string text,
        [Description("Optional short heading shown above the text.")] string? title = null)
        => Bridge.Call("point_at_meltetix", new { meltetixId, text, title });

    /// <summary>
    /// Passes an explicit empty object as the payload instead of calling Call with the command
    /// alone, as ping does. frame_stats does the same.
    /// </summary>
    [McpServerTool(Name = "clear_callout"), Description("Clear the guidance callout shown by point_at_meltetix, returning control to the built-in onboarding tips. In-app only.")]
    public static Task<string> ClearCallout() => Bridge.Call("clear_callout", new { });

    /// <summary>
    /// The text is forwarded as one string; any reply the assistant writes appears in the app, and
    /// this call returns only the bridge's answer.
    /// </summary>
    [McpServerTool(Name = "tell_ai"), Description("Send a chat message to the in-app onboarding AI assistant AS THE USER — exactly as typing in the Chat panel. The assistant replies in the chat and may act on the sphere. In-app only (the onboarding facilitator must be running). Use to converse with the assistant or to drive/test the new-user experience.")]
    public static Task<string> TellAi([Description("The message to send to the AI assistant, as the user.")] string text)
        => Bridge.Call("tell_ai", new { text });

    /// <summary>
    /// Returns the counters verbatim. They are cumulative, so measuring a window takes two calls
    /// and a subtraction done by the caller.
    /// </summary>
    [McpServerTool(Name = "frame_stats"), Description("Read-only frame-rate counters from the live app for the current analytics interval: frames, seconds, slow frames (over 33 ms), hitches (over 100 ms), total work ms (Update start to EndDraw, before Present), and the work histogram in 0.5 ms buckets. Cumulative: read twice and subtract to measure a window (Build/Tools/fps_bench.py does). In-app only.")]
    public static Task<string> FrameStats() => Bridge.Call("frame_stats", new { });

    /// <summary>
    /// command is a small text grammar parsed by the app: state, dismiss, return, escape, or click:
    /// followed by a label. This layer forwards it as one string, so "click:Next" travels whole and
    /// is not split here.
    /// </summary>
    [McpServerTool(Name = "onboarding_test"), Description("TEST driver for the onboarding guidance system — only works in a dev app launched with GARVIVO_ONBOARDING (reports 'unsupported' otherwise). Drives the USER's side through the app's REAL handlers so the autonomous test loop can walk lessons to completion. Commands: 'state' (what's on screen: gate/callout/options/holds), 'click:<option label>' (click a callout response button), 'dismiss' (the Got-it button), 'return' (end text editing, like pressing Return), 'escape' (back out of an ongoing action, like pressing Escape).")]
    public static Task<string> OnboardingTest([Description("state | click:<label> | dismiss | return | escape")] string command)
        => Bridge.Call("onboarding_test", new { command });
}
