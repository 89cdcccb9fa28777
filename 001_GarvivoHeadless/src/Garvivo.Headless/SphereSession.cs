/*
 * Wraps one editable sphere, either a local Thoughts container recorded in its own TransactionLog
 * or a cloud LoadedSphere looked up by id. Public methods edit meltetixes, groups, arrangements,
 * category sets and path types through Thoughts, always against the arrangement that
 * CurrentArrangementId resolves. Each method looks up its target by Guid or name and returns false
 * or Guid.Empty before changing anything when the target is not found; on success it calls Commit.
 * Commit either ends the loaded sphere's transaction or packs the tracked local changes into one
 * log entry, and BeginBatch/EndBatch can hold it back. The Changed event relays the sphere's own
 * events and follows a replacement sphere when the old one is removed.
 */
using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Garvivo.Concepts;
using Garvivo.Processing;

namespace Garvivo.Headless;

internal sealed partial class SphereSession
{
    /// <summary>
    /// Assigned only by the parameterless constructor, so it is null in cloud mode; Commit reads it
    /// only on the non-cloud branch.
    /// </summary>
    private readonly TransactionLog _log;
    private readonly Thoughts _localThoughts;
    /// <summary>
    /// Fallback for Loaded when LoadedSphere.MainSet no longer holds an entry under _sphereId.
    /// </summary>
    private readonly LoadedSphere? _initialLoaded;
    private readonly string? _sphereId;
    /// <summary>
    /// Arrangement picked by SwitchArrangement. CurrentArrangementId uses it only when
    /// Thoughts.CurrentArrangement is null or no longer in the dictionary.
    /// </summary>
    private Guid? _selectedArrangement;

    // While >0, Commit() defers the (cloud round-trip / local log write) to EndBatch(), so
    // many small changesets are committed as one.
    private int _batchDepth;

    private const float CrossingWeight = 10000f;
    private const float TurnStepDegrees = 10f;
    private const float MinGroupSeparationK = 0.058f;
    private const float RepulsionK = 0.03f;
    private const float AttractionK = 1.35f;
    private const float OverlapPush = 40f;
    private const float FloorRadiusK = 0.058f;
    private const double CapRadiusCompensation = 0.72;
    private const float LayoutCapRadians = 0.785f;
    private const float SpreadCapRadians = 1.047f;

    /// <summary>
    /// Local mode: a new container with a default "Colours" category set. The log watches this
    /// container and a separate secondary container.
    /// </summary>
    public SphereSession()
    {
        _localThoughts = Thoughts.NewContainer();
        _localThoughts.CategorySetAddDefault("Colours");
        _log = new TransactionLog(_localThoughts, Thoughts.NewSecondaryContainer());
    }

    /// <summary>
    /// Cloud mode: _log and _localThoughts stay null, and every read of Thoughts goes through
    /// Loaded.
    /// </summary>
    public SphereSession(LoadedSphere loaded)
    {
        _initialLoaded = loaded;
        _sphereId = loaded.Metadata.Id;
        AttachChangeListeners(loaded);
    }

    /// <summary>Fires on Thoughts changes, log operations and sharing events for this sphere.</summary>
    public event Action? Changed;

    /// <summary>
    /// Handlers go on this instance only. When it is removed with a replacement, the method
    /// recurses so that the replacement's events also raise Changed.
    /// </summary>
    private void AttachChangeListeners(LoadedSphere ls)
    {
        if (ls.Thoughts != null)
            ls.Thoughts.Changed += (s, e) => Changed?.Invoke();
        ls.LogOperationAfter += (s, e) => Changed?.Invoke();
        ls.SharingEvent += (s, e) => Changed?.Invoke();
        ls.Removed += (s, e) =>
        {
            if (e.Replacement != null)
                AttachChangeListeners(e.Replacement);
        };
    }

    /// <summary>True when this session wraps a loaded cloud sphere.</summary>
    public bool IsCloud
    {
        // Depends only on the stored id, so a cloud session stays cloud even if Loaded later
        // resolves to null.
        get { return _sphereId != null; }
    }

    public LoadedSphere? Loaded
    {
        get
        {
            // The live MainSet entry wins, so a sphere reloaded under the same id is picked up
            // without rebuilding the session.
            if (_sphereId != null && LoadedSphere.MainSet.ContainsKey(_sphereId))
                return LoadedSphere.MainSet[_sphereId];
            return _initialLoaded;
        }
    }

