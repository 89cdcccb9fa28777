/*
 * Models a single node that belongs to at most one Thoughts container and carries text, an
 * optional link, its own picture id, a selected category per category set, and placement data per
 * arrangement. Most setters report the old value to the owning Thoughts through a change callback,
 * so observers see each edit; while detached, edits are stored without notification. Assigning
 * Thoughts is the central transition: it tears down membership in the old container and rebuilds
 * arrangement data and category selections for the new one, and the Create factories depend on it.
 * Colors and the active picture come from the selected category of the container's current
 * category set, with fixed defaults otherwise.
 */
namespace Garvivo.Concepts;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;

public class Meltetix {
    /// <summary>
    /// Upper bound in UTF-8 bytes, not characters, enforced by the Link setter, so a link made of
    /// multibyte characters reaches the limit with fewer than 2048 characters.
    /// </summary>
    public const int SizeLimitLink = 1024 * 2;
    /// <summary>
    /// Byte limit for Text measured in UTF-8: for example 1100 ASCII letters pass, but 550 two-byte
    /// characters plus one more letter make 1101 bytes and fail.
    /// </summary>
    public const int SizeLimitText = 1100;

    private Color _color;
    private Color _colorImportantText;
    private Color _colorText;
    private bool  _selected;
    private Thoughts? _thoughts;
    /// <summary>
    /// Set to true by any non-automatic location change in any arrangement; nothing in this class
    /// sets it back to false.
    /// </summary>
    internal bool MovedManually;
    /// <summary>
    /// A single stored delegate for HandleSelectedCategoryChanged, used for every subscription and
    /// unsubscription on applied sets and categories.
    /// </summary>
    internal EventHandler<CategorySelectedEventArgs> OurHandleSelectedCategoryChanged;
    internal Vector2 StoredLocation;
    private string _link           = "";
    private string _pictureId      = "";
    private string _text           = "";
    private string _meltetixPictureId = "";
    /// <summary>
    /// One entry per category set, each holding this node's selected category; every entry created
    /// in this class is subscribed to HandleSelectedCategoryChanged.
    /// </summary>
    public List<AppliedCategorySet> AppliedCategorySets = new List<AppliedCategorySet>();
    /// <summary>
    /// Keyed by arrangement guid and rebuilt on each Thoughts assignment, so it has an entry per
    /// arrangement of the current container; it is indexed directly, so an unknown arrangement guid
    /// throws KeyNotFoundException.
    /// </summary>
    public Dictionary<Guid, MeltetixArrangementData> ArrangementData = new Dictionary<Guid, MeltetixArrangementData>();
    /// <summary>Notes keyed by category set guid, then by arrangement guid.</summary>
    public Dictionary<Guid, Dictionary<Guid, string>> Notes;

    /// <summary>
    /// Private: instances come from the Create factories, which assign Thoughts right after
    /// construction.
    /// </summary>
    private Meltetix(Guid guid, Guid clonedFromGuid = default) {
        OurHandleSelectedCategoryChanged = HandleSelectedCategoryChanged;
        Guid         = guid;
        ClonedFromGuid = clonedFromGuid;
    }

    public System.String SphereId { get; private set; } = "";

