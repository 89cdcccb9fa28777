/*
 * Repositions groups as unit directions on a sphere, then lets their detail orbits settle and
 * commits. Arrange turns path steps into a graph between groups, with thort endpoints mapped to
 * their owning group, and splits it into connected components. ClassifyAndLayout lays each
 * component out as a flat pattern, and ProjectTangentLayout bends that pattern onto the sphere
 * around a centre direction. GatherGroups squeezes chosen groups into a cap around an axis,
 * DistributeGroups spreads every group by mutual repulsion, and EncircleGroup rings a core group's
 * direct neighbours. Each public operation writes positions with SetLocationNormalizing, then
 * calls RunAutoMovement and Commit in that order.
 */
namespace Garvivo.Headless;

using Microsoft.Xna.Framework;
using Garvivo.Concepts;

/// <summary>
/// Layout operations that move groups on the sphere, then settle detail orbits and commit.
/// </summary>
internal sealed partial class SphereSession
{
    /// <summary>
    /// Rounding can push the dot product of two normalized vectors slightly past ±1, which would
    /// make Acos return NaN, so it is clamped first. Parallel inputs give 0 and opposite inputs
    /// give π.
    /// </summary>
    private static float AngleBetween(Vector3 a, Vector3 b)
    {
        double d = System.Math.Max(-1.0, System.Math.Min(1.0, (double)Vector3.Dot(Vector3.Normalize(a), Vector3.Normalize(b))));
        return (float)System.Math.Acos(d);
    }

    /// <summary>
    /// Tries groupIndex first and meltetixGroup only when that misses. If both miss, index holds
    /// the value left by the second lookup.
    /// </summary>
    private static bool TryEndpointGroup(Guid endpoint, Dictionary<Guid, int> groupIndex, Dictionary<Guid, int> meltetixGroup, out int index)
    {
        if (groupIndex.TryGetValue(endpoint, out index))
            return true;
        return meltetixGroup.TryGetValue(endpoint, out index);
    }

    /// <summary>
    /// Arrange connected subgraphs on the sphere so every group has free idea/context (detail)
    /// space in its direction. Each connected component becomes a pattern around its own
    /// centroid: chain, star, ring, tree, or general circle.
    /// </summary>
    public object Arrange(List<Guid>? scope, string style, string spacing, bool reduceCrossings)
    {
        // The arrangement id is read before anything moves, and the same id is passed to
        // OrderThortsInGroup for every node afterwards.
        Guid historyId = this.CurrentArrangementId;
        List<MeltetixGroup> groups = this.CurrentArrangement.Groups.ToList();
        HashSet<Guid> nodes;
        // A scope id may name a group or a thort; a thort id resolves to the group that holds it,
        // and ids that match neither are dropped. If nothing resolves, nodes stays empty and no
        // group is placed, but the auto-movement and the commit still run.
        if (scope != null && scope.Count > 0)
        {
            nodes = [];
            foreach (Guid id in scope)
            {
                MeltetixGroup? g = groups.FirstOrDefault(x => x.Guid == id)
                    ?? groups.FirstOrDefault(x => x.Thorts.Any(t => t.Guid == id));
                if (g != null)
                    nodes.Add(g.Guid);
            }
        }
        else
        {
            nodes = new HashSet<Guid>(groups.Select(g => g.Guid));
        }

        // Both group ids and thort ids map to their group, so a path step between two thorts
        // counts as a link between their groups.
        Dictionary<Guid, Guid> endpointGroup = new Dictionary<Guid, Guid>();
        foreach (MeltetixGroup g in groups)
        {
            endpointGroup[g.Guid] = g.Guid;
            foreach (MeltetixArrangementData d in g.Thorts)
                endpointGroup[d.Guid] = g.Guid;
        }

        Dictionary<Guid, HashSet<Guid>> adj = new Dictionary<Guid, HashSet<Guid>>();
        foreach (Guid n in nodes)
            adj[n] = new HashSet<Guid>();
        // Steps with an unknown endpoint are skipped, and so are steps inside one group and steps
        // that leave the scope. Because neighbours are kept in sets, several steps between the
        // same two groups make one edge.
        foreach (PathStep s in this.CurrentArrangement.PathSteps)
        {
            if (!endpointGroup.TryGetValue(s.BeginGuid, out Guid a) ||
                !endpointGroup.TryGetValue(s.GotoGuid, out Guid b) || a == b)
                continue;
            if (!nodes.Contains(a) || !nodes.Contains(b))
                continue;
            adj[a].Add(b);
            adj[b].Add(a);
        }

