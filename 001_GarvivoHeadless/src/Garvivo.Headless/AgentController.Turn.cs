using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Garvivo.Concepts;
using Garvivo.Processing;

namespace Garvivo.Headless;

public sealed partial class AgentController : IDisposable
{
    // One agent turn: reads the sphere, builds the prompt, asks the model and applies its actions.
    private async Task ThinkAsync()
    {
        const int budget = 190000;

        bool chatTurn = false;
        string trigger = null;
        string outcome = null;
        string errorClass = null;
        TurnOutcome result = null;
        int promptChars = 0;
        var clock = Stopwatch.StartNew();
        try
        {
            try
            {
                bool interacting;
                try { interacting = _engine.IsUserInteracting; } catch { interacting = false; }
                bool hasChat;
                lock (_gate) { hasChat = _chatInbox.Count > 0; }
                if (interacting && !hasChat)
                {
                    lock (_gate) { _pending = true; }
                    return;
                }

                string json = JsonSerializer.Serialize<object>(_engine.Snapshot());
                object guidance = null;
                try { guidance = _engine.GuidanceState(); } catch { }

                var instructions = new List<string>();
                var content = new List<string>();
                var changedIds = new List<string>();
                using (var doc = JsonDocument.Parse(json))
                {
                    foreach (var meltetix in doc.RootElement.GetProperty("thorts").EnumerateArray())
                    {
                        string id = meltetix.GetProperty("id").GetString();
                        string text = (meltetix.TryGetProperty("text", out var textEl) ? textEl.GetString() : "") ?? "";
                        bool mine = _own.Contains(id);
                        bool changed = !_seenText.TryGetValue(id, out var seen) || seen != text;
                        if (!mine && changed && !string.IsNullOrWhiteSpace(text))
                        {
                            changedIds.Add(id);
                            string instruction = InstructionText(text);
                            if (instruction != null)
                                instructions.Add(instruction);
                            else
                                content.Add("- [" + id + "] " + text);
                        }
                        _seenText[id] = text;
                    }
                    lock (_gate) { _recency.Observe(doc.RootElement, _own, true, DateTime.UtcNow); }
                    if (doc.RootElement.TryGetProperty("journeys", out var journeys) && journeys.ValueKind == JsonValueKind.Array
                        && journeys.GetArrayLength() > 0 && _activeModules.Add("journeys"))
                    {
                        _log("agent: capability pack 'journeys' loaded (sphere already has journeys)");
                    }
                }

                List<string> chat;
                lock (_gate)
                {
                    chat = _chatInbox.Count > 0 ? new List<string>(_chatInbox) : null;
                    _chatInbox.Clear();
                }
                bool asked = chat != null && chat.Count > 0;
                chatTurn = chat != null && chat.Count > 0;

                if (instructions.Count == 0 && content.Count == 0 && (chat == null || chat.Count == 0))
                    return;

                bool answersOnlyWhenAsked;
                try { answersOnlyWhenAsked = _engine.AnswersOnlyWhenAsked; } catch { answersOnlyWhenAsked = false; }
                if (answersOnlyWhenAsked && !asked)
                    return;

                trigger = TurnTrigger(chat, instructions);

                foreach (var module in CapabilityModules)
                {
                    if (_activeModules.Contains(module.Name)) continue;
                    bool hit = false;
                    if (chat != null)
                    {
                        foreach (var message in chat)
                        {
                            if (ContainsKeyword(message, module.Keywords)) { hit = true; break; }
                        }
                    }
                    if (!hit)
                    {
                        foreach (var instructionText in instructions)
                        {
                            if (ContainsKeyword(instructionText, module.Keywords)) { hit = true; break; }
                        }
                    }
                    if (hit && _activeModules.Add(module.Name))
                    {
                        _log("agent: capability pack '" + module.Name + "' loaded (keyword in user text)");
                        if (module.Name == "features")
                            NoteAiAssist(new[] { "features-pack", "keyword" });
                    }
                }

                var prompt = new StringBuilder();
                prompt.Append("CURRENT SPHERE (JSON — thorts have id/text/groupId and are listed OLDEST FIRST; groups have id/NAME (empty = unnamed)/location/meltetixIds and are listed in the board's column order, left to right, each meltetixIds in card order, top to bottom; paths have from/to/relationship; pathTypes have id/name; journeys are guided tours with id/name/steps):\n");
                prompt.Append(json).Append("\n\n");

                int contentGroups = 0, unnamedGroups = 0, emptyThorts = 0, emptyGroups = 0;
                try
                {
                    using var factsDoc = JsonDocument.Parse(json);
                    var emptyIds = new HashSet<string>(StringComparer.Ordinal);
                    if (factsDoc.RootElement.TryGetProperty("thorts", out var thorts) && thorts.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var meltetixEl in thorts.EnumerateArray())
                        {
                            if (string.IsNullOrWhiteSpace(meltetixEl.TryGetProperty("text", out var textProp) ? textProp.GetString() : null))
                            {
                                emptyThorts++;
                                string emptyId = meltetixEl.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
                                if (emptyId != null) emptyIds.Add(emptyId);
                            }
                        }
                    }
                    if (factsDoc.RootElement.TryGetProperty("groups", out var groups) && groups.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var group in groups.EnumerateArray())
                        {
                            int members = 0, filled = 0;
                            if (group.TryGetProperty("meltetixIds", out var ids) && ids.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var memberEl in ids.EnumerateArray())
                                {
                                    members++;
                                    string memberId = memberEl.GetString();
                                    if (memberId != null && !emptyIds.Contains(memberId)) filled++;
                                }
                            }
                            if (members >= 2 && filled == 0)
                            {
                                emptyGroups++;
                            }
                            else if (filled >= 2)
                            {
                                contentGroups++;
                                if (string.IsNullOrWhiteSpace(group.TryGetProperty("name", out var nameProp) ? nameProp.GetString() : null))
                                    unnamedGroups++;
                            }
                        }
                    }
                }
                catch { }

