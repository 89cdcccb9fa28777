using System.Text;
using System.Text.Json;

namespace Garvivo.Headless;

/// <summary>
/// OUR clock for "what did the user just touch?" — because an arrangement carries no time at all. Spheres are
/// hand-shaped, and nothing we write down records when a card was added or re-shaped: there is no
/// modified-at to read and no order to infer one from. So the whole answer rests on a clock WE keep:
/// after every change the headless app hands over, each card and group's state is diffed against what we
/// last saw, and whatever differs is stamped with the time it was seen. Nothing is ever derived from
/// tree position, so this stays a reaction to a diff with our own stopwatch.
///
/// Session-only and in memory: switching to another sphere clears it, and a card or group that no longer
/// exists is erased from the book along with everything else about it.
/// </summary>
public sealed class RecencyTracker
{
    // The digest only ever lists the newest this many.
    public const int MaxListed = 20;
    private const string Added = "added";
    private const string Edited = "edited";
    private const string Regrouped = "moved to another group";
    private const string Reordered = "card order changed";
    private const string Moved = "moved";
    private const string Named = "named";
    private const string Renamed = "renamed";
    private const string ColumnMoved = "column moved";
    /// <summary>
    /// Fixes the order in which kinds are listed for one entry, since Kinds is an unordered set and
    /// several kinds can pile up on the same id.
    /// </summary>
    private static readonly string[] KindOrder = [Added, Edited, Named, Renamed, Regrouped, Reordered, ColumnMoved, Moved];
    private readonly Dictionary<string, Touch> _touched = new(StringComparer.Ordinal);
    private Dictionary<string, MeltetixState> _thorts;
    private Dictionary<string, GroupState> _groups;
    private List<string> _columns;
    private string _sphereId;
    private string _arrangementId;

    public int Count => _touched.Count;

    // Re-syncs against <paramref name="root"/> (one sphere's arrangement). When <paramref name="record"/> is
    // true the diff against the previous observation is STAMPED into the log — right for a check-in, where
    // exactly one change just happened. The first observation, or one of a different sphere, only records
    // the pristine point; a different arrangement stamps text changes only, never moves or reordering.
    public void Observe(JsonElement root, System.Collections.Generic.ICollection<string> own, bool record, DateTime now)
    {
        string sphereId = Str(root, "sphereId");
        string arrangementId = Str(root, "arrangementId");

        var thorts = new Dictionary<string, MeltetixState>(StringComparer.Ordinal);
        if (root.TryGetProperty("thorts", out JsonElement ts) && ts.ValueKind == JsonValueKind.Array)
            foreach (JsonElement t in ts.EnumerateArray())
            {
                string id = Str(t, "id");
                if (id is null) continue;
                var state = new MeltetixState { Text = Str(t, "text") ?? "", GroupId = Str(t, "groupId") };

                if (t.TryGetProperty("location", out JsonElement loc) && loc.ValueKind == JsonValueKind.Object)
                {
                    state.HasLocation = true;
                    state.X = Num(loc, "x");
                    state.Y = Num(loc, "y");
                }
                state.Placed = t.TryGetProperty("placedByUser", out JsonElement pb) && pb.ValueKind == JsonValueKind.True;
                thorts[id] = state;
            }

        var groups = new Dictionary<string, GroupState>(StringComparer.Ordinal);
        var columns = new List<string>();
        if (root.TryGetProperty("groups", out JsonElement gs) && gs.ValueKind == JsonValueKind.Array)
            foreach (JsonElement g in gs.EnumerateArray())
            {
                string id = Str(g, "id");
                if (id is null) continue;
                var gstate = new GroupState { Name = Str(g, "name") ?? "" };

                if (g.TryGetProperty("meltetixIds", out JsonElement cards) && cards.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement c in cards.EnumerateArray())
                    {
                        string cid = c.GetString();
                        if (cid is not null) gstate.Cards.Add(cid);
                    }
                groups[id] = gstate;
                columns.Add(id);
            }

        // A switch needs an earlier observation, so the very first call never clears. The log is
        // wiped before anything is stamped, so no mark from the old sphere survives.
        bool switched = _thorts is not null && sphereId != _sphereId;
        if (switched) _touched.Clear();
        // With no earlier observation there is nothing to diff against, so the first call only
        // sets the baseline.
        if (record && _thorts is not null && !switched)
        {
            bool sameArrangement = arrangementId == _arrangementId;
            foreach (var (id, now_) in thorts)
            {
                // A card unseen before is stamped Added only if its id is not in own and it
                // already has text. A blank new card is stamped later, when text first appears.
                if (!_thorts.TryGetValue(id, out MeltetixState was)) { if (!own.Contains(id) && !string.IsNullOrWhiteSpace(now_.Text)) Mark(id, Added, false, now); continue; }
                if (was.Text != now_.Text && !string.IsNullOrWhiteSpace(now_.Text))
                    Mark(id, string.IsNullOrWhiteSpace(was.Text) ? Added : Edited, false, now);
                // Group and position are compared only within one arrangement; across arrangements
                // only text changes are stamped.
                if (!sameArrangement) continue;
                // Regrouped wins over Moved, so a card that changed group and position gets only
                // Regrouped. Both group ids must be present.
                if (was.GroupId is not null && now_.GroupId is not null && was.GroupId != now_.GroupId)
                    Mark(id, Regrouped, false, now);
                else if (now_.Placed && was.HasLocation && now_.HasLocation
                         && (Math.Abs(was.X - now_.X) > 0.001 || Math.Abs(was.Y - now_.Y) > 0.001))
                    Mark(id, Moved, false, now);
            }

            if (sameArrangement)
            {
                foreach (var (id, now_) in groups)
                {
                    // Groups are stamped with isGroup true. A new group with a blank name waits
                    // until it is first named.
                    if (!_groups.TryGetValue(id, out GroupState was)) { if (!string.IsNullOrWhiteSpace(now_.Name)) Mark(id, Added, true, now); continue; }
                    if (was.Name != now_.Name && !string.IsNullOrWhiteSpace(now_.Name))
                        Mark(id, string.IsNullOrWhiteSpace(was.Name) ? Named : Renamed, true, now);
                    // Only cards in both the old and new list are compared, so a card that just
                    // joined the group is not called reordered.
                    foreach (string moved in MovedItems(was.Cards, now_.Cards)) Mark(moved, Reordered, false, now);
                }
                // Column order is the order of the groups array. Moved groups are stamped, not
                // cards.
                foreach (string moved in MovedItems(_columns, columns)) Mark(moved, ColumnMoved, true, now);
            }
        }

        // Drop focus on anything the worktree no longer holds (deleted, or its group deleted)
        foreach (string id in _touched.Keys.ToList())
            if (_touched[id].IsGroup ? !groups.ContainsKey(id) : !thorts.ContainsKey(id)) _touched.Remove(id);

        // The baseline is replaced every call, so each stamp reflects only the change since the
        // previous observation.
        _thorts = thorts;
        _groups = groups;
        _columns = columns;
        _sphereId = sphereId;
        _arrangementId = arrangementId;
    }