        // Components of a single group have no links to lay out and are dropped, so isolated
        // groups keep their current location.
        List<List<Guid>> comps = ConnectedComponents(nodes, adj)
            .Where(c => c.Count >= 2)
            .ToList();
        int positioned = 0;
        List<string> placements = new List<string>();

        for (int ci = 0; ci < comps.Count; ci++)
        {
            List<Guid> comp = comps[ci];
            // A lone component stays centred on its current average direction. With several
            // components, each gets its own SpreadDir direction by index so their patterns do not
            // land on each other.
            Vector3 centre = comps.Count == 1
                ? this.ComponentCentroidDir(comp)
                : SpreadDir(ci, comps.Count);
            string used = this.ClassifyAndLayout(comp, adj, style, spacing, centre);
            placements.Add(used);
            positioned += comp.Count;
        }

        // Ordering runs for every node in scope, including isolated groups that were not moved.
        foreach (Guid id in nodes)
            this.OrderThortsInGroup(id, historyId);

        // Detail orbits AFTER group placement, so regions follow their new spots.
        this.Thoughts.RunAutoMovement(true, false, 20);
        // Only markerCount from the reorder is reported back.
        this.ReorderThorts([.. nodes], out int _, out int markerCount);
        this.Commit();
        return new
        {
            ok = true,
            groupsArranged = positioned,
            components = comps.Count,
            placements,
            markerCount,
        };
    }

    /// <summary>
    /// Gather the chosen groups into a cap around one direction (a named side, a group, or
    /// their centroid), keeping their relative layout around that direction.
    /// </summary>
    public object GatherGroups(List<Guid>? scope, string? side, float? spreadDegrees)
    {
        // Scope resolves the same way as in Arrange, but when no id matches, targets falls back to
        // all groups instead of to none.
        List<MeltetixGroup> all = this.CurrentArrangement.Groups.ToList();
        List<MeltetixGroup> targets = all;
        if (scope != null && scope.Count > 0)
        {
            HashSet<Guid> want = [];
            foreach (Guid id in scope)
            {
                MeltetixGroup? g = all.FirstOrDefault(x => x.Guid == id)
                    ?? all.FirstOrDefault(x => x.Thorts.Any(t => t.Guid == id));
                if (g != null)
                    want.Add(g.Guid);
            }
            if (want.Count > 0)
                targets = all.Where(g => want.Contains(g.Guid)).ToList();
        }

        int n = targets.Count;
        if (n == 0)
            return new { done = true, repositioned = 0 };

        Vector3 ax = Vector3.Zero;
        string used = "centroid";
        // Named sides map to fixed axes. Any other text is tried first as a group Guid and then as
        // a case-insensitive group Text, and a group sitting at the origin is ignored as an axis.
        string key = (side ?? "").Trim().ToLowerInvariant();
        if (key.Length > 0)
        {
            switch (key)
            {
                case "front": ax = Vector3.Forward; used = key; break;
                case "back":
                case "behind": ax = Vector3.Backward; used = key; break;
                case "left": ax = Vector3.Left; used = key; break;
                case "right": ax = Vector3.Right; used = key; break;
                case "up":
                case "top": ax = Vector3.Up; used = key; break;
                case "down":
                case "bottom": ax = Vector3.Down; used = key; break;
                default:
                    {
                        MeltetixGroup? named = null;
                        if (Guid.TryParse(side, out Guid sideId))
                            named = all.FirstOrDefault(x => x.Guid == sideId);
                        named ??= all.FirstOrDefault(x => string.Equals(x.Text, side, StringComparison.OrdinalIgnoreCase));
                        if (named != null && named.Location.LengthSquared() > 0.000001f)
                        {
                            ax = named.Location;
                            used = "group " + named.Guid;
                        }
                        break;
                    }
            }
        }

        // With no usable side, the axis is the sum of the target locations.
        if (ax.LengthSquared() < 0.000001f)
        {
            foreach (MeltetixGroup g in targets)
                ax += g.Location;
            used = "centroid";
        }
        // The sum can cancel out, for example for two groups at opposite points. In that case the
        // first group with a real location is used, or Forward if there is none.
        if (ax.LengthSquared() < 0.0001f)
        {
            MeltetixGroup? any = targets.FirstOrDefault(g => g.Location.LengthSquared() > 0.0001f);
            ax = any != null ? any.Location : Vector3.Forward;
            used = "fallback";
        }
        ax.Normalize();