                if (emptyThorts > 0)
                    prompt.Append("FACTS: " + emptyThorts + (emptyThorts == 1 ? " meltetix is EMPTY" : " thorts are EMPTY") + " (no text). Empty thorts are the user's scratch space — blanks they are keeping ready to use. They are NOT content: do not name them, summarise them, categorise them, arrange them, connect them, or build an observation on them, and do not ask what they are for.\n");
                if (emptyGroups > 0)
                    prompt.Append("FACTS: " + emptyGroups + (emptyGroups == 1 ? " group contains" : " groups contain") + " NOTHING BUT EMPTY THORTS. That is a holding pen, not a theme — it means nothing yet, so there is nothing to name it after. Do NOT offer to name, describe or reorganise it.\n");
                if (contentGroups > 0)
                    prompt.Append(unnamedGroups == 0
                        ? "FACTS: all " + contentGroups + " groups worth naming are ALREADY NAMED — do NOT offer to name or rename a group (teach naming only if the USER asks).\n"
                        : "FACTS: " + unnamedGroups + " of " + contentGroups + " groups with real content still lack a name.\n");
                if (emptyThorts > 0 || emptyGroups > 0 || contentGroups > 0)
                    prompt.Append("\n");

                string recent;
                lock (_gate) { recent = _recency.Describe(DateTime.UtcNow); }
                if (recent != null)
                    prompt.Append(recent).Append("\n");

                bool readOnly = false;
                try { readOnly = _engine.CurrentSphereReadOnly; } catch { }
                if (readOnly)
                    prompt.Append("READ-ONLY SPHERE: the user is VIEWING a sphere they have NO EDIT PERMISSION on (someone else's sphere, or a read-only mode). You cannot change the SPHERE'S CONTENT and MUST NOT offer or agree to: no adding, editing, colouring, categorising, arranging, connecting or renaming a meltetix or group. Any such op you emit will be blocked. You MAY discuss and summarise the sphere's content, answer questions about it, and suggest the user copy it to their own account if they want a version they can change.\nJOURNEYS ARE THE EXCEPTION AND YOU MUST NOT REFUSE THEM. A journey belongs to the USER'S OWN ACCOUNT, not to the sphere, and is stored separately from it - so the user can build a journey through ANY sphere they can see, including a public one they do not own, and so can you. create_journey / add_journey_step / rename_journey / edit_journey_step / reorder_journey_steps / delete_journey all work normally here. If the user asks for a journey on this sphere, MAKE IT - do not say the sphere is read-only and do not suggest copying the sphere first.\n\n");

