using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Garvivo.Headless;

/// <summary>The same high-level operations BOTH the MCP host and the built-in agent run against, over
/// the open sphere on this host. Keeping the ops here coupled to <see cref="Gateway"/> + the
/// domain model (never UI widgets) means an in-process agent drives exactly the same
/// engine as external MCP clients, and an agent edit to the open sphere refreshes the UI because
/// <see cref="Gateway"/> raises <see cref="SphereChanged"/>. Login/session/agent management are
/// included so the built-in agent can run against a cloud sphere and call an LLM, exactly like a
/// connected MCP client does.</summary>
public interface IAgentEngine
{
    /// <summary>The open sphere changed (after a successful save-after-a-change) — so a UI host can
    /// refresh. Forwarded from <see cref="Gateway.SphereChanged"/>. Unused by the headless host.</summary>
    event Action<object> SphereChanged;

    // --- state -------------------------------------------------------------
    Action<string> Log { get; }
    /// <summary>
    /// These state flags are read-only on this interface. Nothing here sets them directly, so
    /// callers read them and do not assign them.
    /// </summary>
    bool IsUserInteracting { get; }
    bool IsGuidanceGateActive { get; }
    bool IsLoggedIn { get; }
    bool HasSession { get; }
    bool SessionIsCloud { get; }
    /// <summary>
    /// A string, the same kind of id that CreateSphereAsync and OpenSphereAsync return. It is not
    /// the long cloud id.
    /// </summary>
    string CurrentSphereId { get; }
    /// <summary>Whether the currently open sphere was LOADED read-only (someone else's public sphere) — an
    /// agent should do the reading for the user but tell them they can't save it. Source: uni-lattice account-model.md.</summary>
    bool CurrentSphereReadOnly { get; }
    /// <summary>
    /// The result is the HTTP status rather than a bool, so a caller branches on the exact status
    /// code to tell one failure from another.
    /// </summary>
    Task<HttpStatusCode> LoginAsync(string email, string password);
    Task<HttpStatusCode> RegisterAsync(string email, string password);

    // --- sphere API --------------------------------------------------------
    List<string> ListSpheres();
    /// <summary>Search what the logged-in user can access — their own, shared with them, and public —
    /// by a query over sphere names and meltetix text. <paramref name="scope"/>: mine | public | all.
    /// So an agent can find relevant insight (e.g. on 'programming') before building, then open it.</summary>
    Task<object> SearchSpheresAsync(string query, string scope, int limit);
    /// <summary>
    /// Returns both a string id and a long cloud id, the same tuple shape as LinkSphereAsync. Check
    /// the status before trusting either id.
    /// </summary>
    Task<(HttpStatusCode status, string id, long cloudId)> CreateSphereAsync(string name, bool isPublic);
    /// <summary>Open a sphere for editing: a local id, or a cloud sphere (and other non-local spheres
    /// are refused so an agent edit can't accidentally overwrite one). A cloud sphere takes the
    /// sphere-id route of <see cref="SphereRepository"/> — not the local store.</summary>
    Task<(HttpStatusCode status, string id)> OpenSphereAsync(string sphereIdOrCloud);
    /// <summary>
    /// Like login and open, the result is an HTTP status, so a failed save shows up in the code,
    /// not in a bool.
    /// </summary>
    Task<HttpStatusCode> SaveAsync();
    /// <summary>
    /// The bool result is the only outcome this member reports.
    /// </summary>
    bool HostSession();
    /// <summary>
    /// Returns nothing, so a caller reads CurrentSphereId or HasSession afterwards to see the new
    /// state.
    /// </summary>
    void NewLocalSphere();

