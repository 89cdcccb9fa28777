using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Garvivo.Concepts;
using Garvivo.Processing;

namespace Garvivo.Headless;

/// <summary>
/// The session wraps the existing Thorts model (Arrangement / MeltetixGroup / Meltetix / PathStep), so an
/// agent works with the same model a human does. Every mutating verb commits its change.
/// </summary>
internal sealed partial class SphereSession
{
	/// <summary>
	/// Creates a group from the given thorts that exist (an empty group when none do). When some of
	/// them already sit in groups, the new group is placed at the normalized sum of those groups'
	/// locations; otherwise it is placed as a new group, honouring the optional placement.
	/// Returns the new group's Guid.
	/// </summary>
	public Guid CreateGroup(IEnumerable<Guid> meltetixIds, string placement = null)
	{
		List<Meltetix> members = new();
		if (meltetixIds is not null)
		{
			foreach (Guid id in meltetixIds)
			{
				// Ids that match no meltetix are skipped without error. A duplicate id adds the
				// same meltetix a second time.
				Meltetix t = Thoughts.Thorts.FirstOrDefault(o => o.Guid == id);
				if (t is not null) members.Add(t);
			}
		}

		Vector3 hint = Vector3.Zero;
		int placed = 0;
		foreach (Meltetix t in members)
		{
			// Looked up before MeltetixGroup.Create, so this finds the groups the members sat in
			// beforehand. A host holding two members is added twice: two members in a group at
			// (1,0,0) and one in a group at (0,1,0) give a hint of (2,1,0).
			MeltetixGroup host = CurrentArrangement.Groups.FirstOrDefault(x => x.Thorts.Any(td => td.Guid == t.Guid));
			if (host is not null) { hint += host.Location; placed++; }
		}

		MeltetixGroup g = members.Count > 0
			? MeltetixGroup.Create(CurrentArrangement, members)
			: new MeltetixGroup(CurrentArrangement);
		// Hosts on opposite sides can cancel to almost zero, in which case the group is placed as
		// new. The placement argument is used only on this fallback path.
		if (placed > 0 && hint.LengthSquared() > 0.0001f) g.SetLocationNormalizing(hint, false);
		else PlaceNewGroup(g, null, placement);
		Commit();
		return g.Guid;
	}

	/// <summary>
	/// True when one Guid is a group and the other a meltetix that group already holds: a pathstep
	/// between a group and its own member is refused.
	/// </summary>
	private bool IsOwnGroupPair(Guid a, Guid b)
	{
		foreach (MeltetixGroup g in CurrentArrangement.Groups)
		{
			// Null groups and null member lists are tolerated so that a half-built arrangement
			// does not throw here.
			if (g is null || g.Thorts is null) continue;
			Guid other;
			if (g.Guid == a) other = b;
			else if (g.Guid == b) other = a;
			else continue;
			foreach (MeltetixArrangementData td in g.Thorts)
				if (td?.Meltetix is not null && td.Meltetix.Guid == other) return true;
		}
		return false;
	}

	/// <summary>
	/// Connect two nodes (thorts or groups) with a pathstep of the named relationship. Any existing
	/// step between the same pair is removed and replaced, so the link is always the named type and
	/// correctly directed; then the two nodes' groups are reordered only while some pathstep still
	/// crosses a group boundary.
	/// </summary>
	public object Connect(Guid fromId, Guid toId, string relationship)
	{
		// Rejected before anything is removed or added, so a refused call leaves the arrangement
		// unchanged.
		if (fromId == toId)
			return new { ok = false, error = "cannot connect a node to itself" };

		// A meltetix already inside a group cannot be connected to that group.
		if (IsOwnGroupPair(fromId, toId))
			return new { ok = false, error = "cannot connect a meltetix to the group it is already in — connect it to the OTHER meltetix or the OTHER group you mean" };

