using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Processing;

namespace Garvivo.Headless
{
    //The AI meltetix. A Headless build's own sphere-agent: it watches one sphere's
    //ENGINE and, when idle, asks an LLM to tend it through the SAME engine ops
    //a human's edits use, speaking in the sphere's own vocabulary.
    public sealed partial class AgentController : IDisposable
    {
        private void CommitTranscript(List<string> chats, List<string> instructions, TurnOutcome outcome)
        {
            //User lines, then the instructions addressed to the AI, then what the model said and did.
            foreach (string c in chats ?? new List<string>())
                _transcript.Add("User: " + Trunc(c, 300));
            foreach (string q in instructions ?? new List<string>())
                _transcript.Add("User (via an AI: meltetix): " + Trunc(q, 300));
            foreach (string s in outcome.Said)
                _transcript.Add("You said: " + Trunc(s, 300));
            if (outcome.Did.Count > 0)
                _transcript.Add("You did: " + DigestOps(outcome.Did));
            //Refusals live in the record as fact: a model that has SEEN the app refuse an op must be able to remember it.
            foreach (string r in outcome.Refused)
                _transcript.Add("REFUSED by the app (do NOT retry or re-offer this): " + Trunc(r, 300));
            while (_transcript.Count > TranscriptMaxLines) _transcript.RemoveAt(0);
        }

        //Ops digest for the transcript: "create_group x3, add_meltetix x2" — one line of fact, in first-seen order.
        private static string DigestOps(List<string> did)
        {
            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (string d in did)
            {
                // The first sighting fixes the position; later repeats only raise the count. For
                // ["connect","create_group","connect"] this gives "connect x2, create_group".
                if (!counts.ContainsKey(d)) { counts[d] = 0; order.Add(d); }
                counts[d]++;
            }
            return string.Join(", ", order.Select(op => counts[op] > 1 ? op + " x" + counts[op] : op));
        }

        //Ops worth remembering: the sphere changed, a prompt was shown or cleared, a journey or trip was played, or the posture or working mode changed.
        private static bool IsRecordableOp(string op)
        {
            return IsSphereMutatingOp(op)
                || op == "present_gate" || op == "custom_callout" || op == "clear_callout"
                || op == "set_ai_posture" || op == "play_journey" || op == "play_trip" || op == "set_working_mode";
        }

