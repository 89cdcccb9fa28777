/*
 * Runs the agent's turn loop. Start records each meltetix's text and recency state from a
 * snapshot, then subscribes to SphereChanged. Every change restarts a 2.5 s debounce, while a chat
 * message calls Think at once. Think waits while the user is interacting, unless a chat is queued.
 * It then lets only one turn run at a time through _busy and _pending, looping on a pool thread
 * while more requests arrive. CompleteWithRetry sends each prompt, retrying transient failures.
 * All mutable collections are shared across threads and guarded by _gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Garvivo.Headless
{
    public sealed partial class AgentController : IDisposable
    {
        /// <summary>
        /// Ids of thorts the agent posted itself. PostOwnMeltetix fills it, and Start passes it to
        /// the recency tracker.
        /// </summary>
        private readonly HashSet<string> _own = new HashSet<string>();
        private readonly HashSet<string> _ownTrips = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last known text per meltetix id, seeded from the snapshot in Start and updated when the
        /// agent posts.
        /// </summary>
        private readonly Dictionary<string, string> _seenText = new Dictionary<string, string>();
        private readonly RecencyTracker _recency = new RecencyTracker();
        private readonly List<string> _chatInbox = new List<string>();
        /// <summary>
        /// Loaded pack names, compared case-insensitively; turn analytics reports them sorted and
        /// joined with "+".
        /// </summary>
        private readonly HashSet<string> _activeModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _transcript = new List<string>();
        private readonly object _gate = new object();

        public static Func<string, string> HelpTextProvider { get; set; }

        public static Func<string> WhatsNewProvider { get; set; }

        public static Action<string[]> AiAssistAnalytics { get; set; }

        private static void NoteAiAssist(params string[] info)
        {
            // A failing analytics hook is swallowed, so reporting can never fail a turn.
            try { AiAssistAnalytics?.Invoke(info); } catch { }
        }

        public static Action<string[]> AiTurnAnalytics { get; set; }

        /// <summary>
        /// Any chat entry not starting with "(" makes the trigger "chat". If every entry is
        /// parenthesised, "(Responding to…" gives "answer" and anything else gives "system". With
        /// no chat, instructions give "instruction", and otherwise the trigger is "proactive".
        /// </summary>
        private static string TurnTrigger(List<string> chats, List<string> instructions)
        {
            if (chats != null && chats.Count > 0)
            {
                if (chats.Any(c => !c.StartsWith("(", StringComparison.Ordinal))) return "chat";
                if (chats.Any(c => c.StartsWith("(Responding to", StringComparison.Ordinal))) return "answer";
                return "system";
            }
            return instructions != null && instructions.Count > 0 ? "instruction" : "proactive";
        }

        /// <summary>
        /// Order matters: the daily-limit and proxy checks run before the status-code checks. For
        /// example, a message containing "429" maps to "rate" only if neither earlier check
        /// matched. Unmatched errors fall back to the exception's type name.
        /// </summary>
        private static string TurnErrorClass(Exception ex)
        {
            string err = ex?.Message ?? "";
            if (IsDailyLimit(err)) return "daily-cap";
            string proxyOff = ProxyOffReason(err);
            if (proxyOff != null) return proxyOff;
            if (err.Contains("401")) return "signed-out";
            if (err.Contains("413")) return "too-large";
            if (err.Contains("429")) return "rate";
            if (err.Contains("500") || err.Contains("502") || err.Contains("503") || err.Contains("504")) return "server";
            if (ex is TaskCanceledException || ex is TimeoutException || err.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0) return "timeout";
            return ex?.GetType().Name ?? "unknown";
        }

        private void NoteAiTurn(string trigger, string result, double seconds, TurnOutcome outcome, string error, int promptChars)
        {
            try
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Counts each action kind, sorted by name. For example, Did {say, connect, say}
                // gives "connect:1;say:2".
                string did = outcome == null ? ""
                    : string.Join(";", outcome.Did.GroupBy(o => o)
                        .OrderBy(g => g.Key, StringComparer.Ordinal)
                        .Select(g => g.Key + ":" + g.Count().ToString(inv)));
                AiTurnAnalytics?.Invoke(new[]
                {
                    trigger,
                    result,
                    seconds.ToString("0.0", inv),
                    (outcome?.Said.Count ?? 0).ToString(inv),
                    did,
                    (outcome?.Refused.Count ?? 0).ToString(inv),
                    error ?? "",
                    promptChars.ToString(inv),
                    string.Join("+", _activeModules.OrderBy(m => m, StringComparer.Ordinal))
                });
            }
            catch { }
        }

        public AgentController(IAgentEngine engine, ILlmClient llm, string systemPrompt)
        {
            _engine = engine;
            _llm = llm;
            _systemPrompt = string.IsNullOrWhiteSpace(systemPrompt) ? DefaultSystemPrompt : systemPrompt;
            _log = engine.Log;
        }

        public void Start()
        {
            try
            {
                // Serialising the snapshot and re-parsing it lets the code read it by JSON
                // property name. Any failure is swallowed, so Start still subscribes and logs.
                using (var doc = JsonDocument.Parse(JsonSerializer.Serialize(_engine.Snapshot())))
                {
                    foreach (var t in doc.RootElement.GetProperty("thorts").EnumerateArray())
                        _seenText[t.GetProperty("id").GetString()] = t.TryGetProperty("text", out var tx) ? tx.GetString() ?? "" : "";

                    lock (_gate) _recency.Observe(doc.RootElement, _own, false, DateTime.UtcNow);
                }
            }
            catch { }
            _engine.SphereChanged += OnChanged;
            _log("agent: connected (" + _llm.Provider + "/" + _llm.Model + "), watching for collaborator edits");
        }

        public Guid? PostOwnMeltetix(string text)
        {
            try
            {
                var id = _engine.AddMeltetix(text, null, null, null, null, true, null);
                // Recording the id as the agent's own, under the lock, lets the recency
                // observation tell this meltetix apart from user edits.
                lock (_gate) { _own.Add(id.ToString()); _seenText[id.ToString()] = text ?? ""; }
                return id;
            }
            catch (Exception ex)
            {
                _log("agent: PostOwnMeltetix failed: " + ex.Message);
                return null;
            }
        }

        public void SendUserMessage(string text)
        {
            if (_disposed || string.IsNullOrWhiteSpace(text)) return;
            lock (_gate) _chatInbox.Add(text.Trim());
            Think();
        }

        private void OnChanged(object snapshot)
        {
            if (_disposed) return;
            lock (_gate)
            {
                _debounce?.Dispose();
                // One-shot timer: the period is Infinite, so it fires once, 2500 ms after the
                // latest change.
                _debounce = new Timer(_ => Think(), null, 2500, Timeout.Infinite);
            }
            // Shows the thinking state as soon as a change arrives, before the debounce fires.
            try { _engine.SetAiThinking(true); } catch { }
        }

        private void Think()
        {
            if (_disposed) return;

            bool userInteracting;
            try { userInteracting = _engine.IsUserInteracting; } catch { userInteracting = false; }

            bool hasChat;
            lock (_gate) hasChat = _chatInbox.Count > 0;

            // A queued chat overrides the wait; otherwise Think reschedules itself in 1.5 s and
            // returns.
            if (userInteracting && !hasChat)
            {
                lock (_gate)
                {
                    if (!_disposed)
                    {
                        _debounce?.Dispose();
                        _debounce = new Timer(_ => Think(), null, 1500, Timeout.Infinite);
                    }
                }
                return;
            }

            lock (_gate)
            {
                // Claiming _busy inside the same lock the worker uses to reset it means a request
                // cannot land between the worker's pending check and its reset and be lost.
                if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                {
                    _pending = true;
                    return;
                }
            }
            Task.Run(async () =>
            {
                while (!_disposed)
                {
                    try
                    {
                        await ThinkAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log("agent: turn failed — " + ex.Message);
                    }
                    bool rerun;
                    // The worker clears _busy only when nothing is pending; otherwise it loops and
                    // runs another turn.
                    lock (_gate) { rerun = _pending; _pending = false; if (!rerun) Interlocked.Exchange(ref _busy, 0); }
                    if (!rerun)
                    {
                        try { _engine.SetAiThinking(false); } catch { }
                        break;
                    }
                }
            });
        }

        private async Task<string> CompleteWithRetry(PromptAssembly prompt, string user)
        {
            // The first attempt runs immediately, the second after 3 s and the third after 8 s.
            int[] delaysMs = { 0, 3000, 8000 };
            Exception last = null;
            var byParts = prompt.Parts != null ? _llm as IPromptPartsLlmClient : null;
            for (int attempt = 0; attempt < delaysMs.Length; attempt++)
            {
                if (delaysMs[attempt] > 0) await Task.Delay(delaysMs[attempt]).ConfigureAwait(false);
                try
                {
                    return byParts != null
                        ? await byParts.CompleteAsync(prompt, user).ConfigureAwait(false)
                        : await _llm.CompleteAsync(prompt.Text, user).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    last = ex;
                    string m = ex.Message ?? "";
                    bool transient =
                        m.Contains("429") || m.Contains("503") ||
                        m.IndexOf("overload", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        m.IndexOf("unavailable", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Only messages containing 429, 503, "overload" or "unavailable" are retried,
                    // and never a daily-limit or proxy-off error. For example, "401" is rethrown
                    // at once.
                    if (!transient || IsDailyLimit(m) || ProxyOffReason(m) != null) throw;
                    _log($"agent: transient LLM error (attempt {attempt + 1}/{delaysMs.Length}), retrying — {Trunc(m, 120)}");
                }
            }
            // Reached only after all three attempts fail with transient errors; it rethrows the
            // last one.
            throw last;
        }
    }
}