    public Thoughts? Thoughts {
        get => _thoughts;
        internal set {
            // Reassigning the same container does nothing, so the teardown and rebuild below run
            // only on a real change.
            if (value == _thoughts)
                return;

            // Content and the non-empty category selections are captured before teardown, because
            // clearing wipes them; they are reapplied once the new container is set.
            var         currText    = Text;
            var         currPicture = MeltetixPictureId;
            var         currLink    = Link;
            var prevCategories = new Dictionary<Guid, Guid>();

            foreach (var kv in AppliedCategorySets)
                if (kv.SelectedCategory != Guid.Empty)
                    prevCategories[kv.CategorySet] = kv.SelectedCategory;

            // Teardown runs only when leaving an existing container; the empty assignments fire
            // change callbacks on the old container because _thoughts still points to it.
            if (_thoughts != null && _thoughts != value) {
                Text              = "";
                MeltetixPictureId    = "";
                Link = "";

                foreach (var cat in AppliedCategorySets)
                    cat.SelectedCategory = Guid.Empty;

                // Each arrangement entry is moved to the origin, taken out of its group with a
                // group-change callback, and stripped of its path steps.
                foreach (var kv in ArrangementData) {
                    kv.Value.SetLocation(Vector2.Zero, false, false);

                    var prevC = kv.Value.CurrentGroup;

                    kv.Value.CurrentGroup = null;

                    if (prevC != null) {
                        prevC.Remove(kv.Value);

                        _thoughts.MeltetixGroupChange(kv.Key, this, prevC);
                    }

                    // The path step lists are copied before iterating, so PathStepRemove can alter
                    // the originals without breaking the enumeration.
                    foreach (var step in new List<PathStep>(kv.Value.PathsIncoming))
                        _thoughts.Arrangements[kv.Key].PathStepRemove(step);

                    foreach (var step in new List<PathStep>(kv.Value.PathsOutgoing))
                        _thoughts.Arrangements[kv.Key].PathStepRemove(step);
                }

                // Fresh collections, so entries built for the old container's arrangements and
                // category sets don't carry over.
                ArrangementData          = new Dictionary<Guid, MeltetixArrangementData>();
                AppliedCategorySets = [];

                if (_selected) {
                    _selected = false;
                    _thoughts.SelectedThorts.Remove(this);
                }

                // Data is cleared as well, so attached data does not follow the node into another
                // container.
                _thoughts.RemoveMeltetix(this);
                Data = null;
            }

            _thoughts = value;

            // Attaching builds one arrangement entry per arrangement of the new container, then
            // registers the node unless it is already listed. A null value skips all of this and
            // leaves text, picture and link empty.
            if (_thoughts != null) {
                foreach (var kv in _thoughts.Arrangements)
                    ArrangementData[kv.Key] = new MeltetixArrangementData(this, kv.Value);

                if (!_thoughts.Thorts.Contains(this))
                    _thoughts.AddMeltetix(this);

                // With category sets present, a previous selection survives only if its category
                // guid still exists in the same set of the new container; otherwise that set's
                // default category is chosen.
                if (_thoughts.CategorySets != null) {
                    AddMissingAppliedCategorySets(_thoughts.CategorySets);

                    foreach (var acn in AppliedCategorySets) {
                        var cs = _thoughts.CategorySets.Find(o => o.Guid == acn.CategorySet)!.DefaultCategory;

                        if (prevCategories.ContainsKey(acn.CategorySet)) {
                            var cat = _thoughts.CategorySets.Find(o => o.Guid == acn.CategorySet)!.Categories
                                               .Find(o => o.Guid == prevCategories[acn.CategorySet]);

                            acn.SelectedCategory = cat?.Guid ?? cs;
                        }
                        else {
                            acn.SelectedCategory = cs;
                        }
                    }
                }
                else {
                    // Without category sets, the captured selections are kept as they were, with
                    // one subscribed applied set per captured pair.
                    foreach (var kv in prevCategories) {
                        var newAppSet = new AppliedCategorySet(kv.Key, kv.Value);
                        AppliedCategorySets.Add(newAppSet);
                        newAppSet.SelectedCategoryChanged += OurHandleSelectedCategoryChanged;
                    }
                }

                // Restoring after the switch reports the content to the new container through the
                // normal setter callbacks.
                Text              = currText;
                MeltetixPictureId    = currPicture;
                Link = currLink;

                UpdateColors();
            }
        }
    }

    public string MeltetixPictureId {
        get => _meltetixPictureId;
        set {
            // No equality check: every assignment notifies the container, even when the value is
            // unchanged.
            var prevPictureId = _meltetixPictureId;
            _meltetixPictureId = value;

            Thoughts?.MeltetixPictureChange(this, prevPictureId);

            // A non-empty own picture becomes the active PictureId; clearing it recomputes the
            // active picture from the current category through UpdateColors, but only while
            // attached.
            if (!string.IsNullOrEmpty(value))
                PictureId = value;
            else if (Thoughts != null) UpdateColors();
        }
    }

