using Microsoft.Xna.Framework;
using System.Linq;
using System.Text.Json;
using Garvivo.Concepts;

namespace Garvivo.Headless;

/// <summary>
/// One sphere arrangement open in the headless session.
/// </summary>
internal sealed partial class SphereSession
{
    /// <summary>
    /// Untangle the current arrangement in place: reorder the thorts inside each group,
    /// optionally turn groups about their own surface point and nudge them a few degrees,
    /// and commit when anything moved. A scope id may name a group or a meltetix; a meltetix
    /// selects the group it sits in. With no scope every group is untangled.
    /// </summary>
    public object Untangle(List<Guid>? scope, bool turnGroups = true, float maxGroupMoveDegrees = 10f)
    {
        List<Guid>? groupIds = null;
        if (scope is { Count: > 0 })
        {
            groupIds = new List<Guid>();
            foreach (Guid id in scope)
            {
                // A group id is matched before a meltetix id. A meltetix adds its group only once,
                // however many of its members are named.
                var group = CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == id)
                         ?? CurrentArrangement.Groups.FirstOrDefault(x => x.Thorts.Any(t => t.Guid == id));
                if (group == null) continue;
                if (!groupIds.Contains(group.Guid))
                    groupIds.Add(group.Guid);
            }
            // Unknown ids are skipped silently. An error is returned only when none of the ids
            // match.
            if (groupIds.Count == 0)
                return new { ok = false, error = "none of those ids is a group or a meltetix in the current arrangement" };
        }

        // The move limit is clamped to the range 0 to 45 degrees. Zero turns nudging off
        // altogether.
        if (maxGroupMoveDegrees < 0f) maxGroupMoveDegrees = 0f;
        if (maxGroupMoveDegrees > 45f) maxGroupMoveDegrees = 45f;

        UntangleGroups(groupIds, turnGroups, maxGroupMoveDegrees,
            out int before, out int after, out int thortsMoved, out int groupsTurned, out int groupsMoved);

        // Nothing is committed when no thort or group moved.
        if (thortsMoved > 0 || groupsTurned > 0 || groupsMoved > 0)
            Commit();