        //JSON readers; colours may arrive under either name.
        private static string Str(JsonElement e, string key) =>
            e.TryGetProperty(key, out JsonElement el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
        /// <summary>
        /// A non-number, or a number outside float range, gives null; it is never 0.
        /// </summary>
        private static float? TryFloat(JsonElement e, string key) =>
            e.TryGetProperty(key, out JsonElement el) && el.ValueKind == JsonValueKind.Number && el.TryGetSingle(out float f) ? f : (float?)null;
        private static bool TryColour(JsonElement e, out int r, out int g, out int b)
        {
            r = g = b = 0;
            JsonElement col = e;
            // An object under "color" is preferred over "colour". With neither, r/g/b are read
            // from the element itself, so a flat {"r":1,"g":2,"b":3} also works.
            if (e.TryGetProperty("color", out JsonElement a) && a.ValueKind == JsonValueKind.Object) col = a;
            else if (e.TryGetProperty("colour", out JsonElement u) && u.ValueKind == JsonValueKind.Object) col = u;
            bool any = false;
            if (col.TryGetProperty("r", out JsonElement rx) && rx.ValueKind == JsonValueKind.Number && rx.TryGetInt32(out int rv)) { r = rv; any = true; }
            if (col.TryGetProperty("g", out JsonElement gx) && gx.ValueKind == JsonValueKind.Number && gx.TryGetInt32(out int gv)) { g = gv; any = true; }
            if (col.TryGetProperty("b", out JsonElement bx) && bx.ValueKind == JsonValueKind.Number && bx.TryGetInt32(out int bv)) { b = bv; any = true; }
            // Missing channels stay 0 and the result is true if any channel was read:
            // {"color":{"r":255}} gives 255,0,0.
            return any;
        }

        //Returns the refusal message when an op was refused, or null when it was accepted —
        //read off the result object by name so this works for any op return type (they all carry ok/error).
        private static string OpError(object result)
        {
            if (result == null) return null;
            Type t = result.GetType();
            PropertyInfo okProp = t.GetProperty("ok");
            if (okProp == null) return null; //no ok field → treat as executed (e.g. void-ish returns)
            // A missing error property, or one that isn't a string, still counts as a refusal and
            // reads "refused". Any exception while reading counts as accepted, the same as having
            // no ok property.
            try { return Convert.ToBoolean(okProp.GetValue(result)) ? null : (t.GetProperty("error")?.GetValue(result) as string ?? "refused"); }
            catch { return null; }
        }

        //How many groups an arrange arranged, reflecting the result object's groupsArranged field; -1 when it can't be read.
        private static int ArrangedGroupCount(object arrangeResult)
        {
            if (arrangeResult == null) return -1;
            PropertyInfo gProp = arrangeResult.GetType().GetProperty("groupsArranged");
            if (gProp == null) return -1;
            // Returns -1 for a null result, a missing field, or a value Convert can't turn into an
            // int.
            try { return Convert.ToInt32(gProp.GetValue(arrangeResult)); } catch { return -1; }
        }

        //Completion claims in `say` — first person plus a verb of doing done. Deliberately phrase-specific: "I can organise that" promises, "I organised" claims.
        private static readonly string[] CompletionClaims = { "i've ", "i have ", "i added", "i created", "i renamed", "i grouped",
            "i connected", "i linked", "i colour", "i color", "i clarified", "i organised", "i organized", "i tidied", "i've done", "done,", "done.", "all set",
            "that's done", "thats done", "i went ahead" };
        private static bool ClaimsCompletedWork(string say)
        {
            if (string.IsNullOrWhiteSpace(say)) return false;
            string s = say.ToLowerInvariant();
            // Plain substring tests after lowercasing, so "done." also matches at the end of any
            // sentence that ends with "done.".
            foreach (string c in CompletionClaims) if (s.Contains(c)) return true;
            return false;
        }

        //Arrangement-scoped LAYOUT ops: their acts are geometry of the view.
        private static bool IsArrangementScopedLayoutOp(string op)
        {
            switch (op)
            {
                case "arrange":
                case "untangle":
                case "relayout":
                case "arrange_group":
                case "gather_groups":
                case "coagulate":
                case "distribute_groups":
                case "encircle_group":
                case "move_meltetix":
                case "move_group":
                    return true;
                default:
                    return false;
            }
        }

        // Additive ops: they make new things and disturb nothing.
        private static bool IsAdditiveOp(string op)
        {
            switch (op)
            {
                case "add_meltetix": case "connect": case "create_group": case "add_category":
                case "create_arrangement": case "create_journey": case "name_connection":
                    return true;
                default:
                    return false;
            }
        }

        //Journey authoring: add/edit/reorder/name/delete a journey or trip and its steps.
        private static bool IsJourneyAuthoringOp(string op)
        {
            switch (op)
            {
                case "create_journey": case "rename_journey": case "edit_trip_step": case "delete_journey":
                case "create_trip": case "rename_trip": case "delete_trip":
                case "add_journey_step": case "delete_trip_step": case "add_trip_step": case "edit_journey_step":
                case "delete_journey_step": case "reorder_journey_steps": case "reorder_trip_steps":
                    return true;
                default:
                    return false;
            }
        }

        //SPHERE-CHANGING = mutating but NOT additive.
        private static bool IsSphereChangingOp(string op) { return IsSphereMutatingOp(op) && !IsAdditiveOp(op); }

        //The exact mutating names — never a substring guess ("get"/"reach" contain "set"; "named" and "settings" contain set/sett).
        private static bool IsSphereMutatingOp(string op)
        {
            switch (op)
            {
                case "add_meltetix": case "coagulate": case "connect": case "arrange": case "disconnect":
                case "name_group": case "move_meltetix": case "move_group": case "name_connection":
                case "set_group_color": case "rename_category": case "set_connection_name": case "delete_journey_step":
                case "rename_path_type": case "set_group_colour": case "recolor_category": case "add_journey_step":
                case "delete_trip_step": case "recolour_path_type": case "set_group_category": case "create_arrangement":
                case "switch_arrangement": case "rename_arrangement": case "delete_arrangement":
                case "reorder_trip_steps": case "recolor_path_type": case "recolour_category":
                case "distribute_groups": case "group_by_category": case "edit_journey_step": case "create_group":
                case "rename_group": case "set_category": case "add_category": case "delete_meltetix": case "remove_meltetix":
                case "set_meltetix_text": case "set_group_name": case "encircle_group": case "create_journey":
                case "rename_journey": case "edit_trip_step": case "delete_journey": case "untangle":
                case "relayout": case "arrange_group": case "gather_groups": case "add_trip_step":
                case "reorder_arrangements": case "create_trip": case "rename_trip":
                case "delete_trip": case "reorder_journey_steps":
                    return true;
                default:
                    return false;
            }
        }

        //Optional int — absent key is null, present key must be an int.
        private static int? TryInt(JsonElement e, string key) =>
            e.TryGetProperty(key, out JsonElement el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int i) ? i : (int?)null;
        private static bool ContainsKeyword(string text, string[] keywords)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Case-insensitive ordinal substring test, so "subscri" in FeatureKeywords catches
            // both "subscribe" and "subscription".
            foreach (string k in keywords) if (text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private bool AddJourneyStep(string tripId, JsonElement st, Func<string, Guid?> resolve)
        {
            // resolve gets null when none of the three keys is present, and must handle it.
            Guid? g = resolve(Str(st, "groupId") ?? Str(st, "focusGroupId") ?? Str(st, "groupRef"));
            Guid? n = resolve(Str(st, "meltetixId") ?? Str(st, "focusMeltetixId") ?? Str(st, "ref"));
            string framing = Str(st, "framing");
            // The most specific focus wins: a meltetix beats a group, and with neither the step is
            // an overview.
            if (string.IsNullOrEmpty(framing)) framing = n.HasValue ? "meltetix" : g.HasValue ? "group" : "overview";
            // A missing description becomes "" rather than null. Engine exceptions are logged and
            // reported as a failed step, so one bad step does not abort the caller's loop.
            try { return _engine.AddTripStep(tripId, Str(st, "description") ?? Str(st, "text") ?? "", Str(st, "arrangementId"),
                g?.ToString(), n?.ToString(), Str(st, "name") ?? Str(st, "title"), framing, null, null, null); }
            catch (Exception ex) { _log("agent: journey step failed (" + ex.Message + ")"); return false; }
        }

        //Markers that address a line to the AI.
        private static readonly string[] InstructionMarkers = { "@ai", "/ai", "ai:", "ai," };

        //addressed(AI): an addressed line's text without its role marker, or null when the line isn't one.
        private static string InstructionText(string txt)
        {
            // Markers are tried in array order, and only at the start of the line. "@ai: rename
            // it" gives "rename it". A bare "@ai" gives "", not null, so it still counts as
            // addressed.
            string s = (txt ?? "").TrimStart();
            foreach (string m in InstructionMarkers)
                if (s.StartsWith(m, StringComparison.OrdinalIgnoreCase))
                    return s.Substring(m.Length).TrimStart(' ', ':', ',', '-').Trim();
            return null;
        }

        //Robust model-JSON extraction: first balanced {...} object OR top-level array, whichever starts first; "{}" when there is neither, and the unbalanced tail when it never closes.
        private static string ExtractJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "{}";
            int firstObj = s.IndexOf('{'), firstArr = s.IndexOf('[');
            // The earlier of '{' and '[' wins: for "ok [1] {\"a\":2}" the array at index 3 comes
            // first, so "[1]" is returned. When only one kind is present, start is that one's
            // index; when neither is, start is -1.
            int start = firstObj < 0 ? firstArr : firstArr < 0 ? firstObj : Math.Min(firstObj, firstArr);
            // The firstArr >= 0 test matters when both indexes are -1: start then equals firstArr,
            // and without the test the opener would be '['.
            char open = (start == firstArr && firstArr >= 0) ? '[' : '{', close = open == '[' ? ']' : '}';
            if (start < 0) return "{}";
            // Depth counts only the chosen bracket kind, so "{[}" closes at the '}' and the '['
            // inside is ignored.
            int depth = 0;
            for (int i = start; i < s.Length; i++)
            {
                if (s[i] == open) depth++;
                else if (s[i] == close) { depth--; if (depth == 0) return s.Substring(start, i - start + 1); }
            }
            // An opener that never closes returns everything from the opener onward rather than
            // "{}", so the caller's parser sees the partial text.
            return s.Substring(start);
        }

        private static string Trunc(string s, int n) { if (s == null) return ""; return s.Length > n ? s.Substring(0, n) + "..." : s; }

        //Maps a "show me how…" / "teach…" label onto the teach gate it names, or null when it names none.
        //Matching is over WORDS, so the result may be wrong.
        private static string InferTeachGate(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return null;
            string l = label.ToLowerInvariant();
            // && binds tighter than ||, so this reads as (show and how) or teach. "teach grouping"
            // passes without "show".
            if (!(l.Contains("show") && l.Contains("how") || l.Contains("teach"))) return null;
            bool gr = l.Contains("group");
            // The checks run in order, and the first match wins. "name" comes before "connect", so
            // "show me how to name a connection" gives "name-pathtype", not a path gate.
            if (l.Contains("name"))
                return l.Contains("connect") || l.Contains("path") || l.Contains("relationship") || l.Contains("link") ? "name-pathtype" : "name-group";
            if ((l.Contains("move") || l.Contains("arrange") || l.Contains("drag") || l.Contains("position")) && gr) return "move-group";
            if (l.Contains("connect") || l.Contains("path") || l.Contains("link")) return gr ? "path-meltetix-group" : "path-thorts";
            // This sits before the bare-"group" fallback because "ungroup" also contains "group"
            // and would otherwise become "grouping".
            if (l.Contains("separate") || l.Contains("ungroup")) return "ungroup";
            if (l.Contains("elaborate") || l.Contains("explore") || l.Contains("expand") || l.Contains("break down")) return "elaborate";
            // "show me how to add a group" reaches here: it has no move, connect or ungroup words,
            // so it maps to "elaborate" rather than "grouping".
            if (l.Contains("add") && (l.Contains("meltetix") || l.Contains("idea") || gr)) return "elaborate";
            if (l.Contains("edit") || l.Contains("select") || l.Contains("lift") || l.Contains("type")) return "edit-meltetix";
            if (gr) return "grouping";
            if (l.Contains("cancel") || l.Contains("back out")) return "cancel";
            return null;
        }

        //Compact sphere fingerprint (ids + texts/names), sorted so ordering noise doesn't count as a change.
        private static string Fingerprint(string snapJson)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(snapJson))
                {
                    JsonElement root = doc.RootElement;
                    List<string> thorts = new List<string>();
                    if (root.TryGetProperty("thorts", out JsonElement ta) && ta.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement t in ta.EnumerateArray())
                        {
                            // A non-string id makes GetString throw, and the catch below then
                            // replaces the whole fingerprint with the length fallback.
                            string id = t.TryGetProperty("id", out JsonElement i) ? i.GetString() : "";
                            string txt = t.TryGetProperty("text", out JsonElement x) ? (x.GetString() ?? "") : "";
                            string gid = t.TryGetProperty("groupId", out JsonElement gi) ? (gi.GetString() ?? "") : "";
                            // One entry per thort, as "id=text@groupId". Moving a thort to another
                            // group changes its entry even when the text is the same.
                            thorts.Add(id + "=" + txt.Trim() + "@" + gid);
                        }
                    thorts.Sort();
                    List<string> groups = new List<string>();
                    if (root.TryGetProperty("groups", out JsonElement ga) && ga.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement g in ga.EnumerateArray())
                        {
                            string id = g.TryGetProperty("id", out JsonElement i) ? i.GetString() : "";
                            string nm = g.TryGetProperty("name", out JsonElement x) ? (x.GetString() ?? "") : "";
                            // Groups record only their member count. Which members a group holds
                            // is covered by each thort's groupId.
                            int n = g.TryGetProperty("meltetixIds", out JsonElement tg) && tg.ValueKind == JsonValueKind.Array ? tg.GetArrayLength() : 0;
                            groups.Add(id + "=" + nm.Trim() + "#" + n);
                        }
                    groups.Sort();
                    //Paths as from>to:relationship.
                    List<string> paths = new List<string>();
                    if (root.TryGetProperty("paths", out JsonElement pa) && pa.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement p in pa.EnumerateArray())
                        {
                            string f = p.TryGetProperty("from", out JsonElement fa) ? fa.GetString() : "";
                            string to = p.TryGetProperty("to", out JsonElement tb) ? tb.GetString() : "";
                            string rel = p.TryGetProperty("relationship", out JsonElement ra) ? (ra.GetString() ?? "") : "";
                            paths.Add(f + ">" + to + ":" + rel);
                        }
                    paths.Sort();
                    // Empty sections still appear, e.g. "T:\nG:\nP:", so an empty sphere has a
                    // stable fingerprint.
                    return "T:" + string.Join("|", thorts) + "\nG:" + string.Join("|", groups) + "\nP:" + string.Join("|", paths);
                }
            }
            catch { return snapJson?.Length.ToString() ?? "0"; }
        }

        //AI proxy / free-trial wording: translate proxy status codes into language the people behind an active sphere hear —
        //never a raw "proxy 429".
        private static bool IsDailyLimit(string message)
        {
            string msg = message ?? "";
            // Both words are required, in any order and any case.
            return msg.IndexOf("daily", StringComparison.OrdinalIgnoreCase) >= 0
                && msg.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        //Why the proxy said no, when it said it by name: "entitlement" (the free window ended), "disabled" (proxy 503), or null.
        private static string ProxyOffReason(string message)
        {
            string msg = message ?? "";
            if (msg.Contains("AI_FREE_WINDOW_ENDED")) return "entitlement";
            if (msg.Contains("proxy 503")) return "disabled";
            return null;
        }

        private static string FriendlyError(Exception ex)
        {
            string msg = ex?.Message ?? "";
            // The daily-limit check runs first, so a message holding both "daily limit" and "429"
            // gets the daily wording, not the overloaded one.
            if (IsDailyLimit(msg))
                return "You've used up today's free AI help. Unlimited AI help is part of a Garvivo subscription — upgrade in Settings to keep going now, or come back tomorrow when your free allowance resets.";
            if (ProxyOffReason(msg) == "entitlement")
                return "Your free AI period has ended — the AI collaborator is part of a Garvivo subscription. Upgrade any time to keep thinking together.";
            if (ProxyOffReason(msg) == "disabled")
                return "The AI collaborator is temporarily unavailable. Everything else works as normal — please check back later.";
            // These are plain substring tests on the message. Any "401", "413" or "429" anywhere
            // in the text triggers the matching branch.
            if (msg.Contains("401") || msg.IndexOf("login required", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Please sign in to chat with me.";
            if (msg.Contains("413") || msg.IndexOf("too large", StringComparison.OrdinalIgnoreCase) >= 0)
                return TooLargeMessage;
            if (msg.Contains("429") || msg.IndexOf("quota", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("rate limit", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("exhausted", StringComparison.OrdinalIgnoreCase) >= 0)
                return "I'm a bit overloaded right now and can't reply at the moment — please try again shortly.";
            return "Sorry, I couldn't reply just then. Please try again in a moment.";
        }

        //---------------------------------------------------------------------
        // Dispose — detach cleanly.
        //---------------------------------------------------------------------
        public event Action<string> AiUnavailable;

        public void Dispose()
        {
            // _disposed is set before unhooking, so work already underway can see the controller
            // is going away.
            _disposed = true;
            _engine.SphereChanged -= OnChanged;
            // The timer is disposed under _gate, the same lock that guards _debounce, and the
            // field is nulled so later code finds no timer.
            lock (_gate) { _debounce?.Dispose(); _debounce = null; }
        }

        //The named parts a prompt was assembled from, or null when it isn't one of the known shipped
        //prompts (a custom systemPrompt built elsewhere).
        private static List<string> BasePartsOf(string systemPrompt)
        {
            // String == compares values, so a custom prompt with exactly the same text as a
            // shipped one is also split into parts.
            if (systemPrompt == OnboardingSystemPrompt) return new List<string> { "onboarding-preamble", "default" };
            if (systemPrompt == CollaboratorSystemPrompt) return new List<string> { "collaborator-preamble", "default" };
            if (systemPrompt == DefaultSystemPrompt) return new List<string> { "default" };
            return null;
        }

        //The base prompt + the capability index, plus only the CAPABILITY MODULES active for this turn,
        //each with its prompt section AND its features-factory fragment. compactFeatures selects the compact factory.
        private PromptAssembly BuildSystemPrompt(bool compactFeatures)
        {
            StringBuilder sb = new StringBuilder(_systemPrompt).Append(CapabilityIndexPrompt);
            List<string> parts = BasePartsOf(_systemPrompt);
            parts?.Add("capability-index");
            string build = null;
            foreach (CapabilityModule m in CapabilityModules)
            {
                if (!_activeModules.Contains(m.Name)) continue;
                sb.Append(m.Prompt ?? "");
                parts?.Add(m.Name);
                if (m.BuildFactory != null)
                {
                    string b = m.BuildFactory(compactFeatures) ?? "";
                    sb.Append(b);
                    parts?.Add(BuildPartToken);
                    // build starts as null; string += treats null as empty, so the first fragment
                    // just becomes the value. Build ends as "" when no active module has a
                    // factory.
                    build += b;
                }
            }
            PromptAssembly result = new PromptAssembly { Text = sb.ToString(), Parts = parts, Build = build ?? "" };
            //If the parts cannot rebuild the text exactly, send the text whole.
            if (parts != null && JoinParts(parts, result.Build) != result.Text)
            {
                _log("agent: prompt parts do not rebuild the prompt text; sending the text");
                result.Parts = null;
            }
            return result;
        }

        //The assembly rule: known parts joined in order, with `build` standing for the built part.
        //Returns null when a part is one it doesn't know — the caller must then send the assembled text as-is.
        public static string JoinParts(IEnumerable<string> parts, string build)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string p in parts)
            {
                if (p == BuildPartToken) { sb.Append(build ?? ""); continue; }
                // Any name missing from PromptParts makes the result null. The != test in
                // BuildSystemPrompt then always fails, and the text is sent whole.
                if (!PromptParts.TryGetValue(p, out string text)) return null;
                sb.Append(text);
            }
            return sb.ToString();
        }

        //What's new: the app's release-notes lines, newest first — so "what's new?" is answered from the same text the app shows.
        private static string WhatsNewPrompt()
        {
            // A throwing or absent provider leaves the section out instead of failing the prompt
            // build.
            string n = null; try { n = WhatsNewProvider?.Invoke(); } catch { }
            if (string.IsNullOrWhiteSpace(n)) return "";
            return "\n## What's new (the release notes shown in the app after an update, newest first)\n" +
                   "Use these to answer \"what's new?\" or \"what changed?\", and point at the feature each one is about.\n" + n.TrimEnd() + "\n";
        }

        //Feature INFORMATION — "how do I …", "where is …", "why can't …", "what does …". If any of these are present the module is active.
        private static readonly string[] FeatureKeywords = {
            "how do i", "how can i", "how to ", "how would i", "where is", "where's", "where are", "where do i", "where can i",
            "can i ", "is there a way", "is it possible", "what does", "what is the", "what's the", "what are the",
            "why can't", "why cant", "why don't", "why is there", "i can't find", "cant find", "can't see", "cannot find",
            "button", "menu", "setting", "feature", "shortcut", "keyboard", "premium", "subscri", "upgrade", "pay ", "price",
            "account", "share", "publish", "collaborat", "invite", "history", "earlier version", "undo", "search", "find a",
            "newsfeed", "news feed", "theme", "embed", "linked sphere", "link to", "copy this sphere", "copy the sphere", "archive", "favourite", "favorite",
            "full screen", "fullscreen", "picture", "image", "photo", "organisation", "organization", "sync", "offline", "export",
            "print", "help mode", "sound", "momentum", "rename the sphere", "new sphere", "delete the sphere", "url", "web page", "website",
            "what's new", "whats new", "what is new", "new feature", "latest version", "latest update", "this update",
            "drag", "drop", "import", "document", "paste", "my notes", "select", "several", "multiple", "rotate", "turn the group", "whole path"
        };

        //Every module: its name, keywords, prompt and, for features, its factory fragment.
        private static readonly CapabilityModule[] CapabilityModules = {
            new CapabilityModule { Name = "journeys", Keywords = new[] {
                "journey", "tour", "trip", "walkthrough", "walk-through", "walk through", "presentation", "slideshow", "slide show",
                "present mode", "step through", "step-through" }, Prompt = JourneysModulePrompt },
            new CapabilityModule { Name = "modes", Keywords = new[] {
                "mode", "kanban", "board", "column", "columns", "card", "cards", "to-do", "todo", "task", "tasks",
                "do mode", "think mode", "explore mode", "present mode", "full screen", "fullscreen", "distraction", "hide the ui", "hide ui",
                "without the ui", "just the sphere" }, Prompt = ModesModulePrompt },
            new CapabilityModule { Name = "layout", Keywords = new[] {
                "arrange", "arrangement", "arrangements", "lay out", "layout", "tidy", "tidy up", "distribute", "spread", "space out",
                "space them out", "encircle", "circle", "wagon", "hub", "gather", "cluster", "close together",
                "one side", "together", "bring together", "huddle", "too spread out", "all in view", "in one place",
                "compact", "condense", "satellite", "hexagon", "hex", "lattice", "formation", "position", "reposition", "reorganise",
                "reorganize", "declutter", "de-clutter", "crossings", "cross over", "untangle", "star", "ring", "grid", "reframe", "different view",
                "another view", "new view", "different way", "regroup", "group by", "by category", "by categories", "by colour", "by color" }, Prompt = LayoutModulePrompt },
            new CapabilityModule { Name = "features", Keywords = FeatureKeywords, Prompt = FeaturesModulePrompt,
                BuildFactory = compact => FeatureRegistry.ToPrompt(compact ? null : HelpTextProvider, compact) + WhatsNewPrompt() },
        };

        /// <summary>
        /// These keys have to match the names BasePartsOf returns and the CapabilityModule names. A
        /// name missing here makes JoinParts return null for every prompt that uses it.
        /// </summary>
        static AgentController() { PromptParts = new Dictionary<string, string> { ["onboarding-preamble"] = OnboardingPreamble, ["collaborator-preamble"] = CollaboratorPreamble, ["default"] = DefaultSystemPrompt, ["capability-index"] = CapabilityIndexPrompt, ["journeys"] = JourneysModulePrompt, ["modes"] = ModesModulePrompt, ["layout"] = LayoutModulePrompt, ["features"] = FeaturesModulePrompt }; }

        private void OnDebounceElapsed(object state)
        {
            Think();
        }

        /// <summary>
        /// One model turn's result. Said, Did and Refused feed CommitTranscript in that order.
        /// </summary>
        private sealed class TurnOutcome
        {
            public bool NeedCapability;
            public bool Unparsed;
            public List<string> Said = new List<string>();
            public List<string> Did = new List<string>();
            public List<string> Refused = new List<string>();
        }

        /// <summary>
        /// A prompt section switched on by keyword. BuildFactory is null for every module except
        /// features.
        /// </summary>
        private sealed class CapabilityModule
        {
            public string Name;
            public string[] Keywords;
            public string Prompt;
            public Func<bool, string> BuildFactory;
        }
    }
}