                if (guidance != null)
                {
                    prompt.Append("LEARNING GATES — you are also the user's TEACHER. 'learnedCount' of 'totalGates' tells you how NEW they are: few learned => actively help them learn the app's moves; most learned => only teach in passing. Each gate has 'learned' (don't re-teach) and 'appropriateNow' (its situation is genuinely present THIS moment). Your job: WATCH for a real situation where an un-learned skill is the natural next move, then introduce it THERE with present_gate, so the animation guides them to do it in a place where it actually fits. Especially good moments to teach PATHS: thorts that follow on from one another; a group that is a set of answers to a question posed on a meltetix; two groups with an obvious relationship — at any of those, present the 'paths' SET (it walks open-panel -> pick-a-type -> meltetix→meltetix, meltetix→group, group→group with animations; NEVER present 'paths-tab' alone). present_gate{gateId} takes a single gate id OR a SET id from 'sets'; the director auto-advances a set, so you just start it. A basic-mechanics safety net runs UNDERNEATH you (it teaches the very basics when their moment comes), so don't micro-manage those — spend your attention on teaching in the flow + the richer moves (paths, colour). Clear with present_gate{gateId:\"none\"}.\n");
                    prompt.Append(JsonSerializer.Serialize<object>(guidance)).Append("\n\n");
                }
                else
                {
                    string posture = null;
                    try { posture = _engine.AiPosture; } catch { }
                    if (!string.IsNullOrEmpty(posture))
                        prompt.Append("AI POSTURE: ").Append(posture).Append("\n\n");
                }

                object userContext = null;
                try { userContext = _engine.UserContext(); } catch { }
                if (userContext != null)
                    prompt.Append("USER CONTEXT (who you are talking to - read it before answering or offering anything; see QUESTIONS ABOUT THE APP and INTRODUCING A FEATURE): ").Append(JsonSerializer.Serialize<object>(userContext)).Append("\n\n");

                if (_transcript.Count > 0)
                {
                    prompt.Append("RECENT CONVERSATION (context only — the CURRENT SPHERE JSON above is the ONLY truth about the sphere's state; where this transcript disagrees with the snapshot, the snapshot wins):\n");
                    foreach (var entry in _transcript)
                        prompt.Append(entry).Append('\n');
                    prompt.Append('\n');
                }

                if (instructions.Count > 0)
                {
                    prompt.Append("The collaborator gives you these INSTRUCTIONS — carry them out over the WHOLE sphere using your full action vocabulary (add thorts, create_group to form OR regroup [pass existing meltetix ids to move them], connect with typed paths, set_meltetix_text):\n");
                    prompt.Append(string.Join("\n", instructions.Select(i => "- " + i))).Append("\n\n");
                }

                if (content.Count > 0)
                {
                    bool socratic;
                    try { socratic = _engine.SocraticEnabled; } catch { socratic = true; }
                    if (!socratic)
                    {
                        prompt.Append("The collaborator just added/edited these thorts. They have NOT asked you for anything AND they have turned OFF the AI's initiative, so do NOT volunteer an observation, a proposal or a callout. Stay silent unless you are ADDING something they clearly asked for earlier. Returning an empty actions array is the correct outcome here:\n");
                    }
                    else
                    {
                        prompt.Append("The collaborator just added/edited these thorts — they have NOT asked you for anything, so this is an UNPROMPTED turn. You may ADD (thorts, groups, connections) but you may NOT change, move, recolour, rename or delete what they already made; propose those instead. What this turn is really FOR is noticing: read the whole artefact — the spatial organisation, the content, and how far the analysis <-> synthesis has got — and if something GENUINELY worth saying has come to light, say it with an OBSERVATION custom_callout naming 2+ specific thoughts in \"thorts\". It does not have to be profound: \"that's interesting, say more about this one\" is a real response to a first thought. If nothing has come to light yet, return an empty actions array and WAIT — an invented observation is worse than silence. Never manufacture one to fill the turn:\n");
                    }
                    prompt.Append(string.Join("\n", content)).Append("\n\n");
                }