    /// <summary>
    /// Read on every access, so in cloud mode it follows whatever Loaded currently returns.
    /// </summary>
    public Thoughts Thoughts
        => IsCloud ? Loaded!.Thoughts : _localThoughts;

    /// <summary>True when org policy or sphere owner marks this sphere read-only, or when the sphere is archived.</summary>
    public bool IsReadOnly
    {
        get
        {
            // Local sessions are never read-only. In cloud mode a missing sphere or an archived
            // one counts as read-only, absent metadata counts as editable, and any exception also
            // gives false (editable).
            if (!IsCloud) return false;
            try
            {
                var ls = Loaded;
                if (ls == null) return true;
                if (ls.Metadata != null && ls.Metadata.Archived) return true;
                var meta = MetadataManager.GetInternal(_sphereId!);
                return meta is not null && !meta.CanEdit;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Prefers the Guid.Empty key when present, otherwise the first key in dictionary enumeration
    /// order. First() throws if there are no arrangements at all.
    /// </summary>
    private static Guid PickArrangement(Thoughts t)
    {
        if (!t.Arrangements.ContainsKey(Guid.Empty))
            return t.Arrangements.Keys.First();
        return Guid.Empty;
    }

    /// <summary>
    /// Resolution order: the container's current arrangement if it still exists, then the
    /// remembered selection if it still exists, then PickArrangement.
    /// </summary>
    private Guid CurrentArrangementId
    {
        get
        {
            var arr = Thoughts.CurrentArrangement;
            if (arr != null && Thoughts.Arrangements.ContainsKey(arr.Guid))
                return arr.Guid;
            if (_selectedArrangement == null || !Thoughts.Arrangements.ContainsKey(_selectedArrangement.Value))
                return PickArrangement(Thoughts);
            return _selectedArrangement.Value;
        }
    }

    private Arrangement CurrentArrangement
        => Thoughts.Arrangements[CurrentArrangementId];

    /// <summary>
    /// The target group is searched only in the current arrangement. The location changes only when
    /// both x and y are given; with no group and no coordinates the call still commits.
    /// </summary>
    public bool MoveMeltetix(Guid meltetixId, Guid? targetGroupId, float? x, float? y)
    {
        var meltetix = Thoughts.Thorts.FirstOrDefault(o => o.Guid == meltetixId);
        if (meltetix == null) return false;
        if (targetGroupId != null)
        {
            var group = CurrentArrangement.Groups.FirstOrDefault(gr => gr.Guid == targetGroupId.Value);
            if (group == null) return false;
            meltetix.ArrangementData[CurrentArrangementId].CurrentGroup = group;
        }
        if (x != null && y != null)
            meltetix.SetLocation(CurrentArrangementId, new Vector2(x.Value, y.Value), false);
        Commit();
        return true;
    }

    public bool SeparateMeltetix(Guid meltetixId)
    {
        var meltetix = Thoughts.Thorts.FirstOrDefault(o => o.Guid == meltetixId);
        if (meltetix == null) return false;
        // Location of the group that currently holds the meltetix, or zero when no group in this
        // arrangement holds it.
        var loc = CurrentArrangement.Groups
                      .FirstOrDefault(g => g.Thorts.Any(td => td.Guid == meltetixId))?.Location
                  ?? Vector3.Zero;
        var newGroup = MeltetixGroup.Create(CurrentArrangement, new List<Meltetix> { meltetix });
        // The new group moves there only when the squared length exceeds 0.0001 (length above
        // 0.01); a zero location leaves the group where MeltetixGroup.Create put it.
        if (loc.LengthSquared() > 0.0001f)
            newGroup.SetLocationNormalizing(loc, false);
        Commit();
        return true;
    }

    public bool SetMeltetixPicture(Guid meltetixId, string? pictureId)
    {
        var meltetix = Thoughts.Thorts.FirstOrDefault(o => o.Guid == meltetixId);
        if (meltetix == null) return false;
        // Blank input, or input that IsClearRef accepts, stores ""; anything else is stored
        // trimmed, so "  abc " becomes "abc".
        meltetix.MeltetixPictureId = IsClearRef(pictureId) || string.IsNullOrWhiteSpace(pictureId) ? "" : pictureId.Trim();
        Commit();
        return true;
    }

    public bool RenameGroup(Guid groupId, string? name)
    {
        var group = CurrentArrangement.Groups.FirstOrDefault(x => x.Guid == groupId);
        if (group == null) return false;
        // A null name is stored as an empty string.
        group.Text = name ?? "";
        Commit();
        return true;
    }

    public Guid CreateArrangement(string? name)
    {
        // Commits even when no name is given, so the fork itself is recorded. A name is applied
        // only if it is non-empty and the returned id exists.
        var id = Thoughts.ForkArrangement();
        if (!string.IsNullOrEmpty(name) && Thoughts.Arrangements.ContainsKey(id))
            Thoughts.Arrangements[id].Name = name!;
        Commit();
        return id;
    }

    public bool SwitchArrangement(Guid arrangementId)
    {
        if (!Thoughts.Arrangements.ContainsKey(arrangementId))
            return false;
        // Sets both the container's current arrangement and the remembered selection, so
        // CurrentArrangementId resolves to this id by either route.
        Thoughts.CurrentArrangement = Thoughts.Arrangements[arrangementId];
        _selectedArrangement = arrangementId;
        Commit();
        return true;
    }

    public bool RenameArrangement(Guid arrangementId, string? name)
    {
        if (!Thoughts.Arrangements.ContainsKey(arrangementId))
            return false;
        Thoughts.Arrangements[arrangementId].Name = name ?? "";
        Commit();
        return true;
    }

    // First / primary category set on the sphere.
    private CategorySet? PrimaryCatSet
        => Thoughts.CategorySets != null && Thoughts.CategorySets.Count > 0 ? Thoughts.CategorySets[0] : null;

    /// <summary>
    /// A blank ref gives the primary set. A Guid-shaped ref is tried as an id first and, if no set
    /// has that id, falls back to a case-insensitive name match. Returns null when the sphere has
    /// no category sets.
    /// </summary>
    private CategorySet? ResolveCategorySet(string? setRef)
    {
        if (string.IsNullOrWhiteSpace(setRef))
            return PrimaryCatSet;
        if (Thoughts.CategorySets == null) return null;
        var key = setRef.Trim();
        if (Guid.TryParse(key, out var sg))
        {
            var byId = Thoughts.CategorySets.FirstOrDefault(s => s.Guid == sg);
            if (byId != null) return byId;
        }
        return Thoughts.CategorySets.FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Searches the sets in order and returns the first match together with the set that owns it.
    /// </summary>
    private Category? FindCategory(Guid catId, out CategorySet? owningSet)
    {
        owningSet = null;
        if (Thoughts.CategorySets == null) return null;
        foreach (var set in Thoughts.CategorySets)
        {
            var c = set.Categories.FirstOrDefault(x => x.Guid == catId);
            if (c != null) { owningSet = set; return c; }
        }
        return null;
    }

    /// <summary>
    /// Returns Guid.Empty when no category set resolves.
    /// </summary>
    public Guid AddCategory(string? name, int? r, int? g, int? b, string? categorySet = null)
    {
        var cs = ResolveCategorySet(categorySet);
        if (cs == null) return Guid.Empty;
        Category? cat = null;
        bool reusing = false;
        // If a category set already has a fresh (nameless, never-used, not-default) category
        // — e.g. the AddCategorySet default — name/colour IT instead of appending a duplicate.
        if (!string.IsNullOrEmpty(name))
        {
            // An empty slot is reused only when a name is given, and only if that category is not
            // the set's default and no meltetix or group in any arrangement selects it.
            cat = cs.Categories.FirstOrDefault(c => string.IsNullOrEmpty(c.Name)
                                                    && c.Guid != cs.DefaultCategory
                                                    && !CategoryInUse(c.Guid));
            reusing = cat != null;
        }
        if (cat == null) cat = Thoughts.CategoryAdd(cs, Guid.NewGuid());
        if (!string.IsNullOrEmpty(name)) Thoughts.CategoryRename(cat, name!);
        // Colour is applied only when all three components are given. A reused category that gets
        // no colour keeps the colour it already had.
        if (r != null && g != null && b != null)
            ApplyCategoryColour(cat, new Color(r.Value, g.Value, b.Value));
        else if (!reusing)
            // A brand-new category that got no explicit colour must not be white-on-white —
            // give it a pastel from the palette.
            ApplyCategoryColour(cat, CategoryPastels[Math.Max(0, cs.Categories.Count - 1) % CategoryPastels.Length]);
        Commit();
        return cat.Guid;
    }

    /// <summary>True when anything still references <paramref name="catId"/> — a meltetix's applied
    /// set or a group's applied set.</summary>
    private bool CategoryInUse(Guid catId)
    {
        // Checks every meltetix and the groups of every arrangement, not just the current one.
        if (Thoughts.Thorts.Any(t => t.AppliedCategorySets.Any(a => a.SelectedCategory == catId))) return true;
        return Thoughts.Arrangements.Values.Any(arr =>
            arr.Groups.Any(g => g.AppliedCategorySets.Any(a => a.SelectedCategory == catId)));
    }

    /// <summary>Back colour + a dark or light text colour that contrasts it, plus the importance hue.</summary>
    private void ApplyCategoryColour(Category cat, Color back)
    {
        Thoughts.CategoryChangeBackColor(cat, back);
        // Weighted luminance, e.g. (200,200,200) gives 200 and Black text, while (40,40,120) gives
        // about 48.8 and WhiteSmoke text. The important-text colour is always Red.
        double lum = 0.3 * back.R + 0.59 * back.G + 0.11 * back.B;
        Thoughts.CategoryChangeTextColor(cat, lum < 128 ? Color.WhiteSmoke : Color.Black);
        Thoughts.CategoryChangeImportantTextColor(cat, Color.Red);
    }

    /// <summary>Groups the current arrangement by a category set, spreads the resulting groups
    /// over the sphere and returns {ok, category-set name, number of groups}.</summary>
    public object GroupByCategory(Guid? categorySetId)
    {
        // An unknown set id falls back to the primary set without an error; failures come back as
        // {ok=false, error}.
        var set = categorySetId != null
            ? Thoughts.CategorySets?.FirstOrDefault(s => s.Guid == categorySetId.Value)
            : null;
        if (set == null) set = PrimaryCatSet;
        if (set == null) return new { ok = false, error = "no category set on this sphere" };
        if (set.Categories.Count == 0) return new { ok = false, error = "category set has no categories" };

        CurrentArrangement.GroupByCategory(set);

        // Spread the category groups on a sphere (Fibonacci lattice).
        var groups = CurrentArrangement.Groups.Where(g => g.Thorts.Any()).ToList();
        for (int idx = 0; idx < groups.Count; idx++)
        {
            // Golden-angle longitude, about 2.4 rad per step, with z spread over [-1,1) by the
            // golden-ratio fraction. For idx 0: phi 0, z = 0.309·2−1 ≈ −0.382, rr ≈ 0.924, giving
            // n ≈ (0.924, −0.382, 0).
            double phiA = Math.PI * (3 - Math.Sqrt(5)) * idx;
            double zA = ((idx + 0.5) * 0.61803398875) % 1 * 2 - 1;
            double rr = Math.Sqrt(Math.Max(0, 1 - zA * zA));
            var n = new Vector3((float)(Math.Cos(phiA) * rr), (float)zA, (float)(Math.Sin(phiA) * rr));
            // Guards against normalizing a zero vector.
            if (n.LengthSquared() < 1e-6f) n = Vector3.Forward;
            groups[idx].SetLocationNormalizing(n, false);
        }
        // Runs after the lattice placement, so the movement starts from spread positions; Commit
        // follows so the final positions land in the same changeset.
        Thoughts.RunAutoMovement(true, true, 20);
        Commit();
        return new { ok = true, set = set.Name, groups = groups.Count };
    }

    public bool RenameCategory(Guid catId, string name)
    {
        var c = FindCategory(catId, out _);
        if (c == null) return false;
        Thoughts.CategoryRename(c, name ?? "");
        Commit();
        return true;
    }

    public bool RecolourCategory(Guid catId, int r, int g, int b, int? textR = null, int? textG = null, int? textB = null)
    {
        var c = FindCategory(catId, out _);
        if (c == null) return false;
        // Unlike AddCategory, no contrast text is derived here: the text colour changes only when
        // all three text components are given, and the important colour is left alone.
        Thoughts.CategoryChangeBackColor(c, new Color(r, g, b));
        if (textR != null && textG != null && textB != null)
            Thoughts.CategoryChangeTextColor(c, new Color(textR.Value, textG.Value, textB.Value));
        Commit();
        return true;
    }

    public bool RemoveCategory(Guid catId)
    {
        var c = FindCategory(catId, out var set);
        // Both the category and its owning set are needed, because removal goes through the set.
        if (c == null || set == null) return false;
        Thoughts.CategoryRemove(set, c);
        Commit();
        return true;
    }

    public Guid AddCategorySet(string? name)
    {
        // An empty name defaults to "Categories"; a null result from CategorySetAddNew yields
        // Guid.Empty.
        var set = Thoughts.CategorySetAddNew(string.IsNullOrEmpty(name) ? "Categories" : name!);
        Commit();
        return set?.Guid ?? Guid.Empty;
    }

    public bool SetDefaultCategory(Guid catId)
    {
        var c = FindCategory(catId, out var set);
        if (c == null || set == null) return false;
        Thoughts.CategorySetChangeDefault(set, c);
        Commit();
        return true;
    }

    public bool RenamePathType(string nameOrId, string? newName)
    {
        // Id matching uses Guid.ToString(), which is lowercase with hyphens, so an uppercase id
        // string matches nothing. Name matching is exact and case-sensitive.
        var p = Thoughts.PathTypes.FirstOrDefault(x => x.Guid.ToString() == nameOrId || x.Name == nameOrId);
        if (p == null) return false;
        p.Name = newName ?? "";
        Commit();
        return true;
    }

    public bool RecolourPathType(string nameOrId, int r, int g, int b)
    {
        var p = Thoughts.PathTypes.FirstOrDefault(x => x.Guid.ToString() == nameOrId || x.Name == nameOrId);
        if (p == null) return false;
        p.Color = new Color(r, g, b);
        Commit();
        return true;
    }

    public bool ReorderPathTypes(List<string>? namesOrIds)
    {
        // Requires a full permutation: the counts must be equal and each entry must resolve to a
        // distinct path type, so every type appears exactly once.
        if (namesOrIds == null || namesOrIds.Count != Thoughts.PathTypes.Count) return false;
        var ordered = new List<PathType>(namesOrIds.Count);
        foreach (var nameOrId in namesOrIds)
        {
            var p = Thoughts.PathTypes.FirstOrDefault(x => x.Guid.ToString() == nameOrId || x.Name == nameOrId);
            if (p == null || ordered.Contains(p)) return false;
            ordered.Add(p);
        }
        Thoughts.PathTypeReorder(ordered);
        Commit();
        return true;
    }

    // ---- arrangement admin ---------------------------------------------------------------

    public bool DeleteArrangement(Guid arrangementId)
    {
        if (!Thoughts.Arrangements.ContainsKey(arrangementId)) return false;
        if (Thoughts.Arrangements.Count <= 1) return false;   // the last one is never removed
        if (_selectedArrangement != null && _selectedArrangement.Value == arrangementId)
            _selectedArrangement = null;
        Thoughts.ArrangementRemove(arrangementId);
        Commit();
        return true;
    }

    public bool ReorderArrangements(List<Guid>? newOrder)
    {
        // The ids must match the current order in count and membership. Any exception from
        // ArrangementReorder returns false without committing.
        if (newOrder == null || newOrder.Count != Thoughts.ArrangementOrder.Count) return false;
        foreach (var id in newOrder)
            if (!Thoughts.ArrangementOrder.Contains(id)) return false;
        try { Thoughts.ArrangementReorder(newOrder); }
        catch { return false; }
        Commit();
        return true;
    }

    // ---- category-set admin ----------------------------------------------------------------

    public bool RenameCategorySet(Guid setId, string? name)
    {
        // Rejects empty names, whereas RenameArrangement stores null as "".
        if (string.IsNullOrEmpty(name) || Thoughts.CategorySets == null) return false;
        var set = Thoughts.CategorySets.FirstOrDefault(s => s.Guid == setId);
        if (set == null) return false;
        Thoughts.CategorySetRename(set, name!);
        Commit();
        return true;
    }

    public bool RemoveCategorySet(Guid setId)
    {
        // The last remaining category set is never removed.
        if (Thoughts.CategorySets == null || Thoughts.CategorySets.Count <= 1) return false;
        var set = Thoughts.CategorySets.FirstOrDefault(s => s.Guid == setId);
        if (set == null) return false;
        Thoughts.CategorySetRemove(set);
        Commit();
        return true;
    }

    // ---- log ------------------------------------------------------------

    /// <summary>Defer Commit() until the matching EndBatch(); nested batches commit once,
    /// when the outermost one closes.</summary>
    public void BeginBatch() => _batchDepth++;

    /// <summary>
    /// Depth never goes below zero. An unmatched EndBatch still commits; for example, Begin, Begin,
    /// End leaves depth 1 with no commit, and the next End commits.
    /// </summary>
    public void EndBatch()
    {
        if (_batchDepth > 0) _batchDepth--;
        if (_batchDepth == 0) Commit();
    }

    private void Commit()
    {
        // Inside a batch the pending changes stay tracked and go out with the outermost EndBatch.
        if (_batchDepth > 0) return;      // joins the enclosing batch — nothing was committed yet
        if (IsCloud)
        {
            // Pushes the accumulated changes as one changeset through the real sphere's save path.
            Loaded!.EndTransaction();
        }
        else
        {
            // Nothing is logged when neither tracker changed. Both trackers are cleared after the
            // entry is built, so the next Commit starts fresh, and an entry with an empty
            // changeset is dropped.
            if (!_log.MainChanges.IsTransactionChanged && !_log.DeletedChanges.IsTransactionChanged)
                return;
            var entry = ChangeTracker.GetTransaction(_log.MainChanges, _log.DeletedChanges);
            _log.MainChanges.ClearChangesets();
            _log.DeletedChanges.ClearChangesets();
            if (entry.ChangeSet.Count > 0)
                _log.Add(entry, true, false);
        }
    }

    /// <summary>
    /// Cloud saves report OK only when the sphere is not kept on this device only; other codes pass
    /// through unchanged. Local sessions answer OK with null data at once and write nothing.
    /// </summary>
    public void Save(CloudClient.CompletionCallback callback)
    {
        // A private sphere this account can't sync stays on this device: the save answers frozen (400).
        if (IsCloud)
            Loaded!.Save((code, data) => callback?.Invoke(code == HttpStatusCode.OK && SphereMetadataOperations.IsKeptOnDeviceOnly(_sphereId) ? HttpStatusCode.BadRequest : code, data), requireCloudSave: true);
        else
            callback?.Invoke(HttpStatusCode.OK, null);
    }

    public Guid AddMeltetix(string text, Guid? groupId, Guid? nearMeltetixId = null, Guid? nearGroupId = null,
                         string? link = null, bool markAi = false, string? placement = null)
    {
        // With a resolved group the meltetix goes to a free spot inside it; otherwise a new root
        // group is created in the current arrangement and PlaceNewGroup positions it from the near
        // location and placement, while the meltetix stays at zero inside it.
        var explicitGroup = ResolveGroup(groupId);
        MeltetixGroup group;
        Vector2 loc = Vector2.Zero;
        if (explicitGroup != null)
        {
            group = explicitGroup;
            loc = FreeWithinGroupLocation(group);
        }
        else
        {
            // a fresh root group, placed near the requested meltetix or group.
            group = new MeltetixGroup(CurrentArrangement);
            var near = ResolveNearLocation(nearMeltetixId, nearGroupId);
            PlaceNewGroup(group, near, placement);
        }
        var meltetix = Meltetix.Create(group);
        meltetix.SetLocation(CurrentArrangementId, loc, false);
        // null leaves the text unset.
        if (text != null)
            meltetix.Text = SanitizeMeltetixText(text);
        if (!string.IsNullOrEmpty(link))
        {
            try { meltetix.Link = link!; } catch { /* malformed URL — keep the meltetix, drop the link */ }
        }
        // Runs before Commit, so the category choice is part of the same changeset as the new
        // meltetix.
        if (markAi) ApplyAiCategory(meltetix);
        Commit();
        return meltetix.Guid;
    }

    // Apply the sphere's primary category set to the meltetix using the first non-default category.
    private void ApplyAiCategory(Meltetix t)
    {
        try
        {
            var set = Thoughts.CategorySets?.FirstOrDefault();
            if (set == null || set.Categories.Count == 0) return;
            var cat = set.Categories.FirstOrDefault(c => c.Guid != set.DefaultCategory) ?? set.Categories[0];
            var applied = t.AppliedCategorySets.FirstOrDefault(a => a.CategorySet == set.Guid);
            if (applied != null) applied.SelectedCategory = cat.Guid;
        }
        catch { }
    }

    // The meltetix's applied category in the given set as an id string, or null when none.
    private static string? MeltetixCategoryId(Meltetix t, Guid? setGuid)
    {
        if (setGuid == null) return null;
        var applied = t.AppliedCategorySets.FirstOrDefault(x => x.CategorySet == setGuid.Value);
        return applied != null && applied.SelectedCategory != Guid.Empty ? applied.SelectedCategory.ToString() : null;
    }
}