    // --- the ops -----------------------------------------------------------
    Guid AddMeltetix(string text, Guid? groupId = null, Guid? nearMeltetixId = null, Guid? nearGroupId = null, string link = null, bool markAi = false, string placement = null);
    /// <summary>
    /// These single-item edits report through a bool. The caller checks it to know whether the edit
    /// took effect.
    /// </summary>
    bool SetMeltetixText(Guid meltetixId, string text);
    bool DeleteMeltetix(Guid meltetixId);
    /// <summary>
    /// Takes the same from/to pair as Connect. Pass the ids in the same order used when connecting.
    /// </summary>
    bool Disconnect(Guid from, Guid to);
    /// <summary>
    /// Returns the new group's id. The placement default of null matches AddMeltetix.
    /// </summary>
    Guid CreateGroup(IEnumerable<Guid> meltetixIds, string placement = null);
    /// <summary>
    /// The position is given as separate floats, not a vector type, so each axis is passed
    /// explicitly.
    /// </summary>
    bool MoveGroup(Guid groupId, float x, float y, float z);
    /// <summary>
    /// Unlike Disconnect's bool, this returns an object, and the relationship is a free string
    /// rather than a typed id.
    /// </summary>
    object Connect(Guid from, Guid to, string relationship);
    /// <summary>
    /// Leaving categorySet null falls back to the default set, as AddCategory documents for the
    /// same parameter.
    /// </summary>
    bool SetMeltetixCategory(Guid meltetixId, string categoryRef, string categorySet = null);
    bool SetGroupCategory(Guid groupId, string categoryRef, string categorySet = null);
    /// <summary>
    /// These whole-sphere layout passes return nothing. Read Snapshot afterwards to see their
    /// effect.
    /// </summary>
    void Relayout();
    void Coagulate();
    /// <summary>
    /// The formation is named by string, and the result is an object report rather than a bool.
    /// </summary>
    object ArrangeGroup(Guid groupId, string formation);
    /// <summary>Post Affine v2b: the smart tidy — calls Untangler.Arrange(scope), which detects each
    /// connected cluster's shape (chain/star/tree/cycle) and places its groups to reduce path crossings
    /// while keeping related groups together. Returns the per-cluster formation + crossing-score report.</summary>
    object Arrange(List<Guid> scope, string style, string spacing, bool reduceCrossings);
    /// <summary>Post Affine v2b — Pass 1: translate+rotate each connected cluster's child groups whole,
    /// rigidly, about their anchor so each path's groups sit at a similar angle as the path's angular
    /// extent allows. No gap metric, no per-meltetix edits. `turnGroups` (default true) also rotates each
    /// group's thorts around its own centre toward a facing target, cosine-weighted.</summary>
    object Untangle(List<Guid> scope, bool turnGroups, float maxGroupMoveDegrees);
    // --- Post Affine v4: separate from group-relative placement ---
    /// <summary>Spread the unconnected groups over the uncovered band above the busiest connected
    /// rail, one thread apart, each group's thorts packed into its share of that band (outward-only).</summary>
    object DistributeGroups();
    /// <summary>Cluster groups by angle. side = above | below; spreadDegrees = diameter of the
    /// target arc (cap 100 deg); scope = explicit group ids (omitted = unconnected groups).</summary>
    object GatherGroups(List<Guid> scope, string side, float? spreadDegrees);
    /// <summary>One coherent, group-centred cluster — the busiest CONNECTED core (groups with the most
    /// paths among themselves, i.e. the most tangled) at normal size with its boundary and child paths
    /// visible, the edges between its groups coincident. The unconnected remainder runs past the cluster
    /// so the group reads as one selectable, moveable unit while the rest is in context.</summary>
    object EncircleGroup(Guid coreGroupId);
    /// <summary>On demand: regroup every meltetix by a category SET — one group per category, with the
    /// category colours + per-group category set and a visible group set already on screen. Replaces
    /// the sphere's existing groups, so an agent can categorise without a group round-trip and see the
    /// colour-by-category layout. <paramref name="categorySetId"/> selects the set (null = default).</summary>
    object GroupByCategory(Guid? categorySetId);
    /// <summary>
    /// Snapshot is a read, so it must not be called between BeginEditBatch and EndEditBatch. Per
    /// those docs, a batch containing a read is refused.
    /// </summary>
    object Snapshot();
    /// <summary>
    /// Nullable. Null means no group was found for that meltetix id, so callers must handle it
    /// before using the id.
    /// </summary>
    Guid? GroupOfMeltetix(Guid meltetixId);
    /// <summary>
    /// capDegrees is in degrees, the same unit as GatherGroups' spreadDegrees and Untangle's
    /// maxGroupMoveDegrees.
    /// </summary>
    object OptimiseGroupLayout(int iterations, float capDegrees);
    bool PumpCheck();
    /// <summary>Detach one meltetix from its group into its own standalone group in place (always its own
    /// group? + uniform dimension — never a dimension of its own; inherit the source group's scale).</summary>
    bool SeparateMeltetix(Guid meltetixId);
    /// <summary>Search the web for IMAGES via the sphere server's /api/search/pictures (Brave,
    /// triggered by the agent). Returns ranked picture hits
    /// { title, url, thumbnailUrl, sourceUrl, width, height }.</summary>
    Task<object> SearchPicturesAsync(string query, int limit);
    /// <summary>Attach a picture + optional name to a meltetix — thementhorts.md "Picture,
    /// picture size, nameable(?), dynamic context menu". The picture is a reference URL (thumbnailUrl drives
    /// the thumbnail-per-fullsize toggle); picSizeMode is auto → the aspect-safe default applies.</summary>
    Task<object> SetMeltetixPictureAsync(Guid meltetixId, string url, string thumbnailUrl, string name);
    /// <summary>Clear a meltetix's picture + name back to none.</summary>
    bool ClearMeltetixPicture(Guid meltetixId);
    /// <summary>On-demand (the meltetix-link contextual menu, discussion-decided): pack the open sphere's
    /// inter-group LINKS into the gather zone now (Untangler.TidyLinks) — bands + +Y-rail orbit + resize,
    /// capped, during a gesture or at rest. Arrange still triggers this automatically; this lets the
    /// contextual menu invoke it on demand. Returns the link count it arranged (0 if none / ≥ the safety cap).</summary>
    int ArrangeLinks();
    /// <summary>Delete a sphere from disk entirely (not just close it).</summary>
    bool DeleteSphere(string cloudOrLocalId);
    /// <summary>Re-theme the open sphere — set the backdrop/sphere1/sphere2 colours.</summary>
    bool SetSphereTheme(int backdropR, int backdropG, int backdropB, int sphere1R, int sphere1G, int sphere1B, int sphere2R, int sphere2G, int sphere2B);
    /// <summary>Apply a NAMED theme to the open sphere — themeName selects the palette;
    /// if it's "custom" the optional r/g/b channels override. surfaceTexture overrides the sphere surface
    /// texture for this sphere ONLY when not null — an empty string clears the override back to the theme
    /// default. error receives a falsy-path message.</summary>
    bool SetTheme(string themeName, int? backdropR, int? backdropG, int? backdropB, int? sphere1R, int? sphere1G, int? sphere1B, int? sphere2R, int? sphere2G, int? sphere2B, string surfaceTexture, out string error);
    /// <summary>List the available named themes.</summary>
    object ListThemes();
    /// <summary>Set the open sphere's size — radius in world units. error receives the clamped-range message on refusal.</summary>
    bool SetSphereRadius(float radius, out string error);
    /// <summary>Rename a group.</summary>
    bool RenameGroup(Guid groupId, string name);
    /// <summary>Create a new arrangement.</summary>
    Guid CreateArrangement(string name);
    /// <summary>Switch the open sphere to another arrangement by id.</summary>
    bool SwitchArrangement(Guid arrangementId);
    /// <summary>Rename an arrangement.</summary>
    bool RenameArrangement(Guid arrangementId, string name);
    /// <summary>Move a meltetix to a group (or place anywhere with x/y when targetGroupId is null).</summary>
    bool MoveMeltetix(Guid meltetixId, Guid? targetGroupId, float? x, float? y);
    /// <summary>Add a category to a set (categorySet null = the default palette).</summary>
    Guid AddCategory(string name, int? r, int? g, int? b, string categorySet = null);
    /// <summary>Rename a category.</summary>
    bool RenameCategory(Guid catId, string name);
    /// <summary>Recolour a category (background + text colour).</summary>
    bool RecolourCategory(Guid catId, int r, int g, int b, int? textR = null, int? textG = null, int? textB = null);
    /// <summary>Remove a category from its sphere.</summary>
    bool RemoveCategory(Guid catId);
    /// <summary>Add a new (empty) category set.</summary>
    Guid AddCategorySet(string name);
    /// <summary>Set the sphere's default category set.</summary>
    bool SetDefaultCategory(Guid catId);
    /// <summary>Rename a path-type — type given by name or id.</summary>
    bool RenamePathType(string nameOrId, string newName);
    /// <summary>Recolour a path-type.</summary>
    bool RecolourPathType(string nameOrId, int r, int g, int b);
    /// <summary>Reorder path-types (creation order).</summary>
    bool ReorderPathTypes(List<string> namesOrIds);
    /// <summary>Delete an arrangement from the open sphere.</summary>
    bool DeleteArrangement(Guid arrangementId);
    /// <summary>Reorder the open sphere's arrangements.</summary>
    bool ReorderArrangements(List<Guid> newOrder);
    /// <summary>Rename a category set.</summary>
    bool RenameCategorySet(Guid setId, string name);
    /// <summary>Delete an unreferenced category set.</summary>
    bool RemoveCategorySet(Guid setId);
    /// <summary>Rename the open sphere.</summary>
    bool RenameSphere(string name);
    /// <summary>Flip the open sphere's public flag ("Transfer ownership" off → isPublic false).</summary>
    bool SetSpherePublic(bool isPublic);

