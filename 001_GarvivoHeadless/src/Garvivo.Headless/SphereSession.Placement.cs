using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Garvivo.Concepts;
using Garvivo.Processing;

namespace Garvivo.Headless;

internal sealed partial class SphereSession
{
    // Resolve a category reference — a GUID, an exact name, or a colour term — against a category set.
    private static Category? ResolveCategoryRef(CategorySet set, string? categoryRef)
    {
        // A blank ref or missing set resolves to nothing. Matching tries GUID, then
        // case-insensitive name, then colour term, and the first hit wins, so a category named
        // like a colour is found by name before any colour match.
        if (set == null || string.IsNullOrEmpty(categoryRef)) return null;
        Category? c = null;
        if (System.Guid.TryParse(categoryRef, out var cg)) c = set.Categories.FirstOrDefault(x => x.Guid == cg);
        if (c == null) c = set.Categories.FirstOrDefault(x => string.Equals(x.Name, categoryRef, System.StringComparison.OrdinalIgnoreCase));
        // Only the colour lookup trims the ref. A colour term always yields the category of
        // nearest colour, however far off, unless the set has no categories.
        if (c == null && ColourWords.TryGetValue(categoryRef.Trim(), out var wrgb))
            c = set.Categories.OrderBy(x => ColourDist(x.Color.R, x.Color.G, x.Color.B, wrgb)).FirstOrDefault();
        return c;
    }

    /// <summary>
    /// Case-insensitive after trimming, so " None " counts as a clear term.
    /// </summary>
    private static bool IsClearRef(string? categoryRef) =>
        string.IsNullOrWhiteSpace(categoryRef) ||
        categoryRef.Trim().ToLowerInvariant() is "none" or "clear" or "theme" or "remove" or "off";

    // Exact category by GUID, name, or colour term → the Meltetix's selected category in that set.
    public bool SetMeltetixCategory(System.Guid meltetixId, string? categoryRef, string? categorySet = null)
    {
        var meltetix = Thoughts.Thorts.FirstOrDefault(o => o.Guid == meltetixId);
        if (meltetix == null) return false;
        var set = ResolveCategorySet(categorySet);
        if (set == null) return false;
        var cat = ResolveCategoryRef(set, categoryRef);
        if (cat == null) return false;
        // The Meltetix must already carry an entry for this set; none is created here, so a set it
        // lacks gives false. Clear terms get no special meaning in this method.
        var applied = meltetix.AppliedCategorySets.FirstOrDefault(a => a.CategorySet == set.Guid);
        if (applied == null) return false;
        applied.SelectedCategory = cat.Guid;
        Commit();
        return true;
    }

    // Set a group's category in the given set. Looks in the current arrangement first, then in every arrangement.
    public bool SetGroupCategory(System.Guid groupId, string? categoryRef, string? categorySet = null)
    {
        var group = CurrentArrangement.Groups.FirstOrDefault(g => g.Guid == groupId)
            ?? Thoughts.Arrangements.Values.SelectMany(a => a.Groups).FirstOrDefault(g => g.Guid == groupId);
        if (group is null) return false;
        CategorySet? set = ResolveCategorySet(categorySet);
        if (set == null) return false;
        Category? cat = null;
        // Any ref that is not a clear term must resolve, or the call fails before anything
        // changes.
        if (!IsClearRef(categoryRef))                       // a clear term or blank ref unsets the category
        {
            cat = ResolveCategoryRef(set, categoryRef);
            if (cat == null) return false;
        }
        // Checked after resolving, so an unknown ref and a set the group lacks both give false. A
        // null cat is passed on as "unset".
        if (!group.AppliedCategorySets.Exists(o => o.CategorySet == set.Guid)) return false;
        Thoughts.ApplyCategoryToGroup(set, group, cat);
        Commit();
        return true;
    }

    // The category a group carries in the given set (by GUID string), or null if unset.
    private static string? GroupCategoryId(MeltetixGroup g, System.Guid? setGuid)
    {
        if (!setGuid.HasValue) return null;
        var applied = g.AppliedCategorySets.FirstOrDefault(x => x.CategorySet == setGuid.Value);
        // An empty GUID counts as no selection, the same as a missing entry.
        if (applied == null || applied.SelectedCategory == System.Guid.Empty) return null;
        return applied.SelectedCategory.ToString();
    }