                if (chat != null && chat.Count > 0)
                {
                    prompt.Append("The collaborator is talking to you in the CHAT panel (direct conversation, not thorts). Reply with ONE short \"say\" — but the SPHERE is the deliverable: this turn should also CHANGE the sphere (add/edit/group/connect/categorise thorts) to carry out or build on what they said. A say-only reply is rarely enough. EXCEPTION: if they asked what you NOTICE / think / see (not a request to change anything), do NOT edit the sphere — answer with an OBSERVATION custom_callout naming 2+ specific thoughts in \"thorts\", per THE ONE EXCEPTION in your instructions. SECOND EXCEPTION: if they asked a QUESTION ABOUT THE APP (how do I..., where is..., can I..., what does ... do, why can't I...), answering it IS the deliverable - reply per QUESTIONS ABOUT THE APP (a say plus a custom_callout with uiTarget pointing at the control) and do NOT edit the sphere unless they also asked you to do it:\n");
                    prompt.Append(string.Join("\n", chat.Select(c => "- " + c))).Append("\n\n");
                }

                bool noticeOnly;
                try { noticeOnly = _engine.NoticeOnly; } catch { noticeOnly = false; }
                if (noticeOnly)
                    prompt.Append("\n[NOTICE-ONLY MODE] The user has switched the AI OFF and left only \"Notice\" ON, so unasked you may ONLY OBSERVE. Do NOT edit the sphere, propose anything, teach anything, or reply in chat on your own initiative - those ops are refused. Emit a single custom_callout with an observation naming 2+ specific thoughts in \"thorts\", or - if nothing has genuinely come to light - an empty actions array. EXCEPTION: if the user has just ASKED for something this turn (for example by clicking \"Add insight to sphere\" on one of your observations), you MAY carry it out, but only by ADDING - add_meltetix, connect, name_connection. Never change or remove anything they made.\n\n");

                bool teachOnly;
                try { teachOnly = _engine.TeachOnly; } catch { teachOnly = false; }
                if (teachOnly && asked)
                    prompt.Append("\n[TEACH-ONLY MODE] The user has switched Assist OFF and left Teach ON, so you may ONLY help them learn Garvivo. If they asked a question about the app, answer it per QUESTIONS ABOUT THE APP: one short \"say\", plus a custom_callout with uiTarget when pointing at the control helps. Do NOT edit the sphere, propose changes to it, or comment on its content - those ops are refused. If they asked you to do something to the sphere or to discuss what is on it, reply with one \"say\": that switching on Assist in the AI tab lets you do that, and how they can do it themselves if it is a single step.\n\n");

                prompt.Append("Return ONLY your actions as JSON per the schema.");
                _log($"agent: thinking ({instructions.Count} instruction(s), {content.Count} content, {chat?.Count ?? 0} chat)...");

                string fingerprint = Fingerprint(json);
                try { _engine.SetAiThinking(true); } catch { }