    // --- sphere composition — link / embed / agent ------------------------------------------
    /// <summary>Link the open sphere to ANOTHER editable sphere on the account (baseHub §3a): both become
    /// neighbours of each other (two-way, each one's own file) and a LinkMeltetix is anchored into
    /// <paramref name="nearGroupId"/> (or wherever the local model puts it). Only works on LOCAL spheres.</summary>
    Task<(HttpStatusCode status, string id, long cloudId)> LinkSphereAsync(string otherSphereIdOrCloud, string nearGroupId = null);
    /// <summary>Embed ANOTHER sphere into the open one as a one-way neighbourhood (baseHub §3b): the host
    /// sees the embedded sphere rendered as its fixed virtual tree; the embedded sphere is untouched.
    /// Unlike <see cref="LinkSphereAsync"/> this works with a NON-editable (e.g. public) sphere too.</summary>
    Task<(HttpStatusCode status, string id)> EmbedSphereAsync(string otherSphereIdOrCloud, string nearGroupId = null);
    /// <summary>Connect a coding agent (uni-lattice self-improvement breakthrough 2026-05-17): stores the key + provider
    /// + optional model/system prompt as the in-progress agent config so the NEXT started
    /// conversation honours it, AND live-switches an already-running one too so the key takes
    /// effect mid-conversation without a restart. Keys never leave the user's PC.</summary>
    string ConnectAgent(string provider, string apiKey, string model = null, string systemPrompt = null, string baseUrl = null);
    /// <summary>Disconnect the coding agent — clears the stored key + removes the live client so
    /// input reverts to plain text (search-only).</summary>
    void DisconnectAgent();