		// A null relationship becomes the empty name. That reuses an existing unnamed path type if
		// there is one, and otherwise creates a new one with an empty name.
		Guid pathTypeGuid = EnsurePathType(relationship ?? "");

		// Any step already joining the pair is removed — otherwise a stale relationship, or one
		// entered in the opposite direction, would remain beside the named connection.
		foreach (PathStep step in CurrentArrangement.PathSteps
		         .Where(s => (s.BeginGuid == fromId && s.GotoGuid == toId) || (s.BeginGuid == toId && s.GotoGuid == fromId))
		         .ToList())
			CurrentArrangement.PathStepRemove(step);

		try
		{
			CurrentArrangement.PathStepAdd(pathTypeGuid, fromId, toId);
		}
		catch (Exception ex)
		{
			return new { ok = false, error = ex.Message };
		}

		// Groups stay still unless a pathstep crosses a group boundary.
		int overshoot = 0;
		// A meltetix resolves to its group and a group Guid resolves to itself. Distinct ensures
		// that two thorts in the same group reorder that group only once.
		foreach (Guid gu in new[] { fromId, toId }
		         .Select(id => ResolveGroup(GroupOfMeltetix(id) ?? id))
		         .Where(g => g is not null)
		         .Select(g => g.Guid)
		         .Distinct()
		         .ToList()) // snapshot: a crossing reorder moves thorts between groups
		{
			// Re-checked before every reorder, so the loop stops as soon as nothing crosses. When
			// nothing crossed to begin with, no group is reordered and overshoot stays 0.
			if (CrossingCount() == 0) break;
			overshoot += ReorderThorts(new List<Guid> { gu }, out _, out _);
		}

		Commit();
		return new { ok = true, relationship = PathTypeName(pathTypeGuid), reorderedOvershootGroups = overshoot };
	}

	/// <summary>The name of a pathstep's path type, for reporting back to the agent.</summary>
	private string PathTypeName(Guid pathTypeGuid) =>
		Thoughts.PathTypes.FirstOrDefault(p => p.Guid == pathTypeGuid)?.Name ?? pathTypeGuid.ToString();

	/// <summary>
	/// Returns the Guid of the PathType with the given name, creating it when absent. A blank
	/// (unnamed) path type is claimed and named rather than duplicated. New path types take their
	/// colour from the palette, cycling when there are more path types than slots.
	/// </summary>
	private Guid EnsurePathType(string name)
	{
		// An exact, case-sensitive match, so "Causes" and "causes" are treated as different path
		// types.
		PathType existing = Thoughts.PathTypes.FirstOrDefault(p => p.Name == name);
		if (existing is not null) return existing.Guid;

		// An empty name never claims a blank type here. If a blank one exists, the exact match
		// above already returned it.
		if (!string.IsNullOrEmpty(name))
		{
			PathType blank = Thoughts.PathTypes.FirstOrDefault(p => string.IsNullOrEmpty(p.Name));
			if (blank is not null)
			{
				blank.Name = name;
				return blank.Guid;
			}
		}

		Guid guid = Guid.NewGuid();
		// The palette index uses the count before this type is added. With a 6-slot palette and 7
		// existing types, the new type takes slot 1.
		Color color = PathTypePalette[Thoughts.PathTypes.Count % PathTypePalette.Length];
		PathType.Create(Thoughts, name, color, new Color(0, 0, 0), guid);
		return guid;
	}

	/// <summary>
	/// Reorder — runs the model's own automatic movement and settle now, with radius rebalancing
	/// and framing, then commits.
	/// </summary>
	public void Relayout()
	{
		// Differs from Coagulate only in the second argument.
		Thoughts.RunAutoMovement(true, true, 20);
		Commit();
	}

	/// <summary>
	/// Coagulate — PACK. Same settle as Relayout but without the framing fit, so groups are drawn
	/// together on the sphere.
	/// </summary>
	public void Coagulate()
	{
		Thoughts.RunAutoMovement(true, false, 20);
		Commit();
	}