        // The cap half-angle is clamped to 5..85 degrees, so a request of 120 becomes 85 and a
        // request of 2 becomes 5.
        float degrees = spreadDegrees ?? OverlapPush;
        if (degrees < 5f)
            degrees = 5f;
        if (degrees > 85f)
            degrees = 85f;
        float capRadians = degrees * (float)(System.Math.PI / 180.0);

        // Keep the existing shape: each group's angle from the axis is scaled down so the
        // farthest lands no farther than the cap edge (capRadians).
        List<Vector3> cur = new List<Vector3>(n);
        List<Vector3> dirs = new List<Vector3>(n);
        List<float> angles = new List<float>(n);
        float maxAng = 0f;
        for (int i = 0; i < n; i++)
        {
            Vector3 d = targets[i].Location;
            if (d.LengthSquared() < 0.000001f)
                d = SpreadDir(i, n);
            d.Normalize();
            dirs.Add(d);
            float dot = Vector3.Dot(d, ax);
            if (dot > 1f)
                dot = 1f;
            if (dot < -1f)
                dot = -1f;
            float ang = (float)System.Math.Acos(dot);
            angles.Add(ang);
            if (ang > maxAng)
                maxAng = ang;
        }

        // The scale only ever shrinks. Example: if the farthest group is 90° from the axis and the
        // cap is 30°, the scale is 1/3 and a group at 45° moves to 15°. If every group is already
        // inside the cap, the scale is 1 and nothing moves outward.
        float scale = maxAng > 0.000001f ? System.Math.Min(1f, capRadians / maxAng) : 1f;
        for (int i = 0; i < n; i++)
        {
            float theta = angles[i] * scale;
            // Removing the axis component leaves the direction in which the group leans away from
            // the axis; the new point is rebuilt along that same bearing.
            Vector3 tangent = dirs[i] - ax * Vector3.Dot(dirs[i], ax);
            // A zero tangent means the group lies on the axis or exactly opposite it. On the axis
            // it stays there. Opposite the axis it has no bearing, so the index picks a bearing
            // around the axis, which fans several such groups out.
            if (tangent.LengthSquared() < 0.0000000001f)
            {
                if (theta < 0.0001f)
                {
                    cur.Add(ax);
                    continue;
                }
                TangentBasis(ax, out Vector3 tu, out Vector3 tv);
                double swirl = 2.0 * System.Math.PI * i / System.Math.Max(1, n);
                tangent = tu * (float)System.Math.Cos(swirl) + tv * (float)System.Math.Sin(swirl);
            }
            tangent.Normalize();
            // Moving theta radians from the axis along the unit tangent on the great circle gives
            // cos(theta)·axis + sin(theta)·tangent.
            cur.Add(Vector3.Normalize(ax * (float)System.Math.Cos(theta) + tangent * (float)System.Math.Sin(theta)));
        }

        // Locations are written only after all new directions are computed from the old ones.
        for (int i = 0; i < n; i++)
            targets[i].SetLocationNormalizing(cur[i], false);

        this.Thoughts.RunAutoMovement(true, false, 20);
        this.Commit();
        float maxDeg = maxAng * (180f / (float)System.Math.PI);
        return new
        {
            done = true,
            repositioned = n,
            totalGroups = all.Count,
            direction = used,
            targetDegrees = degrees,
            originalMaxDegrees = maxDeg,
            finalMaxDegrees = maxDeg * scale,
        };
    }

    /// <summary>
    /// Spread all groups evenly across the sphere with a fixed number of pairwise 1/d² push
    /// steps on their unit directions.
    /// </summary>
    public object DistributeGroups()
    {
        List<MeltetixGroup> gs = this.CurrentArrangement.Groups.ToList();
        int n = gs.Count;
        if (n < 2)
            return new { done = true, repositioned = n };

        List<Vector3> cur = new List<Vector3>(n);
        for (int i = 0; i < n; i++)
        {
            Vector3 d = gs[i].Location;
            if (d.LengthSquared() < 0.000001f)
                d = SpreadDir(i, n);
            d.Normalize();
            cur.Add(d);
        }

