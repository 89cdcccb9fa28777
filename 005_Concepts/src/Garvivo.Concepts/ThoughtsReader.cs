/*
 * Validates a protobuf-deserialised sphere and migrates older content to the current format,
 * throwing BadThoughtsException for anything it cannot accept. VerifyAndUpdate is the entry point.
 * It checks the format version, then alternates Update* helpers, which repair legacy values, with
 * Verify* helpers, which enforce size limits, uniqueness and cross-references. The order matters:
 * earlier repairs create the arrangements, arrangement order, category sets and locations that
 * later checks require. One existingGuids dictionary is shared across category sets, categories,
 * thorts, path types and arrangements, so a GUID may appear only once among all of them. Every
 * helper returns whether it changed anything, and VerifyAndUpdate ORs these results into its own
 * return value.
 */
namespace Garvivo.Concepts;

using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Globalization;
using Microsoft.Xna.Framework;
using Vector2 = Microsoft.Xna.Framework.Vector2;


/// <summary>
/// Serialised sphere content. The ProtoMember numbers are the wire field tags, so renumbering one
/// makes existing files read into the wrong field. Fields prefixed Legacy are only read while
/// migrating old content and are emptied or left unused afterwards.
/// </summary>
[ProtoBuf.ProtoContract]
public class ThoughtsReader
{
    /* If you change the content format, increment this number. */
    public const int ThoughtsReaderVersion = 4;

    /// <summary>
    /// Compared against UTF-8 byte counts, not character counts, for the sphere name, the surface
    /// texture and every picture ID checked below.
    /// </summary>
    public const int SizeLimitName = 100;

    /// <summary>
    /// Read only by UpdateArrangement, which uses it as the radius of an arrangement whose own
    /// radius is zero.
    /// </summary>
    [ProtoBuf.ProtoMember(5)]
    public float LegacyRadius = 0;

    /// <summary>
    /// Compared with ThoughtsReaderVersion in VerifyAndUpdate. A lower value is raised to the
    /// current version unless refuseUpdate is set, and a higher value is always rejected.
    /// </summary>
    [ProtoBuf.ProtoMember(51)]
    public int FormatVersion = 0;

    [ProtoBuf.ProtoMember(2)]
    public string Name = "";

    /// <summary>
    /// Kept as a bare file name. VerifyAndUpdate strips directory parts, maps the old value "None"
    /// to the empty string, and then checks it against Thoughts.ValidFileName.
    /// </summary>
    [ProtoBuf.ProtoMember(3)]
    public string SurfaceTexture = "";

    /// <summary>
    /// Must hold at least 14 entries with an opaque first entry. Otherwise VerifyAndUpdate replaces
    /// the whole scheme with DefaultColors.
    /// </summary>
    [ProtoBuf.ProtoMember(4)]
    public SerializableColor[] ColorScheme = new SerializableColor[0];

    /// <summary>
    /// Every thort GUID must be non-empty and unique among all GUIDs registered in existingGuids
    /// during VerifyAndUpdate.
    /// </summary>
    [ProtoBuf.ProtoMember(11)]
    public List<SerializableMeltetix> Thorts = new List<SerializableMeltetix>();

    [ProtoBuf.ProtoMember(13)]
    public List<SerializablePicture> Pictures = new List<SerializablePicture>();

    /// <summary>
    /// Only used when a file has no arrangements. The list is then moved into the migrated
    /// "Initial" arrangement, and this field is reset to an empty list.
    /// </summary>
    [ProtoBuf.ProtoMember(16)]
    public List<SerializableMeltetixGroup> LegacyGroups = new List<SerializableMeltetixGroup>();

    /// <summary>
    /// Must name an entry of CategorySets for normal spheres and must be Guid.Empty for recycle
    /// bins. When empty on a normal sphere, it defaults to the first set.
    /// </summary>
    [ProtoBuf.ProtoMember(23)]
    public Guid CurrentCategorySet;

    /// <summary>
    /// Guid.Empty is a legitimate value here, because an arrangement migrated from the legacy
    /// fields is stored under the key Guid.Empty.
    /// </summary>
    [ProtoBuf.ProtoMember(62)]
    public Guid CurrentArrangement;

    [ProtoBuf.ProtoMember(21)]
    public SerializableCategorySetList CategorySets = new SerializableCategorySetList();

    /// <summary>
    /// Keyed by arrangement GUID. Thort Locations, Locations3D and link-location Location
    /// dictionaries use the same keys, and VerifyMeltetixArrangementData and VerifyLinkLocation
    /// reject keys that are not present here.
    /// </summary>
    [ProtoBuf.ProtoMember(61)]
    public Dictionary<Guid, SerializableArrangement> Arrangements = new Dictionary<Guid, SerializableArrangement>();

    /// <summary>
    /// After VerifyAndUpdate it must have exactly as many entries as Arrangements, and every
    /// arrangement key must appear in it.
    /// </summary>
    [ProtoBuf.ProtoMember(63)]
    public List<Guid> ArrangementOrder = new List<Guid>();

    [ProtoBuf.ProtoMember(40)]
    public List<SerializablePathType> PathTypes = new List<SerializablePathType>();

    /// <summary>
    /// Moved into the migrated "Initial" arrangement together with LegacyGroups, then replaced by
    /// an empty list.
    /// </summary>
    [ProtoBuf.ProtoMember(41)]
    public List<SerializablePathStep> LegacyPathSteps = new List<SerializablePathStep>();

    /// <summary>
    /// Each entry needs a non-empty Id that is unique among link locations, and one near-unit
    /// direction per arrangement.
    /// </summary>
    [ProtoBuf.ProtoMember(32)]
    public List<SerializableLinkLocation> LinkLocations = new List<SerializableLinkLocation>();

    /// <summary>
    /// Counts applied category sets that were re-pointed to a category set whose GUID shares the
    /// last 8 bytes. It is incremented by UpdateMeltetix and VerifyGroupAppliedCategorySets and is
    /// never reset by this class.
    /// </summary>
    public int IdSpaceRepairs = 0;

    /// <summary>
    /// Any category carrying one of these GUIDs gets a fresh GUID in UpdateCategorySet, and thort
    /// selections that referred to the old GUID are re-pointed to the new one.
    /// </summary>
    private static readonly List<Guid> DefaultCategories = new List<Guid>()
    {
        new Guid("b185870b-faab-4825-9c42-39f19e6d1066"),
        new Guid("b6efe2ab-690c-48f8-b4f3-f166d12c7c3d"),
        new Guid("8cc12a27-aea6-41ad-bd59-b0b98baafad6"),
        new Guid("71a85639-ec43-4011-bc32-ca28f67dd790"),
        new Guid("483f9e19-406c-4027-8c74-100f4cc081a6"),
        new Guid("eeb62d0b-90ea-4b21-bb05-527587fac562"),
        new Guid("be1091ea-3030-48cc-b89d-5262fb742029"),
        new Guid("d553a8ee-47ba-4e43-9d27-fb1f400b9f9e"),
    };

    /// <summary>
    /// Returns a new 14-entry array on each call, matching the minimum length VerifyAndUpdate
    /// demands of ColorScheme. VerifyAndUpdate wraps each entry in a SerializableColor.
    /// </summary>
    private static Color[] DefaultColors()
    {
        return new Color[]
        {
            new Color(72, 0, 36, 255),
            new Color(146, 109, 177, 255),
            new Color(158, 147, 225, 255),
            new Color(210, 205, 241, 255),
            new Color(255, 128, 0, 255), // Important text
            new Color(64,0,64,255),
            new Color(210, 194, 239, 255),
            new Color(64,0,64,255),
            new Color(191, 128, 128, 255),
            new Color(128, 255, 255, 255),
            new Color(0, 0, 128, 255),
            new Color(255, 255, 255, 255), // Unused
            new Color(0, 0, 0, 255), // Path self-link colour
            new Color(0, 0, 0, 255),
        };
    }