	/// <summary>
	/// The refusal message of a verb result object, or null when it reports success. Every
	/// mutating verb here returns an anonymous <c>new { ok = …, error = … }</c>; the properties are
	/// read by name. Any result without an <c>ok</c> property is treated as succeeded.
	/// </summary>
	internal static string SummaryError(object result)
	{
		if (result is null) return null;
		// The lookup is by exact, case-sensitive name, so a result with "OK" or "Ok" instead of
		// "ok" counts as success.
		PropertyInfo okProp = result.GetType().GetProperty("ok");
		if (okProp is null) return null; // no ok member: permissive by design
		try
		{
			if (Convert.ToBoolean(okProp.GetValue(result)))
				return null;
			// A missing error property, or one that is not a string, is reported as "refused".
			return result.GetType().GetProperty("error")?.GetValue(result) as string ?? "refused";
		}
		catch
		{
			return null; // an unreadable ok is a shape surprise, not a refusal
		}
	}

	internal static bool SucceededSummary(object result) => SummaryError(result) is null;

	/// <summary>
	/// Maps a formation name and its synonyms to one of hex, line, ring, square, star or freeform;
	/// null for an unknown name. A missing or blank name means hex.
	/// </summary>
	internal static string CanonicalFormation(string formation)
	{
		// Whitespace-only input trims to "" and maps to hex, the same as null. Matching ignores
		// case.
		switch ((formation ?? "hex").Trim().ToLowerInvariant())
		{
			case "hex":
			case "hexagon":
			case "lattice":
			case "cluster":
			case "default":
			case "hexagonal":
			case "honeycomb":
			case "tidy":
			case "":
				return "hex";
			case "row":
			case "line":
			case "list":
			case "sequence":
			case "chain":
			case "column":
				return "line";
			case "ring":
			case "loop":
			case "circular":
			case "cycle":
			case "wheel":
			case "circle":
				return "ring";
			case "rectangle":
			case "grid":
			case "block":
			case "square":
			case "matrix":
				return "square";
			case "hub":
			case "sun":
			case "star":
			case "spoke":
			case "radial":
			case "spokes":
				return "star";
			case "scatter":
			case "organic":
			case "freeform":
			case "loose":
			case "spiral":
				return "freeform";
			default:
				return null;
		}
	}

	/// <summary>The fewest thorts that can form the given canonical formation.</summary>
	internal static int MinimumForFormation(string canonical)
	{
		// Line, freeform and any unrecognised value need only 2 thorts.
		switch (canonical)
		{
			case "star":
				return 4;
			case "ring":
			case "square":
			case "hex":
				return 3;
			default:
				return 2;
		}
	}

	/// <summary>The offset of the index-th of n thorts in the given canonical formation.</summary>
	private static Vector2 FormationOffset(string shape, int index, int n)
	{
		// Every shape uses this spacing. The tolerance in ArrangeGroup is derived from it and must
		// change with it.
		const float spacing = 8.66025f;
		switch (shape)
		{
			case "line":
				// Centred on zero. With n = 4 the offsets are -1.5, -0.5, 0.5 and 1.5 spacings.
				return new Vector2((index - (n - 1) / 2f) * spacing, 0f);
			case "ring":
			{
				if (n == 1) return Vector2.Zero;
				// The radius is chosen so that neighbouring points sit one spacing apart along the
				// chord, never less than one spacing. n = 3 gives 5.0, which is raised to 8.66. n
				// = 6 gives exactly the spacing. n = 12 gives about 16.73.
				float radius = Math.Max(spacing, spacing / (2f * (float)Math.Sin(Math.PI / n)));
				double angle = 2.0 * Math.PI * index / n;
				return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
			}
			case "square":
			{
				// n = 5 gives 3 columns and 2 rows. Index 4 lands in column 1, row 1, at (0,
				// 0.5·spacing).
				int columns = (int)Math.Ceiling(Math.Sqrt(n));
				int rows = (int)Math.Ceiling((double)n / columns);
				int row = index / columns;
				return new Vector2((index % columns - (columns - 1) / 2f) * spacing, (row - (rows - 1) / 2f) * spacing);
			}
			case "star":
			{
				// the first meltetix is the hub; the rest form a ring around it
				if (n == 1 || index == 0) return Vector2.Zero;
				// Math.Max(2, n - 1) keeps the sine from being sin(π) = 0 when n = 2.
				float radius = Math.Max(spacing, spacing / (2f * (float)Math.Sin(Math.PI / Math.Max(2, n - 1))));
				double angle = 2.0 * Math.PI * (index - 1) / (n - 1);
				return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
			}
			case "freeform":
				return GoldenSpiralOffset(index);
			default:
				return HexLatticeOffset(index);
		}
	}