        return new
        {
            moved = true,
            crossingsBefore = before,
            crossingsAfter = after,
            thortsMoved,
            groupsTurned,
            groupsMoved,
            // The crossings still left after all moves, edge by edge.
            remaining = after == 0 ? null : CrossingDetail(BuildTangleModel(), limit: 40),
            verdict = after == 0
                ? "no pathsteps cross"
                : "what is left needs a bigger change than reordering, turning or nudging: either the GROUPS re-placed (optimise_layout), or a group that fans out in two directions SPLIT in two - see `remaining`",
        };
    }

    /// <summary>
    /// Reorder the thorts within each group only: no turning and no nudging.
    /// Returns how many thorts moved.
    /// </summary>
    int ReorderThorts(IList<Guid>? groupIds, out int before, out int after)
    {
        // With no turning and a zero move limit, only OrderGroup runs. The groups' positions and
        // up vectors are left as they were.
        UntangleGroups(groupIds, turnGroups: false, maxGroupMoveDegrees: 0f, out before, out after,
            out int thortsMoved, out _, out _);
        return thortsMoved;
    }

    // ════════════════════ untangling ════════════════════

    /// <summary>
    /// Order each group's thorts over the hex lattice slots so that path steps leaving
    /// the group start from slots facing the group they reach, and path steps inside
    /// the group join slots close together. The new slots are set without saving.
    /// </summary>
    private void OrderThortsWithinGroups(Guid arrId, List<MeltetixGroup> groups, Vector3[] groupPos)
    {
        int n = groups.Count;
        var groupOf = new Dictionary<Guid, int>();
        for (int gi = 0; gi < n; gi++)
            foreach (var t in groups[gi].Thorts)
                groupOf[t.Guid] = gi;

        var steps = CurrentArrangement.PathSteps.ToList();

        for (int g = 0; g < n; g++)
        {
            var thorts = groups[g].Thorts.ToList();
            int m = thorts.Count;
            if (m < 2) continue;

            var idx = new Dictionary<Guid, int>();
            for (int k = 0; k < m; k++) idx[thorts[k].Guid] = k;

            var inside = new List<(int A, int B)>();                  // both ends inside this group
            var outward = new List<(int T, int OtherGroup)>();        // its meltetix, and the group it reaches for
            foreach (var ps in steps)
            {
                bool fromHere = idx.TryGetValue(ps.BeginGuid, out int a);
                bool toHere = idx.TryGetValue(ps.GotoGuid, out int b);
                // A step from a thort back to itself is ignored.
                if (fromHere && toHere) { if (a != b) inside.Add((a, b)); }
                else if (fromHere && groupOf.TryGetValue(ps.GotoGuid, out int og1) && og1 != g) outward.Add((a, og1));
                else if (toHere && groupOf.TryGetValue(ps.BeginGuid, out int og2) && og2 != g) outward.Add((b, og2));
            }
            if (inside.Count == 0 && outward.Count == 0) continue;

            // Slot positions: the lattice, lead at zero.
            var slots = new Vector2[m];
            for (int k = 0; k < m; k++) slots[k] = HexLatticeOffset(k);

            // The direction toward each group reached for, projected into this group's plane.
            var ni = Vector3.Normalize(groupPos[g]);
            // Near the poles, Up is almost parallel to the normal, and the cross product would be
            // close to zero.
            var up0 = Math.Abs(Vector3.Dot(ni, Vector3.Up)) > 0.95f ? Vector3.Forward : Vector3.Up;
            var n0 = Vector3.Normalize(Vector3.Cross(up0, ni));
            var b0 = Vector3.Cross(ni, n0);
            var dirTo = new Dictionary<int, Vector2>();
            foreach (var (_, og) in outward)
            {
                if (dirTo.ContainsKey(og)) continue;
                var d = groupPos[og] - ni * Vector3.Dot(groupPos[og], ni);
                var dv = new Vector2(Vector3.Dot(d, n0), Vector3.Dot(d, b0));
                // A target directly above or below this group has no direction in the plane. It
                // adds nothing to the cost.
                dirTo[og] = dv.LengthSquared() < 1e-8f ? Vector2.Zero : Vector2.Normalize(dv);
            }

            // Minimum-cost permutation by pairwise-swap hill climbing, starting from the
            // identity.
            var perm = Enumerable.Range(0, m).ToArray();
            Func<int[], float> cost = ord =>
            {
                var pos = new int[m];
                // pos is the inverse of ord: ord[p] names the thort at position p, and pos[t]
                // gives thort t's position.
                for (int p = 0; p < m; p++) pos[ord[p]] = p;
                float total = 0;
                foreach (var (t, og) in outward)
                    total -= Vector2.Dot(slots[pos[t]], dirTo[og]);
                foreach (var (a, b) in inside)
                    total += 0.9f * (slots[pos[a]] - slots[pos[b]]).Length();
                return total;
            };
            float current = cost(perm);
            for (int pass = 0; pass < 6; pass++)
            {
                bool improved = false;
                for (int x = 0; x < m; x++)
                    for (int y = x + 1; y < m; y++)
                    {
                        var trial = perm.ToArray();
                        (trial[x], trial[y]) = (trial[y], trial[x]);
                        float c = cost(trial);
                        // A swap is kept only if it lowers the cost by more than 1e-4. The climb
                        // stops after six passes, or earlier once a pass keeps no swap.
                        if (c < current - 1e-4f) { perm = trial; current = c; improved = true; }
                    }
                if (!improved) break;
            }

            // perm[position] = index into thorts of the meltetix that stands there.
            for (int k = 0; k < m; k++)
                thorts[perm[k]].Meltetix.SetLocation(arrId, slots[k], false);
        }
    }

    /// <summary>
    /// Build the working model from the current arrangement: one node per group and per
    /// meltetix that has a meltetix behind it, each on the unit sphere, and one edge per path
    /// step whose two ends are distinct nodes.
    /// </summary>
    private TangleModel BuildTangleModel()
    {
        var m = new TangleModel { Radius = CurrentArrangement.Radius };
        var dirs = new List<Vector3>();
        var slotOf = new List<int>();

        foreach (var group in CurrentArrangement.Groups)
        {
            // When an id appears twice, the first occurrence wins.
            if (group == null || m.NodeOf.ContainsKey(group.Guid)) continue;
            m.GroupIds.Add(group.Guid);
            m.Group[group.Guid] = group;
            m.GroupDir[group.Guid] = Vector3.Normalize(group.Location);
            m.GroupUp[group.Guid] = group.UpVector;
            m.NodeOf[group.Guid] = dirs.Count;
            dirs.Add(m.GroupDir[group.Guid]);
            // A group's own node has slot -1, so it never takes part in a swap.
            slotOf.Add(-1);

            var members = new List<(int, MeltetixArrangementData)>();
            foreach (var t in group.Thorts)
            {
                // A thort that has no meltetix, or whose id is already a node, gets no node. Its
                // path steps are then dropped from the edges.
                if (t?.Meltetix == null || m.NodeOf.ContainsKey(t.Guid)) continue;
                m.NodeOf[t.Guid] = dirs.Count;
                slotOf.Add(members.Count);
                members.Add((dirs.Count, t));
                dirs.Add(SurfaceDir(m, t.Location, group.Guid));
            }
            m.Members[group.Guid] = members;
            m.Slots[group.Guid] = members.Select(x => x.Item2.Location).ToArray();
            // The separation floor grows with the square root of the member count. With four
            // members it is 2 × FloorRadiusK, and an empty group still gets 1 × FloorRadiusK.
            m.Floor[group.Guid] = FloorRadiusK * (float)Math.Sqrt(Math.Max(1, members.Count));
        }
        m.Dir = dirs.ToArray();
        m.Slot = slotOf.ToArray();
        m.EdgesOf = new List<int>[m.Dir.Length];
        for (int i = 0; i < m.EdgesOf.Length; i++) m.EdgesOf[i] = new List<int>();

        foreach (var ps in CurrentArrangement.PathSteps)
        {
            if (!m.NodeOf.TryGetValue(ps.BeginGuid, out int u) || !m.NodeOf.TryGetValue(ps.GotoGuid, out int v) || u == v)
                continue;
            m.EdgesOf[u].Add(m.Edges.Count);
            m.EdgesOf[v].Add(m.Edges.Count);
            m.Edges.Add((u, v));
        }
        return m;
    }

    private static Vector3 SurfaceDir(TangleModel m, Vector2 location, Guid groupId) =>
        Vector3.Normalize(SurfaceRules.GetSurfaceDirection(location, m.GroupDir[groupId], m.GroupUp[groupId], m.Radius));

    private static void RecomputeGroup(TangleModel m, Guid groupId)
    {
        m.Dir[m.NodeOf[groupId]] = m.GroupDir[groupId];
        var slots = m.Slots[groupId];
        foreach (var (node, _) in m.Members[groupId])
            m.Dir[node] = SurfaceDir(m, slots[m.Slot[node]], groupId);
    }

    /// <summary>
    /// Two great-circle arcs COUNT as crossing when each has one end strictly on one
    /// side of the other's great circle and the other end on the other side. Two
    /// circles on a sphere meet in two antipodal points, so the witness sign then
    /// decides whether the meeting point lies on both arcs. Arcs sharing an endpoint
    /// never count as crossing (they leave the same point).
    /// </summary>
    private static bool ArcsCross(TangleModel m, int e, int f)
    {
        var (a, b) = m.Edges[e];
        var (c, d) = m.Edges[f];
        if (a == c || a == d || b == c || b == d) return false;
        var A = m.Dir[a]; var B = m.Dir[b]; var C = m.Dir[c]; var D = m.Dir[d];
        // Co-located endpoints (two nodes on the same direction) make a degenerate circle
        // normal - zero - against which every sidedness test is meaningless, so such a
        // pair never counts as crossing.
        if (Near(A, C) || Near(A, D) || Near(B, C) || Near(B, D)) return false;
        var n1 = Vector3.Cross(A, B);
        var n2 = Vector3.Cross(C, D);
        // A product of zero or more means C and D lie on the same side of the first circle, or one
        // of them lies on it. Touching therefore never counts as crossing.
        if (Vector3.Dot(n1, C) * Vector3.Dot(n1, D) >= 0f) return false;
        if (Vector3.Dot(n2, A) * Vector3.Dot(n2, B) >= 0f) return false;
        var w = Vector3.Cross(n1, n2);
        // The two great circles meet at w and -w. Flipping w onto A's and B's side picks the
        // meeting point that can lie on the first arc. The pair then crosses only if that same
        // point also lies on C's and D's side.
        if (Vector3.Dot(w, A + B) < 0f) w = -w;
        return Vector3.Dot(w, C + D) > 0f;
    }

    /// <summary>
    /// A squared distance below 1e-8 means the two points are within 1e-4 of each other on the unit
    /// sphere.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b) => Vector3.DistanceSquared(a, b) < 1e-8f;

    private static float ArcLength(TangleModel m, int e) =>
        m.Radius * AngleBetween(m.Dir[m.Edges[e].Item1], m.Dir[m.Edges[e].Item2]);

    /// <summary>
    /// The edges a move of this group can change: every edge at its own node, and
    /// every edge at a meltetix inside it.
    /// </summary>
    private static List<int> RelevantEdges(TangleModel m, Guid groupId, out HashSet<int> set)
    {
        var list = new List<int>();
        set = new HashSet<int>();
        foreach (int e in m.EdgesOf[m.NodeOf[groupId]])
            if (set.Add(e)) list.Add(e);
        foreach (var (node, _) in m.Members[groupId])
            foreach (int e in m.EdgesOf[node])
                if (set.Add(e)) list.Add(e);
        return list;
    }

    /// <summary>
    /// The cost of the layout as far as the moves in question change it: every crossing
    /// weighs CrossingWeight, so a move never buys shorter arcs by adding one, and
    /// the total arc length breaks ties.
    /// </summary>
    private static float TangleCost(TangleModel m, List<int> relevant, HashSet<int> relevantSet)
    {
        float length = 0; int crossings = 0;
        foreach (int e in relevant)
        {
            length += ArcLength(m, e);
            for (int f = 0; f < m.Edges.Count; f++)
                if (f != e && (f < e || !relevantSet.Contains(f)) && ArcsCross(m, e, f))
                    crossings++;
        }
        return crossings * CrossingWeight + length;
    }

    private static int TotalCrossings(TangleModel m)
    {
        int c = 0;
        for (int e = 0; e < m.Edges.Count; e++)
            for (int f = e + 1; f < m.Edges.Count; f++)
                if (ArcsCross(m, e, f)) c++;
        return c;
    }

    /// <summary>
    /// Move 1: swap the slots of a group's thorts, pair by pair, keeping every swap
    /// that lowers the cost, for up to twelve passes. Only the arcs a swap can change
    /// are measured, so one group costs little whatever the canvas holds.
    /// </summary>
    private static bool OrderGroup(TangleModel m, Guid groupId)
    {
        var thorts = m.Members[groupId];
        int n = thorts.Count;
        if (n < 2) return false;
        var relevant = RelevantEdges(m, groupId, out var relevantSet);
        if (relevant.Count == 0) return false;

        bool moved = false;
        float cost = TangleCost(m, relevant, relevantSet);
        for (int pass = 0; pass < 12; pass++)
        {
            bool improved = false;
            for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n; b++)
            {
                int na = thorts[a].Item1, nb = thorts[b].Item1;
                SwapSlots(m, na, nb);
                float c = TangleCost(m, relevant, relevantSet);
                if (c < cost - 1e-3f) { cost = c; improved = moved = true; }
                else SwapSlots(m, na, nb);
            }
            if (!improved) break;
        }
        return moved;
    }

    /// <summary>
    /// Direction and slot index travel together, so the group needs no RecomputeGroup after a swap.
    /// </summary>
    private static void SwapSlots(TangleModel m, int a, int b)
    {
        (m.Dir[a], m.Dir[b]) = (m.Dir[b], m.Dir[a]);
        (m.Slot[a], m.Slot[b]) = (m.Slot[b], m.Slot[a]);
    }

    /// <summary>
    /// Move 2: turn the whole group about its own surface point in steps of
    /// TurnStepDegrees and keep the cheapest turning. The surface point and every
    /// meltetix's slot stay.
    /// </summary>
    private static bool TurnGroup(TangleModel m, Guid groupId)
    {
        if (m.Members[groupId].Count < 2) return false;
        var relevant = RelevantEdges(m, groupId, out var set);
        if (relevant.Count == 0) return false;

        var pos = m.GroupDir[groupId];
        var up = m.GroupUp[groupId];
        float cost = TangleCost(m, relevant, set);
        var start = up;
        // Every turning is measured from the starting up vector, not added to the last one. The
        // zero turning is the cost already held, and a new best must beat it by 1e-3.
        for (float d = TurnStepDegrees; d < 360f; d += TurnStepDegrees)
        {
            // The rotated up vector is projected back onto the tangent plane so rounding errors
            // cannot tilt it off the surface.
            m.GroupUp[groupId] = Orthogonalise(
                Vector3.Transform(up, Matrix.CreateFromAxisAngle(pos, MathHelper.ToRadians(d))), pos);
            RecomputeGroup(m, groupId);
            float c = TangleCost(m, relevant, set);
            if (c < cost - 1e-3f) { cost = c; start = m.GroupUp[groupId]; }
        }
        bool turned = !Near(start, up);
        m.GroupUp[groupId] = start;
        RecomputeGroup(m, groupId);
        return turned;
    }

    /// <summary>
    /// Move 3: shift a group's surface point by 2, 5 or 9 degrees in six bearings,
    /// never further than maxDegrees from where it started and never too close to
    /// another group, and keep the cheapest position.
    /// </summary>
    private static bool NudgeGroup(TangleModel m, Guid groupId, Vector3 origin, float maxDegrees)
    {
        var relevant = RelevantEdges(m, groupId, out var set);
        if (relevant.Count == 0) return false;
        var pos = m.GroupDir[groupId];
        var up = m.GroupUp[groupId];
        float cost = TangleCost(m, relevant, set);
        var start = pos; var startUp = up;

        foreach (float step in new[] { 2f, 5f, 9f })
        {
            for (int k = 0; k < 6; k++)
            {
                // Each bearing starts from the position at the beginning of this call, not from
                // the best position found so far. All eighteen candidates fan out from one point,
                // and the up vector used is the one at entry.
                var b = TangentBearing(pos, up, k * MathF.Tau / 6f);
                var moved = Vector3.Normalize(
                    pos * MathF.Cos(MathHelper.ToRadians(step)) + b * MathF.Sin(MathHelper.ToRadians(step)));
                // origin is the position recorded before the first pass. Nudges made across all
                // four passes together therefore stay within maxDegrees of where the group began.
                if (AngleBetween(moved, origin) > MathHelper.ToRadians(maxDegrees)) continue;
                if (TooClose(m, groupId, moved)) continue;
                m.GroupDir[groupId] = moved;
                m.GroupUp[groupId] = Orthogonalise(up, moved);
                RecomputeGroup(m, groupId);
                float c = TangleCost(m, relevant, set);
                if (c < cost - 1e-3f) { cost = c; start = moved; startUp = m.GroupUp[groupId]; }
            }
        }
        bool moved2 = !Near(start, pos);
        m.GroupDir[groupId] = start;
        m.GroupUp[groupId] = startUp;
        RecomputeGroup(m, groupId);
        return moved2;
    }

    /// <summary>
    /// Whether the candidate point comes nearer to another group than the two groups'
    /// separation floors together allow.
    /// </summary>
    private static bool TooClose(TangleModel m, Guid groupId, Vector3 candidate)
    {
        float floor = m.Floor[groupId];
        foreach (var other in m.GroupIds)
        {
            if (other == groupId) continue;
            float sep = AngleBetween(candidate, m.GroupDir[other]);
            // Two groups must be at least the sum of their floors apart. For example, floors of
            // 0.1 and 0.2 radians require 0.3 radians of separation.
            if (sep < floor + m.Floor[other]) return true;
        }
        return false;
    }

    /// <summary>
    /// A unit tangent at dir, at the given angle from the group's up vector (or from a
    /// fallback axis when up lies along dir).
    /// </summary>
    private static Vector3 TangentBearing(Vector3 dir, Vector3 up, float angle)
    {
        var b = Orthogonalise(up, dir);
        // When the up vector lies along dir, a world axis is used instead. Forward is chosen near
        // the poles so that the fallback itself cannot be parallel to dir.
        if (b.LengthSquared() < 1e-8f) b = Orthogonalise(Math.Abs(Vector3.Dot(dir, Vector3.Up)) > 0.9f ? Vector3.Forward : Vector3.Up, dir);
        var n = Vector3.Normalize(Vector3.Cross(dir, b));
        return Vector3.Normalize(b * MathF.Cos(angle) + n * MathF.Sin(angle));
    }

    private static Vector3 Orthogonalise(Vector3 v, Vector3 axis)
    {
        var w = v - axis * Vector3.Dot(v, axis);
        // When v lies along axis, this returns the zero vector rather than dividing by zero.
        // Callers have to check its length.
        return w.LengthSquared() < 1e-8f ? w : Vector3.Normalize(w);
    }

    /// <summary>
    /// Run up to four passes of the moves over the chosen groups, stopping once a pass
    /// moves nothing, then write moved groups and reordered thorts back to the
    /// arrangement without saving.
    /// </summary>
    private void UntangleGroups(IList<Guid>? groupIds, bool turnGroups, float maxGroupMoveDegrees,
        out int before, out int after, out int thortsMoved, out int groupsTurned, out int groupsMoved)
    {
        var m = BuildTangleModel();
        before = TotalCrossings(m);

        // Ids that are not a group in the model are dropped here.
        var groups = (groupIds ?? (IList<Guid>)m.GroupIds).Where(m.Members.ContainsKey).ToList();
        // Home positions must be captured before any pass runs. Otherwise the nudge limit would be
        // measured from a moving point.
        var home = groups.ToDictionary(id => id, id => m.GroupDir[id]);

        const int passes = 4;
        for (int p = 0; p < passes; p++)
        {
            bool moved = false;
            // Within one pass, every group is reordered first, then every group is turned, then
            // every group is nudged. Later moves therefore see the earlier groups' results.
            foreach (var id in groups) moved |= OrderGroup(m, id);
            if (turnGroups)
                foreach (var id in groups) moved |= TurnGroup(m, id);
            if (maxGroupMoveDegrees > 0)
                foreach (var id in groups) moved |= NudgeGroup(m, id, home[id], maxGroupMoveDegrees);
            if (!moved) break;
        }

        after = TotalCrossings(m);

        // Write back without saving; the caller commits.
        thortsMoved = groupsTurned = groupsMoved = 0;
        foreach (var id in groups)
        {
            var group = m.Group[id];
            // The comparison uses the saved location, so a group nudged away and later back to
            // within 1e-4 of its start counts as unmoved.
            bool relocated = !Near(m.GroupDir[id], Vector3.Normalize(group.Location));
            bool turned = !Near(m.GroupUp[id], group.UpVector);
            if (relocated || turned)
            {
                group.SetLocationNormalizing(m.GroupDir[id] * m.Radius, m.GroupUp[id], false);
                // A group that both moved and turned is counted only as moved.
                if (relocated) groupsMoved++; else groupsTurned++;
            }
            var members = m.Members[id];
            var slots = m.Slots[id];
            for (int i = 0; i < members.Count; i++)
            {
                // Slot starts as each member's own index into Slots and is only ever swapped
                // between members. Any value other than i means this meltetix now takes another
                // member's original position.
                int want = m.Slot[members[i].Item1];
                if (want == i) continue;
                // Slots holds the positions read when the model was built, so write-back only
                // permutes positions that already exist. No new slot is ever created.
                members[i].Item2.Meltetix.SetLocation(CurrentArrangementId, slots[want], false);
                thortsMoved++;
            }
        }
    }

    // ════════════════════ verifying connections ════════════════════

    /// <summary>How many pairs of path steps cross in the current arrangement.</summary>
    int CrossingCount() => TotalCrossings(BuildTangleModel());

    /// <summary>
    /// Describe up to limit crossings: each edge named by its ends' text, and the groups
    /// its ends sit in ("within &lt;group&gt;" when both ends share one).
    /// </summary>
    private List<object> CrossingDetail(TangleModel m, int limit)
    {
        var nameOf = new Dictionary<int, string>();
        foreach (var kv in m.NodeOf) nameOf[kv.Value] = NodeLabel(kv.Key);
        var groupName = new Dictionary<int, string>();
        foreach (var gid in m.GroupIds)
        {
            var g = m.Group[gid];
            var nm = string.IsNullOrEmpty(g.Text) ? "(unnamed group)" : g.Text;
            groupName[m.NodeOf[gid]] = nm;
            foreach (var (node, _) in m.Members[gid]) groupName[node] = nm;
        }
        Func<int, string> label = e =>
        {
            var (u, v) = m.Edges[e]; return nameOf[u] + " -> " + nameOf[v];
        };
        Func<int, string> region = e =>
        {
            var (u, v) = m.Edges[e];
            string a = groupName.TryGetValue(u, out var g1) ? g1 : "?";
            string b = groupName.TryGetValue(v, out var g2) ? g2 : "?";
            return a == b ? "within " + a : a + " / " + b;
        };
        var list = new List<object>();
        // Pairs are listed in edge order, so the limit keeps the crossings between the
        // lowest-numbered edges.
        for (int e = 0; e < m.Edges.Count && list.Count < limit; e++)
            for (int f = e + 1; f < m.Edges.Count && list.Count < limit; f++)
                if (ArcsCross(m, e, f))
                    list.Add(new { edge = label(e), crosses = label(f), group = region(e), alsoGroup = region(f) });
        return list;
    }

    private string NodeLabel(Guid id)
    {
        var meltetix = Thoughts.Thorts.FirstOrDefault(x => x.Guid == id);
        if (meltetix != null)
        {
            string text = (meltetix.Text ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
            // Text is flattened onto one line and cut at 42 characters.
            return text.Length > 42 ? text[..42] + "..." : text;
        }
        var group = CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == id);
        if (group != null)
            return "[group] " + (string.IsNullOrEmpty(group.Text) ? "(unnamed)" : group.Text);
        // An id that names neither a meltetix nor a group is shown by its first eight characters.
        return id.ToString()[..8];
    }
}