    // --- journeys ---------------------------------------
    /// <summary>Create an empty journey in the open sphere and activate it + enter Present mode.
    /// Errors if the active sphere is read-only (e.g. someone else's public sphere). Returns the
    /// new journey id.</summary>
    string CreateTrip(string name);
    /// <summary>Append a journey step: free-text narration + an arrangement + optional path focus.
    /// Errors if the active sphere is read-only, or no journey is open in Present mode.</summary>
    bool AddTripStep(string tripId, string description, string arrangementId, string focusGroupId, string focusMeltetixId, string name, string framing, string networkSphereId = null, string networkArrangementId = null, float? zoom = null);
    /// <summary>List journeys in the open sphere with a step count + the sphere they belong to.</summary>
    object ListTrips();
    /// <summary>Fetch one journey's full content — every step's description, arrangement, and focus —
    /// by id. So an agent can READ a journey (not just create/play it) and link others to a specific
    /// one for context.</summary>
    object GetTrip(string tripId);
    /// <summary>Delete a journey (and its steps) from the open sphere.</summary>
    bool DeleteTrip(string tripId);
    /// <summary>Activate a journey and enter Present mode.</summary>
    bool PlayTrip(string tripId);
    /// <summary>Rename a journey in place.</summary>
    bool RenameTrip(string tripId, string name);

    // --- public flag + step editing ---------------------
    /// <summary>Set the public flag on a journey. Public journeys are visible to anyone
    /// with read access on the parent sphere (uni-cloud share model).</summary>
    bool SetTripPublic(string tripId, bool isPublic);
    /// <summary>Edit a journey step in place — name, description, arrangement, or focus. The only
    /// focus is a Meltetix now (groups de-focused); legacy FocusBoundaryId is ignored.</summary>
    bool EditTripStep(string tripId, int stepIndex, string description, string arrangementId, string focusGroupId, string focusMeltetixId, string name);
    /// <summary>Delete a journey step by index (0-based).</summary>
    bool DeleteTripStep(string tripId, int stepIndex);
    /// <summary>Reorder a journey's steps. newOrder is a permutation of the current indices.</summary>
    bool ReorderTripSteps(string tripId, List<int> newOrder);

    /// <summary>Camera-navigate to a node by id (meltetix or group) with a smooth animated
    /// move.</summary>
    bool NavigateTo(Guid nodeId);

    /// <summary>Switch between Create and Present modes.</summary>
    bool SetWorkingMode(string mode);

    // --- guidance blocks (Present-mode gate-decision callouts) ------------------------------
    /// <summary>Inject a guidance-block callout to draw the user's eye to a Meltetix or path. Renders as
    /// a floating amber bar in Present mode anchored to the Meltetix or path midpoint with the title
    /// above the body. Clears back to the standard hover-callout reverie after 18 seconds.</summary>
    bool ShowGuidanceCallout(Guid meltetixId, string title, string body);