	/// <summary>
	/// ARRANGE — moves a group's thorts into a formation. Thorts are assigned to formation offsets
	/// greedily, nearest pair first, by their current locations in this arrangement. Refuses an
	/// unknown group or formation, an empty group, too few thorts for the shape, and a group that
	/// is already in that shape.
	/// </summary>
	public object ArrangeGroup(Guid groupId, string formation)
	{
		MeltetixGroup group = CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == groupId);
		if (group is null)
			return new { ok = false, error = "unknown group (use a groupId from snapshot.groups)" };

		string shape = CanonicalFormation(formation);
		if (shape is null)
			return new { ok = false, error = "unknown formation '" + formation + "' - use hex, line, ring, square, star or freeform. Do not invent formation names, and do not describe a formation to the user as anything other than what it is." };

		Guid arrangementId = CurrentArrangementId;
		// Null entries are dropped here, so count and every index below refer to this filtered
		// list.
		List<MeltetixArrangementData> members = group.Thorts.Where(t => t?.Meltetix is not null).ToList();
		int count = members.Count;
		if (count == 0)
			return new { ok = false, error = "that group is empty - there is nothing to arrange" };

		int minimum = MinimumForFormation(shape);
		if (count < minimum)
			return new { ok = false, error = count.ToString() + (count == 1 ? " meltetix" : " thorts") + " cannot make a '" + shape + "' - that shape needs at least " + minimum.ToString() + ". Never offer the user a shape that the number of thorts cannot form." };

		Vector2[] targets = new Vector2[count];
		for (int i = 0; i < count; i++)
			targets[i] = FormationOffset(shape, i, count);

		Vector2[] current = new Vector2[count];
		for (int i = 0; i < count; i++)
		{
			Meltetix meltetix = members[i].Meltetix;
			// A meltetix with no data for this arrangement is treated as sitting at the origin.
			current[i] = meltetix.ArrangementData != null
			             && meltetix.ArrangementData.TryGetValue(arrangementId, out MeltetixArrangementData data)
			             && data is not null
				? data.Location
				: Vector2.Zero;
		}

		// every meltetix/offset pair, nearest first
		List<KeyValuePair<float, int>> pairs = new(count * count);
		// The pair is encoded as from * count + to and decoded below. This builds count² pairs, so
		// the cost grows quadratically with group size.
		for (int from = 0; from < count; from++)
			for (int to = 0; to < count; to++)
				pairs.Add(new KeyValuePair<float, int>(Vector2.DistanceSquared(current[from], targets[to]), from * count + to));
		// Ties in distance have no defined order, so equal-distance assignments may differ between
		// runs.
		pairs.Sort((x, y) => x.Key.CompareTo(y.Key));

