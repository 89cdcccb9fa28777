/*
 * Turns a model reply into a JSON list of actions and applies each one through the _engine calls
 * inside one edit batch. It returns a TurnOutcome that records what was said, done or refused, or
 * that the reply could not be parsed. Before the loop it snapshots the engine's posture,
 * read-only, guidance-gate, notice-only and teach-only flags, and each action passes these gates
 * in a fixed order before a large switch dispatches its op. Actions can name things created
 * earlier in the same reply by a model-chosen "ref", which the resolve helper maps to real ids
 * through per-call dictionaries. Deleting and rewriting are limited to content the agent created
 * (_own, _ownTrips) unless the posture is autonomous. After the batch closes it adds a callout and
 * a fallback chat message when a new arrangement was switched to, and it logs timing and any claim
 * of work that no op backs up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Garvivo.Concepts;

namespace Garvivo.Headless;

public sealed partial class AgentController : IDisposable
{
    /// <summary>Applies the model's action list to the sphere through the engine seam, honouring the
    /// posture, read-only, notice/teach-only and onboarding gates, and reports what was done.</summary>
    private TurnOutcome ExecuteActions(string reply, bool userSpokeThisTurn, bool insightAsked = false)
    {
        // The outcome is returned on every path, so the caller can tell an unparseable reply
        // (Unparsed set) from one whose actions were all skipped (empty lists).
        var outcome = new TurnOutcome();
        JsonElement actions;
        // Two shapes are accepted: a bare JSON array of actions, or an object with an "actions"
        // array. Anything else ends the turn with Unparsed set and no engine calls.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(ExtractJson(reply));
            JsonElement root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array)
            {
                // Clone is needed because the JsonDocument is disposed when the using block ends;
                // without it, enumerating actions later would read from a released document and
                // throw.
                actions = root.Clone();
            }
            else if (root.TryGetProperty("actions", out var actionsEl) && actionsEl.ValueKind == JsonValueKind.Array)
            {
                actions = actionsEl.Clone();
            }
            else
            {
                _log("agent: reply had no actions array; ignoring. raw=" + Trunc(reply, 200));
                outcome.Unparsed = true;
                return outcome;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from ExtractJson and from JsonDocument.Parse both land here, so malformed
            // input never reaches the action loop.
            _log("agent: could not parse reply JSON (" + ex.Message + "); raw=" + Trunc(reply, 200));
            outcome.Unparsed = true;
            return outcome;
        }

        // Each engine flag is read inside its own try/catch and falls back to false when the read
        // throws, so a failing property leaves that gate off rather than aborting the turn.
        bool adviseOnly;
        try { adviseOnly = string.Equals(_engine.AiPosture, "advise-only", StringComparison.OrdinalIgnoreCase); }
        catch { adviseOnly = false; }
        if (adviseOnly)
        {
            _log("agent: advise-only posture — suppressing ALL sphere edits this turn (callouts/chat only)");
        }

        bool readOnly;
        try { readOnly = _engine.CurrentSphereReadOnly; }
        catch { readOnly = false; }
        if (readOnly)
        {
            _log("agent: READ-ONLY sphere — suppressing ALL sphere edits this turn (no edit permission)");
        }

        bool onboarding;
        try { onboarding = _engine.IsGuidanceGateActive; }
        catch { onboarding = false; }

        // During onboarding at most two path operations may succeed per reply: connect,
        // name_connection, or add_meltetix's connectTo. Outside onboarding the counter still
        // advances but never blocks.
        const int onboardingPathCap = 2;
        int pathOpsThisTurn = 0;
        // These maps live only for this call. A "ref" named in one action can be used by later
        // actions in the same reply, but not in a later turn.
        var refMap = new Dictionary<string, Guid>();
        var groupRefMap = new Dictionary<string, Guid>();
        // Lookup order is refMap, then groupRefMap, then parsing the text as a Guid; null, empty
        // or unmatched non-Guid text yields null. A name present in both maps resolves to the
        // refMap entry. Example: after add_meltetix with "ref":"a", resolve("a") returns that
        // meltetix's id, while resolve("not-a-guid") returns null.
        Func<string?, Guid?> resolve = s =>
        {
            if (string.IsNullOrEmpty(s)) return null;
            if (refMap.TryGetValue(s, out var meltetixId)) return meltetixId;
            if (groupRefMap.TryGetValue(s, out var groupId)) return groupId;
            return Guid.TryParse(s, out var parsed) ? parsed : null;
        };

        // categoryRefMap holds only refs from add_category in this reply. categoryOf swaps such a
        // ref for the new category's Guid text and otherwise passes the "category" or "categoryId"
        // value through unchanged, so the engine may get a name, an id or null.
        var categoryRefMap = new Dictionary<string, Guid>();
        Func<JsonElement, string?> categoryOf = a =>
        {
            string? category = Str(a, "category") ?? Str(a, "categoryId");
            return category != null && categoryRefMap.TryGetValue(category, out var id) ? id.ToString() : category;
        };
        Func<JsonElement, string?> categorySetOf = a => Str(a, "categorySet") ?? Str(a, "categorySetId");

        // allowPath both checks and consumes budget: it increments pathOpsThisTurn only when it
        // returns true. Example during onboarding: the first two calls return true (counter 1,
        // then 2), and the third returns false and logs.
        Func<bool> allowPath = () =>
        {
            if (onboarding && pathOpsThisTurn >= onboardingPathCap)
            {
                _log("agent: onboarding — path cap (" + onboardingPathCap + ") reached; skipping further connections this turn");
                return false;
            }
            pathOpsThisTurn++;
            return true;
        };

        // Entries that do not resolve are dropped silently, so the result can be shorter than the
        // input. A non-array element yields an empty list, which callers turn into a null scope or
        // a skipped call.
        List<Guid> ResolveAll(JsonElement list)
        {
            var ids = new List<Guid>();
            if (list.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement el in list.EnumerateArray())
                {
                    Guid? id = resolve(el.GetString());
                    if (id.HasValue) ids.Add(id.Value);
                }
            }
            return ids;
        }

        // This is read from the engine each time it is called rather than snapshotted like
        // adviseOnly; a throwing read counts as not autonomous.
        bool AutonomousPosture()
        {
            try { return string.Equals(_engine.AiPosture, "autonomous", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // Times the whole edit burst for the perf log after the batch. opCount counts every action
        // seen, including skipped ones; mutatingOps counts only sphere-mutating ops that passed
        // all gates.
        Stopwatch sw = Stopwatch.StartNew();
        int opCount = 0;
        int mutatingOps = 0;

        bool noticeOnly;
        try { noticeOnly = _engine.NoticeOnly; }
        catch { noticeOnly = false; }
        bool teachOnly;
        try { teachOnly = _engine.TeachOnly; }
        catch { teachOnly = false; }

        // inNewArrangement is true only between a create_arrangement that switched to its new
        // arrangement and any later switch_arrangement; it lets arrangement-scoped layout ops
        // through on unprompted turns. newArrangementShown stays true once set and drives the
        // closing callout and chat fallback. lastSaid holds the text of the most recent say
        // action.
        bool inNewArrangement = false;
        bool newArrangementShown = false;
        string? lastSaid = null;
        bool batchOpen = false;
        // If BeginEditBatch throws, batchOpen stays false. The actions still run, but the finally
        // block skips EndEditBatch, so begin and end calls stay paired.
        try
        {
            _engine.BeginEditBatch();
            batchOpen = true;
        }
        catch (Exception ex)
        {
            _log("agent: begin-batch failed (" + ex.Message + ")");
        }

        try
        {
            // Each action has its own try/catch, so one malformed action or engine exception is
            // logged and the loop moves on. The outer try/finally only guarantees that the batch
            // is closed.
            foreach (JsonElement action in actions.EnumerateArray())
            {
                try
                {
                    // A missing "op" leaves op null. It still counts in opCount and, if no gate
                    // stops it, falls to the default case as an unknown op.
                    string? op = action.TryGetProperty("op", out var opEl) ? opEl.GetString() : null;
                    opCount++;
                    // Gate order matters. Advise-only blocks every sphere-mutating op; read-only
                    // blocks the same ops except journey-authoring ones; notice/teach-only then
                    // filters; last, changes on unprompted turns are blocked. An op stopped by an
                    // earlier gate never reaches the later ones or the switch.
                    if (adviseOnly && IsSphereMutatingOp(op))
                    {
                        _log("agent: advise-only — skipped '" + op + "'");
                        continue;
                    }

                    // Journey-authoring ops stay allowed on a read-only sphere, but not under
                    // advise-only, which is checked first.
                    if (readOnly && IsSphereMutatingOp(op) && !IsJourneyAuthoringOp(op))
                    {
                        _log("agent: read-only sphere — blocked '" + op + "'");
                        continue;
                    }

                    // The two callout ops always pass this gate. Otherwise, in teach-only a say
                    // survives only when the user spoke this turn; in notice-only an additive op
                    // survives when the user spoke and either an insight was asked for or
                    // teach-only is off. Example with both flags on, userSpokeThisTurn true and an
                    // op IsAdditiveOp accepts: insightAsked false gives noticeAdd false and the op
                    // is blocked; insightAsked true lets it through.
                    if ((noticeOnly || teachOnly) && op != "custom_callout" && op != "clear_callout")
                    {
                        bool teachSay = teachOnly && userSpokeThisTurn && op == "say";
                        bool noticeAdd = noticeOnly && userSpokeThisTurn && (insightAsked || !teachOnly) && IsAdditiveOp(op);
                        if (!teachSay && !noticeAdd)
                        {
                            _log("agent: " + (teachOnly ? "teach" : "notice") + "-only (Assist off) - blocked '" + op + "'");
                            continue;
                        }
                    }

                    // Layout ops scoped to an arrangement the agent just created and switched to
                    // are exempt from the unprompted-turn block; any other sphere-changing op
                    // needs the user to have spoken this turn.
                    bool layoutInOwnArrangement = inNewArrangement && IsArrangementScopedLayoutOp(op);
                    if (IsSphereChangingOp(op) && !userSpokeThisTurn && !layoutInOwnArrangement)
                    {
                        _log("agent: '" + op + "' changes existing content on an UNPROMPTED turn — blocked, must be PROPOSED");
                        continue;
                    }

                    // Counted after all gates, so mutatingOps reflects ops that reached the
                    // switch. The end-of-turn ClaimsCompletedWork check uses it being zero.
                    if (IsSphereMutatingOp(op))
                    {
                        mutatingOps++;
                        _log("agent op: " + op);
                    }

                    switch (op)
                    {
                        case "add_meltetix":
                        {
                            string? text = Str(action, "text");
                            // When the "groupId" or "groupRef" text resolves to nothing, it is
                            // treated as a fresh group ref, and the engine call gets a null group.
                            string? groupRef = Str(action, "groupId") ?? Str(action, "groupRef");
                            Guid? groupId = resolve(groupRef);
                            bool newGroupRef = !string.IsNullOrEmpty(groupRef) && !groupId.HasValue;
                            Guid id = _engine.AddMeltetix(text, groupId, resolve(Str(action, "nearMeltetixId")),
                                resolve(Str(action, "nearGroupId")), Str(action, "link") ?? Str(action, "url"), true, null);
                            // _own marks the id as agent-created; this later lets delete_meltetix
                            // and set_meltetix_text act on it without the autonomous posture.
                            // _seenText records the text the agent gave it.
                            _own.Add(id.ToString());
                            _seenText[id.ToString()] = text ?? "";
                            // Binds a new group ref to whichever group the engine placed the
                            // meltetix in, so later adds naming the same ref join it. Example: the
                            // first add with "groupRef":"g1" resolves to null, GroupOfMeltetix
                            // then gives group G, and g1 maps to G; a second add with
                            // "groupRef":"g1" now resolves to G.
                            if (newGroupRef)
                            {
                                Guid? createdGroup = _engine.GroupOfMeltetix(id);
                                if (createdGroup.HasValue)
                                {
                                    groupRefMap[groupRef!] = createdGroup.Value;
                                }
                            }

                            string? meltetixRef = Str(action, "ref");
                            if (!string.IsNullOrEmpty(meltetixRef))
                            {
                                refMap[meltetixRef] = id;
                            }

                            // connectTo is resolved before allowPath is called, so an unresolvable
                            // target does not use up onboarding path budget.
                            Guid? connectTo = resolve(Str(action, "connectTo"));
                            if (connectTo.HasValue && allowPath())
                            {
                                _engine.Connect(id, connectTo.Value, Str(action, "relationship"));
                            }
                            break;
                        }
                        case "coagulate":
                            _engine.Coagulate();
                            break;
                        case "connect":
                        {
                            Guid? from = resolve(Str(action, "from"));
                            Guid? to = resolve(Str(action, "to"));
                            // Because of short-circuit order, allowPath runs only once both ends
                            // have resolved, so failed lookups never spend a path slot.
                            if (!from.HasValue || !to.HasValue || !allowPath()) break;
                            // OpError turns the engine's result into an error string or null. A
                            // refusal is logged and added to outcome.Refused, so the caller can
                            // see the connection was not made.
                            string? error = OpError(_engine.Connect(from.Value, to.Value, Str(action, "relationship")));
                            if (error != null)
                            {
                                _log("agent: connect REFUSED (" + error + ") — any claim of having connected them is false");
                                outcome.Refused.Add("connect — " + error);
                            }
                            break;
                        }
                        case "arrange":
                        {
                            // An empty or fully unresolved scope is passed to the engine as null
                            // rather than as an empty list.
                            List<Guid> scope = action.TryGetProperty("scope", out var scopeEl) ? ResolveAll(scopeEl) : new List<Guid>();
                            // When ArrangedGroupCount reports zero groups moved, only a log line
                            // is written; the op is still recorded in Did afterwards.
                            if (ArrangedGroupCount(_engine.Arrange(scope.Count > 0 ? scope : null, Str(action, "style"), Str(action, "spacing"), true)) == 0)
                            {
                                _log("agent: arrange moved NO groups (nothing is path-connected in scope) - any claim of having rearranged the sphere is false");
                            }
                            break;
                        }
                        case "disconnect":
                        {
                            Guid? from = resolve(Str(action, "from"));
                            Guid? to = resolve(Str(action, "to"));
                            if (from.HasValue && to.HasValue)
                            {
                                _engine.Disconnect(from.Value, to.Value);
                            }
                            break;
                        }
                        // Three op names share one handler. The new name comes from "name", then
                        // "text", and defaults to an empty string.
                        case "name_group":
                        case "rename_group":
                        case "set_group_name":
                        {
                            Guid? groupId = resolve(Str(action, "groupId") ?? Str(action, "groupRef"));
                            if (groupId.HasValue)
                            {
                                _engine.RenameGroup(groupId.Value, Str(action, "name") ?? Str(action, "text") ?? "");
                            }
                            break;
                        }
                        case "move_meltetix":
                        {
                            Guid? meltetixId = resolve(Str(action, "meltetixId"));
                            if (meltetixId.HasValue)
                            {
                                // x and y stay nullable and are passed through as given, unlike
                                // move_group, which fills missing coordinates with 0.
                                _engine.MoveMeltetix(meltetixId.Value, resolve(Str(action, "groupId") ?? Str(action, "targetGroupId")),
                                    TryFloat(action, "x"), TryFloat(action, "y"));
                            }
                            break;
                        }
                        case "move_group":
                        {
                            Guid? groupId = resolve(Str(action, "groupId") ?? Str(action, "groupRef"));
                            if (groupId.HasValue)
                            {
                                // Missing coordinates default to 0; for example, an action with
                                // only "x":5 moves the group to (5, 0, 0).
                                _engine.MoveGroup(groupId.Value, TryFloat(action, "x").GetValueOrDefault(),
                                    TryFloat(action, "y").GetValueOrDefault(), TryFloat(action, "z").GetValueOrDefault());
                            }
                            break;
                        }
                        case "name_connection":
                        case "set_connection_name":
                        {
                            Guid? from = resolve(Str(action, "from"));
                            Guid? to = resolve(Str(action, "to"));
                            string? name = Str(action, "name") ?? Str(action, "relationship") ?? Str(action, "text");
                            // Names a connection through Connect, so it needs a nonblank name.
                            // Like connect, it consumes a path slot only after both ends resolve.
                            if (from.HasValue && to.HasValue && !string.IsNullOrWhiteSpace(name) && allowPath())
                            {
                                _engine.Connect(from.Value, to.Value, name);
                            }
                            break;
                        }
                        case "set_group_color":
                        case "set_group_colour":
                        case "set_group_category":
                        {
                            Guid? groupId = resolve(Str(action, "groupId") ?? Str(action, "groupRef"));
                            // The category is computed before the groupId check and passed even
                            // when null, so the engine receives null when neither "category" nor
                            // "categoryId" is present.
                            string? category = categoryOf(action);
                            if (groupId.HasValue)
                            {
                                _engine.SetGroupCategory(groupId.Value, category, categorySetOf(action));
                            }
                            break;
                        }
                        case "rename_category":
                        {
                            // Category refs from add_category resolve here because add_category
                            // stores them in refMap as well as in categoryRefMap.
                            Guid? categoryId = resolve(Str(action, "categoryId") ?? Str(action, "category"));
                            if (categoryId.HasValue)
                            {
                                _engine.RenameCategory(categoryId.Value, Str(action, "name") ?? Str(action, "text") ?? "");
                            }
                            break;
                        }
                        case "need_capability":
                        case "load_capability":
                        {
                            // The pack name is trimmed and matched case-insensitively against
                            // CapabilityModules; a null name matches nothing and is logged as
                            // unknown.
                            string? cap = (Str(action, "name") ?? Str(action, "capability"))?.Trim();
                            CapabilityModule? module = CapabilityModules.FirstOrDefault(m => string.Equals(m.Name, cap, StringComparison.OrdinalIgnoreCase));
                            if (module == null)
                            {
                                _log("agent: need_capability — unknown pack '" + cap + "'");
                                break;
                            }

                            // _activeModules.Add returning false means the pack was already
                            // active, so NeedCapability is set only when a pack is newly loaded by
                            // this reply.
                            if (!_activeModules.Add(module.Name))
                            {
                                _log("agent: need_capability — '" + module.Name + "' already loaded; ignoring");
                                break;
                            }

                            _log("agent: capability pack '" + module.Name + "' loaded (model request)");
                            if (module.Name == "features")
                            {
                                NoteAiAssist(new[] { "features-pack", "model" });
                            }
                            outcome.NeedCapability = true;
                            break;
                        }
                        case "rename_path_type":
                        {
                            // The old path-type name falls back through "pathType", "relationship"
                            // and "from", and the new one through "name", "newName" and "to". Both
                            // must be nonblank.
                            string? from = Str(action, "pathType") ?? Str(action, "relationship") ?? Str(action, "from");
                            string? to = Str(action, "name") ?? Str(action, "newName") ?? Str(action, "to");
                            if (!string.IsNullOrWhiteSpace(from) && !string.IsNullOrWhiteSpace(to))
                            {
                                _engine.RenamePathType(from, to);
                            }
                            break;
                        }
                        case "recolor_category":
                        case "recolour_category":
                        {
                            Guid? categoryId = resolve(Str(action, "categoryId") ?? Str(action, "category"));
                            // Applied only when TryColour extracts all three components from the
                            // action; otherwise nothing changes.
                            if (categoryId.HasValue && TryColour(action, out int r, out int gr, out int b))
                            {
                                _engine.RecolourCategory(categoryId.Value, r, gr, b, null, null, null);
                            }
                            break;
                        }
                        case "set_working_mode":
                        {
                            string? mode = Str(action, "mode") ?? Str(action, "workingMode");
                            if (string.IsNullOrEmpty(mode)) break;
                            // Exceptions from SetWorkingMode are caught here as well as by the
                            // per-action catch, so they are logged with this op's own message. A
                            // false return means the engine did not recognise the mode name.
                            try
                            {
                                if (!_engine.SetWorkingMode(mode))
                                {
                                    _log("agent: set_working_mode did not recognise '" + mode + "'");
                                }
                            }
                            catch (Exception ex)
                            {
                                _log("agent: set_working_mode unsupported here (" + ex.Message + ")");
                            }
                            break;
                        }
                        case "recolour_path_type":
                        case "recolor_path_type":
                        {
                            string? pathType = Str(action, "pathType") ?? Str(action, "relationship");
                            if (!string.IsNullOrWhiteSpace(pathType) && TryColour(action, out int r, out int gr, out int b))
                            {
                                _engine.RecolourPathType(pathType, r, gr, b);
                            }
                            break;
                        }
                        case "create_arrangement":
                        {
                            Guid arrangementId = _engine.CreateArrangement(Str(action, "name"));
                            string? arrangementRef = Str(action, "ref");
                            // The ref is stored only for a non-empty id. An engine that returns
                            // Guid.Empty leaves the ref unresolvable, and no switch happens.
                            if (!string.IsNullOrEmpty(arrangementRef) && arrangementId != Guid.Empty)
                            {
                                refMap[arrangementRef] = arrangementId;
                            }

                            // Only a literal JSON false for "switchTo" keeps the current
                            // arrangement; a missing key, true, or the string "false" all switch
                            // to the new one.
                            bool stayPut = action.TryGetProperty("switchTo", out var switchTo) && switchTo.ValueKind == JsonValueKind.False;
                            if (!stayPut && arrangementId != Guid.Empty)
                            {
                                _engine.SwitchArrangement(arrangementId);
                                inNewArrangement = true;
                                newArrangementShown = true;
                            }
                            break;
                        }
                        case "switch_arrangement":
                        {
                            Guid? arrangementId = resolve(Str(action, "arrangementId") ?? Str(action, "arrangement") ?? Str(action, "id"));
                            if (arrangementId.HasValue)
                            {
                                // Any explicit switch, even back into the just-created
                                // arrangement, clears inNewArrangement, so later
                                // arrangement-scoped layout ops on an unprompted turn are blocked
                                // again. newArrangementShown is left set.
                                _engine.SwitchArrangement(arrangementId.Value);
                                inNewArrangement = false;
                            }
                            break;
                        }
                        case "rename_arrangement":
                        {
                            Guid? arrangementId = resolve(Str(action, "arrangementId") ?? Str(action, "arrangement") ?? Str(action, "id"));
                            string? name = Str(action, "name") ?? Str(action, "newName");
                            if (arrangementId.HasValue && !string.IsNullOrWhiteSpace(name))
                            {
                                _engine.RenameArrangement(arrangementId.Value, name);
                            }
                            break;
                        }
                        case "delete_arrangement":
                        {
                            Guid? arrangementId = resolve(Str(action, "arrangementId") ?? Str(action, "arrangement") ?? Str(action, "id"));
                            if (arrangementId.HasValue)
                            {
                                _engine.DeleteArrangement(arrangementId.Value);
                            }
                            break;
                        }
                        case "reorder_arrangements":
                        {
                            var order = new List<Guid>();
                            // Because of ||, "arrangementIds" is read only when "newOrder" is
                            // absent. Ids that do not resolve are dropped, so the list passed on
                            // may be shorter than the one given, and an empty result skips the
                            // call.
                            if (action.TryGetProperty("newOrder", out var orderEl) || action.TryGetProperty("arrangementIds", out orderEl))
                            {
                                order = ResolveAll(orderEl);
                            }

                            if (order.Count > 0)
                            {
                                _engine.ReorderArrangements(order);
                            }
                            break;
                        }
                        case "distribute_groups":
                            _engine.DistributeGroups();
                            break;
                        case "group_by_category":
                            _engine.GroupByCategory(resolve(Str(action, "categorySetId") ?? Str(action, "categorySet")));
                            break;
                        case "create_group":
                        {
                            List<Guid> meltetixIds = action.TryGetProperty("meltetixIds", out var idsEl) ? ResolveAll(idsEl) : new List<Guid>();
                            // The group is created only when at least one listed id resolves.
                            if (meltetixIds.Count <= 0) break;
                            Guid groupId = _engine.CreateGroup(meltetixIds, null);
                            string? groupRef = Str(action, "ref");
                            if (!string.IsNullOrEmpty(groupRef))
                            {
                                // Group refs go into groupRefMap, which resolve checks after
                                // refMap.
                                groupRefMap[groupRef] = groupId;
                            }
                            break;
                        }
                        case "present_gate":
                        {
                            string? gateId = Str(action, "gateId") ?? Str(action, "id");
                            Guid? from = resolve(Str(action, "fromMeltetixId") ?? Str(action, "fromGroupId") ?? Str(action, "fromId"));
                            Guid? to = resolve(Str(action, "toMeltetixId") ?? Str(action, "toGroupId") ?? Str(action, "toId"));
                            try
                            {
                                // A missing gate id is passed as an empty string; from and to may
                                // be null.
                                _engine.PresentGate(gateId ?? "", from, to);
                            }
                            catch (Exception ex)
                            {
                                _log("agent: present_gate failed (" + ex.Message + ")");
                            }
                            break;
                        }
                        case "set_category":
                        {
                            Guid? meltetixId = resolve(Str(action, "meltetixId"));
                            string? category = categoryOf(action);
                            // Unlike set_group_category, this requires a non-empty category before
                            // calling the engine.
                            if (meltetixId.HasValue && !string.IsNullOrEmpty(category))
                            {
                                _engine.SetMeltetixCategory(meltetixId.Value, category, categorySetOf(action));
                            }
                            break;
                        }
                        case "add_category":
                        {
                            string name = Str(action, "name") ?? "";
                            // The colour components stay null unless TryColour succeeds, so a
                            // category without a colour passes three nulls.
                            int? red = null, green = null, blue = null;
                            if (TryColour(action, out int r, out int gr, out int b))
                            {
                                red = r;
                                green = gr;
                                blue = b;
                            }

                            Guid categoryId = _engine.AddCategory(name, red, green, blue, categorySetOf(action));
                            string? categoryRef = Str(action, "ref");
                            if (!string.IsNullOrEmpty(categoryRef) && categoryId != Guid.Empty)
                            {
                                // The ref is stored in both maps. refMap lets resolve find the
                                // category in rename_category and recolor_category; categoryRefMap
                                // lets categoryOf translate it for set_category and
                                // set_group_category.
                                refMap[categoryRef] = categoryId;
                                categoryRefMap[categoryRef] = categoryId;
                            }
                            break;
                        }
                        case "delete_meltetix":
                        case "remove_meltetix":
                        {
                            // Accepts "meltetixId", "id" or "ref". Because resolve checks refMap,
                            // a ref from an add earlier in this reply works.
                            Guid? meltetixId = resolve(Str(action, "meltetixId") ?? Str(action, "id") ?? Str(action, "ref"));
                            if (!meltetixId.HasValue) break;
                            // Deletion is allowed when the posture is autonomous or the meltetix
                            // is in _own; otherwise it is refused with a log. Example: in a
                            // non-autonomous posture, deleting a user-created meltetix is refused,
                            // while deleting one added earlier in this same reply goes ahead.
                            bool autonomous = AutonomousPosture();
                            bool own = _own.Contains(meltetixId.Value.ToString());
                            if (!autonomous && !own)
                            {
                                _log("agent: ask-first — REFUSED to delete the user's meltetix " + meltetixId.Value + " (their content / placeholder)");
                                break;
                            }
                            _engine.DeleteMeltetix(meltetixId.Value);
                            break;
                        }
                        case "set_meltetix_text":
                        {
                            Guid? meltetixId = resolve(Str(action, "meltetixId"));
                            if (!meltetixId.HasValue) break;
                            bool autonomous = AutonomousPosture();
                            bool own = _own.Contains(meltetixId.Value.ToString());
                            if (!autonomous && !own)
                            {
                                _log("agent: ask-first — REFUSED to rewrite the user's meltetix " + meltetixId.Value + " (no permission to edit their content)");
                                break;
                            }

                            // The engine gets the raw "text" value, possibly null, while _seenText
                            // stores "" for null.
                            _engine.SetMeltetixText(meltetixId.Value, Str(action, "text"));
                            // _seenText is updated under the _gate lock and only after
                            // SetMeltetixText returns, so a throwing engine call leaves the
                            // recorded text unchanged.
                            lock (_gate)
                            {
                                _seenText[meltetixId.Value.ToString()] = Str(action, "text") ?? "";
                            }
                            break;
                        }
                        case "set_ai_posture":
                        {
                            string? posture = Str(action, "mode") ?? Str(action, "posture");
                            if (string.IsNullOrWhiteSpace(posture)) break;
                            // Any casing of "autonomous", after trimming, is refused, so this op
                            // cannot switch on the posture that the delete and rewrite checks look
                            // for. Other values are trimmed and passed to the engine.
                            if (string.Equals(posture.Trim(), "autonomous", StringComparison.OrdinalIgnoreCase))
                            {
                                _log("agent: set_ai_posture 'autonomous' REFUSED — the AI cannot widen its own permissions");
                                break;
                            }

                            _log("agent set_ai_posture: " + posture);
                            try
                            {
                                _engine.SetAiPosture(posture.Trim());
                            }
                            catch (Exception ex)
                            {
                                _log("agent: set_ai_posture failed (" + ex.Message + ")");
                            }
                            break;
                        }
                        case "encircle_group":
                        {
                            // "coreGroupId" is accepted as an extra key besides "groupId" and
                            // "groupRef".
                            Guid? groupId = resolve(Str(action, "groupId") ?? Str(action, "coreGroupId") ?? Str(action, "groupRef"));
                            if (groupId.HasValue)
                            {
                                _engine.EncircleGroup(groupId.Value);
                            }
                            break;
                        }
                        case "custom_callout":
                        {
                            string? text = Str(action, "text") ?? Str(action, "body");
                            string title = Str(action, "title") ?? "";
                            Guid? meltetixId = resolve(Str(action, "meltetixId"));
                            Guid? groupId = resolve(Str(action, "groupId") ?? Str(action, "groupRef"));
                            // observed is built from the "thorts" array: string entries that
                            // resolve to a non-empty Guid are kept, and all other entries are
                            // skipped.
                            string? observed = null;
                            if (action.TryGetProperty("thorts", out var thortsEl) && thortsEl.ValueKind == JsonValueKind.Array)
                            {
                                var observedIds = new List<string>();
                                foreach (JsonElement el in thortsEl.EnumerateArray())
                                {
                                    if (el.ValueKind == JsonValueKind.String)
                                    {
                                        Guid? id = resolve(el.GetString());
                                        if (id.HasValue && id.Value != Guid.Empty)
                                        {
                                            observedIds.Add(id.Value.ToString());
                                        }
                                    }
                                }

                                // Two or more ids become one entry: a U+001E character followed by
                                // the ids joined with commas. A single id is dropped with a log,
                                // and none leaves observed null. Example: refs resolving to A and
                                // B give U+001E followed by "A,B".
                                if (observedIds.Count >= 2)
                                {
                                    observed = "\u001E" + string.Join(",", observedIds);
                                }
                                else if (observedIds.Count == 1)
                                {
                                    _log("agent custom_callout: 'thorts' named only 1 thing — highlight dropped (an observation needs 2+)");
                                }
                            }

                            // Each option becomes either a plain label or a label carrying a teach
                            // gate. The gated form is four fields separated by U+001F: label,
                            // gate, from id and to id, with empty fields for missing ids.
                            string[]? options = null;
                            if (action.TryGetProperty("options", out var optionsEl) && optionsEl.ValueKind == JsonValueKind.Array)
                            {
                                var optionList = new List<string>();
                                foreach (JsonElement opt in optionsEl.EnumerateArray())
                                {
                                    if (opt.ValueKind == JsonValueKind.String)
                                    {
                                        string? label = opt.GetString();
                                        if (!string.IsNullOrWhiteSpace(label))
                                        {
                                            // For plain string options the gate can only be
                                            // inferred from the label, so the from and to fields
                                            // are always empty: label, U+001F, gate, U+001F,
                                            // U+001F.
                                            string? gate = InferTeachGate(label);
                                            if (gate != null)
                                            {
                                                _log("agent custom_callout: inferred teach gate '" + gate + "' for option '" + Trunc(label, 60) + "' (model omitted teach)");
                                                optionList.Add(label + "\u001F" + gate + "\u001F\u001F");
                                            }
                                            else
                                            {
                                                optionList.Add(label);
                                            }
                                        }
                                    }
                                    else if (opt.ValueKind == JsonValueKind.Object)
                                    {
                                        string? label = Str(opt, "label") ?? Str(opt, "text");
                                        if (!string.IsNullOrWhiteSpace(label))
                                        {
                                            // Teach fields are read from a nested "teach" object
                                            // when present, otherwise from the option object
                                            // itself.
                                            JsonElement teach = opt;
                                            if (opt.TryGetProperty("teach", out var teachEl) && teachEl.ValueKind == JsonValueKind.Object)
                                            {
                                                teach = teachEl;
                                            }

                                            // Gate id keys are tried in the order "gateId", "id",
                                            // "setId". A blank result falls back to InferTeachGate
                                            // on the label.
                                            string? gate = Str(teach, "gateId") ?? Str(teach, "id") ?? Str(teach, "setId");
                                            if (string.IsNullOrWhiteSpace(gate))
                                            {
                                                gate = InferTeachGate(label);
                                                if (gate != null)
                                                {
                                                    _log("agent custom_callout: inferred teach gate '" + gate + "' for option '" + Trunc(label, 60) + "' (model omitted teach)");
                                                }
                                            }

                                            if (!string.IsNullOrWhiteSpace(gate))
                                            {
                                                Guid? from = resolve(Str(teach, "fromMeltetixId") ?? Str(teach, "fromGroupId") ?? Str(teach, "fromId"));
                                                Guid? to = resolve(Str(teach, "toMeltetixId") ?? Str(teach, "toGroupId") ?? Str(teach, "toId"));
                                                // from and to resolve like other ids, and a null id
                                                // becomes an empty field in the concatenation.
                                                // Example: {"label":"Show
                                                // me","teach":{"gateId":"g","fromId":"r1"}} with r1
                                                // a ref gives "Show me", U+001F, "g", U+001F, r1's
                                                // Guid, U+001F, and an empty last field.
                                                optionList.Add(label + "\u001F" + gate.Trim() + "\u001F" + from?.ToString() + "\u001F" + to?.ToString());
                                            }
                                            else
                                            {
                                                optionList.Add(label);
                                            }
                                        }
                                    }
                                }

                                // An array holding only blank or unusable options leaves options
                                // null rather than an empty array.
                                if (optionList.Count > 0)
                                {
                                    options = optionList.ToArray();
                                }
                            }

                            // The observation check runs first, so a callout that both observes
                            // and asks a question gets the single AddInsightOption rather than
                            // Yes/No. The Yes/No pair is added only when the text contains a
                            // question mark and no options survived.
                            if (observed != null && (options == null || options.Length == 0))
                            {
                                options = new[] { AddInsightOption };
                                _log("agent custom_callout: observation - offered 'Add insight to sphere' (no yes/no)");
                            }
                            else if ((options == null || options.Length == 0) && !string.IsNullOrWhiteSpace(text) && text.Contains("?"))
                            {
                                options = new[] { "Yes", "No thanks" };
                                _log("agent custom_callout: question with no options — auto-attached Yes/No buttons");
                            }

                            // Blank text ends the op here without showing a callout, even though
                            // options may have been built; the op is still recorded in Did
                            // afterwards.
                            if (string.IsNullOrWhiteSpace(text)) break;
                            // observed.Split(',').Length equals the number of observed ids because
                            // the ids are comma-joined.
                            _log("agent custom_callout: " + Trunc(text, 200)
                                + (meltetixId.HasValue ? " @meltetix" : groupId.HasValue ? " @group" : " (centred)")
                                + (observed == null ? "" : " observing " + observed.Split(',').Length + " thoughts")
                                + (options != null ? " [" + string.Join("/", options) + "]" : ""));

                            // Payload order is options first, then the observed entry, then the UI
                            // target entry, then the feature entry. Each later part is appended
                            // only when present.
                            string[]? payload = observed == null
                                ? options
                                : (options ?? Array.Empty<string>()).Concat(new[] { observed }).ToArray();
                            string? uiTarget = (Str(action, "uiTarget") ?? Str(action, "ui"))?.Trim();
                            if (!string.IsNullOrEmpty(uiTarget))
                            {
                                // UiTargetMarker is prepended to the trimmed target, and
                                // NoteAiAssist is told about the pointing.
                                payload = (payload ?? Array.Empty<string>()).Concat(new[] { UiTargetMarker + uiTarget }).ToArray();
                                NoteAiAssist(new[] { "ai-point", uiTarget });
                            }

                            FeatureRegistry.Feature? feature = FeatureRegistry.Find(Str(action, "feature")?.Trim());
                            if (feature != null)
                            {
                                // The feature entry gets a trailing "!" when the user spoke this
                                // turn.
                                payload = (payload ?? Array.Empty<string>())
                                    .Concat(new[] { FeatureMarker + feature.Id + (userSpokeThisTurn ? "!" : "") }).ToArray();
                            }

                            try
                            {
                                // Missing anchors are passed as Guid.Empty; with neither set, the
                                // log above calls the callout centred.
                                _engine.ShowCustomCallout(meltetixId ?? Guid.Empty, groupId ?? Guid.Empty, title, text, payload);
                            }
                            catch (Exception ex)
                            {
                                _log("agent: custom_callout failed (" + ex.Message + ")");
                            }
                            break;
                        }
                        case "create_journey":
                        case "create_trip":
                        {
                            string? name = Str(action, "name") ?? Str(action, "title");
                            string? tripId;
                            try
                            {
                                // A throwing CreateTrip or an empty returned id stops the op
                                // before any step is added.
                                tripId = _engine.CreateTrip(name);
                            }
                            catch (Exception ex)
                            {
                                _log("agent: create_journey failed (" + ex.Message + ")");
                                break;
                            }

                            if (string.IsNullOrEmpty(tripId))
                            {
                                _log("agent: create_journey — engine returned no id");
                                break;
                            }

                            // _ownTrips records the new journey, so delete_journey may later
                            // remove it without the autonomous posture.
                            _ownTrips.Add(tripId);
                            int stepsAdded = 0;
                            int stepsFailed = 0;
                            if (action.TryGetProperty("steps", out var stepsEl) && stepsEl.ValueKind == JsonValueKind.Array)
                            {
                                foreach (JsonElement step in stepsEl.EnumerateArray())
                                {
                                    // Each step goes through AddJourneyStep with the same resolve,
                                    // so steps can focus on things created earlier in this reply.
                                    // Failures are counted rather than aborting the remaining
                                    // steps.
                                    if (AddJourneyStep(tripId, step, resolve))
                                    {
                                        stepsAdded++;
                                    }
                                    else
                                    {
                                        stepsFailed++;
                                    }
                                }
                            }

                            _log("agent create_journey: '" + (name ?? "Journey") + "' id=" + tripId + " steps=" + stepsAdded
                                + (stepsFailed > 0 ? " (" + stepsFailed + " step(s) FAILED)" : ""));
                            break;
                        }
                        case "add_journey_step":
                        case "add_trip_step":
                        {
                            string? tripId = Str(action, "tripId") ?? Str(action, "journeyId") ?? Str(action, "id");
                            if (string.IsNullOrEmpty(tripId))
                            {
                                _log("agent: add_journey_step — no tripId");
                                break;
                            }

                            // Here the whole action object is the step, so its step fields sit
                            // beside tripId rather than inside a "steps" array.
                            if (!AddJourneyStep(tripId, action, resolve))
                            {
                                _log("agent: add_journey_step failed (unknown journey, or bad focus target)");
                            }
                            break;
                        }
                        case "rename_journey":
                        case "rename_trip":
                        {
                            string? tripId = Str(action, "tripId") ?? Str(action, "journeyId") ?? Str(action, "id");
                            // tripId may be null here. The engine's false return, whatever the
                            // cause, is logged as an unknown journey.
                            if (!_engine.RenameTrip(tripId, Str(action, "name") ?? Str(action, "title")))
                            {
                                _log("agent: rename_journey failed (unknown journey '" + tripId + "')");
                            }
                            break;
                        }
                        case "edit_journey_step":
                        case "edit_trip_step":
                        {
                            string? tripId = Str(action, "tripId") ?? Str(action, "journeyId") ?? Str(action, "id");
                            // "stepIndex" takes precedence over "index", and the value must be one
                            // TryInt accepts.
                            int? stepIndex = TryInt(action, "stepIndex") ?? TryInt(action, "index");
                            if (string.IsNullOrEmpty(tripId) || !stepIndex.HasValue)
                            {
                                _log("agent: edit_journey_step — need tripId + stepIndex");
                                break;
                            }

                            Guid? focusGroup = resolve(Str(action, "groupId") ?? Str(action, "focusGroupId"));
                            Guid? focusMeltetix = resolve(Str(action, "meltetixId") ?? Str(action, "focusMeltetixId"));
                            // The focus group and meltetix ids go through resolve and are passed
                            // as text, while "arrangementId" is passed as given without resolving.
                            if (!_engine.EditTripStep(tripId, stepIndex.Value, Str(action, "description") ?? Str(action, "text"),
                                    Str(action, "arrangementId"), focusGroup?.ToString(), focusMeltetix?.ToString(),
                                    Str(action, "name") ?? Str(action, "title")))
                            {
                                _log("agent: edit_journey_step failed (unknown journey or step " + stepIndex.Value + ")");
                            }
                            break;
                        }
                        case "delete_journey_step":
                        case "delete_trip_step":
                        {
                            string? tripId = Str(action, "tripId") ?? Str(action, "journeyId") ?? Str(action, "id");
                            int? stepIndex = TryInt(action, "stepIndex") ?? TryInt(action, "index");
                            if (string.IsNullOrEmpty(tripId) || !stepIndex.HasValue)
                            {
                                _log("agent: delete_journey_step — need tripId + stepIndex");
                                break;
                            }

                            if (!_engine.DeleteTripStep(tripId, stepIndex.Value))
                            {
                                _log("agent: delete_journey_step failed (unknown journey or step " + stepIndex.Value + ")");
                            }
                            break;
                        }
                        case "reorder_trip_steps":
                        case "reorder_journey_steps":
                        {
                            string? tripId = Str(action, "tripId") ?? Str(action, "journeyId") ?? Str(action, "id");
                            var newOrder = new List<int>();
                            if (action.TryGetProperty("newOrder", out var orderEl) && orderEl.ValueKind == JsonValueKind.Array)
                            {
                                foreach (JsonElement el in orderEl.EnumerateArray())
                                {
                                    // Only JSON numbers that fit in an Int32 are kept and other
                                    // entries are dropped, so a partly bad list becomes a shorter
                                    // one that the engine may reject.
                                    if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int index))
                                    {
                                        newOrder.Add(index);
                                    }
                                }
                            }

                            if (string.IsNullOrEmpty(tripId) || newOrder.Count == 0)
                            {
                                _log("agent: reorder_journey_steps — need tripId + newOrder");
                                break;
                            }

                            if (!_engine.ReorderTripSteps(tripId, newOrder))
                            {
                                _log("agent: reorder_journey_steps failed (unknown journey, or newOrder is not a permutation)");
                            }
                            break;
                        }
                        case "delete_journey":
                        case "delete_trip":
                        {
                            string? tripId = Str(action, "tripId") ?? Str(action, "journeyId") ?? Str(action, "id");
                            if (string.IsNullOrEmpty(tripId)) break;
                            // Same ownership rule as deleting a meltetix, but using _ownTrips:
                            // without the autonomous posture, only journeys the agent created can
                            // be deleted.
                            bool autonomous = AutonomousPosture();
                            if (!autonomous && !_ownTrips.Contains(tripId))
                            {
                                _log("agent: ask-first — REFUSED to delete the user's journey " + tripId);
                                break;
                            }

                            if (!_engine.DeleteTrip(tripId))
                            {
                                _log("agent: delete_journey failed (unknown journey '" + tripId + "')");
                            }
                            break;
                        }
                        case "play_trip":
                        case "play_journey":
                        {
                            string? tripId = Str(action, "tripId") ?? Str(action, "journeyId") ?? Str(action, "id");
                            if (string.IsNullOrEmpty(tripId)) break;
                            try
                            {
                                if (!_engine.PlayTrip(tripId))
                                {
                                    _log("agent: play_journey failed (unknown journey '" + tripId + "')");
                                }
                            }
                            catch (Exception ex)
                            {
                                _log("agent: play_journey unsupported here (" + ex.Message + ")");
                            }
                            break;
                        }
                        case "arrange_group":
                        {
                            Guid? groupId = resolve(Str(action, "groupId") ?? Str(action, "groupRef"));
                            if (!groupId.HasValue) break;
                            // The formation defaults to "hex" when neither "formation" nor "style"
                            // is given. A refusal is reported in outcome.Refused, as with connect.
                            string? error = OpError(_engine.ArrangeGroup(groupId.Value, Str(action, "formation") ?? Str(action, "style") ?? "hex"));
                            if (error != null)
                            {
                                _log("agent: arrange_group REFUSED (" + error + ")");
                                outcome.Refused.Add("arrange_group — " + error);
                            }
                            break;
                        }
                        case "gather_groups":
                        {
                            List<Guid> scope = action.TryGetProperty("scope", out var scopeEl) ? ResolveAll(scopeEl) : new List<Guid>();
                            // The scope becomes null when empty; the side or anchor text and the
                            // spread are passed without resolving.
                            _engine.GatherGroups(scope.Count > 0 ? scope : null,
                                Str(action, "side") ?? Str(action, "towards") ?? Str(action, "aroundGroupId"),
                                TryFloat(action, "spreadDegrees") ?? TryFloat(action, "spread"));
                            break;
                        }
                        case "clear_callout":
                            try
                            {
                                _engine.ClearGuidanceCallout();
                            }
                            catch (Exception ex)
                            {
                                _log("agent: clear_callout failed (" + ex.Message + ")");
                            }
                            break;
                        case "untangle":
                        {
                            List<Guid> scope = action.TryGetProperty("scope", out var scopeEl) ? ResolveAll(scopeEl) : new List<Guid>();
                            // An empty scope becomes null; the other two arguments are the same on
                            // every call.
                            _engine.Untangle(scope.Count > 0 ? scope : null, true, 10f);
                            break;
                        }
                        case "relayout":
                            _engine.Relayout();
                            break;
                        case "say":
                        {
                            string? text = Str(action, "text") ?? Str(action, "message");
                            // lastSaid is overwritten before the blank check, so a later blank say
                            // replaces earlier text, and the end-of-turn checks then see blank or
                            // null.
                            lastSaid = text;
                            if (string.IsNullOrWhiteSpace(text)) break;
                            _log("agent say: " + Trunc(text, 400));
                            // The text is added to outcome.Said before sending, so it is reported
                            // even if SendChatMessage throws.
                            outcome.Said.Add(text);
                            try
                            {
                                _engine.SendChatMessage(text);
                            }
                            catch (Exception ex)
                            {
                                _log("agent: say failed (" + ex.Message + ")");
                            }
                            break;
                        }
                        default:
                            // Reached for unrecognised names and for a missing op; nothing is
                            // applied.
                            _log("agent: unknown op '" + op + "'");
                            break;
                    }

                    // Runs after every break out of the switch, including early breaks for
                    // unresolved ids or refusals. Did therefore lists ops that were processed, not
                    // only ones that changed the sphere; an action that threw is not recorded.
                    if (IsRecordableOp(op))
                    {
                        outcome.Did.Add(op!);
                    }
                }
                catch (Exception ex)
                {
                    _log("agent: action failed (" + ex.Message + ")");
                }
            }
        }
        finally
        {
            // Closes the batch opened above even if the loop exits by an exception. A failing
            // EndEditBatch is logged, not rethrown.
            if (batchOpen)
            {
                try
                {
                    _engine.EndEditBatch();
                }
                catch (Exception ex)
                {
                    _log("agent: end-batch failed (" + ex.Message + ")");
                }
            }
        }

        sw.Stop();
        // The perf line is written only for turns with at least one action and more than 250 ms
        // elapsed.
        if (opCount > 0 && sw.ElapsedMilliseconds > 250)
        {
            _log($"[perf] applied {opCount} agent op(s) in {sw.ElapsedMilliseconds}ms (UI-thread edit burst)");
        }

        // Shown once per reply, after the batch, however many arrangements were created. Its
        // single option is an entry starting with U+001F, and any failure here is ignored.
        if (newArrangementShown)
        {
            try
            {
                _engine.ShowCustomCallout(Guid.Empty, Guid.Empty, "Previous layout is here",
                    "I put my version in a new arrangement. Your own layout is untouched - switch back to it any time.",
                    new[] { "\u001Fui:arrangements-tab" });
            }
            catch
            {
            }
        }

        // The fallback chat message is sent when there was no say, or the last say did not mention
        // "arrangement" in any casing. Only the final say is checked.
        if (newArrangementShown && (lastSaid == null || lastSaid.IndexOf("arrangement", StringComparison.OrdinalIgnoreCase) < 0))
        {
            _log("agent: reframed into a new arrangement without saying so - sending the fallback explanation");
            try
            {
                _engine.SendChatMessage("I've laid this out a different way in a NEW arrangement, so you can compare. Your original arrangement is completely unchanged - switch back to it whenever you like.");
            }
            catch
            {
            }
        }

        // This only logs: a say that ClaimsCompletedWork flags while no sphere-mutating op passed
        // the gates is noted, and the outcome is unchanged.
        if (mutatingOps == 0 && ClaimsCompletedWork(lastSaid))
        {
            _log("agent: ⚠ CLAIMED COMPLETED WORK but emitted NO sphere-changing ops — \"" + Trunc(lastSaid, 200) + "\"");
        }

        return outcome;
    }
}