        // The loop runs 80 fixed rounds with no convergence test. In each round, every force is
        // computed from the previous round's positions before any group moves, so the order of
        // groups in the list does not bias the result.
        for (int iter = 0; iter < 80; iter++)
        {
            Vector3[] forces = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 f = Vector3.Zero;
                for (int j = 0; j < n; j++)
                {
                    if (i == j)
                        continue;
                    Vector3 diff = cur[i] - cur[j];
                    float ds = diff.LengthSquared();
                    // Two coincident groups have no push direction, so a deterministic SpreadDir
                    // direction with unit strength is used instead, built from the pair indices.
                    if (ds < 0.000001f)
                    {
                        diff = SpreadDir(i * 7 + j + 1, n * 8);
                        ds = 1f;
                    }
                    diff.Normalize();
                    // The push is a unit vector scaled by one over the squared chord distance.
                    // Example: two groups 0.5 apart each push the other with strength 4, which at
                    // the 0.05 step moves each by 0.2 before it is pulled back onto the sphere.
                    f += diff * (1f / ds);
                }
                forces[i] = f;
            }

            for (int i = 0; i < n; i++)
            {
                // Adding the force step and normalizing keeps each direction on the unit sphere.
                // If the step lands at the origin, the old direction is kept.
                Vector3 next = cur[i] + forces[i] * 0.05f;
                if (next.LengthSquared() < 0.000001f)
                    next = cur[i];
                next.Normalize();
                cur[i] = next;
            }
        }

        for (int i = 0; i < n; i++)
            gs[i].SetLocationNormalizing(cur[i], false);

