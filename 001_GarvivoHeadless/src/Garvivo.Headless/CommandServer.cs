/*
 * Routes JSON command lines to an agent engine and answers each through the sink the line came
 * from, as a JSON-shaped reply. Dispatch parses a line and reads its id, cmd and args. It refuses
 * editing commands while the open sphere is read-only, then runs the matching engine call inside a
 * switch whose catch turns a thrown exception into an error reply. Replies share one shape: the
 * request id echoed back, an ok flag, and either a result or an error with a code and message.
 * Execute feeds the same path from in-process callers by serialising a command, capturing its
 * reply and returning it as JSON. Small static readers pull typed values out of args and fall back
 * to null, zero, false or an empty list when a key is missing or has the wrong JSON type.
 */
using System.Text.Json;

namespace Garvivo.Headless;

public sealed class CommandServer
{
    /// <summary>
    /// The server keeps no login, sphere or trip state of its own, so every login, session and
    /// cloud check below is a question put to this engine.
    /// </summary>
    private readonly IAgentEngine _engine;

    public CommandServer(IAgentEngine engine)
    {
        // No null check is made here, so a null engine only shows up when a command touches it,
        // and the catch around the switch then turns that into a reply with code "error".
        _engine = engine;
    }

    /// <summary>
    /// Handles one request line and sends its reply to origin, so whichever sink delivered the line
    /// also receives the answer. Parse failures, read-only refusals and exceptions thrown inside
    /// the switch all become replies with ok set to false instead of escaping to the caller.
    /// </summary>
    private void Dispatch(string line, IResponseSink origin)
    {
        JsonElement root;
        // Any exception from parsing yields invalid_json, not only malformed-JSON errors. That
        // reply has no id, because none could be read, and it echoes the raw line as its message
        // so the sender can see what arrived.
        try { root = JsonDocument.Parse(line).RootElement; }
        catch { origin.Send(new { ok = false, error = new { code = "invalid_json", message = line } }); return; }

        // A request without "id" gets a reply whose id is null. The id is echoed back unchanged so
        // a caller with several requests in flight can match each answer to its request.
        string? id = root.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
        string? cmd = root.TryGetProperty("cmd", out var cmdEl) ? cmdEl.GetString() : null;
        // When "args" is absent this is a default JsonElement whose ValueKind is Undefined, and
        // when it is JSON null its ValueKind is Null. Every Get and Try reader below checks for
        // Object first, so either case yields that reader's fallback instead of throwing.
        JsonElement args = root.TryGetProperty("args", out var argsEl) ? argsEl : default;

        // The refusal applies only to names in MutatingCommands that are not also trip-authoring
        // names. The set lookup ignores case, while the switch below matches names exactly.
        // Reading and navigation commands never reach this check, so they keep working on a
        // read-only sphere.
        if (cmd is not null && MutatingCommands.Contains(cmd) && !JourneyAuthoringCommands.Contains(cmd))
        {
            bool readOnly;
            // If reading the flag throws, the sphere counts as writable and the command goes
            // ahead, leaving the engine to accept or reject the edit.
            try { readOnly = _engine.CurrentSphereReadOnly; } catch { readOnly = false; }
            if (readOnly)
            {
                origin.Send(new
                {
                    id,
                    ok = false,
                    error = new
                    {
                        code = "read_only_sphere",
                        message =
                            "The open sphere is read-only for this user (no edit permission — someone else's sphere, or a read-only mode). Edits are not possible here. Open one of the user's own spheres, or suggest copying this sphere to their account."
                    }
                });
                // Returning here skips the switch entirely, so no engine method runs for a refused
                // edit.
                return;
            }
        }

        try
        {
            // Matching is exact and case-sensitive. An unknown or missing cmd falls through to the
            // default case and gets not_implemented.
            switch (cmd)
            {
                case "ping":
                    // A request/response tool can't see a dropped connection, so `reachable`
                    // lets the server correct that. `responding` adds the deeper half: the
                    // socket being up is not the loop being alive.
                    {
                        // PumpCheck reports whether the engine's loop is actually servicing calls.
                        // When it is false, notResponding carries a hint for the user and is
                        // otherwise null, so a caller can test that one field.
                        var responding = _engine.PumpCheck();
                        origin.Send(new
                        {
                            id, ok = true,
                            result = new
                            {
                                reachable = true,
                                responding,
                                notResponding = responding
                                    ? null
                                    : "Garvivo is running but is not servicing calls - the window is probably minimised, or the app is suspended. Ask the user to restore it; every other tool will block until then."
                            }
                        });
                    }
                    break;

                case "login":
                    {
                        // The async login is blocked on synchronously so the reply carries its
                        // outcome. ok is true only for HTTP 200; a 401, for example, gives ok
                        // false while the status still travels in result.httpStatus rather than in
                        // an error object.
                        var ls = _engine.LoginAsync(GetStr(args, "email"), GetStr(args, "password")).GetAwaiter().GetResult();
                        origin.Send(new { id, ok = ls == System.Net.HttpStatusCode.OK, result = new { httpStatus = (int)ls } });
                    }
                    break;
                case "register":
                    {
                        // Same pattern as login: a blocking call, with ok true only for 200 and
                        // the numeric HTTP status returned either way.
                        var rs = _engine.RegisterAsync(GetStr(args, "email"), GetStr(args, "password")).GetAwaiter().GetResult();
                        origin.Send(new { id, ok = rs == System.Net.HttpStatusCode.OK, result = new { httpStatus = (int)rs } });
                    }
                    break;

                case "search":
                // Both command names run the same search code.
                case "search_spheres":
                {
                    // Searching needs a login but no open sphere.
                    if (!_engine.IsLoggedIn) { origin.Send(NotLoggedIn(id)); break; }
                    // The query may arrive as "query" or "q"; with neither, an empty string is
                    // searched rather than null.
                    var query = GetStr(args, "query") ?? GetStr(args, "q") ?? "";
                    var scope = GetStr(args, "scope") ?? "all";
                    // GetInt truncates, so 10.7 becomes 10. A missing, zero or negative limit such
                    // as -3 falls back to 25 on the next line.
                    int slimit = GetInt(args, "limit");
                    if (slimit <= 0) slimit = 25;
                    // Whatever object the engine returns is passed through as the result without
                    // reshaping.
                    object res = _engine.SearchSpheresAsync(query, scope, slimit).GetAwaiter().GetResult();
                    origin.Send(new { id, ok = true, result = res });
                    break;
                }
                case "search_pictures":
                    {
                        // Unlike search_spheres there is no login check here, and the limit goes
                        // through unchanged, so a missing limit reaches the engine as 0.
                        object pics = _engine.SearchPicturesAsync(GetStr(args, "query"), GetInt(args, "limit")).GetAwaiter().GetResult();
                        origin.Send(new { id, ok = true, result = pics });
                    }
                    break;
                case "create_sphere":
                    // Creating a sphere needs a login but not an open sphere. The break inside the
                    // if leaves the switch before the block below runs.
                    if (!_engine.IsLoggedIn) { origin.Send(NotLoggedIn(id)); break; }
                    {
                        var cs = _engine.CreateSphereAsync(GetStr(args, "name"), GetBool(args, "public")).GetAwaiter().GetResult();
                        // ok is true only for HTTP 200. The cloud id is sent as a string and the
                        // numeric status is included whatever the outcome.
                        origin.Send(new { id, ok = cs.status == System.Net.HttpStatusCode.OK,
                                          result = new { sphereId = cs.id, cloudId = cs.cloudId.ToString(), httpStatus = (int)cs.status } });
                    }
                    break;
                case "delete_sphere":
                    {
                        // There is no login or session check here; the engine's boolean alone
                        // decides, and the error text lists the two refusals the engine may make.
                        bool dsp = _engine.DeleteSphere(GetStr(args, "sphereId"));
                        origin.Send(new { id, ok = dsp, error = dsp ? null : new { code = "delete_sphere_failed", message = "unknown sphere, or it is the one currently open (open another first)" } });
                    }
                    break;
                case "open_sphere":
                    if (!_engine.IsLoggedIn) { origin.Send(NotLoggedIn(id)); break; }
                    {
                        var os = GetStr(args, "sphereId");
                        // A missing or empty sphereId is rejected before the engine is called.
                        // Null and empty strings are both caught by IsNullOrEmpty.
                        if (string.IsNullOrEmpty(os)) { origin.Send(new { id, ok = false, error = new { code = "invalid_args", message = "sphereId required" } }); break; }
                        // On failure the error message carries only the numeric HTTP status as
                        // text, for example "404".
                        var (status, sphereId) = _engine.OpenSphereAsync(os).GetAwaiter().GetResult();
                        if (status == System.Net.HttpStatusCode.OK)
                            origin.Send(new { id, ok = true, result = new { mode = "cloud", sphereId } });
                        else
                            origin.Send(new { id, ok = false, error = new { code = "open_failed", message = ((int)status).ToString() } });
                    }
                    break;
                case "save":
                    // Saving only applies to a cloud session; a local one gets local_only. The
                    // save blocks until the engine returns a status, and ok is true only for 200.
                    if (_engine.SessionIsCloud)
                    {
                        var ss = _engine.SaveAsync().GetAwaiter().GetResult();
                        origin.Send(new { id, ok = ss == System.Net.HttpStatusCode.OK, result = new { httpStatus = (int)ss } });
                    }
                    else origin.Send(new { id, ok = false, error = new { code = "local_only", message = "open a cloud sphere first" } });
                    break;
                case "host_session":
                    // The engine's boolean picks between the two replies; a refusal is reported as
                    // needing an open cloud sphere first.
                    if (_engine.HostSession())
                        origin.Send(new { id, ok = true, result = new { mode = "initiating", hint = "open the same sphere in the app to join the live session" } });
                    else
                        origin.Send(new { id, ok = false, error = new { code = "no_cloud_sphere", message = "open_sphere first" } });
                    break;
                case "add_meltetix":
                    // Every command from here that edits or reads the sphere model first requires
                    // an open session, local or cloud, and answers no_sphere_open otherwise.
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // A missing or unparseable groupId, nearMeltetixId or nearGroupId reaches
                        // the engine as null, as do a missing link and placement.
                        var nid = _engine.AddMeltetix(GetStr(args, "text"), TryGuid(args, "groupId"), TryGuid(args, "nearMeltetixId"), TryGuid(args, "nearGroupId"), GetStr(args, "link"), false, GetStr(args, "placement"));
                        origin.Send(new { id, ok = true, result = new { meltetixId = nid.ToString() } });
                    }
                    break;
                case "add_thorts":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // Adds several meltetix in one request. A missing "texts" array gives an
                        // empty list, so the reply then has no ids and echoes only the groupId
                        // that was passed in, if any.
                        var texts = GetStringArray(args, "texts");
                        var group = TryGuid(args, "groupId");
                        var placement = GetStr(args, "placement");
                        var ids = new List<string>();
                        // Edits are wrapped in a batch so they are grouped as one change. A
                        // failure to begin the batch is ignored and the adds still run.
                        try { _engine.BeginEditBatch(); } catch { }
                        // With no groupId given, the group that the first meltetix lands in is
                        // reused for every later text, so all of them end up together. For
                        // example, three texts produce three ids and one group id.
                        try { foreach (var t in texts) { var nid = _engine.AddMeltetix(t, group, null, null, null, false, placement); ids.Add(nid.ToString()); if (group is null) group = _engine.GroupOfMeltetix(nid); } }
                        finally { try { _engine.EndEditBatch(); } catch { } }
                        origin.Send(new { id, ok = true, result = new { meltetixIds = ids, groupId = group?.ToString() } });
                    }
                    break;
                case "set_meltetix_text":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // If the id is missing or not a GUID, the pattern test fails and the
                        // engine is never called, so r stays false and the reply echoes the raw
                        // meltetixId string.
                        var tid = TryGuid(args, "meltetixId"); bool r = tid is Guid g && _engine.SetMeltetixText(g, GetStr(args, "text"));
                        origin.Send(new { id, ok = r, error = r ? null : new { code = "no_such_meltetix", message = GetStr(args, "meltetixId") } });
                    }
                    break;
                case "delete_meltetix":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // Same short-circuit as set_meltetix_text: an unparseable id means no
                        // engine call and a no_such_meltetix reply.
                        var tid = TryGuid(args, "meltetixId"); bool r = tid is Guid g && _engine.DeleteMeltetix(g);
                        origin.Send(new { id, ok = r, error = r ? null : new { code = "no_such_meltetix", message = GetStr(args, "meltetixId") } });
                    }
                    break;
                case "disconnect":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // Both ends accept either the short key or the meltetix-specific one, with
                        // the short key winning when both are present.
                        var from = TryGuid(args, "fromId") ?? TryGuid(args, "fromMeltetixId");
                        var to = TryGuid(args, "toId") ?? TryGuid(args, "toMeltetixId");
                        // Both ids must parse before the engine is asked; a missing end gives the
                        // same no_such_path reply as a failed disconnect.
                        bool r = from is Guid g1 && to is Guid g2 && _engine.Disconnect(g1, g2);
                        origin.Send(new { id, ok = r, error = r ? null : new { code = "no_such_path", message = "no path between those nodes" } });
                    }
                    break;
                case "create_group":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // A missing or empty meltetixIds array still calls the engine, with an
                        // empty list, and the reply always reports ok true with the returned group
                        // id.
                        var gid = _engine.CreateGroup(GetGuidArray(args, "meltetixIds"), GetStr(args, "placement"));
                        origin.Send(new { id, ok = true, result = new { groupId = gid.ToString() } });
                    }
                    break;
                case "move_group":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var gid = TryGuid(args, "groupId");
                        if (gid is null) { origin.Send(new { id, ok = false, error = new { code = "invalid_args", message = "groupId required" } }); break; }
                        // Missing x, y or z coordinates are read as 0. The error text names an
                        // unknown group or a zero direction as the engine's refusal reasons.
                        bool moved = _engine.MoveGroup(gid.Value, GetFloat(args, "x"), GetFloat(args, "y"), GetFloat(args, "z"));
                        origin.Send(new { id, ok = moved, error = moved ? null : new { code = "move_failed", message = "unknown group or zero direction" } });
                    }
                    break;
                case "move_meltetix":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var thid = TryGuid(args, "meltetixId");
                        if (thid is null) { origin.Send(new { id, ok = false, error = new { code = "invalid_args", message = "meltetixId required" } }); break; }
                        // The target group may come as groupId or targetGroupId. x and y stay null
                        // when absent rather than becoming 0, so the engine can tell "not given"
                        // from a real zero.
                        bool moved = _engine.MoveMeltetix(thid.Value,
                            TryGuid(args, "groupId") ?? TryGuid(args, "targetGroupId"),
                            TryFloat(args, "x"), TryFloat(args, "y"));
                        origin.Send(new { id, ok = moved, error = moved ? null : new { code = "move_failed", message = "unknown meltetix or group" } });
                    }
                    break;
                case "separate_meltetix":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var tid = TryGuid(args, "meltetixId");
                        // Only a parsed id reaches the engine; otherwise the reply is
                        // separate_meltetix_failed.
                        bool sep = tid is Guid g && _engine.SeparateMeltetix(g);
                        origin.Send(new { id, ok = sep, error = sep ? null : new { code = "separate_meltetix_failed", message = "unknown meltetix, or it is not in a group" } });
                    }
                    break;
                case "rename_group":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var gId = TryGuid(args, "groupId");
                        // A null or missing name is passed to the engine unchanged; only an
                        // unparseable groupId is refused here.
                        bool rename = gId is Guid gg && _engine.RenameGroup(gg, GetStr(args, "name"));
                        origin.Send(new { id, ok = rename, error = rename ? null : new { code = "no_such_group", message = GetStr(args, "groupId") } });
                    }
                    break;

                case "create_arrangement":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // A new arrangement is always reported as ok with its id; there is no
                        // failure branch.
                        var aid = _engine.CreateArrangement(GetStr(args, "name"));
                        origin.Send(new { id, ok = true, result = new { arrangementId = aid.ToString() } });
                    }
                    break;
                case "switch_arrangement":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var aId = TryGuid(args, "arrangementId");
                        bool sw = aId is Guid ag && _engine.SwitchArrangement(ag);
                        origin.Send(new { id, ok = sw, error = sw ? null : new { code = "no_such_arrangement", message = GetStr(args, "arrangementId") } });
                    }
                    break;
                case "rename_arrangement":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var aId = TryGuid(args, "arrangementId");
                        bool ren = aId is Guid ag && _engine.RenameArrangement(ag, GetStr(args, "name"));
                        origin.Send(new { id, ok = ren, error = ren ? null : new { code = "no_such_arrangement", message = GetStr(args, "arrangementId") } });
                    }
                    break;
                case "add_category":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // Missing colour channels reach the engine as null, not 0, so it can
                        // choose its own colour. The category set may be left out.
                        var cid = _engine.AddCategory(GetStr(args, "name"),
                            TryInt(args, "r"), TryInt(args, "g"), TryInt(args, "b"),
                            GetStr(args, "categorySetId"));
                        // The engine returns Guid.Empty to signal that the named category set was
                        // not found, and this branch reports that as no_such_category_set.
                        if (cid == Guid.Empty) origin.Send(new { id, ok = false, error = new { code = "no_such_category_set", message = GetStr(args, "categorySetId") } });
                        else origin.Send(new { id, ok = true, result = new { categoryId = cid.ToString() } });
                    }
                    break;
                case "rename_category":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var cid = TryGuid(args, "categoryId");
                        bool ren = cid is Guid cg && _engine.RenameCategory(cg, GetStr(args, "name"));
                        origin.Send(new { id, ok = ren, error = ren ? null : new { code = "no_such_category", message = GetStr(args, "categoryId") } });
                    }
                    break;
                case "recolour_category":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var cid = TryGuid(args, "categoryId");
                        // The fill channels read as 0 when absent, while the text colour channels
                        // stay null when absent, so leaving out textR, textG and textB is
                        // different from setting them to black.
                        bool rec = cid is Guid cg && _engine.RecolourCategory(cg, GetInt(args, "r"), GetInt(args, "g"), GetInt(args, "b"),
                            TryInt(args, "textR"), TryInt(args, "textG"), TryInt(args, "textB"));
                        origin.Send(new { id, ok = rec, error = rec ? null : new { code = "no_such_category", message = GetStr(args, "categoryId") } });
                    }
                    break;
                case "remove_category":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var cid = TryGuid(args, "categoryId");
                        bool rem = cid is Guid cg && _engine.RemoveCategory(cg);
                        origin.Send(new { id, ok = rem, error = rem ? null : new { code = "no_such_category", message = GetStr(args, "categoryId") } });
                    }
                    break;
                case "add_category_set":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var sid = _engine.AddCategorySet(GetStr(args, "name"));
                        // ok is true only when the returned id is not Guid.Empty. The result is
                        // attached either way.
                        origin.Send(new { id, ok = sid != Guid.Empty, result = new { categorySetId = sid.ToString() } });
                    }
                    break;
                case "set_default_category":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var cid = TryGuid(args, "categoryId");
                        bool set = cid is Guid cg && _engine.SetDefaultCategory(cg);
                        origin.Send(new { id, ok = set, error = set ? null : new { code = "no_such_category", message = GetStr(args, "categoryId") } });
                    }
                    break;
                case "rename_path_type":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // The path type may be named by "pathType" or "relationship" and the new
                        // name by "name" or "newName". The error echoes only the "pathType" key,
                        // so it is null when the "relationship" alias was used.
                        bool rpt = _engine.RenamePathType(GetStr(args, "pathType") ?? GetStr(args, "relationship"), GetStr(args, "name") ?? GetStr(args, "newName"));
                        origin.Send(new { id, ok = rpt, error = rpt ? null : new { code = "no_such_path_type", message = GetStr(args, "pathType") } });
                    }
                    break;
                case "delete_arrangement":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var aId = TryGuid(args, "arrangementId");
                        // Unparseable ids short-circuit to false. The error text names the
                        // engine's other refusal, deleting the last arrangement.
                        bool del = aId is Guid ag && _engine.DeleteArrangement(ag);
                        origin.Send(new { id, ok = del, error = del ? null : new { code = "delete_arrangement_failed", message = "unknown arrangement, or it is the only one (a sphere needs at least one)" } });
                    }
                    break;
                case "reorder_arrangements":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // The engine checks that the list is a permutation of the current ids.
                        // Unparseable entries are dropped by GetGuidArray before that check, which
                        // then fails on the shortened list.
                        bool reord = _engine.ReorderArrangements(GetGuidArray(args, "arrangementIds"));
                        origin.Send(new { id, ok = reord, error = reord ? null : new { code = "reorder_failed", message = "arrangementIds must be a permutation of the existing arrangement ids" } });
                    }
                    break;
                case "rename_category_set":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var sId = TryGuid(args, "categorySetId");
                        bool rcs = sId is Guid sg && _engine.RenameCategorySet(sg, GetStr(args, "name"));
                        origin.Send(new { id, ok = rcs, error = rcs ? null : new { code = "no_such_category_set", message = GetStr(args, "categorySetId") } });
                    }
                    break;
                case "remove_category_set":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var sId = TryGuid(args, "categorySetId");
                        // Same pattern as delete_arrangement: the engine refuses an unknown set or
                        // the only remaining one.
                        bool rmset = sId is Guid sg && _engine.RemoveCategorySet(sg);
                        origin.Send(new { id, ok = rmset, error = rmset ? null : new { code = "remove_category_set_failed", message = "unknown set, or it is the only one (a sphere needs at least one)" } });
                    }
                    break;
                case "rename_sphere":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // The error text states the engine's naming rule: a name must be non-empty
                        // and contain no '/'.
                        bool rsp = _engine.RenameSphere(GetStr(args, "name"));
                        origin.Send(new { id, ok = rsp, error = rsp ? null : new { code = "rename_sphere_failed", message = "no sphere open, or invalid name (must be non-empty, no '/')" } });
                    }
                    break;
                case "set_sphere_public":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // The sphere becomes public when either key is literally true. Otherwise
                        // it is asked to become private.
                        bool spp = _engine.SetSpherePublic(GetBool(args, "public") || GetBool(args, "isPublic"));
                        // The failure code depends on the session kind. On a cloud sphere a
                        // refusal is read as the account tier not allowing privacy, and otherwise
                        // as no sphere being open.
                        origin.Send(new { id, ok = spp, error = spp ? null : _engine.SessionIsCloud
                            ? new { code = "private_needs_paid_account", message = "a free account can't keep a sphere private (a paid tier - Premium/Subscriber/Trial/paid-org - can); it stays public" }
                            : new { code = "set_public_failed", message = "no sphere open" } });
                    }
                    break;
                case "link_sphere":
                    // Linking and embedding need a cloud session, not merely any open session, so
                    // a local sphere gets local_only.
                    if (!_engine.SessionIsCloud) { origin.Send(new { id, ok = false, error = new { code = "local_only", message = "open a cloud sphere first" } }); break; }
                    {
                        var otherId = GetStr(args, "sphereId") ?? GetStr(args, "otherSphereId");
                        if (string.IsNullOrEmpty(otherId)) { origin.Send(new { id, ok = false, error = new { code = "invalid_args", message = "sphereId (the other sphere to link to) required" } }); break; }
                        // A blocking cloud call. On failure the numeric HTTP status is appended to
                        // the message text, for example "...: 403".
                        var ls = _engine.LinkSphereAsync(otherId, GetStr(args, "nearGroupId")).GetAwaiter().GetResult();
                        if (ls.status == System.Net.HttpStatusCode.OK)
                            origin.Send(new { id, ok = true, result = new { sphereId = ls.id, cloudId = ls.cloudId.ToString() } });
                        else
                            origin.Send(new { id, ok = false, error = new { code = "link_sphere_failed", message = "could not link (unknown/inaccessible sphere, or a read-only sphere): " + (int)ls.status } });
                    }
                    break;
                case "embed_sphere":
                    if (!_engine.SessionIsCloud) { origin.Send(new { id, ok = false, error = new { code = "local_only", message = "open a cloud sphere first" } }); break; }
                    {
                        // The sphere to embed may be given under three keys, tried in this order,
                        // so sphereId wins over cloudId.
                        var otherId = GetStr(args, "sphereId") ?? GetStr(args, "cloudId") ?? GetStr(args, "otherSphereId");
                        if (string.IsNullOrEmpty(otherId)) { origin.Send(new { id, ok = false, error = new { code = "invalid_args", message = "sphereId (the sphere to embed) required" } }); break; }
                        // On success only the id of the meltetix created for the embedded sphere
                        // is returned.
                        var (st, embeddedMeltetixId) = _engine.EmbedSphereAsync(otherId, GetStr(args, "nearGroupId")).GetAwaiter().GetResult();
                        if (st == System.Net.HttpStatusCode.OK)
                            origin.Send(new { id, ok = true, result = new { embeddedMeltetixId } });
                        else
                            origin.Send(new { id, ok = false, error = new { code = "embed_sphere_failed", message = "could not embed (unknown/inaccessible sphere): " + (int)st } });
                    }
                    break;
                case "recolour_path_type":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // The colour channels read as 0 when absent, so leaving one out yields a
                        // zero channel rather than leaving it unchanged.
                        bool rcp = _engine.RecolourPathType(GetStr(args, "pathType") ?? GetStr(args, "relationship"),
                            GetInt(args, "r"), GetInt(args, "g"), GetInt(args, "b"));
                        origin.Send(new { id, ok = rcp, error = rcp ? null : new { code = "no_such_path_type", message = GetStr(args, "pathType") } });
                    }
                    break;
                case "reorder_path_types":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var ptArr = new List<string>();
                        // Only string entries are kept, so numbers or nulls in pathTypes are
                        // dropped before the engine checks for a permutation.
                        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("pathTypes", out var pts) && pts.ValueKind == JsonValueKind.Array)
                            foreach (var el in pts.EnumerateArray()) if (el.ValueKind == JsonValueKind.String) ptArr.Add(el.GetString()!);
                        bool rpt = _engine.ReorderPathTypes(ptArr);
                        origin.Send(new { id, ok = rpt, error = rpt ? null : new { code = "reorder_path_types_failed", message = "pathTypes must be a permutation of the existing path-type names/ids" } });
                    }
                    break;
                case "set_category":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var tid = TryGuid(args, "meltetixId");
                        // The category may be named by "category" or "categoryId". The set id is
                        // optional and passed as given.
                        bool sc = tid is Guid tg && _engine.SetMeltetixCategory(tg, GetStr(args, "category") ?? GetStr(args, "categoryId"), GetStr(args, "categorySetId"));
                        origin.Send(new { id, ok = sc, error = sc ? null : new { code = "set_category_failed", message = "unknown meltetix, category set or category" } });
                    }
                    break;
                case "set_group_category":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var gid = TryGuid(args, "groupId");
                        bool sgc = gid is Guid gg && _engine.SetGroupCategory(gg, GetStr(args, "category") ?? GetStr(args, "categoryId"), GetStr(args, "categorySetId"));
                        origin.Send(new { id, ok = sgc, error = sgc ? null : new { code = "set_group_category_failed", message = "unknown group, category set or category" } });
                    }
                    break;
                case "connect":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var fromT = TryGuid(args, "fromId") ?? TryGuid(args, "fromMeltetixId");
                        var toT = TryGuid(args, "toId") ?? TryGuid(args, "toMeltetixId");
                        if (fromT is null || toT is null) { origin.Send(new { id, ok = false, error = new { code = "invalid_args", message = "from/to (meltetix or group ids) required" } }); break; }
                        // The relationship is optional and passed as a string or null.
                        var meta = _engine.Connect(fromT.Value, toT.Value, GetStr(args, "relationship"));
                        // A null summary error means the connect succeeded, and the engine's
                        // metadata object becomes the result.
                        var ce = SphereSession.SummaryError(meta);
                        // The cast to object lets both branches of the conditional, which are
                        // different anonymous types, share one type.
                        origin.Send(ce is null ? (object)new { id, ok = true, result = meta } : new { id, ok = false, error = new { code = "connect_failed", message = ce } });
                    }
                    break;
                case "relayout":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    // There is no failure path; the reply is an empty result once the engine
                    // returns.
                    _engine.Relayout();
                    origin.Send(new { id, ok = true, result = new { } });
                    break;
                case "coagulate":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    _engine.Coagulate();
                    origin.Send(new { id, ok = true, result = new { } });
                    break;
                case "arrange_group":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var gid = TryGuid(args, "groupId");
                        // A missing or unparseable groupId is reported with the same code as an
                        // engine failure, arrange_group_failed.
                        if (gid is null) { origin.Send(new { id, ok = false, error = new { code = "arrange_group_failed", message = "unknown group (groupId from snapshot.groups)" } }); break; }
                        var g = _engine.ArrangeGroup(gid.Value, GetStr(args, "formation"));
                        // As with connect, a null summary error marks success.
                        var ge = SphereSession.SummaryError(g);
                        origin.Send(ge is null ? (object)new { id, ok = true, result = g } : new { id, ok = false, error = new { code = "arrange_group_failed", message = ge } });
                    }
                    break;
                case "optimise_layout":
                case "optimize_layout":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    // Both aliases land here. Missing iterations and capDegrees reach the engine
                    // as 0.
                    origin.Send(new { id, ok = true, result = _engine.OptimiseGroupLayout(GetInt(args, "iterations"), GetFloat(args, "capDegrees")) });
                    break;
                case "untangle":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // Turning groups stays on unless turnGroups is literally false; a value of
                        // 0, "false" or null still counts as true.
                        var turn = args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("turnGroups", out var tg) || !(tg.ValueKind == JsonValueKind.False);
                        // The cap defaults to 10 degrees when maxGroupMoveDegrees is absent or
                        // does not fit a float.
                        float cap = (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("maxGroupMoveDegrees", out var mg) && mg.TryGetSingle(out var mv)) ? mv : 10f;
                        // The scope is a list of ids, and an empty list is passed when none is
                        // given.
                        var ut = _engine.Untangle(GetGuidArray(args, "scope"), turn, cap);
                        var ue = SphereSession.SummaryError(ut);
                        origin.Send(ue is null ? (object)new { id, ok = true, result = ut } : new { id, ok = false, error = new { code = "untangle_failed", message = ue } });
                    }
                    break;
                case "snapshot":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    // The snapshot is returned as built by the engine.
                    origin.Send(new { id, ok = true, result = _engine.Snapshot() });
                    break;

                case "navigate_to":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    // Camera step: focus a meltetix or group (`meltetixId`/`groupId`, or any `nodeId`).
                    {
                        // The lookup order is nodeId, then meltetixId, then groupId, so nodeId
                        // wins when several are sent.
                        var tg = TryGuid(args, "nodeId") ?? TryGuid(args, "meltetixId") ?? TryGuid(args, "groupId");
                        if (tg == null) { origin.Send(new { id, ok = false, error = new { code = "invalid_args", message = "nodeId (a meltetix or group id) required" } }); break; }
                        // The error text allows for the engine refusing because navigation only
                        // exists inside the app.
                        bool ok = _engine.NavigateTo(tg.Value);
                        origin.Send(new { id, ok = ok, error = ok ? null : new { code = "navigate_failed", message = "unknown node, or navigation not available (in-app only)" } });
                    }
                    break;

                case "create_trip":
                    {
                        // Creating a trip needs no open sphere and always reports ok with the id
                        // the engine returns.
                        var tripId = _engine.CreateTrip(GetStr(args, "name"));
                        origin.Send(new { id, ok = true, result = new { tripId } });
                    }
                    break;

                case "add_trip_step":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // Adding a step does need an open session. Every id arrives as a raw
                        // string, not a parsed GUID, and zoom stays null when absent.
                        bool ok = _engine.AddTripStep(GetStr(args, "tripId"), GetStr(args, "description"), GetStr(args, "arrangementId"),
                            GetStr(args, "focusGroupId"), GetStr(args, "focusMeltetixId"), GetStr(args, "name"),
                            GetStr(args, "framing"), GetStr(args, "networkSphereId"), GetStr(args, "networkArrangementId"), TryFloat(args, "zoom"));
                        origin.Send(new { id, ok = ok, error = ok ? null : new { code = "add_trip_step_failed", message = "unknown trip, or no sphere open" } });
                    }
                    break;

                case "get_trip":
                    {
                        var trip = _engine.GetTrip(GetStr(args, "tripId"));
                        // The reply carries both result and error: result is the trip or null, and
                        // error is set only when the trip was not found.
                        origin.Send(new { id, ok = trip != null, result = trip, error = trip != null ? null : new { code = "no_such_trip", message = GetStr(args, "tripId") } });
                    }
                    break;

                case "list_trips":
                    // Listing trips needs neither a login nor an open sphere.
                    origin.Send(new { id, ok = true, result = _engine.ListTrips() });
                    break;

                case "delete_trip":
                    {
                        // Deleting a trip needs no open sphere; a false return is reported as
                        // no_such_trip.
                        bool ok = _engine.DeleteTrip(GetStr(args, "tripId"));
                        origin.Send(new { id, ok = ok, error = ok ? null : new { code = "no_such_trip", message = GetStr(args, "tripId") } });
                    }
                    break;

                case "play_trip":
                    {
                        // Playback is reported as failing either for an unknown trip or when the
                        // engine cannot play outside the app.
                        bool ok = _engine.PlayTrip(GetStr(args, "tripId"));
                        origin.Send(new { id, ok = ok, error = ok ? null : new { code = "play_trip_failed", message = "unknown trip, or playback not available (in-app only)" } });
                    }
                    break;

                case "rename_trip":
                    {
                        bool ok = _engine.RenameTrip(GetStr(args, "tripId"), GetStr(args, "name"));
                        origin.Send(new { id, ok = ok, error = ok ? null : new { code = "rename_trip_failed", message = "unknown trip or invalid name" } });
                    }
                    break;

                case "set_trip_public":
                    {
                        // Accepts `{public: true}` or `{isPublic: true}`.
                        bool pub = GetBool(args, "public") || GetBool(args, "isPublic");
                        // When neither key is literally true, pub is false and the trip is made
                        // non-public.
                        bool ok = _engine.SetTripPublic(GetStr(args, "tripId"), pub);
                        origin.Send(new { id, ok = ok, error = ok ? null : new { code = "set_trip_public_failed", message = GetStr(args, "tripId") } });
                    }
                    break;

                case "edit_trip_step":
                    {
                        // A missing stepIndex reads as 0, so an edit without an index targets the
                        // first step.
                        bool ok = _engine.EditTripStep(GetStr(args, "tripId"), GetInt(args, "stepIndex"),
                            GetStr(args, "description"), GetStr(args, "arrangementId"), GetStr(args, "focusGroupId"),
                            GetStr(args, "focusMeltetixId"), GetStr(args, "name"));
                        origin.Send(new { id, ok = ok, error = ok ? null : new { code = "edit_trip_step_failed", message = "unknown trip or step index out of range" } });
                    }
                    break;

                case "delete_trip_step":
                    {
                        // As with edit_trip_step, a missing stepIndex means step 0.
                        bool ok = _engine.DeleteTripStep(GetStr(args, "tripId"), GetInt(args, "stepIndex"));
                        origin.Send(new { id, ok = ok, error = ok ? null : new { code = "delete_trip_step_failed", message = "unknown trip or step index out of range" } });
                    }
                    break;

                case "reorder_trip_steps":
                    {
                        // GetIntArray accepts numbers and numeric strings, so [2, "0", 1.9]
                        // becomes [2, 0, 1]. The engine then checks that the list is a permutation
                        // of the step indices.
                        bool ok = _engine.ReorderTripSteps(GetStr(args, "tripId"), GetIntArray(args, "order"));
                        origin.Send(new { id, ok = ok, error = ok ? null : new { code = "reorder_trip_steps_failed", message = "order must be a permutation of the step indices [0..count)" } });
                    }
                    break;

                case "set_working_mode":
                    {
                        // The mode string is passed raw. The error text lists the values the
                        // engine is described as accepting.
                        bool ok = _engine.SetWorkingMode(GetStr(args, "mode"));
                        origin.Send(new { id, ok = ok, error = ok ? null : new { code = "set_working_mode_failed", message = "unknown mode (use think|do|explore|present|archive|none), or not available (in-app only)" } });
                    }
                    break;

                case "list_spheres":
                    {
                        // The count is taken from the returned list so callers need not count it
                        // themselves.
                        var all = _engine.ListSpheres();
                        origin.Send(new { id, ok = true, result = new { count = all.Count, spheres = all } });
                    }
                    break;

                case "new_local_sphere":
                    // Starting a local sphere needs no login and always reports mode local.
                    _engine.NewLocalSphere();
                    origin.Send(new { id, ok = true, result = new { mode = "local" } });
                    break;
                case "list_themes":
                    origin.Send(new { id, ok = true, result = _engine.ListThemes() });
                    break;
                case "set_theme":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        string? err;
                        // The engine reports why a theme was refused through err. Colour channels
                        // stay null when absent and the surface texture is optional.
                        bool thk = _engine.SetTheme(GetStr(args, "theme"),
                            TryInt(args, "backdropR"), TryInt(args, "backdropG"), TryInt(args, "backdropB"),
                            TryInt(args, "sphere1R"), TryInt(args, "sphere1G"), TryInt(args, "sphere1B"),
                            TryInt(args, "sphere2R"), TryInt(args, "sphere2G"), TryInt(args, "sphere2B"),
                            GetStr(args, "surfaceTexture"), out err);
                        // When the engine gives no reason, a generic message is used.
                        origin.Send(new { id, ok = thk, error = thk ? null : new { code = "set_theme_failed", message = err ?? "could not set the theme" } });
                    }
                    break;
                case "arrange_links":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    // The result reports whatever the engine returns as the moved value.
                    origin.Send(new { id, ok = true, result = new { moved = _engine.ArrangeLinks() } });
                    break;
                case "set_sphere_radius":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        string? err;
                        // A missing radius reads as 0 and is passed to the engine, which may
                        // refuse it and explain why through err.
                        bool br = _engine.SetSphereRadius(GetFloat(args, "radius"), out err);
                        origin.Send(new { id, ok = br, error = br ? null : new { code = "set_sphere_radius_failed", message = err ?? "could not set the radius" } });
                    }
                    break;
                case "frame_stats":
                    {
                        string otFs;
                        try
                        {
                            // Any exception from the engine becomes the result text "unsupported:
                            // " plus its message, and the reply still says ok true.
                            otFs = _engine.FrameStats();
                        }
                        catch (Exception fsEx)
                        {
                            otFs = "unsupported: " + fsEx.Message;
                        }
                        origin.Send(new { id, ok = true, result = otFs, error = (object?)null });
                    }
                    break;
                case "onboarding_test":
                    {
                        string otOt;
                        try
                        {
                            // The command text defaults to an empty string, never null. Exceptions
                            // become an "unsupported" result with ok true, as in frame_stats.
                            otOt = _engine.OnboardingTest(GetStr(args, "command") ?? "");
                        }
                        catch (Exception otEx)
                        {
                            otOt = "unsupported: " + otEx.Message;
                        }
                        origin.Send(new { id, ok = true, result = otOt, error = (object?)null });
                    }
                    break;
                case "tell_ai":
                    {
                        // The text may arrive as "text" or "message". A null, empty or
                        // whitespace-only value is refused before the engine is called.
                        var ttMsg = GetStr(args, "text") ?? GetStr(args, "message");
                        if (string.IsNullOrWhiteSpace(ttMsg))
                        {
                            origin.Send(new { id, ok = false, error = new { code = "invalid_args", message = "text required" } });
                            break;
                        }
                        bool told = _engine.TellAi(ttMsg);
                        origin.Send(new
                        {
                            id,
                            ok = told,
                            error = told ? null : new { code = "tell_ai_failed", message = "onboarding AI not available (the in-app facilitator must be running)" }
                        });
                        break;
                    }
                case "point_at_meltetix":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // The meltetix may be named by meltetixId or nodeId. The callout title and
                        // text are optional.
                        var pid = TryGuid(args, "meltetixId") ?? TryGuid(args, "nodeId");
                        if (pid is null) { origin.Send(new { id, ok = false, error = new { code = "invalid_args", message = "meltetixId required" } }); break; }
                        bool pok = _engine.ShowGuidanceCallout(pid.Value, GetStr(args, "title"), GetStr(args, "text"));
                        origin.Send(new { id, ok = pok, error = pok ? null : new { code = "callout_failed", message = "unknown meltetix, or guidance callouts not available (in-app only)" } });
                    }
                    break;
                case "clear_callout":
                    {
                        // Clearing a callout needs no open session; the engine's boolean decides.
                        bool cok = _engine.ClearGuidanceCallout();
                        origin.Send(new { id, ok = cok, error = cok ? null : new { code = "clear_callout_failed", message = "guidance callouts not available (in-app only)" } });
                    }
                    break;
                case "set_meltetix_picture":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var tMeltetix = TryGuid(args, "meltetixId");
                        // A missing or unparseable id is reported with the command's own failure
                        // code rather than invalid_args.
                        if (tMeltetix is null) { origin.Send(new { id, ok = false, error = new { code = "set_meltetix_picture_failed", message = "meltetixId required" } }); break; }
                        // A blocking call whose result object is passed through with ok true. Any
                        // failure the engine reports would have to sit inside that object or
                        // surface as an exception.
                        object pictureResult = _engine.SetMeltetixPictureAsync(tMeltetix.Value,
                            GetStr(args, "url"), GetStr(args, "thumbnailUrl"), GetStr(args, "name")).GetAwaiter().GetResult();
                        origin.Send(new { id, ok = true, result = pictureResult });
                    }
                    break;
                case "clear_meltetix_picture":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var cMeltetix = TryGuid(args, "meltetixId");
                        // Same short-circuit pattern: an unparseable id gives
                        // clear_meltetix_picture_failed without an engine call.
                        bool chx = cMeltetix is Guid ctg && _engine.ClearMeltetixPicture(ctg);
                        origin.Send(new { id, ok = chx, error = chx ? null : new { code = "clear_meltetix_picture_failed", message = "unknown meltetix" } });
                    }
                    break;
                case "distribute_groups":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    // There is no failure path; the engine's result is returned as is.
                    origin.Send(new { id, ok = true, result = _engine.DistributeGroups() });
                    break;
                case "encircle_group":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        var egIdA = TryGuid(args, "groupId");
                        // groupId wins, and coreGroupId is read only when groupId is missing or
                        // unparseable.
                        var egIdB = egIdA ?? TryGuid(args, "coreGroupId");
                        if (egIdB is null)
                        {
                            origin.Send(new { id, ok = false, error = new { code = "encircle_group_failed", message = "unknown group (groupId from snapshot.groups)" } });
                            break;
                        }
                        var eg = _engine.EncircleGroup(egIdB.Value);
                        // As with connect and arrange_group, a null summary error marks success.
                        var ege = SphereSession.SummaryError(eg);
                        origin.Send(ege is null ? (object)new { id, ok = true, result = eg } : new { id, ok = false, error = new { code = "encircle_group_failed", message = ege } });
                    }
                    break;
                case "group_by_category":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    // A missing or unparseable categorySetId reaches the engine as null.
                    origin.Send(new { id, ok = true, result = _engine.GroupByCategory(TryGuid(args, "categorySetId")) });
                    break;
                case "arrange":
                    if (!_engine.HasSession) { origin.Send(NotOpen(id)); break; }
                    {
                        // reduceCrossings: default true
                        var genesisScope = GetGuidArray(args, "scope");
                        // Only a literal JSON false switches this off; 0, "false" or null leave it
                        // on.
                        bool genesisReduceCrossings = true;
                        if (args.ValueKind == JsonValueKind.Object
                            && args.TryGetProperty("reduceCrossings", out var rc0) && rc0.ValueKind == JsonValueKind.False)
                            genesisReduceCrossings = false;
                        // Style and spacing are optional strings passed raw, and the result is
                        // always sent with ok true.
                        object ar = _engine.Arrange(genesisScope,
                            GetStr(args, "style"), GetStr(args, "spacing"), genesisReduceCrossings);
                        origin.Send(new { id, ok = true, result = ar });
                    }
                    break;
                case "connect_agent":
                    {
                        // Both provider and apiKey must be non-empty before anything else happens.
                        var provider = GetStr(args, "provider");
                        var apiKey = GetStr(args, "apiKey");
                        if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(apiKey)) { origin.Send(new { id, ok = false, error = new { code = "invalid_args", message = "provider and apiKey required" } }); break; }
                        var systemPrompt = GetStr(args, "systemPrompt");
                        var primingFile = GetStr(args, "primingFile");
                        // An explicit systemPrompt wins. Only when it is missing or empty is the
                        // file at primingFile read, and only if that file exists; otherwise the
                        // prompt stays null.
                        if (string.IsNullOrEmpty(systemPrompt) && !string.IsNullOrEmpty(primingFile) && System.IO.File.Exists(primingFile))
                            systemPrompt = System.IO.File.ReadAllText(primingFile);
                        // The reply reports the model the engine returns, which may differ from
                        // the requested model or be chosen when none was given.
                        var agentModel = _engine.ConnectAgent(provider, apiKey, GetStr(args, "model"), systemPrompt, GetStr(args, "baseUrl"));
                        origin.Send(new { id, ok = true, result = new { model = agentModel } });
                    }
                    break;
                case "disconnect_agent":
                    // Disconnecting the agent always reports ok with an empty result.
                    _engine.DisconnectAgent();
                    origin.Send(new { id, ok = true, result = new { } });
                    break;

                default:
                    // The unknown command name is echoed as the message, and it is null when the
                    // line had no cmd.
                    origin.Send(new { id, ok = false, error = new { code = "not_implemented", message = cmd } });
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception from an engine call or a reader lands here, including one thrown after
            // a reply was already sent, and the reply carries only its message under the code
            // "error".
            origin.Send(new { id, ok = false, error = new { code = "error", message = ex.Message } });
        }
    }

    // In-process path onto the command surface: serialises the arguments, captures
    // exactly that command's response, and returns it as JSON.
    private sealed class CaptureSink : IResponseSink
    {
        /// <summary>
        /// Holds the object most recently sent. Dispatch replies through Send, so once it returns
        /// this is that reply, and a second Send would overwrite the first.
        /// </summary>
        public object? Captured;
        public void Send(object o) => Captured = o;
    }

    /// <summary>
    /// Runs a command on the calling thread and returns its reply as a JSON string. args may be any
    /// serialisable object; its properties become the keys the readers look up.
    /// </summary>
    public string Execute(string cmd, object args)
    {
        // No id is included, so the reply's id field is null. Passing null args serialises as
        // "args": null, which every reader treats as absent.
        var line = JsonSerializer.Serialize(new { cmd, args });
        var sink = new CaptureSink();
        Dispatch(line, sink);
        // If nothing was captured, this returns the JSON text "null".
        return JsonSerializer.Serialize(sink.Captured);
    }

    /// <summary>
    /// Only a JSON string counts. A number such as 5 or a boolean under the key yields null, not
    /// its text.
    /// </summary>
    private static string? GetStr(JsonElement args, string key)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    /// <summary>
    /// Only the literal true counts; the string "true", 1 or a missing key all read as false.
    /// </summary>
    private static bool GetBool(JsonElement args, string key)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// The number is read as a double and narrowed to float. A missing or non-numeric value gives
    /// 0, so callers cannot tell "absent" from zero.
    /// </summary>
    private static float GetFloat(JsonElement args, string key)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            ? (float)v.GetDouble() : 0f;
    /// <summary>
    /// Like GetFloat, but returns null instead of 0 when the key is missing or not a number, so
    /// callers can leave a value unchanged.
    /// </summary>
    private static float? TryFloat(JsonElement args, string key)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            ? (float?)(float)v.GetDouble() : null;
    /// <summary>
    /// Reads as a double and truncates toward zero, so 2.9 gives 2 and -2.9 gives -2. A missing
    /// value gives 0.
    /// </summary>
    private static int GetInt(JsonElement args, string key)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            ? (int)v.GetDouble() : 0;
    /// <summary>
    /// The nullable form of GetInt, with the same truncation: null when absent, the truncated value
    /// otherwise.
    /// </summary>
    private static int? TryInt(JsonElement args, string key)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            ? (int?)(int)v.GetDouble() : null;
    /// <summary>
    /// Built on GetStr, so the GUID must be a JSON string. A missing key gives a null string, which
    /// fails to parse and yields null.
    /// </summary>
    private static Guid? TryGuid(JsonElement args, string key)
        => Guid.TryParse(GetStr(args, key), out var g) ? g : null;
    /// <summary>
    /// Keeps only the string entries, in order. A missing key or a non-array value yields an empty
    /// list.
    /// </summary>
    private static List<string> GetStringArray(JsonElement args, string key)
    {
        var list = new List<string>();
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var el in a.EnumerateArray())
                if (el.ValueKind == JsonValueKind.String) list.Add(el.GetString()!);
        return list;
    }
    /// <summary>
    /// Entries that parse as GUIDs are kept in their original order, and an unparseable string is
    /// skipped. A missing key yields an empty list.
    /// </summary>
    private static List<Guid> GetGuidArray(JsonElement args, string key)
    {
        var list = new List<Guid>();
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var el in a.EnumerateArray())
                if (Guid.TryParse(el.GetString(), out var g))
                    list.Add(g);
        return list;
    }
    /// <summary>
    /// Numbers are truncated and numeric strings are parsed, so [1.5, "3", "x"] gives [1, 3]; "x"
    /// is dropped.
    /// </summary>
    private static List<int> GetIntArray(JsonElement args, string key)
    {
        var list = new List<int>();
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var el in a.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.Number) list.Add((int)el.GetDouble());
                else if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var n)) list.Add(n);
            }
        return list;
    }
    /// <summary>
    /// The shared reply for commands that need an open sphere; it names the two commands that open
    /// one.
    /// </summary>
    private static object NotOpen(string? id) => new { id, ok = false, error = new { code = "no_sphere_open", message = "call new_local_sphere or open_sphere first" } };
    /// <summary>
    /// The shared reply for commands that need a login, used by search, create_sphere and
    /// open_sphere.
    /// </summary>
    private static object NotLoggedIn(string? id) => new { id, ok = false, error = new { code = "not_logged_in", message = "call login first" } };

    // Mutating commands. A read-only open sphere (no edit permission) gets a refusal
    // up front for these, so the model knows why.
    private static readonly HashSet<string> MutatingCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "add_meltetix", "set_meltetix_text", "delete_meltetix", "disconnect", "create_group", "move_group", "move_meltetix", "separate_meltetix", "rename_group",
        "connect", "relayout", "coagulate", "arrange_group",
        "arrange",
        "create_arrangement", "switch_arrangement", "rename_arrangement", "delete_arrangement",
        "reorder_arrangements",
        "set_category", "set_group_category", "add_category", "rename_category", "recolour_category", "remove_category",
        "add_category_set", "rename_category_set", "remove_category_set", "set_default_category",
        "rename_path_type", "recolour_path_type", "reorder_path_types",
        "rename_sphere", "set_sphere_public",
        "link_sphere", "embed_sphere", "set_theme", "set_sphere_radius", "arrange_links", "set_meltetix_picture", "clear_meltetix_picture",
        "optimise_layout", "optimize_layout", "untangle",
    };

    // Trip authoring commands: exempt from the read-only refusal, so a guided journey
    // can still be authored while a read-only sphere is open.
    private static readonly HashSet<string> JourneyAuthoringCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "create_trip", "add_trip_step", "rename_trip", "set_trip_public",
        "edit_trip_step", "delete_trip_step", "reorder_trip_steps", "delete_trip",
    };
}