    /// <summary>
    /// Collects the distinct sphere IDs this sphere refers to, in order of first appearance. Thort
    /// links come first, then link-location IDs that are not network-direction IDs. Duplicate
    /// detection uses List.Contains, so the cost grows quadratically with the number of IDs.
    /// </summary>
    public List<string> GetLinkIds()
    {
        var output = new List<string>();
        foreach (var t in Thorts)
        {
            // A link that does not yield a sphere ID comes back null or empty and is skipped.
            var linkedId = Meltetix.ExtractSphereIdFromLink(t.LinkedDocument);
            if (!string.IsNullOrEmpty(linkedId))
            {
                if (!output.Contains(linkedId))
                    output.Add(linkedId);
            }
        }
        foreach (var loc in LinkLocations)
        {
            if (!LinkLocation.IsNetworkDirectionId(loc.Id) && !output.Contains(loc.Id))
                output.Add(loc.Id);
        }
        return output;
    }

    /// <summary>
    /// Collects distinct picture IDs from thorts' uncategorised pictures and from the categories of
    /// every category set, in order of first appearance. Path-type pictures are not included.
    /// </summary>
    public List<string> GetPictureIds()
    {
        var output = new List<string>();
        foreach (var t in Thorts)
        {
            if (!string.IsNullOrEmpty(t.UncategorizedPictureId) && !output.Contains(t.UncategorizedPictureId))
                output.Add(t.UncategorizedPictureId);
        }
        foreach (var cs in CategorySets)
        {
            foreach (var c in cs.Categories)
            {
                if (!string.IsNullOrEmpty(c.PictureId) && !output.Contains(c.PictureId))
                    output.Add(c.PictureId);
            }
        }
        return output;
    }

    /// <summary>
    /// Returns true when anything was modified, so the caller can decide to save the migrated
    /// content. On the first problem it cannot repair, it throws BadThoughtsException, and changes
    /// already made to this object remain in place. refuseUpdate converts most repairs into
    /// exceptions. collaboration disables some geometric repairs, and recycleBin skips the checks
    /// that depend on pictures and category sets.
    /// </summary>
    public bool VerifyAndUpdate(bool collaboration, bool recycleBin, bool refuseUpdate)
    {
        // Make minor, safe, backwards-compatible adjustments for established TS files.
        // Fix things like small radius (< 1), no arrangement, no locations in arrangement.
        // Fix zero locations to non-zero where needed.
        // However, do not make radical changes or changes for which there is any doubt for
        // how to handle the change (e.g. arrangement with zero thorts, large radius).

        var didSomeUpdating = false;
        // Shared by all Verify* helpers below so that a GUID used by, for example, a category
        // cannot be reused by a thort or a path type.
        var existingGuids = new Dictionary<Guid, bool>();

        // Newer files are never accepted. Older ones are only accepted when refuseUpdate is false,
        // and their version is stamped as current.
        if (FormatVersion > ThoughtsReaderVersion)
            throw new BadThoughtsException("Sphere generated by too recent version of TS to be supported.");
        if (FormatVersion != ThoughtsReaderVersion)
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with old version of TS as format.");
            FormatVersion = ThoughtsReaderVersion;
            didSomeUpdating = true;
        }

        // A recycle bin may carry an empty pictures list, which is nulled here; a non-empty one is
        // rejected. Later code only touches Pictures and CategorySets under !recycleBin or null
        // checks.
        if (recycleBin && Pictures != null)
        {
            // This is normal for spheres serialised by very old versions; not considered an error.
            if (Pictures.Count > 0)
                throw new BadThoughtsException("Pictures list set on serialised recycle bin.");
            Pictures = null;
        }
        if (recycleBin && CategorySets != null)
        {
            // This is normal for spheres serialised by very old versions; not considered an error.
            if (CategorySets.Count > 0)
                throw new BadThoughtsException("Category sets list set on serialised recycle bin.");
            CategorySets = null;
        }