    /// <summary>The newest touched cards and groups, newest first, or null when nothing was touched yet.</summary>
    public string Describe(DateTime now)
    {
        if (_touched.Count == 0) return null;
        var sb = new StringBuilder();
        sb.Append("RECENTLY TOUCHED (what the user — or a collaborator — added or changed in THIS session, newest first; before this session nothing has a time):\n");
        foreach (var (id, touch) in _touched.OrderByDescending(kv => kv.Value.At).Take(MaxListed))
        {
            string kinds = string.Join(", ", KindOrder.Where(k => touch.Kinds.Contains(k)));
            if (touch.IsGroup)
            {
                string name = _groups is not null && _groups.TryGetValue(id, out GroupState group) ? group.Name : "";
                sb.Append("- group [").Append(id).Append("] \"").Append(Snippet(name)).Append("\": ");
            }
            else
            {
                string text = _thorts is not null && _thorts.TryGetValue(id, out MeltetixState meltetix) ? meltetix.Text : "";
                sb.Append("- [").Append(id).Append("] \"").Append(Snippet(text)).Append("\": ");
            }
            sb.Append(kinds).Append(", ").Append(Ago(now - touch.At)).Append('\n');
        }
        int more = _touched.Count - MaxListed;
        if (more > 0) sb.Append("(").Append(more).Append(" more touched earlier in this session.)\n");
        return sb.ToString();
    }

    private void Mark(string id, string kind, bool isGroup, DateTime now)
    {
        // IsGroup is fixed at the first mark. Later marks add kinds and move At to the latest
        // time.
        if (!_touched.TryGetValue(id, out Touch touch)) _touched[id] = touch = new Touch { IsGroup = isGroup };
        touch.At = now;
        touch.Kinds.Add(kind);
    }

    /// <summary>The items of <paramref name="after"/> that left their relative order: everything present in both
    /// lists that is not on a longest run kept in the old order.</summary>
    public static List<string> MovedItems(IList<string> before, IList<string> after)
    {
        var result = new List<string>();
        if (before is null || after is null) return result;

        var oldIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        // If before holds a duplicate, its last index wins.
        for (int i = 0; i < before.Count; i++) oldIndex[before[i]] = i;
        List<string> common = after.Where(oldIndex.ContainsKey).ToList();
        // With fewer than two shared items there is no relative order to break.
        if (common.Count < 2) return result;

        int count = common.Count;
        var tails = new List<int>();
        var previous = new int[count];
        for (int k = 0; k < count; k++)
        {
            int value = oldIndex[common[k]];
            // The binary search finds the first tail whose old index is not below value, so kept
            // runs strictly increase.
            int lo = 0, hi = tails.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (oldIndex[common[tails[mid]]] < value) lo = mid + 1;
                else hi = mid;
            }
            // Back-links let one longest run be rebuilt from its last element.
            previous[k] = lo > 0 ? tails[lo - 1] : -1;
            if (lo == tails.Count) tails.Add(k);
            else tails[lo] = k;
        }

        var kept = new HashSet<int>();
        for (int p = tails.Count > 0 ? tails[^1] : -1; p >= 0; p = previous[p]) kept.Add(p);
        for (int r = 0; r < count; r++)
            if (!kept.Contains(r)) result.Add(common[r]);
        return result;
    }

    public static string Ago(TimeSpan span)
    {
        if (span.TotalMinutes < 1) return "under a minute ago";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        // 125 minutes gives "2 h 5 min ago". A negative span gives "under a minute ago".
        return $"{(int)span.TotalHours} h {span.Minutes} min ago";
    }

    private static string Snippet(string text)
    {
        // Double quotes become single quotes so the quoted snippet in Describe stays well formed.
        text = (text ?? "").Replace('\n', ' ').Replace("\"", "'").Trim();
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only text over 8 words is cut and rebuilt with single spaces. Shorter text keeps its
        // inner spacing.
        return words.Length > 8 ? string.Join(" ", words.Take(8)) + "…" : text;
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    private sealed class MeltetixState
    {
        public string GroupId;
        public double X;
        public double Y;
        public bool HasLocation;
        public bool Placed;
        public string Text = "";
    }

    private sealed class GroupState
    {
        public string Name = "";
        public List<string> Cards = new();
    }

    private sealed class Touch
    {
        public DateTime At;
        public bool IsGroup;
        public readonly HashSet<string> Kinds = new();
    }
}