    /// <summary>Force-clear any active guidance callout + the user gate. Used by the agent to move
    /// on, or by an automated test to reset state.</summary>
    bool ClearGuidanceCallout();

    /// <summary>Inject a key-choice callout: the body PLUS a row of clickable option buttons. A click
    /// sends the option text to the agent as the user's reply (ChooseOption). The agent uses this to
    /// present a fork cleanly instead of a scrolling wall of text. 2026-05-24 org onboarding state machine.</summary>
    bool ShowCustomCallout(Guid meltetixId, Guid groupId, string title, string body, string[] options);

    /// <summary>Set what the in-app agent is ALLOWED to do: "guidance" (notice + flag only — no edit
    /// tools), "assist" (co-design — the user holds the pen), or "build" (draft openly; the user reviews
    /// the draft before any save). Non-delegable: an agent cannot self-escalate;
    /// the next chat turn is built from the new posture. Unknown values normalise to "guidance".
    /// </summary>
    void SetAiPosture(string mode);
    /// <summary>
    /// Reads back the posture that SetAiPosture set. Unknown values are normalised to "guidance",
    /// so this may differ from the string that was passed.
    /// </summary>
    string AiPosture { get; }
    /// <summary>
    /// These posture flags have no setter on this interface. Only AiPosture has a matching setter,
    /// SetAiPosture.
    /// </summary>
    bool SocraticEnabled { get; }
    bool NoticeOnly { get; }
    bool TeachOnly { get; }
    bool AnswersOnlyWhenAsked { get; }

    /// <summary>Start an atomic edit batch (2026-05-25) — the agent's tool sequence lands as ONE undoable
    /// step instead of many nested ones. ONLY wrap an ALL-WRITE run (no snapshot inside); a batch with a
    /// read is refused (see Gateway.BeginEditBatch). Pair with <see cref="EndEditBatch"/>.</summary>
    void BeginEditBatch();
    /// <summary>Commit the current edit batch as one undo frame (no-op if nothing was edited). See Gateway.EndEditBatch.</summary>
    void EndEditBatch();
    /// <summary>The agent's chat-sphere action (in-process, keeping the rest of the agent a drop-in):
    /// - empty + a VALID link joined → start guided onboarding; - a phrase matching one of the six fork
    /// options → apply it; - otherwise → SMALL-TALK replies in place without advancing.</summary>
    bool SendChatMessage(string text);

    // --- onboarding script harness (headless only — returns clean JSON result/error lines) -----
    /// <summary>Run a single onboarding-chat command (send_chat_message / choose_option /
    /// choose_path / choose_dimension / refuse_dimension / find_examples / send_build_file)
    /// programmatically against the open sphere and return a single JSON envelope:
    /// <c>{"status":"ok", "data":{"stage":..., "reply":..., "next_nudge":...}}</c> on success or
    /// <c>{"status":"error","error":"…"}</c> on failure. Used by scripts/onboarding_test.sh in CI to
    /// drive a full onboarding run with no human at the UI.</summary>
    string OnboardingTest(string command);

    /// <summary>Drive the in-app agent a sentence without the user typing it — e.g.
    /// "pretend to be a new user". Returns false on 1.9.**, which hasn't absorbed the second AI yet.</summary>
    bool TellAi(string text);

    /// <summary>Ask the agent to present a gate checkpoint on a path or meltetix, narrating exactly the
    /// stored question. Returns false on hosts without the agent or with an empty gate id.</summary>
    bool PresentGate(string gateId, Guid? fromId = null, Guid? toId = null);

    /// <summary>Snapshot of the interruption gate — active ids, spoken budget, and user-context state.</summary>
    object GuidanceState();

    /// <summary>Snapshot of user context used by AI gating.</summary>
    object UserContext();

    // --- frame stats (F3 overlay) -----------------------------------
    /// <summary>Tally this frame's draw work for the F3 overlay — the per-sphere draws batch-merge at
    /// present (today's SetVertexBuffer+DrawPrimitives), while the flat/disc-per-instance draws issue
    /// one DrawUserIndexedPrimitives per element and are what actually load the GPU. GPU ms is an ESTIMATE
    /// (no profiling API), the workload indicators are the authoritative budget signal.</summary>
    string FrameStats();

    /// <summary>
    /// Write-only here. There is no getter for the thinking state on this interface.
    /// </summary>
    void SetAiThinking(bool thinking);
}