		int[] assigned = new int[count];
		for (int i = 0; i < count; i++) assigned[i] = -1;
		bool[] taken = new bool[count];
		int matched = 0;
		foreach (KeyValuePair<float, int> pair in pairs)
		{
			if (matched == count) break;
			int from = pair.Value / count;
			int to = pair.Value % count;
			// Each pass takes the nearest remaining pair (greedy, not an optimal matching).
			// Because every meltetix is paired with every offset, each one always ends up with a
			// slot.
			if (assigned[from] < 0 && !taken[to])
			{
				assigned[from] = to;
				taken[to] = true;
				matched++;
			}
		}

		// 0.15 × 8.66025 = 1.2990375. Keep this in step with the spacing in FormationOffset.
		float tolerance = 1.2990375f; // 15% of the formation spacing
		bool moves = false;
		for (int i = 0; i < count; i++)
		{
			// Targets are absolute offsets around zero. A correct shape that has merely been
			// shifted away from the origin still counts as needing to move.
			if (Vector2.Distance(current[i], targets[assigned[i]]) > tolerance)
			{
				moves = true;
				break;
			}
		}
		if (!moves)
			return new { ok = false, error = "those thorts are ALREADY arranged as a '" + shape + "' - nothing would change. Do not offer to arrange a group that is already in that shape." };