        this.Thoughts.RunAutoMovement(true, false, 20);
        this.Commit();
        return new { done = true, repositioned = n };
    }

    /// <summary>
    /// Map tangent-plane points around <paramref name="centre"/> onto the sphere, scaled so
    /// the farthest point lies no more than <paramref name="maxAngle"/> from the centre.
    /// </summary>
    private static void ProjectTangentLayout(
        Dictionary<Guid, Vector2> pts,
        Vector3 centre,
        Vector3 u,
        Vector3 v,
        float maxAngle,
        Action<Guid, Vector3> place)
    {
        // Scale tangent plane to sphere so worst radius <= maxAngle (idea space cap).
        float maxR = 0f;
        // The distance from the origin of the flat layout is used directly as the angle from the
        // centre. Example: with maxR 1.2 and maxAngle 0.6 the scale is 0.5, so a point at radius
        // 0.8 ends up 0.4 radians from the centre.
        foreach (Vector2 p in pts.Values)
            maxR = System.Math.Max(maxR, p.Length());
        float scale = maxR > 0.000001f ? System.Math.Min(1f, maxAngle / maxR) : 1f;

        foreach (KeyValuePair<Guid, Vector2> kv in pts)
        {
            Vector2 pr = kv.Value;
            float az = pr.Length();
            Vector3 fin;
            if (az < 0.000001f)
            {
                fin = centre;
            }
            else
            {
                // u and v span the plane perpendicular to centre, so the flat offset becomes a
                // direction on the sphere; the point then moves th radians along it.
                Vector3 dir = (u * pr.X + v * pr.Y);
                if (dir.LengthSquared() < 0.000000000001f)
                {
                    fin = centre;
                }
                else
                {
                    dir.Normalize();
                    float th = az * scale;
                    fin = centre * (float)System.Math.Cos(th) + dir * (float)System.Math.Sin(th);
                }
            }

            // A zero result can only come from a zero centre; falling back to centre keeps
            // Normalize from dividing by zero.
            if (fin.LengthSquared() < 0.000001f)
                fin = centre;
            fin.Normalize();
            place(kv.Key, fin);
        }
    }

    /// <summary>
    /// Place the groups directly linked to a core group evenly on a circle around it; the
    /// core group itself stays where it is.
    /// </summary>
    public object EncircleGroup(Guid coreGroupId)
    {
        MeltetixGroup? core = this.CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == coreGroupId);
        if (core == null)
            return new { ok = false, error = "unknown group (coreGroupId from snapshot.groups)" };

        // As in Arrange, thort ids map to their owning group, so links from any thort count as
        // links from the group.
        Dictionary<Guid, Guid> endpointGroup = new Dictionary<Guid, Guid>();
        foreach (MeltetixGroup g in this.CurrentArrangement.Groups)
        {
            endpointGroup[g.Guid] = g.Guid;
            foreach (MeltetixArrangementData d in g.Thorts)
                endpointGroup[d.Guid] = g.Guid;
        }

        List<Guid> orderedNeighbours = [];
        HashSet<Guid> seen = [];
        // Neighbours are kept in the order they first appear in the path steps, with duplicates
        // removed and links inside the core group ignored. That order sets their position around
        // the circle.
        foreach (PathStep s in this.CurrentArrangement.PathSteps)
        {
            if (!endpointGroup.TryGetValue(s.BeginGuid, out Guid a) ||
                !endpointGroup.TryGetValue(s.GotoGuid, out Guid b))
                continue;
            Guid other;
            if (a == coreGroupId && b != coreGroupId)
                other = b;
            else if (b == coreGroupId && a != coreGroupId)
                other = a;
            else
                continue;
            if (seen.Add(other))
                orderedNeighbours.Add(other);
        }

        if (orderedNeighbours.Count == 0)
            return new { done = true, coreGroupId = core.Guid.ToString(), positioned = 0 };

        // A core at the origin is treated as facing Forward. The core is never placed, so its own
        // location is left unchanged.
        Vector3 c = core.Location;
        if (c.LengthSquared() < 0.000001f)
            c = Vector3.Forward;
        c.Normalize();

        TangentBasis(c, out Vector3 u, out Vector3 v);
        // Adjacent points on a circle of radius R with n points are 2R·sin(π/n) apart, so R is
        // chosen to keep that gap at 0.6, with R never below 0.6. Example: 6 neighbours give R =
        // 0.6/(2·0.5) = 0.6, and 12 give about 1.16. With one neighbour, the Max(2, …) makes R
        // 0.3, which is then raised to 0.6.
        float dAng = System.Math.Max(0.6f, 0.6f / (2.0f * (float)System.Math.Sin(System.Math.PI / System.Math.Max(2, orderedNeighbours.Count))));
        Dictionary<Guid, Vector2> pts = new Dictionary<Guid, Vector2>();
        for (int i = 0; i < orderedNeighbours.Count; i++)
        {
            double theta = 2.0 * System.Math.PI * i / orderedNeighbours.Count;
            pts[orderedNeighbours[i]] = new Vector2(
                (float)(System.Math.Cos(theta) * dAng),
                (float)(System.Math.Sin(theta) * dAng));
        }

        // The ring can still shrink here if its radius exceeds LayoutCapRadians.
        ProjectTangentLayout(pts, c, u, v, LayoutCapRadians, (gid, dir) =>
        {
            MeltetixGroup? eg = this.CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == gid);
            if (eg != null)
                eg.SetLocationNormalizing(dir, false);
        });

        this.Thoughts.RunAutoMovement(true, false, 20);
        this.Commit();
        return new { done = true, coreGroupId = core.Guid.ToString(), positioned = orderedNeighbours.Count };
    }

    /// <summary>
    /// The search is an iterative depth-first search. A node is marked visited when it is pushed,
    /// so it is pushed once and appears in exactly one component. Every neighbour in adj must also
    /// be a key in adj, which Arrange guarantees by only linking nodes in scope.
    /// </summary>
    private static List<List<Guid>> ConnectedComponents(HashSet<Guid> nodes, Dictionary<Guid, HashSet<Guid>> adj)
    {
        HashSet<Guid> visited = new HashSet<Guid>();
        List<List<Guid>> result = new List<List<Guid>>();
        foreach (Guid start in nodes)
        {
            if (visited.Contains(start))
                continue;
            List<Guid> comp = new List<Guid>();
            Stack<Guid> stack = new Stack<Guid>();
            stack.Push(start);
            visited.Add(start);
            while (stack.Count > 0)
            {
                Guid cur = stack.Pop();
                comp.Add(cur);
                foreach (Guid next in adj[cur])
                {
                    if (!visited.Contains(next))
                    {
                        visited.Add(next);
                        stack.Push(next);
                    }
                }
            }
            result.Add(comp);
        }
        return result;
    }

    /// <summary>
    /// Raw locations are summed, so farther-out vectors weigh more. A sum that cancels to nearly
    /// zero, or a component with no groups found, falls back to Forward.
    /// </summary>
    private Vector3 ComponentCentroidDir(List<Guid> comp)
    {
        Vector3 sum = Vector3.Zero;
        foreach (Guid gid in comp)
        {
            MeltetixGroup? g = this.CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == gid);
            if (g != null)
                sum += g.Location;
        }
        if (sum.LengthSquared() < 0.0001f)
            return Vector3.Forward;
        sum.Normalize();
        return sum;
    }

    /// <summary>
    /// Consecutive indices step by the golden angle, π·(3−√5), around a spiral. y runs evenly
    /// through count bands and is scaled to ±0.85 to keep points off the poles. Example: i = 0 with
    /// count 2 gives y = −0.425. Indices at or beyond count push y past that band.
    /// </summary>
    private static Vector3 SpreadDir(int i, int count)
    {
        double angle = System.Math.PI * (3.0 - System.Math.Sqrt(5.0)) * i;
        double y = ((i + 0.5) / System.Math.Max(1, count) * 2.0 - 1.0) * 0.85;
        double r = System.Math.Sqrt(System.Math.Max(0.0, 1.0 - y * y));
        Vector3 d = new Vector3((float)(System.Math.Cos(angle) * r), (float)y, (float)(System.Math.Sin(angle) * r));
        if (d.LengthSquared() < 0.000001f)
            d = Vector3.Forward;
        d.Normalize();
        return d;
    }

    private static void TangentBasis(Vector3 c, out Vector3 u, out Vector3 v)
    {
        // The helper is swapped when c is within about 25° of Up, so the cross product never
        // collapses. For a unit c, u and v are orthonormal and both perpendicular to c.
        Vector3 helper = System.Math.Abs(Vector3.Dot(c, Vector3.Up)) > 0.9f ? Vector3.Right : Vector3.Up;
        u = Vector3.Normalize(Vector3.Cross(c, helper));
        v = Vector3.Normalize(Vector3.Cross(c, u));
    }

    private string ClassifyAndLayout(
        List<Guid> comp,
        Dictionary<Guid, HashSet<Guid>> adj,
        string style,
        string spacing,
        Vector3 centre)
    {
        int count = comp.Count;
        // Degrees count only neighbours inside the scope, and edges counts each undirected link
        // once.
        Dictionary<Guid, int> deg = comp.ToDictionary(g => g, g => adj[g].Count);
        int edges = comp.Sum(g => deg[g]) / 2;
        string kind = (style ?? "auto").ToLowerInvariant();
        if (string.IsNullOrEmpty(kind) || kind == "auto")
        {
            int leaves = deg.Values.Count(dv => dv == 1);
            int maxDeg = deg.Values.Max();
            // A connected component with count − 1 edges is a tree. Example with four groups:
            // degrees 1,2,2,1 give a chain, while 3,1,1,1 give a star, since one group touches all
            // the others. Two linked groups count as a chain.
            if (edges == count - 1)
            {
                if (leaves == 2 && deg.Values.All(dv => dv <= 2))
                    kind = "chain";
                else if (maxDeg == count - 1)
                    kind = "star";
                else
                    kind = "tree";
            }
            else if (edges == count && deg.Values.All(dv => dv == 2))
            {
                kind = "ring";
            }
            else
            {
                kind = "general";
            }
        }

        // The "spread" spacing widens both the flat step and the cap; any other spacing, including
        // null, uses the tighter values.
        bool spread = spacing != null && spacing.ToLowerInvariant() == "spread";
        float step = spread ? 0.75f : 0.42f;
        Dictionary<Guid, Vector2> pts = new Dictionary<Guid, Vector2>();
        // An explicit style skips the classification. "cycle" is reported as "ring", and an
        // unknown style falls to the circle layout and is reported as "general".
        switch (kind)
        {
            case "chain":
                LayoutChain(comp, adj, deg, step, pts);
                break;
            case "star":
                LayoutStar(comp, deg, step, pts);
                break;
            case "ring":
            case "cycle":
                kind = "ring";
                LayoutCycle(comp, adj, step, pts);
                break;
            case "tree":
                LayoutTree(comp, adj, deg, step, pts);
                break;
            default:
                kind = "general";
                LayoutCircle(comp, step, pts);
                break;
        }

        // Any member the chosen layout left unplaced sits at the centre direction.
        foreach (Guid id in comp)
        {
            if (!pts.ContainsKey(id))
                pts[id] = Vector2.Zero;
        }

        TangentBasis(centre, out Vector3 u, out Vector3 v);
        float cap = spread ? SpreadCapRadians : LayoutCapRadians;
        ProjectTangentLayout(pts, centre, u, v, cap, (gid, dir) =>
        {
            MeltetixGroup? g = this.CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == gid);
            if (g != null)
                g.SetLocationNormalizing(dir, false);
        });
        // The returned kind is the layout actually used, which Arrange collects into placements.
        return kind;
    }
}