    public string PictureId {
        get => _pictureId;
        private set {
            // PictureId is the displayed picture, either the node's own or its category's; it
            // notifies only on an actual change.
            if (_pictureId == value)
                return;

            var prev = _pictureId;
            _pictureId = value;

            Thoughts?.MeltetixActivePictureChange(this, prev);
        }
    }

    public string Link {
        get => _link;
        set {
            // Only non-empty values are checked: first the UTF-8 byte limit, then, for http and
            // https links only, that the text parses as an absolute URI; other schemes are
            // accepted as they are.
            if (!string.IsNullOrEmpty(value)) {
                if ((Encoding.UTF8.GetByteCount(value) > SizeLimitLink))
                    throw new BadThoughtsException("Adding too long link to meltetix.");

            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                if (!Uri.TryCreate(value, UriKind.Absolute, out _)) {
                    throw new BadThoughtsException("Adding invalid URI to meltetix.");
                }
                }
            }

            var prev = _link;
            _link = value;

            // SphereId is derived again on every assignment, so it becomes empty whenever the link
            // is not a recognized sphere link.
            SphereId = ExtractSphereIdFromLink(_link);

            Thoughts?.MeltetixLinkChange(this, prev);
        }
    }

    public Color Color {
        get => _color;
        private set {
            // The background color notifies only on a change, while the two text colors below
            // notify on every assignment.
            if (_color != value) {
                var prevColor = _color;
                _color = value;

                Thoughts?.MeltetixActiveBackColorChange(this, prevColor);
            }
        }
    }

    public Color ColorText {
        get => _colorText;
        private set {
            var prevColor = _colorText;
            _colorText = value;

            Thoughts?.MeltetixActiveTextColorChange(this, prevColor);
        }
    }

    public Color ColorImportantText {
        get => _colorImportantText;
        private set {
            var prevColor = _colorImportantText;
            _colorImportantText = value;

            Thoughts?.MeltetixActiveImportantTextColorChange(this, prevColor);
        }
    }

    public string Text {
        get => _text;
        set {
            // The length check runs before the equality check, so an oversize value throws even if
            // it equals the current text.
            if (Encoding.UTF8.GetByteCount(value) > SizeLimitText)
                throw new BadThoughtsException("Setting meltetix text to too long value.");

            if (_text == value)
                return;

            var prev = _text;
            _text = value;

            Thoughts?.MeltetixTextChange(this, prev);
        }
    }

    public Guid ClonedFromGuid { get; }

    public Guid Guid { get; private set; }

    public bool Selected {
        get => _selected;
        set {
            // Keeps the container's SelectedThorts list in step with the flag; an unchanged value
            // returns early, so this setter never adds the node twice.
            if (_selected == value)
                return;

            _selected = value;

            if (value) {
                Thoughts?.SelectedThorts.Add(this);
            }
            else {
                Thoughts?.SelectedThorts.Remove(this);
            }

            Thoughts?.MeltetixSelectedChange(this);
        }
    }

    /// <summary>
    /// Opaque payload for callers; cleared when the node leaves a container.
    /// </summary>
    public object? Data { get; set; }

    private static Meltetix Create(Thoughts? thoughts, Guid guid, Guid clonedFromGuid) {
        // The object initializer runs the Thoughts setter after the constructor, which builds
        // ArrangementData and registers the node; with a null container the node stays detached
        // and has no arrangement entries.
        return new Meltetix(guid, clonedFromGuid){Thoughts = thoughts};
    }

    internal static Meltetix Create(Thoughts? thoughts, Guid guid) {
        return Create(thoughts, guid, Guid.Empty);
    }

    /// <summary>
    /// Rebuilds a node from its serialized form in a fixed order: creation first, so
    /// ArrangementData exists for the stored locations, then content, then category selections,
    /// then colors. Each stage writes a trace message naming its block before rethrowing, so the
    /// log shows which stage failed.
    /// </summary>
    internal static Meltetix? Create(Thoughts? thoughts, SerializableMeltetix serializedMeltetix) {
        if (serializedMeltetix == null)
            throw new BadThoughtsException("Deserializing null serialized meltetix");

        Meltetix meltetix;

        try {
            meltetix              = Create(thoughts, serializedMeltetix.Guid);
        }
        catch {
            System.Diagnostics.Trace.Write("Exception creating meltetix in block 1");
            throw;
        }

        try {
            // Locations are applied as manual moves with events enabled; a location for an
            // arrangement the container lacks throws KeyNotFoundException.
            foreach (var kv in serializedMeltetix.Locations) meltetix.SetLocation(kv.Key, kv.Value.ToVector2(), false);
        }
        catch {
            System.Diagnostics.Trace.Write("Exception creating meltetix in block 2");
            throw;
        }

        try {
            meltetix.MeltetixPictureId    = serializedMeltetix.UncategorizedPictureId;
            meltetix.Link = serializedMeltetix.LinkedDocument;
            meltetix.Text              = serializedMeltetix.Text;
        }
        catch {
            System.Diagnostics.Trace.Write("Exception creating meltetix in block 3");
            throw;
        }

        try {
            if (serializedMeltetix.AppliedCategorySets is null)
                throw new BadThoughtsException("Deserializing serialized meltetix with AppliedCategorySets == null");

            foreach (var sAppCatSet in serializedMeltetix.AppliedCategorySets) {
                // A stored set that is already present keeps its entry, and an unknown set gets a
                // new empty, subscribed entry; the stored selection is then assigned through that
                // entry.
                var acn = meltetix.AppliedCategorySets.Find(o => o.CategorySet == sAppCatSet.Guid);

                if (acn == null) {
                    acn = new(sAppCatSet.Guid, Guid.Empty);
                    meltetix.AppliedCategorySets.Add(acn);
                    acn.SelectedCategoryChanged += meltetix.OurHandleSelectedCategoryChanged;
                }

                if (sAppCatSet.Value.Selected != null)
                    acn.SelectedCategory = sAppCatSet.Value.Selected.Guid;
            }
        }
        catch {
            System.Diagnostics.Trace.Write("Exception creating meltetix in block 4");
            throw;
        }

        try {
            // Colors are refreshed last, after all selections are in place.
            meltetix.UpdateColors();
        }
        catch {
            System.Diagnostics.Trace.Write("Exception creating meltetix in block 5");
            throw;
        }

        return meltetix;
    }

    internal static Meltetix Create(MeltetixGroup group, Guid guid, Guid clonedFromGuid = default) {
        var meltetix = Create(group.Arrangement.Thoughts, guid, clonedFromGuid);

        // Setting CurrentGroup places the node in the group for that arrangement only; its other
        // arrangements stay ungrouped.
        meltetix.ArrangementData[group.Arrangement.Guid].CurrentGroup = group;

        return meltetix;
    }

    public static Meltetix Create(MeltetixGroup group) { return Create(group, Guid.NewGuid()); }

    /// <summary>
    /// Accepts a suffix of at least eight ASCII letters, digits, hyphens or underscores: 'ab_12-cd'
    /// passes, 'abc' is too short, and 'abcd/1234' fails on the slash.
    /// </summary>
    private static bool IsSphereIdShaped(string suffix) {
        // Check minimum length
        if (suffix.Length < 8)
            return false;

        // Allow only letters, digits, hyphens and underscores
        foreach (var c in suffix)
            if (!(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' || c is '-' or '_'))
                return false;

        return true;
    }

    /// <summary>
    /// Recognizes three link prefixes. The first two return whatever follows the prefix without
    /// checks, which may be empty or contain slashes; the third requires a non-empty segment that
    /// passes IsSphereIdShaped. Any other link yields null.
    /// </summary>
    public static string? ExtractSuffixFromSphereLink(string link) {
        if (string.IsNullOrEmpty(link))
            return null;

        string? linkSuffix = null; // Variable to store the extracted suffix

        if (link.StartsWith("https://legacy-links.example/link/sphere/")) {
            // Extract the suffix from the old format
            linkSuffix =
                link.Substring(
                    "https://legacy-links.example/link/sphere/".Length); // Skip the prefix and get the suffix
        }
        else if (link.StartsWith("garvivo://sphere/")) {
            // Extract the suffix from the new format
            linkSuffix = link.Substring("garvivo://sphere/".Length); // Skip the prefix and get the suffix
        }
        else if (link.StartsWith("https://share.example/") && link.Length > "https://share.example/".Length) {
            // Handle new format with length check
            var segment = link.Substring("https://share.example/".Length); // Extract the segment right after the prefix
            if (IsSphereIdShaped(segment))
                linkSuffix = segment;
        }

        return linkSuffix;
    }

    public static string ExtractSphereIdFromLink(string link) {
        var suffix = ExtractSuffixFromSphereLink(link);

        // Suffixes from the unchecked prefixes may still contain path segments, and any slash
        // rejects them: a suffix 'abc/def' gives an empty id.
        if (suffix != null && !suffix.Contains('/')) {
            return suffix;
        }
        else {
            return "";
        }
    }

    /// <summary>
    /// The move counts as user-driven unless automatic is set, and the move event is raised.
    /// </summary>
    public void SetLocation(Guid arrangement, Vector2 location, bool automatic) {
        ArrangementData[arrangement].SetLocation(location, automatic, false);
    }

    internal void UpdateColors() {
        // Colors come from the applied set that matches the container's current category set; when
        // the node is detached or no set is current, the defaults apply.
        var categorySet = this.Thoughts?.CurrentCategorySetInternal;
        AppliedCategorySet? cat = null;

        if (categorySet != null)
            for (var i = 0; i < AppliedCategorySets.Count; i++)
                if (AppliedCategorySets[i].CategorySet == categorySet.Guid) {
                    cat = AppliedCategorySets[i];
                    break;
                }

        if (cat != null) {
            if (cat.SelectedCategory != Guid.Empty) {
                // Reassigning the same selection goes through the applied set.
                // HandleSelectedCategoryChanged applies category colors even when Before equals
                // After, so the colors are reapplied if the applied set raises its event for an
                // unchanged value.
                cat.SelectedCategory = cat.SelectedCategory;

                return;
            }

            // An entry with no selection falls back to the defaults, just as a missing entry does
            // below.
            RestoreUncategorizedColor();

            // A node's own picture is kept; otherwise the active picture is cleared.
            if (string.IsNullOrEmpty(MeltetixPictureId))
                PictureId = "";
        }
        else {
            RestoreUncategorizedColor();

            if (string.IsNullOrEmpty(MeltetixPictureId))
                PictureId = "";
        }
    }

    private void RestoreUncategorizedColor() {
        // Uncategorized defaults: white background, black text, blue important text.
        Color = Color.White;
        ColorText      = Color.Black;
        ColorImportantText = Color.Blue;
    }

    /// <summary>
    /// Returns every node reachable through Touching links in the given arrangement, starting with
    /// this one, and marks each visited entry IsAssignedToAGroup.
    /// </summary>
    public List<Meltetix> GetLinkedThorts(Guid arrangement) {
        var ts = new List<Meltetix>();

        GetLinkedThortsInternal(arrangement, ts);

        return ts;
    }

    private void GetLinkedThortsInternal(Guid arrangement, List<Meltetix> ts) {
        ArrangementData[arrangement].IsAssignedToAGroup = true;
        ts.Add(this);
        
        // Depth-first flood fill. Where is evaluated lazily, so a neighbour already added by an
        // earlier recursive branch is skipped. ts.Contains is a linear search, which makes the
        // walk quadratic in the node count, and recursion depth grows with chain length.
        foreach (var tad1 in ArrangementData[arrangement].Touching.Where(tad1 => !ts.Contains(tad1.Meltetix)))
            tad1.Meltetix.GetLinkedThortsInternal(arrangement, ts);
    }

    internal List<Meltetix> GetLinkedSelectedThorts(Guid arrangement) {
        var ts = new List<Meltetix>();

        GetLinkedSelectedThortsInternal(arrangement, ts);

        return ts;
    }

    /// <summary>
    /// Works like the unrestricted walk but only follows neighbours that are selected and still
    /// within touching distance; the starting node is included whether it is selected or not.
    /// </summary>
    private void GetLinkedSelectedThortsInternal(Guid arrangement, List<Meltetix> ts) {
        ArrangementData[arrangement].IsAssignedToAGroup = true;
        ts.Add(this);

        var current = ArrangementData[arrangement];

        foreach (var close in current.Touching)
            if (!ts.Contains(close.Meltetix) && close.Selected && current.IsTouching(close))
                close.Meltetix.GetLinkedSelectedThortsInternal(arrangement, ts);
    }

    public Meltetix Clone(MeltetixGroup cloneIntoGroup, Guid sourceArrangement) { return Clone(cloneIntoGroup, sourceArrangement, false); }

    /// <summary>
    /// Creates the copy inside the target group's container. ClonedFromGuid always records this
    /// node's guid, and the copy reuses that guid as its own only when retainGuid is set.
    /// </summary>
    internal Meltetix Clone(MeltetixGroup cloneIntoGroup, Guid sourceArrangement, bool retainGuid) {
        var newThought = Create(cloneIntoGroup, retainGuid ? Guid : Guid.NewGuid(), Guid);

        newThought.Text = Text;

        // When the target container has category sets, selections are mapped through
        // CloneCategories; otherwise only non-empty selections are copied verbatim.
        if (cloneIntoGroup.Arrangement.Thoughts.CategorySets != null) {
            CloneCategories(newThought, cloneIntoGroup);
        }
        else {
            foreach (var cat in AppliedCategorySets) {
                if (cat.SelectedCategory != Guid.Empty) {
                    var newAppSet = new AppliedCategorySet(cat.CategorySet, cat.SelectedCategory);
                    newThought.AppliedCategorySets.Add(newAppSet);
                    newAppSet.SelectedCategoryChanged += newThought.OurHandleSelectedCategoryChanged;
                }
            }
        }

        // Copied only when non-empty, so an empty picture never triggers the picture setter's
        // unconditional notification.
        if (!string.IsNullOrEmpty(MeltetixPictureId))
            newThought.MeltetixPictureId = MeltetixPictureId;

        if (!string.IsNullOrEmpty(Link))
            newThought.Link = Link;

        newThought.SphereId = SphereId;

        // The source position in sourceArrangement becomes the copy's position in the target
        // group's arrangement and is recorded as a manual move.
        newThought.SetLocation(cloneIntoGroup.Arrangement.Guid, ArrangementData[sourceArrangement].Location, false);

        return newThought;
    }

    private void CloneCategories(Meltetix newThought, MeltetixGroupLite cloneIntoGroup) {
        // Maps this node's applied sets from its own container into the target container, writing
        // the results into the copy's list.
        Thoughts.CloneAppliedCategories(Thoughts, AppliedCategorySets, cloneIntoGroup.Arrangement.Thoughts, newThought.AppliedCategorySets);
    }

    /// <summary>
    /// Runs when an applied set, or a category this node has subscribed to, raises
    /// SelectedCategoryChanged; it needs an attached container and throws otherwise.
    /// </summary>
    private void HandleSelectedCategoryChanged(object? sender, CategorySelectedEventArgs e) {
        if (Thoughts == null)
            throw new InvalidOperationException(
                $"Cannot set meltetix selected category while outside a {nameof(Thoughts)} object.");

        // On a real change, the subscription moves from the old category to the new one, so later
        // events from the selected category reach this handler, and the container is notified.
        if (e.SelectedCategory.Before != e.SelectedCategory.After) {
            if (e.SelectedCategory.Before != Guid.Empty && Thoughts.CategorySets != null) {
                var selectedCategory = Thoughts.CategorySets!.Find(o => o.Guid == e.CategorySet)!.Categories
                                               .Find(o => o.Guid == e.SelectedCategory.Before);

                if (selectedCategory != null)
                    selectedCategory.SelectedCategoryChanged -= OurHandleSelectedCategoryChanged;
            }

            Thoughts.MeltetixCategoryChange(this, e.CategorySet, e.SelectedCategory.Before, e.SelectedCategory.After);

            // A change in the current set first resets to the defaults; the block below then
            // applies the new category's look when a category is selected.
            if (Thoughts.CurrentCategorySetInternal != null && e.CategorySet == Thoughts.CurrentCategorySetInternal.Guid) {
                RestoreUncategorizedColor();

                if (string.IsNullOrEmpty(MeltetixPictureId))
                    PictureId = "";
            }

            if (e.SelectedCategory.After != Guid.Empty && Thoughts.CategorySets != null)
                Thoughts.CategorySets!.Find(o => o.Guid == e.CategorySet)!.Categories
                        .Find(o => o.Guid == e.SelectedCategory.After)!.SelectedCategoryChanged +=
                    OurHandleSelectedCategoryChanged;
        }

        // Colors always come from the current set's selection, not from e.CategorySet, so choosing
        // a category in another set re-applies the current set's category colors.
        if (e.SelectedCategory.After != Guid.Empty)
            if (Thoughts.CurrentCategorySetInternal != null) {
                var currentAppCatSet = AppliedCategorySets.Find(o => o.CategorySet == Thoughts.CurrentCategorySetInternal.Guid);

                if (currentAppCatSet == null)
                    return;


                var category =
                    Thoughts.CurrentCategorySetInternal.Categories.Find(o => o.Guid == currentAppCatSet.SelectedCategory);

                if (category != null) {
                    ColorText      = category.ColorText;
                    ColorImportantText = category.ColorImportantText;

                    Color = category.Color;

                    // The category picture is shown only when the node has no picture of its own.
                    if (string.IsNullOrEmpty(MeltetixPictureId))
                        PictureId = category.PictureId;
                }
            }
    }

    /// <summary>
    /// Wraps a single set so the same duplicate check applies.
    /// </summary>
    internal void AddNewAppliedCategorySet(CategorySet c) { AddMissingAppliedCategorySets([c]); }

    /// <summary>
    /// Adds an unselected, subscribed entry for each set that has none; existing entries and their
    /// selections are left untouched, so a second call adds nothing.
    /// </summary>
    private void AddMissingAppliedCategorySets(List<CategorySet> categorySets) {
        foreach (var cat in categorySets) {
            AppliedCategorySet? c = null;

            for (var i = 0; i < AppliedCategorySets.Count; i++)
                if (AppliedCategorySets[i].CategorySet == cat.Guid) {
                    c = AppliedCategorySets[i];
                    break;
                }

            if (c == null) {
                c                                 = new AppliedCategorySet(cat.Guid, Guid.Empty);
                AppliedCategorySets.Add(c);
                c.SelectedCategoryChanged += OurHandleSelectedCategoryChanged;
            }
        }
    }

    /// <summary>
    /// Stores the guid, one location per arrangement entry, the own picture id rather than the
    /// active one, the link, the text and each applied set. Colors and SphereId are not stored
    /// because loading derives them again.
    /// </summary>
    internal SerializableMeltetix Serialize() {
        var sTho = new SerializableMeltetix {
            Guid = Guid
        };

        foreach (var kv in ArrangementData) sTho.Locations.Add(kv.Key, new SerializableVector2(kv.Value.Location));

        sTho.UncategorizedPictureId    = MeltetixPictureId;
        sTho.LinkedDocument = Link;
        sTho.Text                 = Text;
        sTho.AppliedCategorySets = new(AppliedCategorySets.Count) { Capacity = AppliedCategorySets.Count };

        foreach (var acn in AppliedCategorySets) sTho.AppliedCategorySets.Add(acn.Serialize());

        return sTho;
    }

    internal bool IsTouching(MeltetixGroup tg) {
        // A single-member group is tested against that member with the 10-unit touching distance.
        // Otherwise the position is tested against each key node using the sum of the node radius
        // and the key node's radius: for example, radii 5 and 20 give 25, so a squared distance
        // under 625 counts as touching.
        if (tg.Thorts.Count == 1) {
            return ArrangementData[tg.Arrangement.Guid].IsTouching(tg.Thorts[0]);
        }
        else {
            var loc = ArrangementData[tg.Arrangement.Guid].Location;

            foreach (var kn in tg.KeyNodes) {
                var location   = kn.Node.NodeLocation;
                var difference = loc - location;

                var           radSum       = Thoughts.MeltetixRadius + kn.Radius;

                if (difference.LengthSquared() < radSum * radSum)
                    return true;
            }

            return false;
        }
    }
}