                PromptAssembly system = BuildSystemPrompt(false);
                string user = prompt.ToString();
                if (system.Text.Length + user.Length > budget && _activeModules.Contains("features"))
                    system = BuildSystemPrompt(true);
                string systemText = system.Text;
                int total = systemText.Length + user.Length;
                promptChars = total;
                if (total > budget)
                {
                    string compacted = PromptBudget.Fit(systemText.Length, user, json, content);
                    _log($"agent: prompt {total} chars (system {systemText.Length}) is over the {budget} budget; "
                        + (compacted == null ? "still too large after compacting - not sent" : $"compacted to {systemText.Length + compacted.Length}"));
                    if (compacted == null)
                    {
                        if (chatTurn || !_toldTooLarge)
                        {
                            try { _engine.SendChatMessage(TooLargeMessage); } catch { }
                        }
                        _toldTooLarge = true;
                        outcome = "too-large";
                        return;
                    }
                    user = compacted;
                    promptChars = systemText.Length + compacted.Length;
                }

                string reply = await CompleteWithRetry(system, user).ConfigureAwait(false);
                outcome = "disposed";
                if (_disposed)
                    return;

                string after = null;
                try { after = JsonSerializer.Serialize<object>(_engine.Snapshot()); } catch { }
                if (after != null && Fingerprint(after) != fingerprint && _consecutiveDrops < MaxStaleDrops)
                {
                    _consecutiveDrops = _consecutiveDrops + 1;
                    _log($"agent: sphere changed during the round-trip — dropping the stale reply and re-thinking (drop {_consecutiveDrops}/{MaxStaleDrops})");
                    if (chat != null && chat.Count > 0)
                    {
                        lock (_gate) { _chatInbox.InsertRange(0, chat); }
                    }
                    foreach (var changedId in changedIds) _seenText[changedId] = null;
                    lock (_gate) { _pending = true; }
                    outcome = "stale";
                    return;
                }
                _consecutiveDrops = 0;

                bool addInsight = chat != null && chat.Any(c => c.Contains(AddInsightOption));
                result = ExecuteActions(reply, asked, addInsight);

                try
                {
                    using var afterDoc = JsonDocument.Parse(JsonSerializer.Serialize<object>(_engine.Snapshot()));
                    lock (_gate) { _recency.Observe(afterDoc.RootElement, _own, false, DateTime.UtcNow); }
                }
                catch { }

                outcome = result.NeedCapability ? "rerun"
                    : result.Unparsed ? "unparsed"
                    : result.Said.Count == 0 && result.Did.Count == 0 ? "empty"
                    : "replied";

                if (result.NeedCapability)
                {
                    _log("agent: re-running the turn with the requested capability pack loaded");
                    foreach (var changedId in changedIds) _seenText[changedId] = null;
                    if (chat != null && chat.Count > 0)
                    {
                        lock (_gate) { _chatInbox.InsertRange(0, chat); }
                    }
                    lock (_gate) { _pending = true; }
                }
                else
                {
                    CommitTranscript(chat, instructions, result);
                    if (chatTurn)
                    {
                        try { _engine.SendChatMessage(""); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                _log("agent error: " + ex);
                errorClass = TurnErrorClass(ex);
                double elapsed = clock.Elapsed.TotalSeconds;
                if (errorClass == "timeout" && elapsed > 50 || elapsed > 150)
                    errorClass = "suspended";
                outcome = "error";
                string off = ProxyOffReason(ex.Message) ?? (IsDailyLimit(ex.Message) ? "quota" : null);
                if (chatTurn || off != null)
                {
                    try { _engine.SendChatMessage(FriendlyError(ex)); } catch { }
                }
                if (off != null)
                {
                    _log("agent: proxy is off for this user (" + off + ") — notifying host to fall back");
                    try { AiUnavailable?.Invoke(off); } catch { }
                }
            }
        }
        finally
        {
            if (trigger != null && outcome != null)
                NoteAiTurn(trigger, outcome, clock.Elapsed.TotalSeconds, result, errorClass, promptChars);
            Interlocked.Exchange(ref _busy, 0);
            bool rescheduled;
            lock (_gate)
            {
                rescheduled = _pending && !_disposed;
                if (rescheduled)
                {
                    _pending = false;
                    _debounce?.Dispose();
                    _debounce = new Timer(_ => Think(), null, 300, Timeout.Infinite);
                }
            }
            if (!rescheduled)
            {
                try { _engine.SetAiThinking(false); } catch { }
            }
        }
    }
}