		for (int i = 0; i < count; i++)
			members[i].Meltetix.SetLocation(arrangementId, targets[assigned[i]], false);
		Commit();
		return new { ok = true, formation = shape, thorts = count };
	}

	/// <summary>
	/// OPTIMISE — places the groups on the sphere so that groups joined by pathsteps sit close and
	/// the rest spread apart. Groups are seeded on evenly distributed points by a breadth-first walk
	/// from the best-connected group, relaxed by springs, optionally compressed into a cap of
	/// <paramref name="capDegrees"/> about their centroid (growing the radius to compensate, at
	/// most 420), then persisted; the thorts are then ordered and reordered and the result measured.
	/// </summary>
	public object OptimiseGroupLayout(int iterations = 700, float capDegrees = 0f)
	{
		// Zero or negative iteration counts fall back to the default of 700.
		if (iterations <= 0) iterations = 700;
		Guid arrangementId = CurrentArrangementId;
		List<MeltetixGroup> groups = CurrentArrangement.Groups.ToList();
		int n = groups.Count;
		if (n < 3)
			return new { ok = false, error = "needs at least 3 groups" };

		Dictionary<Guid, int> groupOf = new();
		for (int gi = 0; gi < n; gi++)
			foreach (MeltetixArrangementData td in groups[gi].Thorts)
				groupOf[td.Guid] = gi;

		// PARTNERS = groups joined by a pathstep, and only those.
		Dictionary<Guid, int> arrangementIndex = new();
		for (int gi = 0; gi < n; gi++)
			arrangementIndex[groups[gi].Guid] = gi;

		HashSet<(int, int)> partnerSet = new();
		foreach (PathStep ps in CurrentArrangement.PathSteps)
		{
			if (!TryEndpointGroup(ps.BeginGuid, arrangementIndex, groupOf, out int a)) continue;
			if (!TryEndpointGroup(ps.GotoGuid, arrangementIndex, groupOf, out int b)) continue;
			// Steps inside a single group are ignored, and repeated pairs collapse into one
			// because they are stored as (lower, higher).
			if (a != b) partnerSet.Add(a < b ? (a, b) : (b, a));
		}
		List<(int, int)> partner = partnerSet.ToList();
		if (partner.Count == 0)
			return new { ok = false, error = "no pathsteps run between groups - nothing to optimise" };

		// SEED: evenly distributed points on the sphere.
		Vector3[] pos = new Vector3[n];
		new SphereDistributor().Distribute(n, pos);

		// Breadth-first from the best-connected group: each partner takes the free point nearest
		// to the group that reached it.
		List<int>[] adj = new List<int>[n];
		for (int i = 0; i < n; i++) adj[i] = new List<int>();
		foreach ((int x, int y) in partner) { adj[x].Add(y); adj[y].Add(x); }

		int[] loc = new int[n]; // group -> sphere location
		for (int i = 0; i < n; i++) loc[i] = -1;
		List<int> free = new();
		for (int i = 0; i < n; i++) free.Add(i);

		// On a tie the lowest index wins. The root always takes the first distributed point.
		int root = 0; // hub — the group with the most partnerships
		for (int i = 1; i < n; i++) if (adj[i].Count > adj[root].Count) root = i;
		loc[root] = free[0]; free.RemoveAt(0);
		Queue<int> q = new();
		q.Enqueue(root);
		while (q.Count > 0)
		{
			int g = q.Dequeue();
			// The most-connected neighbours pick first, so they get the points nearest their
			// parent.
			foreach (int nb in adj[g].OrderByDescending(x => adj[x].Count))
			{
				if (loc[nb] >= 0) continue;
				int bestIdx = 0; float best = float.MaxValue;
				for (int i = 0; i < free.Count; i++)
				{
					// The comparison uses squared distance, which ranks points the same way as
					// distance.
					float d = (pos[free[i]] - pos[loc[g]]).LengthSquared();
					if (d < best) { best = d; bestIdx = i; }
				}
				loc[nb] = free[bestIdx]; free.RemoveAt(bestIdx);
				q.Enqueue(nb);
			}
		}
		// partnerless groups: present but unconstrained
		for (int g = 0; g < n; g++)
			if (loc[g] < 0) { loc[g] = free[0]; free.RemoveAt(0); }

		Vector3[] dirs = new Vector3[n];
		for (int g = 0; g < n; g++) dirs[g] = Vector3.Normalize(pos[loc[g]]);

		// The radius is K·√members, so a 9-thort group gets 3K. An empty group is treated as
		// having 1 member.
		float[] halfChord = new float[n]; // per-group angular radius, growing with its meltetix count
		for (int g = 0; g < n; g++)
			halfChord[g] = MinGroupSeparationK * (float)Math.Sqrt(Math.Max(1, groups[g].Thorts.Count()));

		for (int it = 0; it < iterations; it++)
		{
			// t falls from 1 to 1/iterations, shrinking the step size over the run.
			float t = 1f - (float)it / iterations; // cooling
			Vector3[] force = new Vector3[n];
			for (int i = 0; i < n; i++)
				for (int j = i + 1; j < n; j++)
				{
					float dAngle = AngleBetween(dirs[i], dirs[j]);
					// Coincident directions are skipped because their difference would be a zero
					// vector to normalize.
					if (dAngle < 0.000001f) continue;
					float minSep = halfChord[i] + halfChord[j];
					float mag = RepulsionK / (dAngle * dAngle);
					// The 1/d² repulsion alone is weak at moderate range. Below the combined
					// radius, a linear push grows with the overlap.
					if (dAngle < minSep) mag += OverlapPush * (minSep - dAngle); // overlap repels hard
					Vector3 dir = Vector3.Normalize(dirs[i] - dirs[j]);
					force[i] += dir * mag;
					force[j] -= dir * mag;
				}
			foreach ((int i, int j) in partner)
			{
				float dAngle = AngleBetween(dirs[i], dirs[j]);
				float minSep = halfChord[i] + halfChord[j];
				// Partners that are already at or within the minimum separation are not pulled
				// closer. Beyond it, the pull grows quadratically with the excess.
				if (dAngle <= minSep) continue;
				float mag = AttractionK * (dAngle - minSep) * (1f + 2f * (dAngle - minSep));
				Vector3 dir = Vector3.Normalize(dirs[j] - dirs[i]);
				force[i] += dir * mag;
				force[j] -= dir * mag;
			}
			for (int i = 0; i < n; i++)
			{
				// Only the tangential part of the force is applied, and the result is
				// re-normalized, so each direction stays on the unit sphere.
				Vector3 tangential = force[i] - dirs[i] * Vector3.Dot(force[i], dirs[i]);
				dirs[i] = Vector3.Normalize(dirs[i] + tangential * (0.05f * t));
			}
		}

		float radius = Thoughts.Arrangements[arrangementId].Radius;

		// CAP (on request) — compress the groups into a spherical cap of the given half-angle
		// (15°..89°) about their centroid direction, scaling every group's angle from the axis by
		// the same factor; the radius then grows by (1/factor)^CapRadiusCompensation, at most 420.
		if (capDegrees > 0f)
		{
			// The cap is clamped to 15°–89°, so out-of-range requests are adjusted rather than
			// refused.
			float apex = MathHelper.ToRadians(Math.Min(89f, Math.Max(15f, capDegrees)));
			Vector3 capAxis = Vector3.Zero;
			for (int i = 0; i < n; i++) capAxis += dirs[i];
			// If the directions cancel almost exactly, Up is used as the axis.
			if (capAxis.LengthSquared() < 0.000001f) capAxis = Vector3.Up;
			capAxis.Normalize();

			float maxExisting = 0f;
			for (int i = 0; i < n; i++)
				maxExisting = Math.Max(maxExisting, AngleBetween(capAxis, dirs[i]));
			if (maxExisting > 0.0001f)
			{
				float factor = apex / maxExisting;
				// The layout is only ever compressed. A spread already inside the cap is left as
				// it is, and the radius is unchanged.
				if (factor < 1f)
				{
					for (int i = 0; i < n; i++)
					{
						float existing = AngleBetween(capAxis, dirs[i]);
						// A group lying on the axis has no defined normal, so it is snapped to the
						// axis.
						if (existing < 0.000001f) { dirs[i] = capAxis; continue; }
						Vector3 normal = Vector3.Normalize(dirs[i] - capAxis * Vector3.Dot(dirs[i], capAxis));
						float compressed = existing * factor;
						dirs[i] = Vector3.Normalize(
							capAxis * (float)Math.Cos(compressed) + normal * (float)Math.Sin(compressed));
					}

					// A factor of 0.5 scales the radius by 2^CapRadiusCompensation, clamped to
					// Arrangement.LimitMaxRadius.
					float capSpanFactor = (float)Math.Pow(1.0 / factor, CapRadiusCompensation);
					float compensatedRadius = Math.Min(Arrangement.LimitMaxRadius, radius * capSpanFactor);
					Thoughts.Arrangements[arrangementId].SetRadius(compensatedRadius);
					radius = compensatedRadius;
				}
			}
		}

		for (int g = 0; g < n; g++)
			groups[g].SetLocationNormalizing(dirs[g], false); // persist at unit length (normalized on write)

		// This must run after the loop above because it reads the final dirs.
		OrderThortsWithinGroups(arrangementId, groups, dirs);

		ReorderThorts(null, out _, out int heldFree);
		Commit();

		double totalLength = 0d;
		double longestStep = 0d;
		foreach ((int a, int b) in partner)
		{
			// The arc length is the radius times the angle. With radius 100, 0.5 rad gives 50.
			// This uses the radius after any cap compensation.
			double step = radius * AngleBetween(dirs[a], dirs[b]);
			totalLength += step;
			if (step > longestStep) longestStep = step;
		}
		double closestGroups = double.MaxValue;
		// Measured over every pair of groups, not just partners.
		for (int g = 0; g < n; g++)
			for (int h = g + 1; h < n; h++)
				closestGroups = Math.Min(closestGroups, radius * AngleBetween(dirs[g], dirs[h]));

		return new
		{
			ok = true,
			groups = n,
			partnerships = partner.Count,
			totalLength = Math.Round(totalLength, 0),
			longestStep = Math.Round(longestStep, 0),
			closestGroups = Math.Round(closestGroups, 0),
			factorRadius = Math.Round(radius, 0),
			heldFree = heldFree,
			note = "Lower totalLength and longestStep are better; closestGroups is how near the two nearest groups sit."
		};
	}
}