    /// <summary>
    /// Squared distance, enough for ranking nearest colours. It peaks at 3 × 255² = 195075, well
    /// inside int.
    /// </summary>
    private static int ColourDist(int r, int g, int b, (int r, int g, int b) o)
        => (r - o.r) * (r - o.r) + (g - o.g) * (g - o.g) + (b - o.b) * (b - o.b);

    // Nearest colour word for a palette colour.
    internal static string? ColourName(int r, int g, int b)
    {
        string? best = null; int bestD = int.MaxValue;
        foreach (var kv in ColourWords)
        {
            // Only these seven words may be returned. Null comes back when ColourWords holds none
            // of them.
            if (kv.Key == "grey" || kv.Key == "red" || kv.Key == "green" || kv.Key == "blue" || kv.Key == "yellow" || kv.Key == "orange" || kv.Key == "purple")
            {
                var d = ColourDist(r, g, b, kv.Value);
                if (d < bestD) { bestD = d; best = kv.Key; }
            }
        }
        return best;
    }

    // The location of the near group, else of the group holding the near Meltetix; null if neither resolves.
    private System.Nullable<Vector3> ResolveNearLocation(System.Guid? nearMeltetixId, System.Guid? nearGroupId)
    {
        if (nearGroupId.HasValue)
        {
            var g = CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == nearGroupId.Value);
            if (g != null) return g.Location;
        }
        if (nearMeltetixId.HasValue)
        {
            // A Meltetix falls back to its group's location, since only groups carry sphere
            // positions here.
            var g = CurrentArrangement.Groups.FirstOrDefault(x => x.Thorts.Any(t => t.Guid == nearMeltetixId.Value));
            if (g != null) return g.Location;
        }
        return null;
    }

    // The group (node) holding a Meltetix in the current arrangement.
    public System.Nullable<System.Guid> GroupOfMeltetix(System.Guid meltetixId)
        => CurrentArrangement.Groups.FirstOrDefault(x => x.Thorts.Any(t => t.Guid == meltetixId))?.Guid;

    public bool MoveGroup(System.Guid groupId, float x, float y, float z)
    {
        var group = CurrentArrangement.Groups.FirstOrDefault(g => g.Guid == groupId);
        if (group is null) return false;
        var v = new Vector3(x, y, z);
        // A vector under length 0.001 has no usable direction to snap to the sphere, so it is
        // refused.
        if (v.LengthSquared() < 0.000001f) return false;
        group.SetLocationNormalizing(v, false);          // snaps to the sphere surface
        Commit();
        return true;
    }

    /// <summary>
    /// The id may name a group or a Meltetix. A group match wins.
    /// </summary>
    public System.Nullable<Vector3> NodeLocation(System.Guid nodeId)
        => CurrentArrangement.Groups.FirstOrDefault(g => g.Guid == nodeId)?.Location
           ?? CurrentArrangement.Groups.FirstOrDefault(g => g.Thorts.Any(t => t.Guid == nodeId))?.Location;

    public System.Nullable<Vector3> NodeLocationIn(System.Guid arrangementId, System.Guid nodeId)
    {
        // An unknown arrangement falls back to the current one rather than null.
        if (!Thoughts.Arrangements.TryGetValue(arrangementId, out var arr)) return NodeLocation(nodeId);
        return arr.Groups.FirstOrDefault(g => g.Guid == nodeId)?.Location
            ?? arr.Groups.FirstOrDefault(g => g.Thorts.Any(t => t.Guid == nodeId))?.Location;
    }

    // Camera location along the direction to the focus (or the groups' centroid), at the arrangement's radius plus zoom.
    //   zoom: 0 = at the sphere's radius, negative = closer, positive = further. No clamp.
    private Vector3 StepCameraLocation(System.Guid arr, System.Guid focusForCam, float zoom)
    {
        // A missing arrangement uses a radius of 140.
        var radius = Thoughts.Arrangements.TryGetValue(arr, out var a) ? a.Radius : 140f;
        Vector3 target;
        if (focusForCam != System.Guid.Empty)
        {
            var f = NodeLocationIn(arr, focusForCam);
            target = f.HasValue ? f.Value : Vector3.Zero;
        }
        else target = Vector3.Zero;
        if (target.LengthSquared() < 0.0001f && Thoughts.Arrangements.TryGetValue(arr, out var ar))
        {
            // No specific focus: point at the sum of the group locations (each group counts once).
            var sum = Vector3.Zero; int n = 0;
            foreach (var g in ar.Groups) { sum += g.Location; n++; }
            // Only the direction matters, because the target is normalised below. Groups that
            // cancel out, e.g. two at opposite points, sum to near zero and fall through to a
            // single group.
            if (n > 0 && sum.LengthSquared() > 0.0001f) target = sum;
            else
            {
                // first non-empty group with a non-degenerate location, else any group with one
                var best = ar.Groups.FirstOrDefault(g => g.Thorts.Any() && g.Location.LengthSquared() > 0.0001f)
                           ?? ar.Groups.FirstOrDefault(g => g.Location.LengthSquared() > 0.0001f);
                target = best?.Location ?? Vector3.Forward;
            }
        }
        if (target.LengthSquared() < 0.0001f) target = Vector3.Forward;
        return NonZero(Vector3.Normalize(target) * (radius + zoom));
    }
    // Zoom that fits a specific node: far enough back to take in the node's extent (from its furthest
    // Meltetix), clamped between a share of the comfortable zoom (at least 31) and 0.85 of it.
    // null = no specific node resolved.
    private float? GroupFitZoom(System.Guid arr, System.Guid focusId, float comfortableZoom)  // focusId empty = no specific node
    {
        if (focusId == System.Guid.Empty) return null;
        if (!Thoughts.Arrangements.TryGetValue(arr, out var a)                        // fall back to the current arrangement
            && !Thoughts.Arrangements.TryGetValue(CurrentArrangementId, out a)) return null;
        var node = a.Groups.FirstOrDefault(g => g.Guid == focusId)
                   ?? a.Groups.FirstOrDefault(g => g.Thorts.Any(t => t.Guid == focusId));
        if (node is null) return null;

        var maxMeltetixDist = 0f;             // furthest meltetix in the node
        foreach (var t in node.Thorts) maxMeltetixDist = System.MathF.Max(maxMeltetixDist, t.Location.Length());
        // tan(π/8) ≈ 0.414, so the divisor is ≈ 0.373 and extentZoom ≈ 2.68 × the node radius.
        var extentZoom = MeltetixGroup.GetNodeRadiusFromFurthestMeltetix(maxMeltetixDist)
                         / (0.9f * (float)System.Math.Tan(System.Math.PI / 8));

        var min = System.MathF.Max(comfortableZoom * (1f / 2.2f), 31f);
        var max = comfortableZoom * 0.85f;
        // The upper bound is lifted to min so the range never inverts. With comfortableZoom 100
        // the range is 45.45..85. With 30 it is min 31 against max 25.5, so the result is always
        // 31.
        return System.MathF.Min(System.MathF.Max(extentZoom, min), System.MathF.Max(max, min));
    }

    // The camera's up vector: world up with the view direction projected out (world forward if that
    // degenerates), normalized.
    private static Vector3 StepUpVector(Vector3 camLoc)
    {
        var near = Vector3.Normalize(camLoc);
        var up = Vector3.Up - near * Vector3.Dot(near, Vector3.Up);
        // When the camera sits on the world up axis the projection vanishes, so world forward
        // supplies the up direction instead.
        if (up.LengthSquared() < 0.0001f) up = Vector3.Forward - near * Vector3.Dot(near, Vector3.Forward);
        return NonZero(Vector3.Normalize(up));
    }
    // Offset for the next Meltetix placed within a group: the next free hex-lattice cell.
    private Vector2 FreeWithinGroupLocation(MeltetixGroup group) => HexLatticeOffset(group.Thorts.Count);

    // Offset of the index-th cell (0 = centre) on a hex lattice filled ring by ring (6k cells at ring k).
    internal static Vector2 HexLatticeOffset(int index)
    {
        // Ring k begins at index 1 + 3k(k−1): ring 1 covers indices 1–6 and ring 2 starts at 7.
        // Index 1 walks zero steps and lands at (x,y) = (−1,1), offset ≈ (−4.33, 7.5).
        if (index <= 0) return Vector2.Zero;
        int k = 1, ring = 1;                               // rings of 6k cells
        while (ring + 6 * k <= index) { ring += 6 * k; k++; }
        int n = index - ring;
        int[] sx = [1, 1, 0, -1, -1, 0], sy = [0, -1, -1, 0, 1, 1];
        int x = -k, y = k;
        for (int i = 0; i < 6 && n > 0; i++)
            for (int j = 0; j < k && n > 0; j++, n--) { x += sx[i]; y += sy[i]; }
        const float meltetixDiameter = 8.66025f;              // lattice pitch
        return new Vector2(meltetixDiameter * (x + y * 0.5f), meltetixDiameter * (y * 0.8660254f));
    }

    // Offset of the index-th point (0 = centre) along a golden-angle spiral whose radius grows with the index.
    internal static Vector2 GoldenSpiralOffset(int index)
    {
        if (index <= 0) return Vector2.Zero;
        // The angle advances by the golden angle, ≈ 2.40 rad, per index.
        double angle = System.Math.PI * (3 - System.Math.Sqrt(5)) * index;
        // The radius grows by one pitch every six points: 8.66 at index 1, 17.32 at index 7.
        float rSpiral = 8.66025f * (1 + (index - 1) / 6.0f);
        return new Vector2((float)(System.Math.Cos(angle) * rSpiral), (float)(System.Math.Sin(angle) * rSpiral));
    }

    private void PlaceNewGroup(MeltetixGroup group, System.Nullable<Vector3> near, string placement)
    {
        // An explicit near location overrides the placement mode.
        if (near is {} n) { PlaceGroupNear(group, n); return; }                    // explicit near

        // "cluster" always tries to sit near the existing groups; "auto" does so once the arrangement's
        // radius is at least 140. Otherwise, or with nothing to cluster near, place on the sphere.
        var mode = (placement ?? "auto").ToLowerInvariant();
        if ((mode == "cluster" || (mode == "auto" && CurrentArrangement.Radius >= 140f)) && ClusterPlaceNearExisting(group)) return;

        PlaceGroupOnSphere(group);
    }

    // Place a group near the existing groups that sit away from the origin: aim at the sum of their
    // locations, else at the last of them. False when there is no such group.
    private bool ClusterPlaceNearExisting(MeltetixGroup group)
    {
        var placedGroups = new List<MeltetixGroup>();
        foreach (var g in CurrentArrangement.Groups)
            if (g != group && g.Location.LengthSquared() >= 0.0001f) placedGroups.Add(g);   // skip groups still at the origin
        if (placedGroups.Count == 0) return false;                                          // nothing placed to cluster near
        var target = new Vector3();
        foreach (var g in placedGroups) target += g.Location;
        // Placed groups that cancel out fall back to the last one's location.
        if (target.LengthSquared() < 0.0001f) target = placedGroups[placedGroups.Count - 1].Location;
        PlaceGroupNear(group, target);
        return true;
    }

    // Place the group near TARGET on the sphere: tilt away from it about a perpendicular axis, then spin
    // around it by an angle tied to the number of groups, so many new groups spread out instead of piling up.
    private void PlaceGroupNear(MeltetixGroup group, Vector3 target)
    {
        if (target.LengthSquared() < 0.000001f) target = Vector3.Forward;        // nothing to place near: the sphere's front
        target.Normalize();
        // Up is swapped for Right when the target lies near the up axis, so the cross product does
        // not degenerate.
        var ortho = System.Math.Abs(Vector3.Dot(target, Vector3.Up)) > 0.9f ? Vector3.Right : Vector3.Up;
        var tangent = Vector3.Normalize(Vector3.Cross(target, ortho));
        int n = CurrentArrangement.Groups.Count();
        // XNA multiplies row vectors, so the 0.2 rad tilt applies first and the spin of n × 1.3
        // rad about the target follows. Each extra group lands at a different bearing around the
        // target.
        var rotation = Matrix.CreateFromAxisAngle(tangent, 0.2f) * Matrix.CreateFromAxisAngle(target, (float)(n * 1.3));
        var loc = Vector3.Transform(target, rotation);
        if (loc.LengthSquared() < 0.000001f) loc = target;   // rotated direction degenerated → keep the target instead
        group.SetLocationNormalizing(loc, false);
    }

    // Fallback placement: the next point of a Fibonacci layout over the sphere, indexed by the number of groups.
    private void PlaceGroupOnSphere(MeltetixGroup group)
    {
        int n = CurrentArrangement.Groups.Count();
        double goldenAngle = System.Math.PI * (3 - System.Math.Sqrt(5)) * n;
        // Latitude runs over [−1, 1). For n = 0: frac(0.309) × 2 − 1 = −0.382, horiz ≈ 0.924,
        // giving the point (0.924, −0.382, 0).
        double lat = ((n + 0.5) * 0.61803398875 % 1) * 2 - 1;
        double horiz = System.Math.Sqrt(System.Math.Max(0, 1 - lat * lat));
        var loc = new Vector3((float)(System.Math.Cos(goldenAngle) * horiz), (float)lat, (float)(System.Math.Sin(goldenAngle) * horiz));
        if (loc.LengthSquared() < 0.000001f) loc = Vector3.Forward;
        group.SetLocationNormalizing(loc, false);
    }

    // Permanently delete a Meltetix: archive every node holding it (in every arrangement), clear its
    // group links, detach it from the document, then regroup the affected nodes.
    public bool DeleteMeltetix(System.Guid meltetixId)
    {
        var meltetix = Thoughts.Thorts.FirstOrDefault(o => o.Guid == meltetixId);
        if (meltetix == null) return false;

        // every node holding this Meltetix, across its arrangements
        var affected = new List<MeltetixGroup>();
        // A node reached through several arrangements is collected once, so it is archived and
        // regrouped once.
        foreach (var ad in meltetix.ArrangementData.Values)
        {
            var node = ad.CurrentGroup;                                              // this arrangement's node, if any
            if (node is not null && !affected.Contains(node)) affected.Add(node);
        }

        // Nodes are archived while the Meltetix still links to them. The links are cleared only
        // afterwards.
        foreach (var node in affected) Thoughts.ArchiveGroup(node);                  // archive each whole node
        foreach (var ad in meltetix.ArrangementData.Values) ad.CurrentGroup = null;     // clear the link in every arrangement
        meltetix.Thoughts = null;                                                       // the deleted Meltetix leaves the document
        // Regroup runs only when some node was affected.
        if (affected.Count > 0) MeltetixGroup.Regroup(affected, null);
        Commit();
        return true;
    }
    // Delete the relationship between two Thorts, in either direction.
    public bool Disconnect(System.Guid fromId, System.Guid toId)
    {
        // Only the current arrangement is searched, and only the first matching step in either
        // direction is removed.
        var step = CurrentArrangement.PathSteps.FirstOrDefault(p =>
            (p.BeginGuid == fromId && p.GotoGuid == toId) || (p.BeginGuid == toId && p.GotoGuid == fromId));
        if (step == null) return false;
        CurrentArrangement.PathStepRemove(step);
        Commit();
        return true;
    }

    public bool SetMeltetixText(System.Guid meltetixId, string text)
    {
        var meltetix = Thoughts.Thorts.FirstOrDefault(o => o.Guid == meltetixId);
        if (meltetix == null) return false;
        meltetix.Text = SanitizeMeltetixText(text);
        Commit();
        return true;
    }

    // A Meltetix's text is flat single-line text. Links are reduced to their label; a **bold**/__bold__ or
    // *italic* word becomes a #word stand-in; leftover markers are dropped; a leading heading, list or
    // quote marker is stripped.
    private static string SanitizeMeltetixText(string? text)
    {
        // Null and empty text come back unchanged.
        if (string.IsNullOrEmpty(text)) return text!;
        // Example: "## See [docs](u) **now**" becomes "## See docs #now" here, and "See docs #now"
        // after the last step.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\[([^\]]+)\]\([^)]*\)", "$1");     // link → label
        // Bold is handled before italic so a ** pair is not read as two single-star italics.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(\*\*|__)(\S+?)\1", "#$2");        // **b**/__b__ → #b standin
        // The lookarounds skip stars inside words or next to other stars, so "a*b*c" stays as
        // written.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?<![\w*])\*(\S+?)\*(?![\w*])", "#$1"); // *i* → #i standin
        text = text.Replace("**", "").Replace("__", "").Replace("`", "");                                // any leftover markers
        return System.Text.RegularExpressions.Regex.Replace(text, @"^\s*(#{1,6}\s+|[-*+]\s+|>\s+|\d+\.\s+)", "").Trim(); // leading block markup → strip
    }
}