        // Triggered by a scheme shorter than 14 entries or a transparent first entry. The whole
        // scheme is replaced with the 14 defaults rather than patched entry by entry.
        if (ColorScheme.Length < 14 || ColorScheme[0].Alpha == 0)
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with outdated colour scheme.");
            var colours = DefaultColors();
            ColorScheme = new SerializableColor[colours.Length];
            for (var i = 0; i < colours.Length; i++)
                ColorScheme[i] = new SerializableColor(colours[i]);
            didSomeUpdating = true;
        }
        if (ColorScheme.Length < 14)
        {
            // Added colour scheme entries that are unused.
            Array.Resize(ref ColorScheme, ColorScheme.Length + 1);
            ColorScheme[0xD] = ColorScheme[0xA];
        }

        // Path.GetFileName keeps only the final segment. For example, "textures/stone.png" becomes
        // "stone.png", which can then pass the ValidFileName check further down.
        if (SurfaceTexture.Contains('/') || SurfaceTexture.Contains('\\'))
        {
            // Remove path from SurfaceTexture.

            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with outdated surface texture value.");
            SurfaceTexture = Path.GetFileName(SurfaceTexture);
            didSomeUpdating = true;
        }
        if (SurfaceTexture == "None")
        {
            // Migrate old None surface texture value to the new empty string.

            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with 'None' surface texture value.");
            SurfaceTexture = "";
            didSomeUpdating = true;
        }

        // Old files had no arrangements. Their groups and path steps become one arrangement keyed
        // by Guid.Empty. The arrangement takes over the existing list objects, and the legacy
        // fields get new empty lists, so the data lives only in the arrangement.
        if (Arrangements.Count == 0)
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with no arrangements.");
            // For old spheres, migrate to a single arrangement.
            var arrangement = new SerializableArrangement()
            {
                Name = "Initial",
                Groups = LegacyGroups,
                PathSteps = LegacyPathSteps,
            };
            Arrangements.Add(Guid.Empty, arrangement);
            LegacyGroups = new List<SerializableMeltetixGroup>();
            LegacyPathSteps = new List<SerializablePathStep>();
            didSomeUpdating = true;
        }

        if (ArrangementOrder.Count == 0)
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with no arrangement order.");
            // The order follows the dictionary's enumeration of keys. After the migration above,
            // that is just the single Guid.Empty key.
            ArrangementOrder = new List<Guid>(Arrangements.Keys);
            didSomeUpdating = true;
        }

        // The limit is in UTF-8 bytes. For example, a 40-character name made of three-byte
        // characters is 120 bytes and is rejected even though the message speaks of characters.
        if (Encoding.UTF8.GetByteCount(Name) > SizeLimitName)
            throw new BadThoughtsException("Name is too long; limit is " + SizeLimitName.ToString(CultureInfo.InvariantCulture) + " characters.");
        if (Name.Contains('/'))
            throw new BadThoughtsException("Name contains an illegal character");
        if (SurfaceTexture != null && Encoding.UTF8.GetByteCount(SurfaceTexture) > SizeLimitName)
            throw new BadThoughtsException("Surface texture name too long; limit is " + SizeLimitName.ToString(CultureInfo.InvariantCulture) + " characters.");
        if (!string.IsNullOrEmpty(SurfaceTexture) && !Thoughts.ValidFileName.IsMatch(SurfaceTexture))
            throw new BadThoughtsException("Surface texture name contains illegal character.");

        // Guaranteeing at least one category set here is what makes CategorySets[0] below valid.
        // Each set is updated before it is verified, because UpdateCategorySet may add the default
        // category that VerifyCategorySet requires.
        if (!recycleBin)
        {
            if (CategorySets.Count == 0)
                CategorySets.Add(SerializableCategorySet.NewDefault(null));

            foreach (var cs in CategorySets)
            {
                didSomeUpdating = UpdateCategorySet(cs, refuseUpdate) || didSomeUpdating;
                didSomeUpdating = VerifyCategorySet(cs, existingGuids, refuseUpdate) || didSomeUpdating;
            }
        }

        if (!recycleBin && CurrentCategorySet == Guid.Empty)
        {
            // 5.0.0.0 and earlier did not have a CurrentCategorySet.
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with no current category set.");
            CurrentCategorySet = CategorySets[0].Guid;
            didSomeUpdating = true;
        }
        if (recycleBin && CurrentCategorySet != Guid.Empty)
            throw new BadThoughtsException("Current category set is not empty in a serialised recycle bin.");
        if (!recycleBin && !CategorySets.Exists(o => o.Guid == CurrentCategorySet))
            throw new BadThoughtsException("Current category set in file does not exist.");

        // Only reached when the stored current arrangement is empty and no arrangement is keyed by
        // Guid.Empty. The first enumerated key is then chosen; Arrangements cannot be empty here
        // because of the migration above.
        if (CurrentArrangement == Guid.Empty && !Arrangements.ContainsKey(Guid.Empty))
        {
            // The default arrangement is stored with Guid.Empty (for backwards compat).
            CurrentArrangement = Arrangements.First().Key;
        }
        if (!Arrangements.ContainsKey(CurrentArrangement))
            throw new BadThoughtsException("Current arrangement in file does not exist.");

        // Thoughts.SizeLimitThorts and the other SizeLimit* values bound list sizes before
        // per-item work begins.
        if (Thorts.Count > Thoughts.SizeLimitThorts)
            throw new BadThoughtsException("Thorts list too long.");

        // UpdateMeltetix runs first because it may give an empty-GUID thort a new GUID, which
        // VerifyMeltetix would otherwise reject.
        foreach (var t in Thorts)
        {
            didSomeUpdating = UpdateMeltetix(recycleBin, t, refuseUpdate) || didSomeUpdating;
            didSomeUpdating = VerifyMeltetix(recycleBin, t, existingGuids, refuseUpdate) || didSomeUpdating;
        }
        // Set when any group in any arrangement has a zero 3D location. This triggers the
        // zero-location fill for every thort further down.
        var anyLocationGone = false;
        foreach (var arr in Arrangements)
        {
            // For a group with no location, the members' 3D positions in this arrangement are
            // collected in member order. LegacyMeltetixLocationConverter then derives a group
            // location, an up vector and one 2D location per member, index-aligned with the input
            // list.
            foreach (var tgt in arr.Value.Groups)
            {
                // If a group has a zero location, we need to update it and all its Thorts.
                if (tgt.Location.ToVector3() == Vector3.Zero)
                {
                    anyLocationGone = true;
                    // We need to assign it new locations.
                    // Convert 2D group locations for each Meltetix to 3D locations.
                    var thortsInGroup = new List<SerializableMeltetix>();
                    var groupLocations = new List<Vector3>();
                    foreach (var tg in tgt.Thorts)
                    {
                        // Every GUID listed in a group must name an existing thort; otherwise the
                        // locations cannot be converted and the file is rejected.
                        var realMeltetix = Thorts.FirstOrDefault(o => o.Guid == tg);
                        if (realMeltetix == null)
                            throw new BadThoughtsException("Unable to find meltetix in group while importing locations.");
                        if (!realMeltetix.Locations3D.ContainsKey(arr.Key))
                        {
                            thortsInGroup.Add(realMeltetix);
                            // A member with no 3D location in this arrangement is placed on the
                            // positive X axis at the arrangement radius. For example, a radius of
                            // 500 gives (500, 0, 0).
                            groupLocations.Add(Vector3.UnitX * arr.Value.Radius);
                        }
                        else
                        {
                            thortsInGroup.Add(realMeltetix);
                            groupLocations.Add(realMeltetix.Locations3D[arr.Key].ToVector3());
                        }
                    }
                    var locations = LegacyMeltetixLocationConverter.ConvertGroupLocations(groupLocations, 10, out var groupLocation, out var groupUp);
                    tgt.Location = new SerializableVector3(groupLocation);
                    tgt.UpVector = new SerializableVector3(groupUp);
                    for (var i = 0; i < thortsInGroup.Count; i++)
                    {
                        // A failing add, such as a thort that already has a 2D location for this
                        // arrangement, is written to the trace output and skipped, so the
                        // remaining members still get their locations.
                        try
                        {
                            thortsInGroup[i].Locations.Add(arr.Key, new SerializableVector2(locations[i]));
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Trace.WriteLine(e.Message + " : " + e.InnerException?.Message + e.StackTrace);
                        }
                    }
                }
            }
        }
        // Every thort gets a zero 2D location in each arrangement where it has none, because
        // VerifyArrangement rejects any thort without a location key for that arrangement.
        if (anyLocationGone)
        {
            // Assign all Thorts some default location, so they are picked up by the iteration over Thorts in the next section of code.
            foreach (var arr in Arrangements)
            {
                foreach (var t in Thorts)
                {
                    if (!t.Locations.ContainsKey(arr.Key))
                        t.Locations.Add(arr.Key, new SerializableVector2(Vector2.Zero));
                }
            }
        }

        // Duplicate removal keeps the first occurrence of each file name. Walking i backwards
        // keeps the indices still to be visited valid after RemoveAt. For example, names [a, b, a,
        // a] become [a, b].
        if (!recycleBin)
        {
            if (Pictures.Count > Thoughts.SizeLimitPictures)
                throw new BadThoughtsException("Pictures list too long.");
            // Remove any duplicate pictures.
            for (var i = Pictures.Count - 1; i >= 0; i--)
            {
                for (var j = i - 1; j >= 0; j--)
                {
                    if (Pictures[i].FileName == Pictures[j].FileName)
                    {
                        Pictures.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        // Path types are verified before the arrangements because VerifyPathStep requires each
        // step's PathTypeGuid to exist in PathTypes.
        if (PathTypes.Count > Thoughts.SizeLimitPathTypes)
            throw new BadThoughtsException("Path types list too long.");
        foreach (var pt in PathTypes)
            didSomeUpdating = VerifyPathType(pt, existingGuids, refuseUpdate) || didSomeUpdating;

        if (Arrangements.Count == 0)
            throw new BadThoughtsException("Must have at least one arrangement.");
        if (Arrangements.Count > Thoughts.SizeLimitArrangements)
            throw new BadThoughtsException("Arrangements dictionary too large.");
        // At this point both counts must match. Together with the per-arrangement Contains check
        // below, this means the order holds every arrangement key.
        if (ArrangementOrder.Count != Arrangements.Count)
            throw new BadThoughtsException("Stored arrangement order does not have the same length as our number of arrangements.");

        // UpdateArrangement fills a missing radius before VerifyArrangement clamps it.
        // VerifyArrangement also registers each arrangement key in existingGuids.
        foreach (var arr in Arrangements)
        {
            didSomeUpdating = UpdateArrangement(arr, this, recycleBin, refuseUpdate) || didSomeUpdating;
            didSomeUpdating = VerifyArrangement(arr, collaboration, existingGuids, recycleBin, refuseUpdate) || didSomeUpdating;

            if (!ArrangementOrder.Contains(arr.Key))
                throw new BadThoughtsException("Arrangement not assigned place in arrangement order.");
        }

        // Runs after all arrangements are verified, so the single-member groups that
        // VerifyArrangement creates count when deciding whether a thort is grouped anywhere.
        foreach (var t in Thorts)
        {
            didSomeUpdating = VerifyMeltetixArrangementData(collaboration, recycleBin, this, t, refuseUpdate) || didSomeUpdating;
        }

        if (LinkLocations.Count > Thoughts.SizeLimitLinkLocations)
            throw new BadThoughtsException("Link locations list too long.");
        // Link IDs are strings, so they are checked for uniqueness in their own dictionary rather
        // than in existingGuids.
        var linkIDs = new Dictionary<string, bool>();
        foreach (var loc in LinkLocations)
        {
            // UpdateLinkLocation fills the Id and the per-arrangement directions that
            // VerifyLinkLocation then requires.
            didSomeUpdating = UpdateLinkLocation(this, collaboration, loc, refuseUpdate) || didSomeUpdating;
            didSomeUpdating = VerifyLinkLocation(this, loc, linkIDs, refuseUpdate) || didSomeUpdating;
        }

        return didSomeUpdating;
    }

    /// <summary>
    /// Gives an arrangement with a zero radius a value, taking LegacyRadius first and then the
    /// distance of the first thort's legacy location from the origin. It also replaces zero-width
    /// spaces in the name. A radius still zero afterwards is raised to the minimum later by
    /// VerifyArrangement when not collaborating.
    /// </summary>
    private bool UpdateArrangement(KeyValuePair<Guid, SerializableArrangement> arrangement, ThoughtsReader tr, bool recycleBin, bool refuseUpdate)
    {
        var didSomeUpdating = false;

        if (arrangement.Value.Radius == 0)
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with no arrangement with no radius set.");

            // Arrangements are spheres in the TS graph; we require that the sphere does not intersect,
            // nor contain the centre of the sphere, for simplicity when calculating force 
            // acting on an object.
            // Default radius is zero- we need to detect and set the size (otherwise Thorts can end up
            // in the sphere's centre).
            var radius = tr.LegacyRadius;

            if (!recycleBin && radius == 0)
            {
                // Super ancient versions of TS did not have a sphere radius at all, so calculate based on furthest meltetixLocations... sigh, cannot ignore days
                // of thinking up obscure but necessary stuff.
                if (tr.Thorts.Count > 0)
                {
                    // For example, a first thort at legacy location (300, 400, 0) gives a radius
                    // of 500. Only the first thort is consulted.
                    if (tr.Thorts[0].LegacyLocation.ToVector3() != Vector3.Zero)
                    {
                        radius = tr.Thorts[0].LegacyLocation.ToVector3().Length();
                    }
                }
            }

            arrangement.Value.Radius = radius;
            didSomeUpdating = true;
        }

        // Zero-width spaces (U+200B) become underscores. The same replacement is applied to thort
        // text, group text, category set names and category names.
        if (arrangement.Value.Name.Contains("\u200B"))
        {
            arrangement.Value.Name = arrangement.Value.Name.Replace('\u200B', '_');
            didSomeUpdating = true;
        }

        return didSomeUpdating;
    }

    /// <summary>
    /// Registers the arrangement GUID and checks the name length and group count. It verifies each
    /// group, ensures every thort belongs to at most one group and has a location here, and gives
    /// placed but ungrouped thorts their own group. It then drops or rejects bad path steps and,
    /// for non-recycle-bin spheres, clamps the radius.
    /// </summary>
    private bool VerifyArrangement(KeyValuePair<Guid, SerializableArrangement> arrangement, bool collaboration, Dictionary<Guid, bool> existingGuids, bool recycleBin, bool refuseUpdate)
    {
        var didSomeUpdating = false;

        if (existingGuids.ContainsKey(arrangement.Key))
            throw new BadThoughtsException("Duplicate GUID on arrangement.");
        existingGuids.Add(arrangement.Key, true);

        if (Encoding.UTF8.GetByteCount(arrangement.Value.Name) > Thoughts.SizeLimitNames)
            throw new BadThoughtsException("Arrangement had too long name.");

        if (arrangement.Value.Groups.Count > 10000)
            throw new BadThoughtsException("Groups list too long.");
        // Group GUIDs only need to be unique within one arrangement, so they use this local
        // dictionary instead of the shared existingGuids.
        var groupGuids = new Dictionary<Guid, bool>();
        foreach (var group in arrangement.Value.Groups)
        {
            didSomeUpdating = UpdateMeltetixGroupText(group, collaboration, refuseUpdate) || didSomeUpdating;
            didSomeUpdating = VerifyMeltetixGroupText(arrangement.Value, group, groupGuids, collaboration, recycleBin, refuseUpdate) || didSomeUpdating;
        }
        foreach (var meltetix in Thorts)
        {
            // Find all groups containing meltetix- at most one should exist!
            var num = arrangement.Value.Groups.Count(g => g.Thorts.Contains(meltetix.Guid));
            if (num > 1)
                throw new BadThoughtsException("A meltetix was not in at most one group per arrangement; it was in " + num.ToString(CultureInfo.InvariantCulture) + " groups.");
            if (!meltetix.Locations.ContainsKey(arrangement.Key))
                throw new BadThoughtsException("A meltetix doesn't have location in an arrangement. It must have at least a zero location set, even if it isn't placed in an arrangement.");
            var loc = meltetix.Locations[arrangement.Key];
            // A thort with a non-zero location but no group gets a new group holding only itself.
            // These groups are added after the verification loop above, so VerifyMeltetixGroupText
            // does not see them in this call.
            if (num == 0 && loc.ToVector2() != Vector2.Zero)
            {
                // We need to create an empty group for this meltetix.
                arrangement.Value.Groups.Add(new SerializableMeltetixGroup());
                arrangement.Value.Groups.Last().Thorts.Add(meltetix.Guid);
            }
        }

        if (arrangement.Value.PathSteps.Count > Thoughts.SizeLimitPathSteps)
            throw new BadThoughtsException("Path steps list too long.");
        // The path steps are iterated over a snapshot from ToList, so removing a bad step in the
        // catch block does not break the enumeration.
        foreach (var pStep in arrangement.Value.PathSteps.ToList())
        {
            try
            {
                didSomeUpdating = VerifyPathStep(arrangement.Key, arrangement.Value, pStep, refuseUpdate) || didSomeUpdating;
            }
            catch (BadThoughtsException)
            {
                // Without refuseUpdate, a path step that fails verification is silently dropped.
                // With refuseUpdate, the exception propagates.
                if (!refuseUpdate)
                {
                    arrangement.Value.PathSteps.Remove(pStep);
                    didSomeUpdating = true;
                }
                else
                    throw;
            }
        }

        // Special rule: Non-recycleBin spheres must have their arrangements have a correct position and radius.
        // (This rule is designed to prevent viruses, abuse and mistakes from creating / spreading too huge (sphere both takes up CPU time and makes navigation tricky)
        // or too tiny (Thorts become essentially indistinguishable) spheres.
        if (!recycleBin)
        {
            // Outside collaboration, a too-small radius is raised to Arrangement.LimitMinRadius
            // and every group location is rescaled onto the new sphere along its own direction. In
            // collaboration, the sphere is rejected instead.
            if (arrangement.Value.Radius < Arrangement.LimitMinRadius)
            {
                if (!collaboration)
                {
                    // Increase radius.
                    arrangement.Value.Radius = Arrangement.LimitMinRadius;
                    didSomeUpdating = true;
                    // Update all thorts. (As this is only non-collaboration saving, we don't need to update the 3D locations.)
                    foreach (var tgt in arrangement.Value.Groups)
                    {
                        tgt.Location = new SerializableVector3(Vector3.Normalize(tgt.Location.ToVector3()) * arrangement.Value.Radius);
                    }
                }
                else
                    throw new BadThoughtsException("Radius too small; was " + arrangement.Value.Radius.ToString(CultureInfo.InvariantCulture) + " when the minimum is " + Arrangement.LimitMinRadius);
            }
            // The trigger is the literal 2100, while the replacement value is
            // Arrangement.LimitMaxRadius. As with the minimum, groups are rescaled outside
            // collaboration, and collaboration rejects the sphere.
            if (arrangement.Value.Radius > 2100)
            {
                if (refuseUpdate)
                    throw new BadThoughtsException("Sphere generated with massively too large arrangement radius.");

                if (!collaboration)
                {
                    // Reduce radius.
                    arrangement.Value.Radius = Arrangement.LimitMaxRadius;
                    // Update all thorts. (As this is only non-collaboration saving, we don't need to update the 3D locations.)
                    foreach (var tgt in arrangement.Value.Groups)
                    {
                        tgt.Location = new SerializableVector3(Vector3.Normalize(tgt.Location.ToVector3()) * arrangement.Value.Radius);
                    }
                    didSomeUpdating = true;
                }
                else
                    throw new BadThoughtsException("Radius too big; was " + arrangement.Value.Radius.ToString(CultureInfo.InvariantCulture) + " when the maximum is " + Arrangement.LimitMaxRadius);
            }
        }

        return didSomeUpdating;
    }

    /// <summary>
    /// Runs after UpdateMeltetix, so an empty GUID can only remain here when refuseUpdate made
    /// UpdateMeltetix throw first. It checks GUID uniqueness, picture ID, link and text sizes, and
    /// the applied category sets.
    /// </summary>
    private bool VerifyMeltetix(bool recycleBin, SerializableMeltetix t, Dictionary<Guid, bool> existingGuids, bool refuseUpdate)
    {
        var didSomeUpdating = false;
        if (t.Guid == Guid.Empty || existingGuids.ContainsKey(t.Guid))
            throw new BadThoughtsException("Duplicate GUID on meltetix.");
        existingGuids.Add(t.Guid, true);

        if (!string.IsNullOrEmpty(t.UncategorizedPictureId))
        {
            if (Encoding.UTF8.GetByteCount(t.UncategorizedPictureId) > SizeLimitName)
                throw new BadThoughtsException("Meltetix picture ID is too long.");
            if (!Thoughts.ValidFileName.IsMatch(t.UncategorizedPictureId))
                throw new BadThoughtsException("Meltetix picture ID contains illegal characters.");
        }

        if (!string.IsNullOrEmpty(t.LinkedDocument))
        {
            if (Encoding.UTF8.GetByteCount(t.LinkedDocument) > Meltetix.SizeLimitLink)
                throw new BadThoughtsException("Meltetix link is too long.");
            // Only http and https links are parsed as absolute URIs. Other link forms are only
            // length-checked.
            if (t.LinkedDocument.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || t.LinkedDocument.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Check it is a valid URI.
                if (!Uri.TryCreate(t.LinkedDocument, UriKind.Absolute, out _))
                    throw new BadThoughtsException("Meltetix link URI is invalid.");
            }
        }

        if (Encoding.UTF8.GetByteCount(t.Text) > Meltetix.SizeLimitText)
            throw new BadThoughtsException("Meltetix text too long.");

        // A thort cannot apply more sets than exist. The check is skipped when CategorySets has
        // been nulled for a recycle bin.
        if (CategorySets != null && t.AppliedCategorySets.Count > CategorySets.Count)
            throw new BadThoughtsException("Meltetix has too many applied category sets.");
        // Don't check category sets in recycle bins: They might legitimately no longer exist (deleted while in recycle bin).
        var existingCsGuids = new Dictionary<Guid, bool>();
        foreach (var catSet in t.AppliedCategorySets)
        {
            if (existingCsGuids.ContainsKey(catSet.Guid))
                throw new BadThoughtsException("Meltetix has a duplicate applied category set.");
            existingCsGuids.Add(catSet.Guid, true);
            didSomeUpdating = VerifyAppliedCategorySet(recycleBin, catSet, refuseUpdate) || didSomeUpdating;
        }
        return didSomeUpdating;
    }

    /// <summary>
    /// Rejects NaN or infinite 2D locations and locations keyed by unknown arrangements. It then
    /// looks for a group containing the thort in any arrangement. A thort found in none is added to
    /// the first group of the current arrangement and given a zero location in every arrangement.
    /// </summary>
    private static bool VerifyMeltetixArrangementData(bool collaboration, bool recycleBin, ThoughtsReader tr, SerializableMeltetix t, bool refuseUpdate)
    {
        var didSomeUpdating = false;

        foreach (var loc in t.Locations)
        {
            if (float.IsNaN(loc.Value.X) || float.IsNaN(loc.Value.Y))
                throw new BadThoughtsException("Meltetix location contains NaN.");
            if (float.IsInfinity(loc.Value.X) || float.IsInfinity(loc.Value.Y))
                throw new BadThoughtsException("Meltetix location contains infinity- too profound for the software to handle.");
            if (!tr.Arrangements.ContainsKey(loc.Key))
                throw new BadThoughtsException("Meltetix has location for non-existent arrangement.");
        }

        var found = false;
        foreach (var arr in tr.Arrangements.Keys)
        {
            if (!t.Locations.ContainsKey(arr))
            {
                t.Locations.Add(t.Guid, new SerializableVector2(Vector2.Zero));
            }

            // Once a containing group is found in any arrangement, the remaining arrangements are
            // not searched.
            if (!found)
            {
                if (tr.Arrangements[arr].Groups.Exists(g => g.Thorts.Contains(t.Guid)))
                {
                    found = true;
                }
            }
        }
        // Not found means no group in any arrangement lists this thort. Clearing and refilling the
        // locations leaves exactly one zero entry per arrangement.
        if (!found)
        {
            // We need to add it to a group and set its location to zero.
            tr.Arrangements[tr.CurrentArrangement].Groups[0].Thorts.Add(t.Guid);
            t.Locations.Clear();
            foreach (var arr in tr.Arrangements.Keys) t.Locations.Add(arr, new SerializableVector2(Vector2.Zero));
        }

        return didSomeUpdating;
    }

    /// <summary>
    /// A category set needs a non-empty GUID that is unique in existingGuids, and a name of 1 to
    /// Thoughts.SizeLimitNames UTF-8 bytes. It also needs between 1 and
    /// SerializableCategorySet.SizeLimitCategories categories, each updated and then verified.
    /// </summary>
    private bool VerifyCategorySet(SerializableCategorySet catSet, Dictionary<Guid, bool> existingGuids, bool refuseUpdate)
    {
        var didSomeUpdating = false;
        if (catSet.Guid == Guid.Empty)
            throw new BadThoughtsException("Category set had empty GUID.");
        if (existingGuids.ContainsKey(catSet.Guid))
            throw new BadThoughtsException("Category set had duplicate GUID.");
        existingGuids.Add(catSet.Guid, true);

        var length = Encoding.UTF8.GetByteCount(catSet.Name);
        if (length > Thoughts.SizeLimitNames)
            throw new BadThoughtsException("Category set had too long name.");
        if (length == 0)
            throw new BadThoughtsException("Category set had empty name.");


        if (catSet.Categories.Count == 0)
            throw new BadThoughtsException("Category set has no categories.");
        if (catSet.Categories.Count > SerializableCategorySet.SizeLimitCategories)
            throw new BadThoughtsException("Category set has too many categories.");
        foreach (var cat in catSet.Categories)
        {
            didSomeUpdating = UpdateCategory(cat, refuseUpdate) || didSomeUpdating;
            didSomeUpdating = VerifyCategory(cat, existingGuids, refuseUpdate) || didSomeUpdating;
        }
        return didSomeUpdating;
    }

    /// <summary>
    /// Checks a category's GUID, name length, picture ID and opacity, and registers its GUID. It
    /// changes nothing and returns false.
    /// </summary>
    private bool VerifyCategory(SerializableCategory cat, Dictionary<Guid, bool> existingGuids, bool refuseUpdate)
    {
        if (cat.Guid == Guid.Empty)
            throw new BadThoughtsException("Category had empty GUID.");
        if (Encoding.UTF8.GetByteCount(cat.Name) > Thoughts.SizeLimitNames)
            throw new BadThoughtsException("Category had too long name.");
        if (!string.IsNullOrEmpty(cat.PictureId))
        {
            if (Encoding.UTF8.GetByteCount(cat.PictureId) > SizeLimitName)
                throw new BadThoughtsException("Category picture ID is too long.");
            if (!Thoughts.ValidFileName.IsMatch(cat.PictureId))
                throw new BadThoughtsException("Category picture ID contains illegal characters.");
        }
        if (existingGuids.ContainsKey(cat.Guid))
            throw new BadThoughtsException("Category had duplicate GUID.");
        existingGuids.Add(cat.Guid, true);

        // UpdateCategory only repairs an alpha of exactly 0, so a partly transparent colour, such
        // as alpha 128, is rejected here.
        if (cat.Color.Alpha != 255)
            throw new BadThoughtsException("Category colour is not entirely opaque.");
        if (cat.ColorText.Alpha != 255)
            throw new BadThoughtsException("Category text colour is not entirely opaque.");
        return false;
    }

    /// <summary>
    /// Requires a GUID and data. A selected category with an empty GUID becomes no selection.
    /// Outside recycle bins, the referenced set must exist, and a selection missing from that set
    /// is cleared unless refuseUpdate is set.
    /// </summary>
    private bool VerifyAppliedCategorySet(bool recycleBin, SerializableAppliedCategorySet appCatSet, bool refuseUpdate)
    {
        var didSomeUpdating = false;
        if (appCatSet.Guid == Guid.Empty)
            throw new BadThoughtsException("Applied category set object on meltetix had empty GUID.");
        if (appCatSet.Value == null)
            throw new BadThoughtsException("Applied cateogry set object is missing its data.");
        if (appCatSet.Value.Selected != null && appCatSet.Value.Selected.Guid == Guid.Empty)
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with applied category set object with selected category GUID set to empty.");
            // Change to having no category selected instead.
            didSomeUpdating = true;
            appCatSet.Value.Selected = null;
        }
        if (!recycleBin)
        {
            var catSet = CategorySets.FirstOrDefault(o => o.Guid == appCatSet.Guid);
            if (catSet == null)
                throw new BadThoughtsException("AppliedCategorySet found which doesn't correspond to any actual CategorySet.");
            if (appCatSet.Value.Selected != null)
            {
                if (catSet.Categories.FirstOrDefault(o => o.Guid == appCatSet.Value.Selected.Guid) == null)
                {
                    if (refuseUpdate)
                        throw new BadThoughtsException("AppliedCategorySet's SelectedCategory does not exist.");
                    appCatSet.Value.Selected = null;
                    didSomeUpdating = true;
                }
            }
        }

        return didSomeUpdating;
    }

    /// <summary>
    /// Checks a group's GUID uniqueness within the arrangement, text length and members: 1 to 10000
    /// unique, non-empty GUIDs of existing thorts. It also moves the location onto the sphere
    /// surface, normalises the up vector and requires the two to be orthogonal before checking the
    /// group's applied category sets.
    /// </summary>
    private bool VerifyMeltetixGroupText(SerializableArrangement arrangement, SerializableMeltetixGroup tgt, Dictionary<Guid, bool> groupGuids, bool collaboration, bool recycleBin, bool refuseUpdate)
    {
        var didSomeUpdating = false;

        if (tgt.Guid == Guid.Empty || groupGuids.ContainsKey(tgt.Guid))
            throw new BadThoughtsException("Group has empty or duplicate GUID.");
        groupGuids.Add(tgt.Guid, true);

        if (Encoding.UTF8.GetByteCount(tgt.Text) > Thoughts.SizeLimitNames)
            throw new BadThoughtsException("Group had too long name.");

        if (tgt.Thorts.Count == 0)
            throw new BadThoughtsException("Group contained no thorts.");
        if (tgt.Thorts.Count > 10000)
            throw new BadThoughtsException("Group contained too many thorts.");
        var groupMeltetixGuids = new Dictionary<Guid, bool>();
        foreach (var tg in tgt.Thorts)
        {
            if (tg == Guid.Empty)
                throw new BadThoughtsException("Group's meltetix list contained empty GUID.");
            if (groupMeltetixGuids.ContainsKey(tg))
                throw new BadThoughtsException("Group's meltetix list contained duplicate GUID.");
            groupMeltetixGuids.Add(tg, true);
            if (!Thorts.Exists(o => o.Guid == tg))
                throw new BadThoughtsException("Group's meltetix list contained a meltetix which did not exist in the meltetix list.");
        }

        // Check up vector and location.
        var location = Vector3.Normalize(tgt.Location.ToVector3());
        var len = tgt.Location.ToVector3().Length();
        // A non-zero location whose length differs from the radius by more than 0.01 is rescaled
        // along its direction. For example, with radius 500, (0, 0, 250) becomes (0, 0, 500). Zero
        // locations are left alone.
        if (Math.Abs(len - arrangement.Radius) > 0.01f && len != 0 && tgt.Location.ToVector3() != Vector3.Zero)
        {
            tgt.Location = new SerializableVector3(location * arrangement.Radius);
            didSomeUpdating = true;
        }
        // The squared length must be within 0.01 of 1. Outside collaboration, for example, (0, 2,
        // 0) becomes (0, 1, 0). A zero up vector, or any off-unit up vector in collaboration,
        // rejects the sphere.
        if (Math.Abs(tgt.UpVector.ToVector3().LengthSquared() - 1f) > 0.01f)
        {
            if (!collaboration && tgt.UpVector.ToVector3() != Vector3.Zero)
            {
                tgt.UpVector = new SerializableVector3(Vector3.Normalize(tgt.UpVector.ToVector3()));
                didSomeUpdating = true;
            }
            else
                throw new BadThoughtsException("Group's up vector was not unit vector, up vector: " + tgt.UpVector.ToVector3().ToString());
        }
        // The test uses the normalised location against the up vector. For example, location (500,
        // 0, 0) with up (0, 1, 0) gives a dot product of 0 and passes.
        if (Vector3.Dot(location, tgt.UpVector.ToVector3()) > 0.001f) // Arbitrarily chosen epsilon, not equal to zero, to avoid floating point calcualtions causing problems.
        {
            throw new BadThoughtsException("Group's up vector and location were not orthogonal");
        }

        didSomeUpdating = VerifyGroupAppliedCategorySets(tgt, recycleBin, refuseUpdate) || didSomeUpdating;

        return didSomeUpdating;
    }

    /// <summary>
    /// Replaces a null list with an empty one and returns immediately. Outside recycle bins,
    /// entries naming a missing set are re-pointed to a set sharing the same last 8 GUID bytes when
    /// possible, and otherwise removed. It then rejects duplicate entries and verifies each one.
    /// </summary>
    private bool VerifyGroupAppliedCategorySets(SerializableMeltetixGroup tgt, bool recycleBin, bool refuseUpdate)
    {
        var didSomeUpdating = false;

        if (tgt.AppliedCategorySets == null)
        {
            // Could happen on ancient versions of TS.
            tgt.AppliedCategorySets = new List<SerializableAppliedCategorySet>();
            return true;
        }

        if (CategorySets != null && tgt.AppliedCategorySets.Count > CategorySets.Count)
            throw new BadThoughtsException("Group has too many applied category sets.");
        if (!recycleBin && CategorySets != null)
        {
            // The loop walks backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (var i = tgt.AppliedCategorySets.Count - 1; i >= 0; i--)
            {
                if (!CategorySets.Exists(o => o.Guid == tgt.AppliedCategorySets[i].Guid))
                {
                    var sameId = SameSetInAnotherIdSpace(CategorySets, tgt.AppliedCategorySets[i].Guid);
                    if (sameId != null && RepointAppliedCategorySet(tgt.AppliedCategorySets[i], sameId, tgt.AppliedCategorySets))
                    {
                        IdSpaceRepairs++;
                        didSomeUpdating = true;
                    }
                    else
                    {
                        if (refuseUpdate)
                            throw new BadThoughtsException("Sphere generated with a group applied category set that does not correspond to a category set.");
                        tgt.AppliedCategorySets.RemoveAt(i);
                        didSomeUpdating = true;
                    }
                }
            }
        }

        var existingCsGuids = new Dictionary<Guid, bool>();
        foreach (var catSet in tgt.AppliedCategorySets)
        {
            if (existingCsGuids.ContainsKey(catSet.Guid))
                throw new BadThoughtsException("Group has a duplicate applied category set.");
            existingCsGuids.Add(catSet.Guid, true);
            didSomeUpdating = VerifyAppliedCategorySet(recycleBin, catSet, refuseUpdate) || didSomeUpdating;
        }
        return didSomeUpdating;
    }

    /// <summary>
    /// A link location needs exactly one direction per arrangement, each keyed by an existing
    /// arrangement. A direction whose squared length falls outside 0.9 to 1.1 is replaced with
    /// UnitX; for example, (0, 0, 0.5) has a squared length of 0.25. The Id must be non-empty and
    /// unique.
    /// </summary>
    private static bool VerifyLinkLocation(ThoughtsReader tr, SerializableLinkLocation linkLocation, Dictionary<string, bool> linkIDs, bool refuseUpdate)
    {
        var didSomeUpdating = false;
        if (linkLocation.Location.Count != tr.Arrangements.Count)
            throw new BadThoughtsException("Link location has the wrong number of arrangement-specific locations.");
        foreach (var loc in linkLocation.Location)
        {
            if (!tr.Arrangements.ContainsKey(loc.Key))
                throw new BadThoughtsException("Link location has location in non-existent arrangement.");
            if (loc.Value.ToVector3().LengthSquared() < 0.9f || loc.Value.ToVector3().LengthSquared() > 1.1f)
            {
                if (refuseUpdate)
                    throw new BadThoughtsException("Sphere generated with link location that is not a unit vector.");

                linkLocation.Location[loc.Key] = new SerializableVector3(Vector3.UnitX);
                didSomeUpdating = true;
            }
        }

        if (string.IsNullOrEmpty(linkLocation.Id) || linkIDs.ContainsKey(linkLocation.Id))
            throw new BadThoughtsException("Link location has invalid or duplicate ID.");
        linkIDs.Add(linkLocation.Id, true);

        return didSomeUpdating;
    }

    /// <summary>
    /// Checks the path type's GUID, name length, opaque colours and picture ID, and registers the
    /// GUID. It changes nothing and returns false.
    /// </summary>
    private static bool VerifyPathType(SerializablePathType spt, Dictionary<Guid, bool> existingGuids, bool refuseUpdate)
    {
        if (spt.Guid == Guid.Empty || existingGuids.ContainsKey(spt.Guid))
            throw new BadThoughtsException("Path type has duplicate or empty GUID.");
        existingGuids.Add(spt.Guid, true);

        if (Encoding.UTF8.GetByteCount(spt.Name) > Thoughts.SizeLimitNames)
            throw new BadThoughtsException("Path type has too long name.");

        if (spt.Color.Alpha != 255)
            throw new BadThoughtsException("Path type colour is not entirely opaque.");
        if (spt.ColorText.Alpha != 255)
            throw new BadThoughtsException("Path type text colour is not entirely opaque.");

        if (!string.IsNullOrEmpty(spt.PictureId))
        {
            if (Encoding.UTF8.GetByteCount(spt.PictureId) > SizeLimitName)
                throw new BadThoughtsException("Path type picture ID is too long.");
            if (!Thoughts.ValidFileName.IsMatch(spt.PictureId))
                throw new BadThoughtsException("Path type picture ID contains illegal characters.");
        }
        return false;
    }

    /// <summary>
    /// Each endpoint must be either an existing thort that belongs to a group in this arrangement,
    /// or a group of this arrangement. The path type must exist, and no other step may join the
    /// same two endpoints in either direction. It only throws; VerifyArrangement decides whether a
    /// failing step is dropped.
    /// </summary>
    private bool VerifyPathStep(Guid arrangementGuid, SerializableArrangement arrangement, SerializablePathStep ps, bool refuseUpdate)
    {
        if (ps.BeginGuid == Guid.Empty || (!Thorts.Exists(o => o.Guid == ps.BeginGuid) && !arrangement.Groups.Exists(o => o.Guid == ps.BeginGuid)))
            throw new BadThoughtsException("Path step starts at empty GUID or non-existent meltetix or group.");
        if (Thorts.Exists(o => o.Guid == ps.BeginGuid) && !arrangement.Groups.Exists(o => o.Thorts.Contains(ps.BeginGuid)))
            throw new BadThoughtsException("Path step starts at meltetix not in current arrangement");
        if (ps.GotoGuid == Guid.Empty || (!Thorts.Exists(o => o.Guid == ps.GotoGuid) && !arrangement.Groups.Exists(o => o.Guid == ps.GotoGuid)))
            throw new BadThoughtsException("Path step ends at empty GUID or non-existent meltetix or group.");
        if (Thorts.Exists(o => o.Guid == ps.GotoGuid) && !arrangement.Groups.Exists(o => o.Thorts.Contains(ps.GotoGuid)))
            throw new BadThoughtsException("Path step ends at meltetix not in current arrangement");
        if (ps.PathTypeGuid == Guid.Empty || !PathTypes.Exists(o => o.Guid == ps.PathTypeGuid))
            throw new BadThoughtsException("Path step has empty or non-existent path type.");
        // Verify no other path step exists at this location.
        if (arrangement.PathSteps.Exists(o => o.BeginGuid == ps.BeginGuid && o.GotoGuid == ps.GotoGuid && o != ps) || arrangement.PathSteps.Exists(o => o.BeginGuid == ps.GotoGuid && o.GotoGuid == ps.BeginGuid))
            throw new BadThoughtsException("Two Path steps between the same two thorts or groups exist.");

        return false;
    }

    /// <summary>
    /// Gives an empty GUID a new one, rejects NaN or infinite legacy locations, and repairs or
    /// drops applied category sets that name missing sets. It moves a legacy 3D location into
    /// Locations3D, trims leading spaces and replaces zero-width spaces in the text.
    /// </summary>
    private bool UpdateMeltetix(bool recycleBin, SerializableMeltetix t, bool refuseUpdate)
    {
        var didSomeUpdating = false;
        if (t.Guid == Guid.Empty)
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with meltetix with no GUID.");
            t.Guid = Guid.NewGuid();
            didSomeUpdating = true;
        }

        if (float.IsNaN(t.LegacyLocation.X) || float.IsNaN(t.LegacyLocation.Y) || float.IsNaN(t.LegacyLocation.Z))
            throw new BadThoughtsException("Meltetix location contains NaN.");
        if (float.IsInfinity(t.LegacyLocation.X) || float.IsInfinity(t.LegacyLocation.Y) || float.IsInfinity(t.LegacyLocation.Z))
            throw new BadThoughtsException("Meltetix location contains infinity- too profound for the software to handle.");

        if (!recycleBin)
        {
            // Process category sets: remove guids that don't exist anymore!
            var invalids = new List<SerializableAppliedCategorySet>();
            foreach (var catSet in t.AppliedCategorySets)
            {
                if (!CategorySets.Exists(o => o.Guid == catSet.Guid))
                {
                    var sameId = SameSetInAnotherIdSpace(CategorySets, catSet.Guid);
                    if (sameId != null && RepointAppliedCategorySet(catSet, sameId, t.AppliedCategorySets))
                    {
                        IdSpaceRepairs++;
                        didSomeUpdating = true;
                    }
                    else
                        invalids.Add(catSet);
                }
            }
            foreach (var inv in invalids)
            {
                if (refuseUpdate)
                    throw new BadThoughtsException("Sphere generated with applied category set that does not correspond to a category set.");
                t.AppliedCategorySets.Remove(inv);
                didSomeUpdating = true;
            }
        }
        // Only thorts without 2D locations are migrated. The legacy position is stored under
        // Guid.Empty, the key of the arrangement created from legacy data, where the zero-location
        // group conversion in VerifyAndUpdate picks it up.
        if (t.Locations.Count == 0 && t.LegacyLocation.ToVector3() != Vector3.Zero)
        {
            t.Locations3D.Add(Guid.Empty, t.LegacyLocation);
            t.LegacyLocation = new SerializableVector3(Vector3.Zero);
            didSomeUpdating = true;
        }

        // Leading spaces are stripped, but at least one character always remains. For example, "
        // " becomes " " and "  ab" becomes "ab".
        while (t.Text.Length > 1 && t.Text[0] == ' ')
        {
            t.Text = t.Text.Remove(0, 1);
            didSomeUpdating = true;
        }
        if (t.Text.Contains("\u200B"))
        {
            t.Text = t.Text.Replace('\u200B', '_');
            didSomeUpdating = true;
        }
        return didSomeUpdating;
    }

    /// <summary>
    /// Replaces default category GUIDs with fresh ones and re-points thort selections that used the
    /// old GUID within this set. It adds a "Default" category to an empty set, defaults
    /// DefaultCategory to the first category and replaces zero-width spaces in the name.
    /// </summary>
    private bool UpdateCategorySet(SerializableCategorySet catSet, bool refuseUpdate)
    {
        var didSomeUpdating = false;

        foreach (var cat in catSet.Categories)
        {
            if (DefaultCategories.Contains(cat.Guid))
            {
                var old = cat.Guid;
                cat.Guid = Guid.NewGuid();
                // Find any applied cat sets that were using this, and fix them.
                foreach (var t in Thorts)
                {
                    foreach (var a in t.AppliedCategorySets)
                    {
                        // Only the first applied entry for this set on each thort is inspected.
                        // Groups' applied category sets are not re-pointed here.
                        if (a.Guid == catSet.Guid)
                        {
                            if (a.Value.Selected == null || a.Value.Selected.Guid != old)
                                break;
                            a.Value.Selected.Guid = cat.Guid;
                            break;
                        }
                    }
                }
                didSomeUpdating = true;
            }
        }

        if (catSet.Categories.Count == 0)
        {
            var c = new SerializableCategory()
            {
                Guid = Guid.NewGuid(),
                Color = new SerializableColor(Color.White),
                ColorText = new SerializableColor(Color.Black),
                ColorImportantText = new SerializableColor(Color.Blue),
                Name = "Default",
            };
            catSet.Categories.Add(c);
            didSomeUpdating = true;
        }

        if (catSet.DefaultCategory == Guid.Empty)
        {
            catSet.DefaultCategory = catSet.Categories[0].Guid;
            didSomeUpdating = true;
        }

        if (catSet.Name.Contains("\u200B"))
        {
            catSet.Name = catSet.Name.Replace('\u200B', '_');
            didSomeUpdating = true;
        }

        return didSomeUpdating;
    }

    // Returns the category set whose GUID has the same last 8 bytes as the given one,
    // or null if none, or more than one, exists.
    private static SerializableCategorySet SameSetInAnotherIdSpace(SerializableCategorySetList categorySets, Guid guid)
    {
        if (categorySets == null)
            return null;
        // Guid.ToByteArray puts the last two groups of the textual form in bytes 8 to 15
        // unchanged. For example, 11111111-2222-3333-4444-555555555555 and
        // aaaaaaaa-bbbb-cccc-4444-555555555555 share that suffix.
        var b = guid.ToByteArray();
        SerializableCategorySet match = null;
        foreach (var cs in categorySets)
        {
            var bc = cs.Guid.ToByteArray();
            var sameSuffix = true;
            for (var i = 8; i < 16; i++)
            {
                if (bc[i] != b[i])
                {
                    sameSuffix = false;
                    break;
                }
            }
            if (!sameSuffix)
                continue;
            // If a second set shares the suffix, the result is null, so an ambiguous suffix never
            // leads to a re-point.
            if (match != null)
                return null; // suffix ambiguous
            match = cs;
        }
        return match;
    }

    // Re-points an applied-category-set entry at a same-suffix, different-first-8 sibling set.
    // Returns false (changing nothing) if another entry on the same meltetix already points there.
    private static bool RepointAppliedCategorySet(SerializableAppliedCategorySet entry, SerializableCategorySet target, List<SerializableAppliedCategorySet> siblings)
    {
        // Siblings are compared by reference, so the entry being moved does not count as a
        // collision with itself.
        foreach (var e in siblings)
        {
            if (e != entry && e.Guid == target.Guid)
                return false; // would collide with a category set the meltetix already applies
        }
        // The selected category is moved to the first category in the target set with the same
        // last 8 GUID bytes, using the same comparison as SameSetInAnotherIdSpace.
        entry.Guid = target.Guid;
        if (entry.Value?.Selected != null)
        {
            var sb = entry.Value.Selected.Guid.ToByteArray();
            foreach (var c in target.Categories)
            {
                var cb = c.Guid.ToByteArray();
                var same = true;
                for (var i = 8; i < 16; i++)
                {
                    if (cb[i] != sb[i])
                    {
                        same = false;
                        break;
                    }
                }
                if (same)
                {
                    entry.Value.Selected.Guid = c.Guid;
                    break;
                }
            }
            // No same-suffix category found: the entry keeps its old selected GUID.
        }
        return true;
    }

    /// <summary>
    /// Fills Id from a non-zero LegacyId, for example 12345 becomes "12345". When no
    /// per-arrangement directions exist, it copies the legacy direction to every arrangement;
    /// outside collaboration, the direction is normalised when its length is outside 0.95 to 1.05.
    /// Any direction still off-unit is then handled by VerifyLinkLocation's squared-length range.
    /// </summary>
    private static bool UpdateLinkLocation(ThoughtsReader tr, bool collaboration, SerializableLinkLocation location, bool refuseUpdate)
    {
        var didSomeUpdating = false;

        if (location.LegacyId != 0L && string.IsNullOrEmpty(location.Id))
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with old-style legacy long sphere ID on link location.");
            location.Id = location.LegacyId.ToString(CultureInfo.InvariantCulture);
            didSomeUpdating = true;
        }
        if (location.Location.Count == 0)
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with old-style non-arrangement-specific link locations.");
            var loc = location.LegacyLocation.ToVector3();
            if (!collaboration)
            {
                if (loc.Length() < 0.95f || loc.Length() > 1.05f)
                    loc.Normalize();
            }
            foreach (var arr in tr.Arrangements.Keys)
                location.Location[arr] = new SerializableVector3(loc);
            didSomeUpdating = true;
        }

        return didSomeUpdating;
    }

    /// <summary>
    /// Only outside collaboration does it give an empty-GUID group a new GUID, strip leading spaces
    /// and replace zero-width spaces. In collaboration, an empty GUID then fails
    /// VerifyMeltetixGroupText.
    /// </summary>
    private static bool UpdateMeltetixGroupText(SerializableMeltetixGroup tgt, bool collaboration, bool refuseUpdate)
    {
        var didSomeUpdating = false;
        if (!collaboration)
        {
            if (tgt.Guid == Guid.Empty)
            {
                if (refuseUpdate)
                    throw new BadThoughtsException("Sphere generated with meltetix group with no GUID.");
                tgt.Guid = Guid.NewGuid();
                didSomeUpdating = true;
            }
            while (tgt.Text.Length > 1 && tgt.Text[0] == ' ')
            {
                tgt.Text = tgt.Text.Remove(0, 1);
                didSomeUpdating = true;
            }
            if (tgt.Text.Contains("\u200B"))
            {
                tgt.Text = tgt.Text.Replace('\u200B', '_');
                didSomeUpdating = true;
            }
        }
        return didSomeUpdating;
    }

    /// <summary>
    /// Makes fully transparent background and text colours opaque while keeping their RGB values,
    /// for example (10, 20, 30, 0) becomes (10, 20, 30, 255). A transparent important-text colour
    /// becomes a copy of the text colour, which has already been fixed by this point, so the copy
    /// is opaque.
    /// </summary>
    private static bool UpdateCategory(SerializableCategory cat, bool refuseUpdate)
    {
        var didSomeUpdating = false;
        if (cat.Color.Alpha == 0)
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with category with transparent background.");
            var c = cat.Color.ToColor();
            c.A = 255;
            cat.Color = new SerializableColor(c);
            didSomeUpdating = true;
        }
        if (cat.ColorText.Alpha == 0)
        {
            if (refuseUpdate)
                throw new BadThoughtsException("Sphere generated with category with transparent text.");
            var c = cat.ColorText.ToColor();
            c.A = 255;
            cat.ColorText = new SerializableColor(c);
            didSomeUpdating = true;
        }
        if (cat.ColorImportantText.Alpha == 0)
        {
            // This is usually normal.
            var c = cat.ColorText.ToColor();
            cat.ColorImportantText = new SerializableColor(c);
            didSomeUpdating = true;
        }
        if (cat.Name.Contains("\u200B"))
        {
            cat.Name = cat.Name.Replace('\u200B', '_');
            didSomeUpdating = true;
        }
        return didSomeUpdating;
    }
}
