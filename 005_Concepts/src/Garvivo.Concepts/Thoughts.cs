/*
 * Models a whole collection of thorts (Meltetix objects), with their per-arrangement groups and
 * path steps, category sets, path types, link locations and a color theme. Every mutation goes
 * through RaiseChanged, so Changed subscribers can record, undo or share it. Instances come from
 * the private constructor through the factories, or are rebuilt from a ThoughtsReader, and
 * Serialize turns them back into one. GetDifference and ThoughtsToArrangements load readers into
 * throwaway instances, edit them, and return a transaction or a new reader. Arrangements must
 * exist before groups and steps are attached, and the current arrangement and category set are
 * shared state that many operations adjust.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Garvivo.Concepts.GenericDataStructures;
using static Garvivo.Concepts.Thoughts;

namespace Garvivo.Concepts
{
    public class Thoughts
    {
        /// <summary>
        /// The pattern is anchored at both ends and uses a * quantifier. A whole string matches
        /// only if every character falls in the one bracketed class, and an empty string matches.
        /// </summary>
        internal static readonly Regex ValidFileName = new Regex(@"^[a-zA-Z0-9_\. -\[\]]*$");
        public const int SizeLimitFileName = 100;
        /// <summary>
        /// These caps are checked with == against the current count before adding: thorts in
        /// AddMeltetix, category sets in CategorySetAdd, path types in PathTypeAdd and archived
        /// groups in ArchiveGroup. The link location cap only limits what Serialize writes outside
        /// collaboration.
        /// </summary>
        public const int SizeLimitThorts = 0x2710;
        public const int SizeLimitArrangements = 0x3e8;
        public const int SizeLimitGroupsArchive = 0x2710;
        public const int SizeLimitContexts = 0x3e8;
        public const int SizeLimitPictures = 0x3e8;
        public const int SizeLimitCategorySets = 0x3e8;
        public const int SizeLimitLinkLocations = 0x3e8;
        public const int SizeLimitPathTypes = 0x3e8;
        public const int SizeLimitPathSteps = 0x2710;
        public const int SizeLimitNames = 0x3e8;
        public const float LimitMinMeltetixRadius = 4f;
        public const float LimitMaxMeltetixRadius = 20f;
        public const float MaximumKeyNodeCoveringDistance = 11f;
        public const float OnpRadius = 16f;
        public const float MeltetixRadius = 5f;

        /// <summary>
        /// Shared empty list that RunAutoMovement iterates instead of DraggingGroups while a path
        /// is being dragged, so the group collapse step does nothing in that case.
        /// </summary>
        static readonly List<MeltetixGroup> NoGroups = new List<MeltetixGroup>();
        /// <summary>
        /// Archive of groups that have text, keyed by membership key. ArchiveGroup fills it and
        /// FindMatchingArchivedGroup takes entries out again; Serialize does not write it.
        /// </summary>
        readonly MeltetixGroupArchiveCollection _archivedMeltetixGroups = new MeltetixGroupArchiveCollection();
        ColorScheme _theme = new ColorScheme();
        /// <summary>
        /// When non-null, Theme returns this instead of _theme. Serialize always writes _theme, so
        /// an override is never saved.
        /// </summary>
        ColorScheme _themeOverride;
        /// <summary>
        /// Backing fields for the current arrangement and category set. Public setters go through
        /// the Internal properties so that colors, selection and Changed stay in step.
        /// </summary>
        Arrangement _currentArrangement;
        CategorySet _currentCategorySet;

        /// <summary>
        /// Display order of arrangement ids. ArrangementAdd and ArrangementRemove keep it in step
        /// with Arrangements, and ArrangementReorder only accepts reorderings of the ids already
        /// present.
        /// </summary>
        public readonly List<Guid> ArrangementOrder = new List<Guid>();
        public readonly Dictionary<Guid, Arrangement> Arrangements = new Dictionary<Guid, Arrangement>();
        /// <summary>
        /// Null for containers built by NewSecondaryContainer or from a deleted reader;
        /// CurrentCategorySet throws while it is null.
        /// </summary>
        public List<CategorySet> CategorySets;
        public List<LinkLocation> LinkLocations = new List<LinkLocation>();
        /// <summary>
        /// Filled only by the reader constructor when not deleted. Serialize writes a single empty
        /// placeholder picture instead of this list.
        /// </summary>
        public List<SerializablePicture> Pictures;
        public List<PathType> PathTypes = new List<PathType>();
        /// <summary>
        /// Deselection is partly managed here: CurrentArrangementInternal clears Selected on listed
        /// thorts that have no group in the newly current arrangement.
        /// </summary>
        public List<Meltetix> SelectedThorts = new List<Meltetix>();
        public List<Meltetix> Thorts = new List<Meltetix>();

        /// <summary>
        /// One event-args object that RaiseChanged reuses so it does not allocate per change. The
        /// in-use flag makes nested raises get their own object.
        /// </summary>
        readonly ThoughtsChangeEventArgs _sharedChangeEventArgs;
        bool _sharedChangeEventArgsInUse;

        /// <summary>
        /// Private, so instances come only from the factories or the reader constructor. It creates
        /// no arrangement and no category list.
        /// </summary>
        Thoughts()
        {
            _sharedChangeEventArgs = new ThoughtsChangeEventArgs(this);
        }

        /// <summary>
        /// Container with one arrangement keyed Guid.Empty and named Initial. CategorySets is left
        /// null, so CurrentCategorySet throws on it.
        /// </summary>
        public static Thoughts NewSecondaryContainer()
        {
            var thoughts = new Thoughts();
            thoughts.ArrangementAdd(Guid.Empty).Name = "Initial";

            return thoughts;
        }

        /// <summary>
        /// Like NewSecondaryContainer but with an empty category set list, so sets can be added.
        /// The first one added becomes current through CategorySetAdd.
        /// </summary>
        public static Thoughts NewContainer()
        {
            var thoughts = new Thoughts();
            thoughts.ArrangementAdd(Guid.Empty).Name = "Initial";
            thoughts.CategorySets = new List<CategorySet>();

            return thoughts;
        }

        /// <summary>
        /// Copied from the reader after VerifyAndUpdate; stays zero for instances not built from a
        /// reader.
        /// </summary>
        public int IdSpaceRepairs { get; private set; }

        /// <summary>
        /// Update this Thoughts from a stored environment file.
        /// </summary>
        /// <param name="serializedEnvironment">Source environment we are updating from.</param>
        /// <param name="collaboration">Are we receiving an update of collaboration data (only).</param>
        public Thoughts(ThoughtsReader serializedEnvironment, bool collaboration, bool deleted) : this()
        {
            // The reader is verified before anything is read (refuseUpdate false lets it update
            // itself). When deleted is true, category sets and pictures are skipped below and
            // CategorySets stays null.
            serializedEnvironment.VerifyAndUpdate(collaboration, deleted, refuseUpdate: false);
            IdSpaceRepairs = serializedEnvironment.IdSpaceRepairs;

            // The Theme setter raises ThemeChange only if the stored scheme differs from the
            // default one. No handler can be subscribed yet, because the object has not been
            // returned.
            Theme = new ColorScheme(serializedEnvironment.ColorScheme, serializedEnvironment.SurfaceTexture);
            if (!deleted) // If it's deleted, we don't use any of this data, we just need to record it
            {
                // Set to null before the list exists. The setter loops over Thorts and groups,
                // both still empty here, and raises a change event.
                CurrentCategorySetInternal = null;
                CategorySets = new List<CategorySet>();
                foreach (SerializableCategorySet serCatSet in serializedEnvironment.CategorySets)
                {
                    CategorySets.Add(new CategorySet(serCatSet));
                }
                Pictures = new List<SerializablePicture>(serializedEnvironment.Pictures.Count);
                foreach (SerializablePicture serPicture in serializedEnvironment.Pictures)
                {
                    SerializablePicture picture = new SerializablePicture(serPicture.FileName, serPicture.PngData);
                    Pictures.Add(picture);
                }
            }

            // Arrangements are first created with only name and radius. The groups and path steps
            // added in the second pass below are attached through Arrangements[kvp.Key].
            Arrangements.Clear();
            foreach (KeyValuePair<Guid, SerializableArrangement> kvp in serializedEnvironment.Arrangements)
            {
                var newArrangement = new Arrangement(kvp.Key, this)
                {
                    Name = kvp.Value.Name
                };
                newArrangement.SetRadius(kvp.Value.Radius);
                Arrangements.Add(kvp.Key, newArrangement);
            }
            ArrangementOrder.Clear();
            ArrangementOrder.AddRange(serializedEnvironment.ArrangementOrder);

            // All thorts and path types exist before the second pass over arrangements creates
            // groups and path steps.
            foreach (SerializableMeltetix serializedMeltetix in serializedEnvironment.Thorts)
            {
                Meltetix.Create(this, serializedMeltetix);
            }

            PathTypes = new List<PathType>(serializedEnvironment.PathTypes.Count);
            foreach (var serializedPathType in serializedEnvironment.PathTypes)
            {
                PathType.Create(this, serializedPathType);
            }

            // Second pass over the stored arrangements, now that every thort and path type has
            // been created.
            foreach (KeyValuePair<Guid, SerializableArrangement> kvp in serializedEnvironment.Arrangements)
            {
                Arrangement arrangement = Arrangements[kvp.Key];

                foreach (SerializableMeltetixGroup serGroup in kvp.Value.Groups)
                {
                    MeltetixGroup.Create(arrangement, serGroup, false);
                }

                // Path steps are stored only as data here; linking them to their end nodes waits
                // for the following loop.
                arrangement.PathSteps = new List<PathStep>(kvp.Value.PathSteps.Count);
                foreach (SerializablePathStep serPathStep in kvp.Value.PathSteps)
                {
                    arrangement.PathSteps.Add(new PathStep(serPathStep));
                }
            }

            // establish path steps, we can't do this in the loop above as we need the groups to all exist first, which might not be the case otherwise.
            foreach (Arrangement arrangement in Arrangements.Values)
            {
                foreach (PathStep pathStep in arrangement.PathSteps)
                {
                    // GetPathNodes resolves each step's begin and goto ids to nodes. The step is
                    // then added to the start node's outgoing list and the end node's incoming
                    // list.
                    arrangement.GetPathNodes(pathStep, out IPathNode pathNodeA, out IPathNode pathNodeB, false);
                    pathNodeA.PathsOutgoing.Add(pathStep);
                    pathNodeB.PathsIncoming.Add(pathStep);
                }
            }

            LinkLocations = new List<LinkLocation>(serializedEnvironment.LinkLocations.Count);
            foreach (SerializableLinkLocation serializedLinkLocation in serializedEnvironment.LinkLocations)
            {
                LinkLocations.Add(new LinkLocation(serializedLinkLocation));
            }

            // A stored current set id that matches no set leaves CurrentCategorySetInternal null
            // through Find. An empty id picks the first set, which requires at least one set to
            // exist.
            if (serializedEnvironment.CurrentCategorySet != Guid.Empty)
            {
                CurrentCategorySetInternal = CategorySets.Find(o => o.Guid == serializedEnvironment.CurrentCategorySet);
            }
            else if (!deleted)
            {
                CurrentCategorySetInternal = CategorySets[0];
            }

            // Falls back to the first dictionary entry when the stored id is not a key; First
            // throws if the reader had no arrangements.
            if (Arrangements.ContainsKey(serializedEnvironment.CurrentArrangement))
            {
                CurrentArrangementInternal = Arrangements[serializedEnvironment.CurrentArrangement];
            }
            else
            {
                CurrentArrangementInternal = Arrangements.First().Value;
            }

            // Finalise group location
            if (!collaboration)
            {
                // Local loads run a full Regroup per arrangement, while collaboration updates only
                // rebuild touching lists for groups with at least one thort.
                foreach (Arrangement arrangement in Arrangements.Values)
                {
                    MeltetixGroup.Regroup(arrangement.Groups, null);
                }
            }
            else
            {
                foreach (Arrangement arrangement in Arrangements.Values)
                {
                    foreach (MeltetixGroup group in arrangement.Groups)
                    {
                        if (group.Thorts.Count >= 1) // Thrown in groups can be empty, it's how they're displayed that's special
                        {
                            group.ResetGroupMemberTouchingLists();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets and sets current category set.
        /// This is the one affected by swipe actions.
        /// Should always be a category set in the category sets list.
        /// </summary>
        public CategorySet CurrentCategorySet
        {
            // Throws, rather than returning null, when CategorySets was never set up. Once it is
            // set up the result can still be null, for example in a NewContainer before any set is
            // added.
            get
            {
                if (CategorySets == null)
                {
                    throw new InvalidOperationException("Retrieving current category set on Thoughts object which does not have categories initialised.");
                }
                return _currentCategorySet;
            }
            set
            {
                // The public setter refuses null; only internal code can clear the current set,
                // through CurrentCategorySetInternal.
                if (value == null)
                {
                    throw new BadThoughtsException("Attempting to set empty category set.");
                }
                CurrentCategorySetInternal = value;
            }
        }

        internal CategorySet CurrentCategorySetInternal
        {
            get => _currentCategorySet;
            set
            {
                // Every thort and every group in all arrangements is recolored only when the
                // reference actually changes. CurrentCategorySetChange is raised either way, with
                // this object as detail and the old set as before state.
                CategorySet beforeState = _currentCategorySet;
                if (!ReferenceEquals(_currentCategorySet, value))
                {
                    _currentCategorySet = value;
                    foreach (Meltetix meltetix in Thorts)
                    {
                        meltetix.UpdateColors();
                    }
                    foreach (MeltetixGroup allGroup in AllGroups())
                    {
                        allGroup.UpdateColors();
                    }
                }
                RaiseChanged(ThoughtsChangeType.CurrentCategorySetChange, this, beforeState);
            }
        }

        public Arrangement CurrentArrangement
        {
            get => _currentArrangement;
            set
            {
                if (value == null)
                {
                    throw new BadThoughtsException("Attempting to set empty arrangement.");
                }
                CurrentArrangementInternal = value;
            }
        }

        internal Arrangement CurrentArrangementInternal
        {
            get => _currentArrangement;
            set
            {
                // CurrentArrangementChange is raised for every assignment, including the same
                // value or null, with the old arrangement as before state.
                Arrangement beforeState = _currentArrangement;
                _currentArrangement = value;
                RaiseChanged(ThoughtsChangeType.CurrentArrangementChange, null, beforeState);

                if (_currentArrangement != null)
                {
                    // Ensure selected thorts match the current arrangement
                    // note that we do this after notifying of the arrangement change (above) which allows
                    // one to be added to the selection simultaneously with deselecting all the others
                    foreach (Meltetix meltetix in new List<Meltetix>(SelectedThorts))
                    {
                        // The loop runs over a copy, so it is unaffected if clearing Selected
                        // edits SelectedThorts. ArrangementData is indexed by the new
                        // arrangement's id, so every selected thort must already have data for it.
                        if (meltetix.ArrangementData[_currentArrangement.Guid].CurrentGroup == null) // Meltetix is now floating
                        {
                            meltetix.Selected = false; // Deselect it
                        }
                    }
                }
            }
        }

        public ColorScheme Theme
        {
            // Returns the override whenever one is set. The setter below, however, only compares
            // against and replaces the stored theme.
            get => _themeOverride ?? _theme;
            set
            {
                // Uses Equals, so assigning an equal scheme raises nothing. ThemeChange carries
                // the new scheme as detail and the old one as before state.
                if (!_theme.Equals(value))
                {
                    var beforeState = _theme;
                    _theme = value;
                    RaiseChanged(ThoughtsChangeType.ThemeChange, _theme, beforeState);
                }
            }
        }

        public ColorScheme ThemeOverride
        {
            get => _themeOverride;
            set
            {
                // Reference comparison. The change is announced through ThemeOverrideChanged
                // rather than Changed, so Changed subscribers never see it.
                if (!ReferenceEquals(_themeOverride, value))
                {
                    _themeOverride = value;
                    ThemeOverrideChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Static, so one subscription covers all instances. RunAutoMovement raises it only when
        /// maxRounds is above 5, passing the elapsed seconds and the largest round count.
        /// </summary>
        public static event EventHandler<AutoMoveEventArgs> AutoMovementRun;


        #region Setup and upgrade

        /// <summary>
        /// Create a new default environment.
        /// </summary>
        /// <param name="radius">Radius of the initial arrangement.</param>
        /// <param name="thorts">Whether to add a starting set of thorts.</param>
        /// <param name="theme">Color scheme to use.</param>
        /// <param name="id">Local modifier for the default category set's ids.</param>
        public static ThoughtsReader NewDefault(float radius, bool thorts, ColorScheme theme, string id)
        {
            // Builds a throwaway instance, seeds it with defaults, and returns only its serialized
            // form.
            var thoughts = new Thoughts();

            thoughts.ArrangementAdd(Guid.Empty).Name = "Initial";
            thoughts.Arrangements[Guid.Empty].SetRadius(radius);
            // Raises ThemeChange only if the given theme differs from a default ColorScheme.
            thoughts.Theme = theme;

            // Category sets
            thoughts.CategorySets = new List<CategorySet>();
            // The id argument reaches CategorySetAddDefault as the local modifier, so the fixed
            // set id is stamped before use. Being the first set, this one becomes current.
            thoughts.CategorySetAddDefault("Colours", Guid.Parse("d5ce3aaf-8146-41c5-9b59-f9328ecc46c8"), id);

            // Path types
            PathType.Create(thoughts, "", new Color(255, 0, 0), new Color(0, 0, 0), Guid.Parse("7d60cdec-a33a-421f-b442-c14d208bd7dc"));
            // Six path types, each with an empty name, a distinct back color and black text color.
            // Their ids are fixed, so every default environment gets the same ones.
            PathType.Create(thoughts, "", new Color(0, 174, 0), new Color(0, 0, 0), Guid.Parse("68b8b46d-c665-4183-a704-f2550f2c6182"));
            PathType.Create(thoughts, "", new Color(45, 107, 255), new Color(0, 0, 0), Guid.Parse("7dab4c48-1f7d-473c-8589-2ff8ed357e72"));
            PathType.Create(thoughts, "", new Color(251, 232, 0), new Color(0, 0, 0), Guid.Parse("d1acfdd8-6ada-4276-a049-6a5ac2eb4102"));
            PathType.Create(thoughts, "", new Color(253, 108, 2), new Color(0, 0, 0), Guid.Parse("7cb59af2-5435-4bd7-befb-f4a1133de8c1"));
            PathType.Create(thoughts, "", new Color(180, 0, 255), new Color(0, 0, 0), Guid.Parse("b220ce82-38e5-48b7-956d-b1bea6d7fa80"));

            // Starting set of thorts
            if (thorts)
            {
                // One group in the Initial arrangement, placed at Vector3.Forward. The thorts
                // below are created into it and given 2D locations in that arrangement.
                MeltetixGroup meltetixGroup = new MeltetixGroup(thoughts.Arrangements[Guid.Empty], Guid.Parse("49234663-f442-406a-91dc-a89161da95d4"));
                meltetixGroup.SetLocationNormalizing(Vector3.Forward, false, false);

                Meltetix t0 = Meltetix.Create(meltetixGroup, Guid.Parse("aeb069fd-0447-4ae0-a1d1-37ddd3c08d75"));
                t0.SetLocation(meltetixGroup.Arrangement.Guid, new Vector2(0, 0), false);

                // Ring of six thorts around t0, with radius 5√3 ≈ 8.66 and step π/3 (60°). Each
                // thort takes the current point, then the point is rotated about Vector3.Forward,
                // giving angles 0°, 60° … 300°. Neighbours on the ring are also 8.66 apart,
                // because a 60° chord equals the radius.
                float dist = 5 * (float)Math.Sqrt(3);
                float dtheta = MathHelper.Pi / 3;
                Vector3 location = new Vector3(dist, 0, 0);
                Matrix m = Matrix.CreateFromAxisAngle(Vector3.Forward, dtheta);

                Meltetix t1 = Meltetix.Create(meltetixGroup, Guid.Parse("7116e582-5546-4e21-96dc-4918e6bef2ac"));
                t1.SetLocation(meltetixGroup.Arrangement.Guid, new Vector2(location.X, location.Y), false);
                location = Vector3.Transform(location, m);

                Meltetix t2 = Meltetix.Create(meltetixGroup, Guid.Parse("AA79c6cc-b398-439f-8d96-c00c82043011"));
                t2.SetLocation(meltetixGroup.Arrangement.Guid, new Vector2(location.X, location.Y), false);
                location = Vector3.Transform(location, m);

                Meltetix t3 = Meltetix.Create(meltetixGroup, Guid.Parse("EC48a6f9-1c70-4828-b243-6993599b67a9"));
                t3.SetLocation(meltetixGroup.Arrangement.Guid, new Vector2(location.X, location.Y), false);
                location = Vector3.Transform(location, m);

                Meltetix t4 = Meltetix.Create(meltetixGroup, Guid.Parse("15258D51-1433-4a44-afb4-a78ba0801c74"));
                t4.SetLocation(meltetixGroup.Arrangement.Guid, new Vector2(location.X, location.Y), false);
                location = Vector3.Transform(location, m);

                Meltetix t5 = Meltetix.Create(meltetixGroup, Guid.Parse("DDAEEEA5-ce02-449d-bd74-C7b35f99298b"));
                t5.SetLocation(meltetixGroup.Arrangement.Guid, new Vector2(location.X, location.Y), false);
                location = Vector3.Transform(location, m);

                Meltetix t6 = Meltetix.Create(meltetixGroup, Guid.Parse("7384607d-be3e-4328-a349-3626ab13d7b2"));
                t6.SetLocation(meltetixGroup.Arrangement.Guid, new Vector2(location.X, location.Y), false);
            }

            // Serialize(false, false) also runs VerifyAndUpdate with refuseUpdate true on the
            // result.
            return thoughts.Serialize(false, false);
        }

        /// <summary>
        /// Key arguments:
        ///   FIRST - starting state
        ///   SECOND - ending state
        /// </summary>
        public static TransactionLogEntry GetDifference(ThoughtsReader first, ThoughtsReader second)
        {
            // Both snapshots are loaded as independent instances. Only fromThoughts is edited, and
            // the edits recorded on it become the returned transaction.
            Thoughts fromThoughts = new Thoughts(first, false, false);
            Thoughts toThoughts = new Thoughts(second, false, false);
            // The tracker watches fromThoughts with AutoChanges on. Clearing changesets here means
            // the transaction holds only the sync edits made below.
            ChangeTracker tracker = new ChangeTracker(fromThoughts, false) { AutoChanges = true };
            tracker.ClearChangesets();

            // Color scheme - simple enough
            fromThoughts.Theme = toThoughts.Theme;

            #region Sync category sets

            // Remove out of date category sets
            foreach (CategorySet cs in new List<CategorySet>(fromThoughts.CategorySets))
            {
                // Uses the internal removal, which allows removing the last set, because the
                // target may share none of its sets.
                if (!toThoughts.CategorySets.Exists(o => o.Guid == cs.Guid))
                {
                    fromThoughts.CategorySetRemoveInternal(cs);
                }
            }

            // Add missing category sets, sync existing category sets from toThoughts
            foreach (CategorySet cs in toThoughts.CategorySets)
            {
                // Sets present in both instances are reset in place from the target's serialized
                // form. Missing ones are first added empty under the target's id.
                CategorySet fromCatSet = fromThoughts.CategorySets.FirstOrDefault(o => o.Guid == cs.Guid) ??
                                fromThoughts.CategorySetAdd(cs.Guid);

                fromThoughts.CategorySetReset(fromCatSet, cs.Serialize());
            }

            #endregion

            #region Sync path types

            // Remove all existing path types
            foreach (PathType pt in new List<PathType>(fromThoughts.PathTypes))
            {
                // Path types are not matched one by one: all are removed and recreated in the
                // target's order, so differences in content and order need no separate handling.
                pt.Remove();
            }

            // Recreate them from toThoughts - we don't reorder
            foreach (PathType pt in toThoughts.PathTypes)
            {
                PathType.Create(fromThoughts, pt.Serialize());
            }

            #endregion

            #region Sync arrangements and their groups

            // Arrangement data - arrangements should be updated first because sorting thorts will reset locations in nonexistent ones

            // Remove out of date
            foreach (Arrangement existingArrangement in new List<Arrangement>(fromThoughts.Arrangements.Values))
            {
                // Arrangements found only in fromThoughts are removed and those found only in
                // toThoughts are added. Names, then radii, are copied for all of them.
                if (!toThoughts.Arrangements.ContainsKey(existingArrangement.Guid))
                {
                    fromThoughts.ArrangementRemove(existingArrangement.Guid);
                }
            }

            // Adding missing; resetting existing toThoughts attributes
            foreach (Arrangement newArrangement in new List<Arrangement>(toThoughts.Arrangements.Values))
            {
                if (!fromThoughts.Arrangements.ContainsKey(newArrangement.Guid))
                {
                    fromThoughts.ArrangementAdd(newArrangement.Guid);
                }

                fromThoughts.Arrangements[newArrangement.Guid].Name = newArrangement.Name;
            }

            foreach (Arrangement arrangement in fromThoughts.Arrangements.Values)
            {
                // After the two loops above, every key of fromThoughts also exists in toThoughts,
                // so this lookup always finds an arrangement.
                arrangement.SetRadius(toThoughts.Arrangements[arrangement.Guid].Radius);
            }

            // Pull (unserialized) category results
            // Do this after category set or we'll lose everything because the MeltetixGroup.Create will have removed
            // all the category sets first.
            var categoryResults = new Dictionary<Pair<Guid, Guid>, Guid>();
            // Keyed by the pair (group id, category set id). Records each group's selected
            // category before the groups are rebuilt below.
            foreach (MeltetixGroup group in fromThoughts.AllGroups())
            {
                foreach (AppliedCategorySet appliedCatSet in group.AppliedCategorySets)
                {
                    categoryResults[new Pair<Guid, Guid>(group.Guid, appliedCatSet.CategorySet)] = appliedCatSet.SelectedCategory;
                }
            }

            // Every thort is detached from its group in every arrangement, so the group creation
            // below defines membership from the target alone.
            foreach (Meltetix meltetix in new List<Meltetix>(fromThoughts.Thorts))
            {
                foreach (var kvp in meltetix.ArrangementData)
                {
                    kvp.Value.CurrentGroup = null;
                }
            }

            // Each target thort's serialized data is passed to Meltetix.Create against
            // fromThoughts.
            foreach (Meltetix meltetix in toThoughts.Thorts)
            {
                Meltetix.Create(fromThoughts, meltetix.Serialize());
            }

            // NOTES
            //    we handle categories in MeltetixGroup.Create

            foreach (Arrangement toArrangement in toThoughts.Arrangements.Values)
            {
                // Grouping - ensure groups have the right contents
                foreach (MeltetixGroup group in toArrangement.Groups)
                {
                    var s = group.Serialize();
                    MeltetixGroup fromGroup = MeltetixGroup.Create(fromThoughts.Arrangements[toArrangement.Guid], s, true);
                    // Set category sets
                    foreach (AppliedCategorySet appliedCatSet in fromGroup.AppliedCategorySets)
                    {
                        Guid requiredCategory = appliedCatSet.SelectedCategory;
                        // With no recorded selection for this group and set, Empty counts as the
                        // earlier value. When earlier and required differ, the earlier value is
                        // put back silently and then the required one is assigned, so the
                        // assignment runs from the pre-sync value. Example: recorded A, required B
                        // → A is set silently, then B.
                        if (!categoryResults.TryGetValue(new Pair<Guid, Guid>(fromGroup.Guid, appliedCatSet.CategorySet), out Guid usedCategory))
                        {
                            usedCategory = Guid.Empty;
                        }

                        if (usedCategory != requiredCategory)
                        {
                            appliedCatSet.SetSelectedCategorySilently(usedCategory);
                            appliedCatSet.SelectedCategory = requiredCategory;
                        }
                    }
                }
            }

            #endregion

            #region Sync path steps

            // Arrangement data - path traces (arrangement data because we'd append a route from a meltetix to some
            // other meltetix the creator didn't have)

            // Remove out of date / add route
            foreach (Guid guid in toThoughts.Arrangements.Keys)
            {
                foreach (PathStep ps in new List<PathStep>(fromThoughts.Arrangements[guid].PathSteps))
                {
                    // Path steps are matched on the triple of begin id, goto id and path type id.
                    // Steps found only in fromThoughts are removed first, then steps found only in
                    // the target are added.
                    if (!toThoughts.Arrangements[guid].PathSteps.Exists(
                        o => o.BeginGuid == ps.BeginGuid && o.GotoGuid == ps.GotoGuid && o.PathTypeGuid == ps.PathTypeGuid))
                    {
                        fromThoughts.Arrangements[guid].PathStepRemove(ps);
                    }
                }

                foreach (PathStep ps in toThoughts.Arrangements[guid].PathSteps)
                {
                    if (fromThoughts.Arrangements[guid].PathSteps.FirstOrDefault(o => o.BeginGuid == ps.BeginGuid &&
                        o.GotoGuid == ps.GotoGuid && o.PathTypeGuid == ps.PathTypeGuid) == null)
                    {
                        fromThoughts.Arrangements[guid].PathStepAdd(ps.PathTypeGuid, ps.BeginGuid, ps.GotoGuid);
                    }
                }
            }

            #endregion

            #region Link locations and addtnl coordinate spaces

            // Arrangement data - actual arrangement of thorts! (arrangement data specifically because link locations are arrangement specific)

            // Arrangement order
            fromThoughts.ArrangementReorder(toThoughts.ArrangementOrder);

            // Link locations
            // Remove missing
            foreach (LinkLocation loc in new List<LinkLocation>(fromThoughts.LinkLocations))
            {
                // Link locations are matched by Id only.
                if (!toThoughts.LinkLocations.Exists(o => o.Id == loc.Id))
                {
                    fromThoughts.LinkLocationRemove(loc);
                }
            }

            // Add/update
            foreach (LinkLocation loc in toThoughts.LinkLocations)
            {
                // Update each arrangement coordinate space for the link
                foreach (Guid arrangement in fromThoughts.Arrangements.Keys)
                {
                    // moveIfExisting true writes the target's position for every arrangement, and
                    // LinkLocationAdd creates the location first if it is missing. The target link
                    // must hold a position for each arrangement id.
                    fromThoughts.LinkLocationAdd(loc.Id, arrangement, loc[arrangement], true);
                }
            }

            #endregion

            // INTERNAL - remove changes to groups which thoughts makes when outputting (we throw away the Thoughts object anyway)
            fromThoughts.Serialize(false, false);

            // Taken after every sync step, so the single entry spans all of them.
            return ChangeTracker.GetTransaction(tracker, null);
        }
        #endregion

        #region Timeline

        public static ThoughtsReader ThoughtsToArrangements(List<ThoughtsReader> sourceList, Guid arrangement, Guid catSet)
        {
            // Builds one environment in which each distinct earlier state of a single arrangement
            // becomes its own arrangement, ending with the latest state. The last reader becomes
            // the target, and the others are processed from index 0 upward. The list must be
            // non-empty.
            Thoughts target = new Thoughts(sourceList[sourceList.Count-1], false, false);

            // Link locations are dropped by clearing the list directly rather than through
            // LinkLocationRemove, so no per-link events are raised.
            target.LinkLocations.Clear();
            // Only the chosen arrangement and category set survive, each renamed Latest. The
            // chosen arrangement must exist in the last reader, or the indexing below throws.
            foreach (Guid g in new List<Guid>(target.ArrangementOrder))
            {
                if (g != arrangement)
                {
                    target.ArrangementRemove(g);
                }
            }
            target.Arrangements[arrangement].Name = "Latest";
            foreach (CategorySet cs in new List<CategorySet>(target.CategorySets))
            {
                if (cs.Guid != catSet)
                {
                    target.CategorySetRemove(cs);
                }
            }
            target.CategorySetRename(target.CategorySets.Find(o => o.Guid == catSet), "Latest");

            // seq numbers the snapshots that get added: the first is named Start, later ones 1, 2,
            // and so on.
            int seq = 0;
            Arrangement prevTargetArrangement = null;

            for (int sourceInd = 0; sourceInd < sourceList.Count - 1; sourceInd++)
            {
                var source = new Thoughts(sourceList[sourceInd], false, false);
                // Readers lacking the arrangement are skipped. A snapshot is added when it is the
                // first, or when ArrangementsDiffer finds it changed against the previously added
                // one, so a run of identical states yields one entry.
                if (source.Arrangements.TryGetValue(arrangement, out Arrangement sourceArrangement))
                {
                    if (prevTargetArrangement == null || ArrangementsDiffer(target, prevTargetArrangement, source, sourceArrangement))
                    {
                        var newArrangement = target.ArrangementAdd(Guid.NewGuid());
                        newArrangement.Name = seq > 0 ? seq.ToString(CultureInfo.InvariantCulture) : "Start";
                        newArrangement.SetRadius(sourceArrangement.Radius);
                        // A location is copied only for thorts that are in some group in the
                        // source arrangement, and only if the target still has a thort with that
                        // guid.
                        foreach (var sourceMeltetix in source.Thorts)
                        {
                            if (sourceMeltetix.ArrangementData[arrangement].CurrentGroup != null)
                            {
                                var location = sourceMeltetix.ArrangementData[arrangement].Location;
                                target.Thorts.Find(o => o.Guid == sourceMeltetix.Guid)?
                                    .SetLocation(newArrangement.Guid, location, false);
                            }
                        }
                        // Groups are recreated in the new arrangement from serialized copies.
                        foreach (var group in sourceArrangement.Groups)
                        {
                            MeltetixGroup.Create(newArrangement, group.Serialize(), false);
                        }
                        foreach (var ps in sourceArrangement.PathSteps)
                        {
                            // Create wanted path type
                            if (!target.PathTypes.Exists(o => o.Guid == ps.PathTypeGuid))
                            {
                                // A path type missing from the target is copied from the source
                                // snapshot, even if the step below is then skipped.
                                PathType.Create(target, source.PathTypes.Find(o => o.Guid == ps.PathTypeGuid).Serialize());
                            }

                            // Add path if target is not a group or if source's group still exists in target
                            if ((target.Thorts.Exists(o => o.Guid == ps.BeginGuid) || newArrangement.Groups.Exists(o => o.Guid == ps.BeginGuid)) &&
                                (target.Thorts.Exists(o => o.Guid == ps.GotoGuid) || newArrangement.Groups.Exists(o => o.Guid == ps.GotoGuid)))
                            {
                                // A step is kept only when each end matches, by guid, either a
                                // target thort or a group in the new arrangement.
                                newArrangement.PathStepAdd(ps.PathTypeGuid, ps.BeginGuid, ps.GotoGuid);
                            }
                        }

                        prevTargetArrangement = newArrangement;
                        seq++;
                    }
                }
            }

            // ArrangementOrder[0] is the surviving Latest arrangement, because the others were
            // removed before snapshots were appended. Moving it to the end gives, for example,
            // [Latest, Start, 1, 2] → [Start, 1, 2, Latest].
            var reorder = new List<Guid>(target.ArrangementOrder);
            reorder.Remove(target.ArrangementOrder[0]);
            reorder.Add(target.ArrangementOrder[0]);
            target.ArrangementReorder(reorder);

            // If the last snapshot does not differ from Latest, that snapshot is removed so the
            // timeline does not end on a duplicate.
            if (target.Arrangements.Count > 1 && !ArrangementsDiffer(target, target.Arrangements[target.ArrangementOrder[target.ArrangementOrder.Count - 2]],
                target, target.Arrangements[target.ArrangementOrder[target.ArrangementOrder.Count - 1]]))
            {
                target.ArrangementRemove(target.ArrangementOrder[target.ArrangementOrder.Count - 2]);
            }
            // The timeline opens on its first entry, which is Start whenever any snapshot was
            // added.
            target.CurrentArrangementInternal = target.Arrangements[target.ArrangementOrder[0]];

            // run automovement for a few rounds
            target.RunAutoMovement(true, true, 20);

            return target.Serialize(false, false);
        }

        /// <summary>
        /// Returns true at the first difference found. Checks run in order: radius; any source
        /// thort more than 0.1 units from its position in prevArrangement, with thorts missing from
        /// thoughts taken as being at the origin; then any source path step with no step of the
        /// same type and ends. Steps only in prevArrangement do not count. Example: an offset
        /// (0.06, 0.08) has squared length 0.01, which is not above 0.01, so it is not a move.
        /// </summary>
        static bool ArrangementsDiffer(Thoughts thoughts, Arrangement prevArrangement, Thoughts source, Arrangement sourceArrangement)
        {
            if (sourceArrangement.Radius != prevArrangement.Radius)
            {
                return true;
            }

            foreach (Meltetix sourceMeltetix in source.Thorts)
            {
                Vector2 sourceLocation = sourceMeltetix.ArrangementData[sourceArrangement.Guid].Location;
                Meltetix meltetix = thoughts.Thorts.Find(o => o.Guid == sourceMeltetix.Guid);
                var refLocation = meltetix == null ? Vector2.Zero : meltetix.ArrangementData[prevArrangement.Guid].Location;
                var diff = sourceLocation - refLocation;
                if (diff.LengthSquared() > 0.1 * 0.1)
                {
                    return true;
                }
            }

            foreach (PathStep ps in sourceArrangement.PathSteps)
            {
                if (!prevArrangement.PathSteps.Exists(o => o.PathTypeGuid == ps.PathTypeGuid && o.BeginGuid == ps.BeginGuid && o.GotoGuid == ps.GotoGuid))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Meltetix handling

        /// <summary>
        /// Every model change is reported through this one event. Handlers may set Handled, and
        /// RaiseChanged returns that value.
        /// </summary>
        public event EventHandler<ThoughtsChangeEventArgs> Changed;
        public event EventHandler<EventArgs> ThemeOverrideChanged;

        /// <summary>
        /// We keep a list of every meltetix in the system. Adding is just clerical, no modification of thorts.
        /// </summary>
        /// <param name="t">Meltetix to add, usually via its constructor.</param>
        /// <returns>The meltetix.</returns>
        internal Meltetix AddMeltetix(Meltetix t)
        {
            // CHECKS AND PRE-PROCESSING
            if (Thorts.Contains(t))
            {
                throw new BadThoughtsException("Adding meltetix twice.");
            }

            // Besides the reference check above, a different object with the same guid is refused,
            // and so is a list already at SizeLimitThorts. The thort is listed and MeltetixAdd
            // raised only after all three checks pass.
            if (Thorts.Exists(o => o.Guid == t.Guid))
            {
                throw new BadThoughtsException("Adding meltetix with duplicate GUID.");
            }

            if (Thorts.Count == SizeLimitThorts)
            {
                throw new BadThoughtsException("Added too many thorts.");
            }

            // ACTUAL WORK
            Thorts.Add(t);
            RaiseChanged(ThoughtsChangeType.MeltetixAdd, t, null);

            return t;
        }

        /// <summary>
        /// Delete a meltetix from the list of all thorts. This should be managed by the 
        /// meltetix and not called from elsewhere.
        /// Note: Meltetix is NOT deleted, it is just unlisted! This is because undo should be able to restore a meltetix,
        /// which cannot occur if its object is removed.
        /// </summary>
        /// <param name="t">Meltetix to list-delete.</param>
        internal void RemoveMeltetix(Meltetix t)
        {
            // Remove returns false for an unlisted thort, but MeltetixRemove is raised regardless.
            Thorts.Remove(t);
            RaiseChanged(ThoughtsChangeType.MeltetixRemove, t, null);
        }

        // used internally by MeltetixGroups
        internal void GroupRename(MeltetixGroup tg, string prevText)
        {
            // Notification hooks only: they raise Changed with the group and its previous text or
            // order, and the change itself is made by the caller.
            RaiseChanged(ThoughtsChangeType.MeltetixGroupChangeText, tg, prevText);
        }
        internal void GroupOrderChange(MeltetixGroup tg, List<Guid> prevOrder)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixGroupChangeOrder, tg, prevOrder);
        }

        internal CategorySet CategorySetAddDefault(string name)
        {
            // Passes no local modifier, so the fresh guid is used unstamped.
            return CategorySetAddDefault(name, Guid.NewGuid());
        }

        internal CategorySet CategorySetAddDefault(string name, Guid guid, string localModifier = null)
        {
            if (localModifier != null)
            {
                // With a modifier, the fixed id is passed through CategoryIdSpace.Stamp first, and
                // the modifier also reaches SerializableCategorySet.NewDefault.
                guid = CategoryIdSpace.Stamp(guid, localModifier);
            }

            var serializableCategorySet = SerializableCategorySet.NewDefault(localModifier);

            serializableCategorySet.Guid = guid;
            serializableCategorySet.Name = name;

            return CategorySetAdd(serializableCategorySet);
        }

        public CategorySet CategorySetAddNew(string name)
        {
            // Starts from NewEmpty. If that yields no categories, the reset inside CategorySetAdd
            // adds a white Default category.
            var serializableCategorySet = SerializableCategorySet.NewEmpty();

            serializableCategorySet.Guid = Guid.NewGuid();
            serializableCategorySet.Name = name;

            return CategorySetAdd(serializableCategorySet);
        }

        public CategorySet CategorySetAdd(SerializableCategorySet serCatSet, bool deduplicate = false)
        {
            // Adds an empty set under the serialized id, then CategorySetReset fills in name,
            // categories, colors and default. Every applied set therefore exists before any
            // category arrives.
            CategorySet catSet = CategorySetAdd(serCatSet.Guid);

            CategorySetReset(catSet, serCatSet, deduplicate);

            return catSet;
        }

        internal CategorySet CategorySetAdd(Guid guid)
        {
            // CHECKS AND PRE-PROCESSING
            if (CategorySets.Exists(o => o.Guid == guid))
            {
                throw new BadThoughtsException("Adding category set with duplicate GUID.");
            }

            if (CategorySets.Count == SizeLimitCategorySets)
            {
                throw new BadThoughtsException("Added too many category sets.");
            }

            // ACTUAL WORK
            var catSet = new CategorySet(guid);
            // Duplicate ids and a full list were refused above. The set is appended, and every
            // thort and every group in every arrangement gets an applied entry for it before it
            // can become current.
            CategorySets.Add(catSet);
            foreach (Meltetix meltetix in Thorts)
            {
                meltetix.AddNewAppliedCategorySet(catSet);
            }
            foreach (MeltetixGroup group in AllGroups())
            {
                group.AddNewAppliedCategorySet(catSet);
            }
            // The first set added to a container with no current set becomes current. That raises
            // its own change before CategorySetAdd is raised.
            if (CurrentCategorySetInternal == null)
            {
                CurrentCategorySetInternal = catSet;
            }
            RaiseChanged(ThoughtsChangeType.CategorySetAdd, catSet, null);

            return catSet;
        }

        public void CategorySetRemove(CategorySet catSet)
        {
            // Public removal keeps at least one set. The internal form below has no such guard and
            // is used where every set may go.
            if (CategorySets.Count == 1)
            {
                throw new BadThoughtsException("Attempting to delete last category set.");
            }

            CategorySetRemoveInternal(catSet);
        }

        internal void CategorySetRemoveInternal(CategorySet catSet)
        {
            // If the removed set is current, current moves to the first other set. With sets [A,
            // B] and A current, removing A makes B current; with only A, current becomes null.
            if (CurrentCategorySetInternal != null && CurrentCategorySetInternal.Guid == catSet.Guid)
            {
                if (CategorySets.Count > 1)
                {
                    CurrentCategorySetInternal = (CategorySets[0].Guid == catSet.Guid) ? CategorySets[1] : CategorySets[0];
                }
                else
                {
                    CurrentCategorySetInternal = null;
                }
            }

            // Each category goes through CategoryRemoveInternal, which resets selections and
            // blanks its attributes with events. The set name is then blanked with zero length
            // allowed, so all old values are carried in events before removal.
            foreach (Category category in new List<Category>(catSet.Categories))
            {
                CategoryRemoveInternal(catSet, category);
            }

            CategorySetRename(catSet, "", true);

            // Applied entries are dropped from thorts without recoloring them, while groups are
            // recolored after losing theirs.
            foreach (Meltetix meltetix in Thorts)
            {
                AppliedCategorySet appliedToRemove = meltetix.AppliedCategorySets.Find(o => o.CategorySet == catSet.Guid);
                if (appliedToRemove != null)
                {
                    meltetix.AppliedCategorySets.Remove(appliedToRemove);
                }
            }
            foreach (MeltetixGroup group in AllGroups())
            {
                AppliedCategorySet appliedToRemove = group.AppliedCategorySets.Find(o => o.CategorySet == catSet.Guid);
                if (appliedToRemove != null)
                {
                    group.AppliedCategorySets.Remove(appliedToRemove);
                    group.UpdateColors();
                }
            }

            CategorySets.Remove(catSet);
            RaiseChanged(ThoughtsChangeType.CategorySetRemove, catSet, null);
        }

        public void CategorySetReset(CategorySet catSet, SerializableCategorySet serCatSet, bool deduplicate = false)
        {
            // Brings catSet into line with serCatSet in two passes. First, existing categories are
            // kept, merged into a same-named one, or removed; then missing categories are added
            // and all are reordered. The rename refuses an empty name.
            CategorySetRename(catSet, serCatSet.Name);

            foreach (Category cat in new List<Category>(catSet.Categories))
            {
                // Matching is by guid first, then by name. Example: a stored category G1 named
                // Red, with Red arriving under G2. G2 is found or added, every thort and group
                // selecting G1 in this set switches to G2, and G1 is removed.
                Category newCat = cat;
                SerializableCategory mapped = serCatSet.Categories.Find(o => o.Guid == cat.Guid);
                if (mapped == null)
                {
                    mapped = serCatSet.Categories.Find(o => o.Name == cat.Name);
                    if (mapped != null)
                    {
                        newCat = catSet.Categories.Find(o => o.Guid == mapped.Guid) ??
                            CategoryAdd(catSet, mapped.Guid);
                        foreach (Meltetix meltetix in Thorts)
                        {
                            AppliedCategorySet applied = meltetix.AppliedCategorySets.Find(o => o.CategorySet == catSet.Guid);
                            if (applied != null && applied.SelectedCategory == cat.Guid)
                            {
                                applied.SelectedCategory = newCat.Guid;
                            }
                        }
                        foreach (MeltetixGroup group in AllGroups())
                        {
                            AppliedCategorySet applied = group.AppliedCategorySets.Find(o => o.CategorySet == catSet.Guid);
                            if (applied != null && applied.SelectedCategory == cat.Guid)
                            {
                                applied.SelectedCategory = newCat.Guid;
                            }
                        }
                        CategoryRemoveInternal(catSet, cat);
                    }
                }

                // A matched category takes every incoming attribute, and a transparent important
                // text color falls back to the text color. Categories with no match are removed.
                if (mapped != null)
                {
                    if (mapped.Guid == serCatSet.DefaultCategory)
                    {
                        CategorySetChangeDefault(catSet, newCat);
                    }

                    CategoryRename(newCat, mapped.Name);
                    CategoryChangeBackColor(newCat, mapped.Color.ToColor());
                    CategoryChangeTextColor(newCat, mapped.ColorText.ToColor());
                    CategoryChangeImportantTextColor(newCat, mapped.ColorImportantText.ToColor() != Color.Transparent ? mapped.ColorImportantText.ToColor() : mapped.ColorText.ToColor());
                    CategoryChangePicture(newCat, mapped.PictureId);
                }
                else
                {
                    // newCat is still cat here, since it only changes when a name match was found.
                    CategoryRemoveInternal(catSet, newCat);
                }
            }

            // The second pass follows the incoming order and adds categories missing by guid.
            // Example: existing [Y, Z], incoming [X, Y], with Z unmatched. Z was removed above, X
            // is added here, and the order becomes [X, Y].
            List<Category> categories = catSet.Categories;
            List < Category > newOrder = new List<Category>();
            foreach (SerializableCategory newC in serCatSet.Categories)
            {
                Category cat = categories.Find(o => o.Guid == newC.Guid);
                if (cat == null)
                {
                    Guid newGuid = newC.Guid;
                    // With deduplicate, an id already used by a category in another set is
                    // replaced by a fresh guid. The default check below then compares the fresh
                    // id, so that check does not make such a category the default.
                    if (deduplicate)
                    {
                        // Avoid reusing a category id that another category set already holds
                        bool usedElsewhere = CategorySets.Exists(o => !ReferenceEquals(o, catSet) && o.Categories.Exists(p => p.Guid == newGuid));
                        if (usedElsewhere)
                        {
                            newGuid = Guid.NewGuid();
                        }
                    }
                    cat = CategoryAdd(catSet, newGuid);
                    if (cat.Guid == serCatSet.DefaultCategory)
                    {
                        CategorySetChangeDefault(catSet, cat);
                    }
                    CategoryRename(cat, newC.Name);
                    CategoryChangeBackColor(cat, newC.Color.ToColor());
                    CategoryChangeTextColor(cat, newC.ColorText.ToColor());
                    CategoryChangeImportantTextColor(cat, newC.ColorImportantText.ToColor() == Color.Transparent ? newC.ColorText.ToColor() : newC.ColorImportantText.ToColor());
                    CategoryChangePicture(cat, newC.PictureId);
                }
                newOrder.Add(cat);
            }
            CategorySetReorder(catSet, newOrder);
            // An empty incoming list still leaves one category, named Default, white with black
            // text.
            if (serCatSet.Categories.Count == 0)
            {
                Category cat = CategoryAdd(catSet, Guid.NewGuid());
                CategoryRename(cat, "Default");
                CategoryChangeBackColor(cat, Color.White);
                CategoryChangeTextColor(cat, Color.Black);
            }

            // A set still lacking a default takes its first category. CategoryAdd inserts at the
            // front, so in the empty-list case that is the Default category.
            if (catSet.DefaultCategory == Guid.Empty)
            {
                CategorySetChangeDefault(catSet, catSet.Categories[0]);
            }
        }

        /// <summary>
        /// Change name on a category set.
        /// </summary>
        /// <param name="catSet">Category set to rename.</param>
        /// <param name="newName">Name to change to.</param>
        public void CategorySetRename(CategorySet catSet, string newName)
        {
            CategorySetRename(catSet, newName, false);
        }

        internal void CategorySetRename(CategorySet catSet, string newName, bool permitZeroLength)
        {
            // Public callers may not blank a name, while internal removal paths pass true to allow
            // it. The event carries the old name.
            if (!permitZeroLength && newName.Length == 0)
            {
                throw new BadThoughtsException("Setting category set name to empty.");
            }

            string beforeState = catSet.Name;
            catSet.Name = newName;
            RaiseChanged(ThoughtsChangeType.CategorySetRename, catSet, beforeState);
        }

        public void CategorySetChangeDefault(CategorySet catSet, Category newDefault)
        {
            CategorySetChangeDefault(catSet, newDefault.Guid);
        }

        /// <summary>
        /// A non-empty default is also given to every thort whose selection in this set is Empty;
        /// groups are left alone. Each thort must already have an applied entry for this set.
        /// </summary>
        internal void CategorySetChangeDefault(CategorySet catSet, Guid newDefaultGuid)
        {
            Guid beforeState = catSet.DefaultCategory;
            catSet.DefaultCategory = newDefaultGuid;

            if (newDefaultGuid != Guid.Empty)
            {
                foreach (Meltetix meltetix in Thorts)
                {
                    AppliedCategorySet set = meltetix.AppliedCategorySets.Find(o => o.CategorySet == catSet.Guid);
                    if (set.SelectedCategory == Guid.Empty)
                    {
                        set.SelectedCategory = newDefaultGuid;
                    }
                }
            }

            RaiseChanged(ThoughtsChangeType.CategorySetChangeDefault, catSet, beforeState);
        }

        /// <summary>
        /// Refuses a duplicate guid within the set and a set already at
        /// CategorySet.SizeLimitCategories. New categories go to index 0, so callers that care
        /// about order reorder afterwards, as CategorySetReset does.
        /// </summary>
        public Category CategoryAdd(CategorySet catSet, Guid guid)
        {
            // CHECKS AND PROCESSING
            if (catSet.Categories.Exists(o => o.Guid == guid))
            {
                throw new BadThoughtsException("Adding category with duplicate GUID to category set.");
            }

            if (catSet.Categories.Count == CategorySet.SizeLimitCategories)
            {
                throw new BadThoughtsException("Added too many categories to category set.");
            }

            // ACTUAL WORK
            var cat = new Category(guid);
            catSet.Categories.Insert(0, cat);
            RaiseChanged(ThoughtsChangeType.CategoryAdd, new Pair<CategorySet, Category>(catSet, cat), null);

            return cat;
        }

        /// <summary>
        /// newIndex applies after the item is removed. Example: [A, B, C], old 0, new 2 → [B, C] →
        /// [B, C, A]. The event carries the previous id order.
        /// </summary>
        public void CategorySetReinsert(CategorySet catSet, int oldIndex, int newIndex)
        {
            if (newIndex != oldIndex)
            {
                List<Guid> before = new List<Guid>();
                foreach (Category category in catSet.Categories)
                {
                    before.Add(category.Guid);
                }

                Category cat = catSet.Categories[oldIndex];
                catSet.Categories.RemoveAt(oldIndex);
                catSet.Categories.Insert(newIndex, cat);

                RaiseChanged(ThoughtsChangeType.CategorySetReorder, catSet, before);
            }
        }

        /// <summary>
        /// Replaces the contents with newOrder wholesale, and the previous id order goes with the
        /// event so listeners can restore it.
        /// </summary>
        internal void CategorySetReorder(CategorySet catSet, List<Category> newOrder)
        {
            List<Guid> before = new List<Guid>();
            foreach (Category category in catSet.Categories)
            {
                before.Add(category.Guid);
            }

            catSet.Categories.Clear();
            catSet.Categories.AddRange(newOrder);

            RaiseChanged(ThoughtsChangeType.CategorySetReorder, catSet, before);
        }

        /// <summary>
        /// Same move as CategorySetReinsert, but the event's detail is the live PathTypes list,
        /// with the previous ids as before state.
        /// </summary>
        public void PathTypeReinsert(int oldIndex, int newIndex)
        {
            if (newIndex != oldIndex)
            {
                List<Guid> before = new List<Guid>();
                foreach (PathType pathType in PathTypes)
                {
                    before.Add(pathType.Guid);
                }

                PathType ptemp = PathTypes[oldIndex];
                PathTypes.RemoveAt(oldIndex);
                PathTypes.Insert(newIndex, ptemp);

                RaiseChanged(ThoughtsChangeType.PathTypeReorder, PathTypes, before);
            }
        }

        /// <summary>
        /// Keeps at least one category. If the removed category is the default, the default first
        /// moves to the first other category, so thorts that selected it fall back to that new
        /// default during removal.
        /// </summary>
        public void CategoryRemove(CategorySet catSet, Category category)
        {
            if (catSet.Categories.Count == 1)
            {
                throw new BadThoughtsException("Attempted to delete last category in category set.");
            }

            if (catSet.DefaultCategory == category.Guid)
            {
                CategorySetChangeDefault(catSet, (catSet.Categories[0].Guid == category.Guid) ? catSet.Categories[1].Guid : catSet.Categories[0].Guid);
            }

            CategoryRemoveInternal(catSet, category);
        }

        /// <summary>
        /// Thorts selecting the removed category take the set's default, which is Empty if the
        /// removed one was the default; groups selecting it are set to Empty. Each thort needs an
        /// applied entry for this set. Name, colors and picture are then blanked through the change
        /// methods, so their old values travel in events before the category leaves the list.
        /// </summary>
        internal void CategoryRemoveInternal(CategorySet catSet, Category category)
        {
            if (catSet.DefaultCategory == category.Guid)
            {
                CategorySetChangeDefault(catSet, Guid.Empty);
            }

            foreach (Meltetix meltetix in Thorts)
            {
                AppliedCategorySet appliedToRemove = meltetix.AppliedCategorySets.Find(o => o.CategorySet == catSet.Guid);
                if (appliedToRemove.SelectedCategory == category.Guid)
                {
                    appliedToRemove.SelectedCategory = catSet.DefaultCategory;
                }
            }
            foreach (MeltetixGroup group in AllGroups())
            {
                AppliedCategorySet appliedToRemove = group.AppliedCategorySets.Find(o => o.CategorySet == catSet.Guid);
                if (appliedToRemove != null)
                {
                    if (appliedToRemove.SelectedCategory == category.Guid)
                    {
                        appliedToRemove.SelectedCategory = Guid.Empty;
                    }
                }
            }

            CategoryRenameInternal(category, "");
            CategoryChangeBackColor(category, Color.Transparent, true);
            CategoryChangeTextColor(category, Color.Transparent, true);
            CategoryChangeImportantTextColor(category, Color.Transparent, true);
            CategoryChangePicture(category, "");

            catSet.Categories.Remove(category);
            RaiseChanged(ThoughtsChangeType.CategoryRemove, new Pair<CategorySet, Category>(catSet, category), null);
        }

        public void CategoryRename(Category category, string newName)
        {
            CategoryRenameInternal(category, newName);
        }

        internal void CategoryRenameInternal(Category category, string newName)
        {
            string beforeState = category.Name;
            category.Name = newName;

            // The owning set is found by scanning every set for this guid, and is null if no set
            // holds the category.
            CategorySet set = CategorySets.Find(o => o.Categories.Find(p => p.Guid == category.Guid) != null);
            RaiseChanged(ThoughtsChangeType.CategoryTextChange, new Pair<CategorySet, Category>(set, category), beforeState);
        }

        public void CategoryChangeBackColor(Category category, Color newColor)
        {
            CategoryChangeBackColor(category, newColor, false);
        }

        internal void CategoryChangeBackColor(Category category, Color newColor, bool allowZeroColor)
        {
            // Only fully opaque colors are accepted. Color.Transparent gets through only when
            // allowZeroColor is true, which the internal removal path passes; any other alpha,
            // such as 128, always throws.
            if (newColor.A != 255)
            {
                if (!allowZeroColor || newColor != Color.Transparent)
                {
                    throw new BadThoughtsException("Changing category colour to a non-opaque colour.");
                }
            }

            Color beforeState = category.Color;
            category.Color = newColor;

            CategorySet set = CategorySets.Find(o => o.Categories.Find(p => p.Guid == category.Guid) != null);
            RaiseChanged(ThoughtsChangeType.CategoryChangeBackColor, new Pair<CategorySet, Category>(set, category), beforeState);
        }

        public void CategoryChangeTextColor(Category category, Color newColor)
        {
            CategoryChangeTextColor(category, newColor, false);
        }

        internal void CategoryChangeTextColor(Category category, Color newColor, bool allowZeroColor)
        {
            if (newColor.A != 255)
            {
                if (!allowZeroColor || newColor != Color.Transparent)
                {
                    throw new BadThoughtsException("Changing category text colour to a non-opaque colour.");
                }
            }

            Color beforeState = category.ColorText;
            category.ColorText = newColor;

            CategorySet set = CategorySets.Find(o => o.Categories.Find(p => p.Guid == category.Guid) != null);
            RaiseChanged(ThoughtsChangeType.CategoryChangeTextColor, new Pair<CategorySet, Category>(set, category), beforeState);
        }

        public void CategoryChangeImportantTextColor(Category category, Color newColor)
        {
            CategoryChangeImportantTextColor(category, newColor, false);
        }

        internal void CategoryChangeImportantTextColor(Category category, Color newColor, bool allowZeroColor)
        {
            if (newColor.A != 255)
            {
                if (!allowZeroColor || newColor != Color.Transparent)
                {
                    throw new BadThoughtsException("Changing category important text colour to a non-opaque colour.");
                }
            }

            Color beforeState = category.ColorImportantText;
            category.ColorImportantText = newColor;

            CategorySet set = CategorySets.Find(o => o.Categories.Find(p => p.Guid == category.Guid) != null);
            RaiseChanged(ThoughtsChangeType.CategoryChangeImportantTextColor, new Pair<CategorySet, Category>(set, category), beforeState);
        }

        public void CategoryChangePicture(Category category, string newPicture)
        {
            // Picture ids are not validated; an empty string is what removal writes.
            string beforeState = category.PictureId;
            category.PictureId = newPicture;

            CategorySet set = CategorySets.Find(o => o.Categories.Find(p => p.Guid == category.Guid) != null);
            RaiseChanged(ThoughtsChangeType.CategoryPictureChange, new Pair<CategorySet, Category>(set, category), beforeState);
        }

        internal void MeltetixGroupChange(Guid arrangement, Meltetix t, MeltetixGroup previousGroup)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixChangeGroup, new Pair<Guid, Meltetix>(arrangement, t), previousGroup);
        }
        
        internal void MeltetixMove(Meltetix t, Guid arrangement, Vector2 prevLocation, bool automatic)
        {
            // The detail pairs the thort with the arrangement id and the automatic flag, so
            // listeners can tell user moves from automovement moves. The before state is the
            // previous location.
            RaiseChanged(ThoughtsChangeType.MeltetixMove, new Pair<Meltetix,Pair<Guid,bool>>(t, new Pair<Guid,bool>(arrangement, automatic)), prevLocation);
        }

        internal void GroupMove(MeltetixGroup tg, Pair<Vector3, Vector3> prevLocation, bool automatic)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixGroupMove, new Pair<MeltetixGroup,bool>(tg, automatic), prevLocation);
        }

        public void ApplyCategoryToSelectedThorts(CategorySet catSet, Category category)
        {
            // Each selected thort must have an applied entry for catSet. A null category clears
            // the selection to Empty.
            foreach (Meltetix meltetix in SelectedThorts)
            {
                AppliedCategorySet applied = meltetix.AppliedCategorySets.Find(o => o.CategorySet == catSet.Guid);
                applied.SelectedCategory = category?.Guid ?? Guid.Empty; // null is okay here
            }
        }

        public void ApplyCategoryToGroup(CategorySet catSet, MeltetixGroup group, Category category)
        {
            // The check looks only at this group object. The category then goes to the group with
            // the same guid in every arrangement.
            if (!group.AppliedCategorySets.Exists(o => o.CategorySet == catSet.Guid))
            {
                throw new BadThoughtsException("Applying a category to a group in a category set it does not have.");
            }

            SetGroupCategoryInAllArrangements(group.Guid, catSet.Guid, category?.Guid ?? Guid.Empty);
        }

        public Guid ToggleCategoryOnGroup(CategorySet catSet, MeltetixGroup group, Category category)
        {
            AppliedCategorySet set = group.AppliedCategorySets.Find(o => o.CategorySet == catSet.Guid);
            if (set == null)
            {
                throw new BadThoughtsException("Toggling a category on a group in a category set it does not have.");
            }

            Guid newCatGuid = category?.Guid ?? Guid.Empty;
            // A differing selection is replaced and its id returned, while choosing the
            // already-selected category clears it and returns Empty. Example: with X selected,
            // toggling X gives Empty and toggling Y gives Y.
            bool categoryWasFound = set.SelectedCategory != newCatGuid;
            ApplyCategoryToGroup(catSet, group, categoryWasFound ? category : null); // set to empty if it was there before
            return categoryWasFound ? newCatGuid : Guid.Empty;
        }

        internal static void CloneAppliedCategories(Thoughts sourceThoughts, List<AppliedCategorySet> source, Thoughts targetThoughts, List<AppliedCategorySet> target)
        {
            // Copies selections from source applied sets onto target ones. Sets match by id, else
            // by name through sourceThoughts; categories match by id, else by non-empty name, then
            // by back color. Example: differently-identified sets both named Colours, each holding
            // a Red category, map onto each other. A target entry with no source entry is left
            // unchanged; one with no matching category becomes Empty.
            foreach (AppliedCategorySet theirs in target)
            {
                CategorySet theirCatSet = targetThoughts.CategorySets.Find(o => o.Guid == theirs.CategorySet);
                if (theirCatSet != null)
                {
                    AppliedCategorySet mine = source.Find(o => o.CategorySet == theirs.CategorySet);
                    CategorySet myApproxCatSet = sourceThoughts?.CategorySets?.Find(o => o.Name == theirCatSet.Name);
                    if (mine == null && myApproxCatSet != null)
                    {
                        // Probably due to the peer having a different category set with the same name
                        mine = source.Find(o => o.CategorySet == myApproxCatSet.Guid);
                    }
                    if (mine != null)
                    {
                        Category theirCat = theirCatSet.Categories.Find(o => o.Guid == mine.SelectedCategory);
                        if (theirCat == null && myApproxCatSet != null)
                        {
                            // Probably due to the peer having a different category within a category set with the same name - find a similar category
                            Category myCat = myApproxCatSet.Categories.Find(o => o.Guid == mine.SelectedCategory);
                            if (myCat != null)
                            {
                                theirCat = theirCatSet.Categories.Find(o => o.Name == myCat.Name && o.Name != "");
                                theirCat ??= theirCatSet.Categories.Find(o => o.Color == myCat.Color);
                            }
                        }

                        theirs.SelectedCategory = theirCat?.Guid ?? Guid.Empty;
                    }
                }
            }

        }

        /// <summary>
        /// Set category in group on all arrangements via raising events
        /// </summary>
        internal void SetGroupCategoryInAllArrangements(Guid groupGuid, Guid catSetGuid, Guid categoryGuid)
        {
            // Trace output happens only when clearing. Arrangements lacking the group, or the
            // group's applied entry for this set, are skipped.
            if (categoryGuid == Guid.Empty)
            {
                Trace.WriteLine($"[cat-diag] category CLEARED group={groupGuid} set={catSetGuid} arrangements={Arrangements.Count}"); }

            foreach (var kvp in Arrangements)
            {
                MeltetixGroup group = kvp.Value.Groups.Find(o => o.Guid == groupGuid);
                AppliedCategorySet applied = group?.AppliedCategorySets.Find(o => o.CategorySet == catSetGuid);
                if (applied != null)
                {
                    applied.SelectedCategory = categoryGuid;
                }
            }
        }

        /// <summary>
        /// Lazily yields every group of every arrangement in dictionary order, reading the
        /// collections as enumeration proceeds.
        /// </summary>
        internal IEnumerable<MeltetixGroup> AllGroups()
        {
            foreach (KeyValuePair<Guid, Arrangement> kvp in Arrangements)
            {
                foreach (MeltetixGroup group in kvp.Value.Groups)
                {
                    yield return group;
                }
            }
        }

        // used internally by individual thorts
        internal void MeltetixCategoryChange(Meltetix t, Guid cs, Guid prevCategory, Guid newCategory)
        {
            // The before state bundles both the old and new category ids, unlike most events,
            // which carry only the old value.
            var detail = new KeyValuePair<Meltetix, Guid>(t, cs);
            RaiseChanged(ThoughtsChangeType.MeltetixChangeCategory, detail, new BeforeAfter<Guid>(prevCategory, newCategory));
        }

        // used internally by individual MeltetixGroups
        internal void MeltetixGroupCategoryChange(MeltetixGroup tg, Guid cs, Guid prevCategory, Guid newCategory)
        {
            var detail = new KeyValuePair<MeltetixGroup, Guid>(tg, cs);
            RaiseChanged(ThoughtsChangeType.MeltetixGroupChangeCategory, detail, new BeforeAfter<Guid>(prevCategory, newCategory));
        }

        // used internally by individual thorts
        internal void MeltetixTextChange(Meltetix t, string previousText)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixChangeText, t, previousText);
        }

        // used internally by individual thorts
        internal void MeltetixPictureChange(Meltetix t, string prevPicture)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixChangePicture, t, prevPicture);
        }

        // used internally by individual thorts
        internal void MeltetixLinkChange(Meltetix t, string prevLink)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixChangeLink, t, prevLink);
        }

        // used internally by individual thorts
        internal void MeltetixActivePictureChange(Meltetix t, string previousPicture)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixActivePictureChange, t, previousPicture);
        }

        // used internally by individual thorts
        internal void MeltetixActiveBackColorChange(Meltetix t, Color prevColor)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixActiveBackColorChange, t, prevColor);
        }

        // used internally by individual thorts
        internal void MeltetixActiveTextColorChange(Meltetix t, Color prevColor)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixActiveTextColorChange, t, prevColor);
        }

        // used internally by individual thorts
        internal void MeltetixActiveImportantTextColorChange(Meltetix t, Color prevColor)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixActiveImportantTextColorChange, t, prevColor);
        }

        // used internally by individual thorts
        internal void MeltetixSelectedChange(Meltetix t)
        {
            RaiseChanged(ThoughtsChangeType.MeltetixSelectedChange, t, null);
        }
        #endregion

        #region Path steps

        /// <summary>
        /// Refuses duplicate ids and a full list; new types are appended at the end.
        /// </summary>
        internal void PathTypeAdd(PathType pt)
        {
            // CHECKS AND PRE-PROCESSING
            if (PathTypes.Exists(o => o.Guid == pt.Guid))
            {
                throw new BadThoughtsException("Adding path type with duplicate GUID.");
            }

            if (PathTypes.Count == SizeLimitPathTypes)
            {
                throw new BadThoughtsException("Added too many path types.");
            }

            PathTypes.Add(pt);
            RaiseChanged(ThoughtsChangeType.PathTypeAdd, pt, null);
        }

        internal void PathTypeRemove(PathType pt)
        {
            // Remove ignores absent entries, but PathTypeRemove is raised either way.
            PathTypes.Remove(pt);
            RaiseChanged(ThoughtsChangeType.PathTypeRemove, pt, null);
        }

        /// <summary>
        /// Moves reordering to just before `before`, or to the end when before is null or not in
        /// the list. Example: [A, B, C], move A before C: removing A gives [B, C], C sits at index
        /// 1, and the result is [B, A, C]. Both the new and old id lists go with the event.
        /// </summary>
        public void PathTypeReorder(PathType reordering, PathType before)
        {
            List<Guid> reorderingBefore = new List<Guid>();
            foreach (PathType pt in PathTypes)
            {
                reorderingBefore.Add(pt.Guid);
            }

            PathTypes.Remove(reordering);
            int beforeIndex = -1;
            if (before != null)
            {
                beforeIndex = PathTypes.IndexOf(before);
            }
            if (beforeIndex == -1)
            {
                beforeIndex = PathTypes.Count;
            }
            PathTypes.Insert(beforeIndex, reordering);

            List<Guid> reorderingAfter = new List<Guid>();
            foreach (PathType pt in PathTypes)
            {
                reorderingAfter.Add(pt.Guid);
            }

            RaiseChanged(ThoughtsChangeType.PathTypeReorder, reorderingAfter, reorderingBefore);
        }

        internal void PathTypeReorder(List<PathType> newOrder)
        {
            // Old ids are captured first. The list reference is then replaced by newOrder itself,
            // so later edits to the caller's list show up in PathTypes. The event detail is
            // newOrder and the before state is the old ids.
            List<Guid> reorderingAfter = new List<Guid>();
            foreach (PathType pt in PathTypes)
            {
                reorderingAfter.Add(pt.Guid);
            }

            PathTypes = newOrder;
            if (newOrder.Contains(null))
            {
                throw new ArgumentException("Null entry in new ordering");
            }

            RaiseChanged(ThoughtsChangeType.PathTypeReorder, newOrder, reorderingAfter);
        }

        /// <summary>
        /// Hooks for PathType objects: they only raise Changed, with the previous text or color as
        /// before state.
        /// </summary>
        internal void PathTypeRename(PathType pt, string prevText)
        {
            RaiseChanged(ThoughtsChangeType.PathTypeTextChange, pt, prevText);
        }

        internal void PathTypeChangeColor(PathType pt, Color prevColor)
        {
            RaiseChanged(ThoughtsChangeType.PathTypeChangeBackColor, pt, prevColor);
        }

        internal void PathTypeChangeColorText(PathType pt, Color prevColor)
        {
            RaiseChanged(ThoughtsChangeType.PathTypeChangeTextColor, pt, prevColor);
        }

        #endregion

        #region Arrangement management

        /// <summary>
        /// Retrieve an undoable version of the environment.
        /// </summary>
        /// <returns>Serialized environment.</returns>
        public ThoughtsReader Serialize(bool collaboration, bool deleted)
        {
            // Requires a current arrangement, since its id is written. FormatVersion 4 is stamped
            // on the result.
            if (CurrentArrangementInternal == null)
            {
                throw new BadThoughtsException("Cannot save thoughts object without arrangement set");
            }
            ThoughtsReader se = new ThoughtsReader();

            se.FormatVersion = 4;

            // Storable objects from the Thorts object's fields
            se.PathTypes = new List<SerializablePathType>(PathTypes.Count);
            foreach (PathType pt in PathTypes)
            {
                se.PathTypes.Add(pt.Serialize());
            }
            se.Thorts = new List<SerializableMeltetix>(Thorts.Count);
            foreach (Meltetix t in Thorts)
            {
                se.Thorts.Add(t.Serialize());
            }

            // Content
            if (!deleted)  // If it's deleted, we don't use any of this data, we just need to record it
            {
                // Deleted output omits category sets and the current set id. Otherwise the current
                // set must be non-null.
                se.CategorySets = new SerializableCategorySetList();
                foreach (CategorySet cs in CategorySets)
                {
                    se.CategorySets.Add(cs.Serialize());
                }
                se.CurrentCategorySet = CurrentCategorySetInternal.Guid;
            }

            // Pictures/link locations
            if (!collaboration)
            {
                if (!deleted)  // If it's deleted, we don't use any of this data, we just need to record it
                {
                    // Pictures are not taken from the Pictures list. One placeholder entry with an
                    // empty name and no data is written in both branches.
                    se.Pictures = new List<SerializablePicture>
                    {
                        new SerializablePicture("", null)
                    };
                }

                // Outside collaboration, at most SizeLimitLinkLocations links are written, in list
                // order; collaboration output writes all of them.
                int addedLinks = 0;
                se.LinkLocations = new List<SerializableLinkLocation>(LinkLocations.Count > SizeLimitLinkLocations ? SizeLimitLinkLocations : LinkLocations.Count);
                foreach (LinkLocation link in LinkLocations)
                {
                    se.LinkLocations.Add(link.Serialize());
                    addedLinks++;
                    if (addedLinks >= SizeLimitLinkLocations)
                    {
                        break;
                    }
                }
            }
            else
            {
                if (!deleted) // If it's deleted, we don't use any of this data, we just need to record it
                {
                    se.Pictures = new List<SerializablePicture>
                    {
                        new SerializablePicture("", null)
                    };
                }

                se.LinkLocations = new List<SerializableLinkLocation>(LinkLocations.Count);
                foreach (LinkLocation link in LinkLocations)
                {
                    se.LinkLocations.Add(link.Serialize());
                }
            }

            // Theme
            se.ColorScheme = _theme.ToArray();
            // Both theme fields come from the stored theme, never from the override.
            se.SurfaceTexture = _theme.SurfaceTexture;

            // Arrangements and their groups
            foreach (KeyValuePair<Guid, Arrangement> kvp in Arrangements)
            {
                // Each arrangement is written with its name, radius, steps and groups. Keys and
                // the order list are copied as they are.
                SerializableArrangement arrangement = new SerializableArrangement
                {
                    Name = kvp.Value.Name,
                    Radius = kvp.Value.Radius,
                    PathSteps = new List<SerializablePathStep>(kvp.Value.PathSteps.Count),
                    Groups = new List<SerializableMeltetixGroup>(kvp.Value.Groups.Count)
                };
                foreach (PathStep ps in kvp.Value.PathSteps)
                {
                    arrangement.PathSteps.Add(ps.Serialize());
                }
                foreach (MeltetixGroup group in kvp.Value.Groups)
                {
                    arrangement.Groups.Add(group.Serialize());
                }

                se.Arrangements.Add(kvp.Key, arrangement);
            }

            se.ArrangementOrder = new List<Guid>(ArrangementOrder);
            se.CurrentArrangement = CurrentArrangementInternal.Guid;

            // Validate radius before serializing
            foreach (var kvp in se.Arrangements)
            {
                // Runs after the output is built. A radius that is zero, negative, NaN or infinite
                // stops the whole save with an exception naming the arrangement.
                float r = kvp.Value.Radius;
                if (r <= 0f || float.IsNaN(r) || float.IsInfinity(r))
                {
                    throw new BadThoughtsException(
                        $"Refusing to serialize sphere with invalid arrangement radius: {r.ToString(CultureInfo.InvariantCulture)} (arrangement {kvp.Key})");
                }
            }

            // Local saves are verified with refuseUpdate true; collaboration output skips
            // verification.
            if (!collaboration)
            {
                se.VerifyAndUpdate(false, deleted, true);
            }

            return se;

        }

        public SerializableMeltetixGroup FindMatchingArchivedGroup(List<Meltetix> thorts)
        {
            // Fewer than two thorts never match.
            if (thorts.Count < 2)
            {
                return null;
            }

            SerializableMeltetixGroup result = null;

            // Find exact match
            var temp = new SerializableMeltetixGroup();
            foreach (Meltetix meltetix in thorts)
            {
                temp.Thorts.Add(meltetix.Guid);
            }
            // An exact match compares the membership key built from the thorts' guids. A hit is
            // returned as stored and taken out of the archive.
            string key = temp.MembershipKey;
            if (_archivedMeltetixGroups.Contains(key))
            {
                result = _archivedMeltetixGroups[key];
                _archivedMeltetixGroups.Remove(key);
            }

            // Find loose match
            else
            {
                // Otherwise the archive is scanned from the highest index down. The first entry
                // that has text and whose overlap covers at least half of both memberships wins;
                // it is cloned, given the requested membership, and removed. Example: 4 requested
                // and an archived group of 6 sharing 3 gives 3 ≥ 2 and 3 ≥ 3, so it matches.
                for (int ind = _archivedMeltetixGroups.Count - 1; ind >= 0; ind--)
                {
                    SerializableMeltetixGroup group = _archivedMeltetixGroups[ind];
                    int membership = 0;
                    foreach (var member in group.Thorts)
                    {
                        membership += temp.Thorts.Contains(member) ? 1 : 0;
                    }

                    if (membership >= (thorts.Count / 2f) && membership >= (group.Thorts.Count / 2f)
                        && (thorts.Count > 1 && !string.IsNullOrEmpty(group.Text)))
                    {
                        result = group.Clone();
                        result.Thorts = temp.Thorts;
                        _archivedMeltetixGroups.Remove(group.MembershipKey);
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Per arrangement, every group gets its location and key nodes recomputed before any group
        /// runs PickBestOnp. Iterating a copy keeps the loops unaffected if those calls change
        /// arrangement.Groups.
        /// </summary>
        internal void CleanAllTouchingLists()
        {
            foreach (Arrangement arrangement in Arrangements.Values)
            {
                List<MeltetixGroup> groups = new List<MeltetixGroup>(arrangement.Groups);
                foreach (MeltetixGroup group in groups)
                {
                    group.CalculateLocation();
                    group.EstablishKeyNodes();
                }
                foreach (MeltetixGroup group in groups)
                {
                    group.PickBestOnp();
                }
            }
        }

        public void ArchiveGroup(MeltetixGroupLite group)
        {
            // The cap is checked even for groups without text, which are not archived. An entry
            // with the same membership key is replaced, and the stored copy has its Guid cleared
            // to Empty.
            if (_archivedMeltetixGroups.Count == SizeLimitGroupsArchive)
            {
                throw new BadThoughtsException("Added too many archived groups.");
            }

            if (!string.IsNullOrEmpty(group.Text))
            {
                if (_archivedMeltetixGroups.Contains(group.MembershipKey))
                {
                    _archivedMeltetixGroups.Remove(group.MembershipKey);
                }

                SerializableMeltetixGroup clone = group.Serialize();
                clone.Guid = Guid.Empty;
                _archivedMeltetixGroups.Add(clone);
            }
        }
        #endregion

        #region Automovement actions

        public void RunAutoMovement(bool autocoagulate, bool groupRepulse, int maxRounds)
        {
            // Timing and the AutoMovementRun event only happen when maxRounds is above 5.
            long startedAt = 0;
            if (maxRounds > 5)
            {
                startedAt = Stopwatch.GetTimestamp();
            }
            int highestRounds = 0;

            foreach (Arrangement arrangement in Arrangements.Values)  // Explicitly do step by step for all arrangements to preserve grouping
            {
                // A flag that starts true disables its step: autocoagulate false means no
                // coagulation, and groupRepulse false means the loop does not wait on repulsion.
                bool runDeclareInGroup = !autocoagulate;
                bool runGroupRepulse = !groupRepulse;

                // While a path is being dragged in this arrangement, no group collapse is
                // attempted.
                foreach (MeltetixGroup draggingGroup in arrangement.IsPathDragging ? NoGroups : arrangement.DraggingGroups)
                {
                    // A group dragged within another group's plane switches out only if every
                    // dragged thort is far from every thort of that group. A single near pair
                    // clears the flag for good.
                    if (draggingGroup.DraggingInPlaneOfGroup != null)
                    {
                        // Possible collapse group if all dragged thorts are far away from all others in there
                        bool farAwayFromEveryone = true;
                        for (int draggingInd = 0; draggingInd < draggingGroup.Thorts.Count; draggingInd++)
                        {
                            MeltetixArrangementData dragging = draggingGroup.Thorts[draggingInd];
                            for (int draggingInPlaneInd = 0; draggingInPlaneInd < draggingGroup.DraggingInPlaneOfGroup.Thorts.Count; draggingInPlaneInd++)
                            {
                                MeltetixArrangementData draggingInPlane = draggingGroup.DraggingInPlaneOfGroup.Thorts[draggingInPlaneInd];
                                if (!dragging.IsFarFrom(draggingInPlane))
                                {
                                    farAwayFromEveryone = false;
                                    break;
                                }
                            }
                        }
                        if (farAwayFromEveryone)
                        {
                            draggingGroup.SwitchOut();
                        }
                    }
                    else
                    {
                        // Otherwise the dragged group switches into the first other affected group
                        // in which some dragged thort is close to one of its thorts, then stops
                        // looking.
                        foreach (MeltetixGroup draggedInto in draggingGroup.DragAffectedGroups)
                        {
                            if (!ReferenceEquals(draggingGroup, draggedInto))
                            {
                                bool collapseGroup = false;

                                for (int draggingInd = 0; draggingInd < draggingGroup.Thorts.Count; draggingInd++)
                                {
                                    MeltetixArrangementData dragging = draggingGroup.Thorts[draggingInd];
                                    for (int draggedIntoInd = 0; draggedIntoInd < draggedInto.Thorts.Count; draggedIntoInd++)
                                    {
                                        MeltetixArrangementData draggedIntoThort = draggedInto.Thorts[draggedIntoInd];
                                        if (dragging.IsCloseTo(draggedIntoThort))
                                        {
                                            collapseGroup = true;
                                            break;
                                        }
                                    }
                                }
                                if (collapseGroup)
                                {                                    
                                    Trace.WriteLine("ONE: " + draggedInto.Guid);
                                    draggingGroup.SwitchIn(draggedInto);
                                    break;
                                }
                            }
                        }
                    }
                }

                // Thort locations and group orientations are snapshotted, so moves made during the
                // rounds can be reported afterwards as automatic changes with their old values.
                foreach (Meltetix meltetix in Thorts)
                {
                    meltetix.StoredLocation = meltetix.ArrangementData[arrangement.Guid].Location;
                }
                foreach (MeltetixGroup group in arrangement.Groups)
                {
                    group.StoredLocation = group.Location;
                    group.StoredUpVector = group.UpVector;
                }
                int rounds;
                // Rounds continue until both flags are set or maxRounds is reached, and a step's
                // flag is set once it returns true. Coagulation stops being called after that,
                // while repulsion is called in every round the loop continues. Example:
                // autocoagulate true and groupRepulse false run until AutocoagulateThorts returns
                // true, for at most maxRounds rounds.
                for (rounds = 0;
                    !(runDeclareInGroup && runGroupRepulse) && (rounds < maxRounds);
                    rounds++)
                {
                    if (!runDeclareInGroup)
                    {
                        runDeclareInGroup |= arrangement.AutocoagulateThorts(true);
                    }
                    if (groupRepulse)
                    {
                        runGroupRepulse |= arrangement.RepulseGroupsInternal(true);
                    }
                }
                if (rounds > highestRounds) highestRounds = rounds;

                // Only groups and thorts that actually changed are reported, with automatic true,
                // and groups are reported before thorts.
                foreach (MeltetixGroup group in arrangement.Groups)
                {
                    if (group.Location != group.StoredLocation || group.UpVector != group.StoredUpVector)
                    {
                        GroupMove(group, new Pair<Vector3, Vector3>(group.StoredLocation, group.StoredUpVector), true);
                    }
                }

                foreach (Meltetix meltetix in Thorts)
                {
                    if (meltetix.ArrangementData[arrangement.Guid].Location != meltetix.StoredLocation)
                    {
                        MeltetixMove(meltetix, arrangement.Guid, meltetix.StoredLocation, true);
                    }
                }
            }

            if (maxRounds > 5)
            {
                // Elapsed seconds come from Stopwatch ticks; highestRounds is the most rounds any
                // single arrangement needed.
                double duration = (double)(Stopwatch.GetTimestamp() - startedAt) / Stopwatch.Frequency;
                AutoMovementRun?.Invoke(this, new AutoMoveEventArgs(duration, highestRounds));
            }
        }

        /// <summary>
        /// Passes false to RepulseGroupsInternal, unlike the true passed during RunAutoMovement.
        /// Returns whether any arrangement returned true.
        /// </summary>
        internal bool RepulseGroups()
        {
            bool totalMoved = false;
            foreach (Arrangement arrangement in Arrangements.Values)
            {
                totalMoved |= arrangement.RepulseGroupsInternal(false);
            }
            return totalMoved;
        }
        #endregion

        #region Links

        public LinkLocation LinkLocationAdd(string link, Guid arrangement, Vector3 newPosition, bool moveIfExisting)
        {
            // Incoming vectors may have length 0.5 to 2; the local named length holds the squared
            // value, 0.25 to 4. LinkMove then requires 0.95 to 1.05, so a length such as 1.5
            // passes here but is refused there.
            if (double.IsNaN(newPosition.X) || double.IsNaN(newPosition.Y) || double.IsNaN(newPosition.Z))
            {
                throw new BadThoughtsException("Adding link location including NaNs.");
            }

            // Permit values which are somewhat denormalised in order to permit collaboration
            float length = newPosition.LengthSquared();
            if (length < 0.5f * 0.5f || length > 2f * 2f)
            {
                throw new BadThoughtsException("Setting link location to very denormalised value.");
            }

            // A new id is created and positioned. An existing id is positioned when it lacks this
            // arrangement, or when moveIfExisting is set and the position differs.
            LinkLocation set = LinkLocations.Find(o => o.Id == link);
            if (set == null)
            {
                set = LinkLocationAdd(link);
                LinkMove(arrangement, set, newPosition);
            }
            else if (!set.ContainsKey(arrangement) || (moveIfExisting && set[arrangement] != newPosition))
            {
                LinkMove(arrangement, set, newPosition);
            }

            return set;
        }

        internal LinkLocation LinkLocationAdd(string link)
        {
            // Only lists the location and raises LinkAdd; the public overload positions it right
            // after.
            var result = new LinkLocation(this, link);
            LinkLocations.Add(result);
            RaiseChanged(ThoughtsChangeType.LinkAdd, result, null);
            return result;
        }

        public void LinkMove(Guid arrangement, LinkLocation linkLocation, Vector3 newPosition)
        {
            if (double.IsNaN(newPosition.X) || double.IsNaN(newPosition.Y) || double.IsNaN(newPosition.Z))
            {
                throw new BadThoughtsException("Setting link location including NaNs.");
            }

            // Length must lie between 0.95 and 1.05, and the stored vector is normalized.
            if (newPosition.Length() < 0.95f || newPosition.Length() > 1.05f)
            {
                throw new BadThoughtsException("Setting link location which is far from normalised.");
            }

            if (linkLocation != null && linkLocation.IsNetworkDirection && newPosition == Vector3.Backward)
            {
                Trace.WriteLine($"[NetDir] RESET to Backward: {linkLocation.Id} arrangement {arrangement}");
            }

            // The before state is Vector3.Zero when the arrangement had no position. The value is
            // stored only on a change or a first entry, but LinkMove is raised every time.
            Vector3 beforeState = linkLocation.ContainsKey(arrangement) ? linkLocation[arrangement] : Vector3.Zero;

            if (newPosition != beforeState || !linkLocation.ContainsKey(arrangement))
            {
                newPosition.Normalize();
                linkLocation[arrangement] = newPosition;
            }

            RaiseChanged(ThoughtsChangeType.LinkMove, new Pair<Guid, LinkLocation>(arrangement, linkLocation), beforeState);
        }

        public void LinkLocationRemove(LinkLocation linkLocation)
        {
            if (linkLocation != null && linkLocation.IsNetworkDirection)
            {
                Trace.WriteLine($"[NetDir] REMOVING network direction {linkLocation.Id}");
            }

            // Before the link leaves the list, every arrangement's position is set to
            // Vector3.Backward, so each old position is carried in a LinkMove event.
            foreach (Guid guid in Arrangements.Keys)
            {
                LinkMove(guid, linkLocation, Vector3.Backward);
            }

            LinkLocations.Remove(linkLocation);
            RaiseChanged(ThoughtsChangeType.LinkRemove, linkLocation, null);
        }
        #endregion

        #region Actions relating to containers / arrangements

        /// <summary>
        /// Fork the current arrangement, setting up a new one to take its place which is a copy.
        /// </summary>
        public Guid ForkArrangement()
        {
            Guid newGuid = Guid.NewGuid();

            // The copy gets the current arrangement's radius, groups (via serialized copies), path
            // steps, thort locations and link positions. ArrangementAdd switches current only when
            // none is set, so the current arrangement stays as it was, and the caller gets the new
            // id.
            Arrangement result = ArrangementAdd(newGuid);
            result.SetRadius(CurrentArrangement.Radius);

            foreach (MeltetixGroup group in CurrentArrangement.Groups)
            {
                MeltetixGroup.Create(result, group.Serialize(), false);
            }

            foreach (PathStep ps in CurrentArrangement.PathSteps)
            {
                result.PathStepAdd(ps.PathTypeGuid, ps.BeginGuid, ps.GotoGuid);
            }

            foreach (Meltetix meltetix in Thorts)
            {
                // Thort locations are set with events raised and automatic false.
                meltetix.ArrangementData[newGuid].SetLocation(meltetix.ArrangementData[CurrentArrangement.Guid].Location, automatic: false, suppressEvent: false);
            }

            foreach (LinkLocation link in LinkLocations)
            {
                LinkMove(newGuid, link, link[CurrentArrangement.Guid]);
            }

            return newGuid;
        }

        internal Arrangement ArrangementAdd(Guid guid)
        {
            // The old order is captured for the ArrangementOrder event.
            var prevOrder = new List<Guid>(ArrangementOrder);

            // DO WORK
            var result = new Arrangement(guid, this);
            Arrangements.Add(guid, result);
            ArrangementOrder.Add(guid);
            // Default radius of 140 until the caller sets another.
            result.SetRadius(140f);

            // Every listed thort gets fresh data for the new arrangement and every link starts at
            // Vector3.Backward, so later lookups by this id find an entry.
            foreach (Meltetix meltetix in Thorts)
            {
                meltetix.ArrangementData.Add(guid, new MeltetixArrangementData(meltetix, result));
            }
            foreach (LinkLocation location in LinkLocations)
            {
                location[guid] = Vector3.Backward;
            }

            // The first arrangement added becomes current. ArrangementAdd and then
            // ArrangementOrder events follow, in that order.
            if (CurrentArrangementInternal == null)
            {
                CurrentArrangementInternal = result;
            }
            RaiseChanged(ThoughtsChangeType.ArrangementAdd, guid, null);
            RaiseChanged(ThoughtsChangeType.ArrangementOrder, null, prevOrder);

            return result;
        }

        public void ArrangementRemove(Guid guid)
        {
            // Thorts are detached from groups in this arrangement first, iterating a copy. Link
            // positions are moved to Vector3.UnitX with events, then dropped.
            foreach (Meltetix meltetix in new List<Meltetix>(Thorts))
            {
                meltetix.ArrangementData[guid].CurrentGroup = null;
            }
            foreach (LinkLocation location in LinkLocations)
            {
                LinkMove(guid, location, Vector3.UnitX);
                location.Remove(guid);
            }

            Arrangements[guid].Name = "";
            // If this arrangement is current, current moves to another one, or to null when it was
            // the last.
            if (CurrentArrangementInternal != null && CurrentArrangementInternal.Guid == guid)
            {
                CurrentArrangementInternal = (Arrangements.Count > 1) ? Arrangements.First(o => o.Value.Guid != guid).Value : null;
            }
            foreach (Meltetix meltetix in Thorts)
            {
                meltetix.ArrangementData.Remove(guid);
            }
            foreach (LinkLocation location in LinkLocations)
            {
                location.Remove(guid);
            }

            // Events follow the same order as in ArrangementAdd: removal first, then the order
            // change with the old order.
            var prevOrder = new List<Guid>(ArrangementOrder);
            Arrangements.Remove(guid);
            ArrangementOrder.Remove(guid);
            RaiseChanged(ThoughtsChangeType.ArrangementRemove, guid, null);
            RaiseChanged(ThoughtsChangeType.ArrangementOrder, null, prevOrder);
        }

        public void ArrangementReorder(List<Guid> newOrder)
        {
            // Accepts a list of the same length whose every id is already in the order; the old
            // order goes with the event.
            if (newOrder.Count != ArrangementOrder.Count)
            {
                throw new BadThoughtsException("Reordering arrangements is changing the number of arrangements in the arrangement order");
            }

            foreach (Guid guid in newOrder)
            {
                if (!ArrangementOrder.Contains(guid))
                {
                    throw new BadThoughtsException("Reordering arrangements is changing which arrangements exist in the arrangement order");
                }
            }

            var prevOrder = new List<Guid>(ArrangementOrder);
            ArrangementOrder.Clear();
            ArrangementOrder.AddRange(newOrder);

            RaiseChanged(ThoughtsChangeType.ArrangementOrder, null, prevOrder);
        }


        public void Clear()
        {
            // Detaches thorts from groups in every arrangement and removes every path type. When a
            // category list exists, every category set is removed as well, including the last one.
            // Thorts and arrangements themselves stay.
            foreach (Meltetix meltetix in new List<Meltetix>(Thorts))
            {
                foreach (var kvp in meltetix.ArrangementData)
                {
                    kvp.Value.CurrentGroup = null;
                }
            }

            foreach (PathType pt in new List<PathType>(PathTypes))
            {
                PathTypeRemove(pt);
            }

            if (CategorySets != null)
            {
                foreach (CategorySet cs in new List<CategorySet>(CategorySets))
                {
                    CategorySetRemoveInternal(cs);
                }
            }
        }
        #endregion

        #region Raising changes and serializing the environment

        /// <summary>
        /// Raise an event to inform about changes in the environment. Callbacks may cooperate in recording, undoing, sharing, etc.
        /// </summary>
        /// <param name="type">Justifying thoughts-level change data.</param>
        /// <param name="o">Secondary detail e.g. thorts-level or sphere-level change data.</param>
        /// <param name="beforeState">State item, can be anything the change wants to document, but usually the value of the relevant property before the change.</param>
        /// <returns>Whether the change was handled by some subscriber.</returns>
        internal bool RaiseChanged(ThoughtsChangeType type, object o, object beforeState = null)
        {
            // The shared args object serves the outermost raise. If a handler raises another
            // change during Invoke, the flag is already set, so the nested call gets fresh args
            // and the outer object's data is not overwritten while it is still being handled.
            // Handled is read after the handlers return.
            if (!_sharedChangeEventArgsInUse)
            {
                _sharedChangeEventArgsInUse = true;
                _sharedChangeEventArgs.Set(type, o, beforeState);
                Changed?.Invoke(this, _sharedChangeEventArgs);
                _sharedChangeEventArgsInUse = false;
                return _sharedChangeEventArgs.Handled;
            }
            else
            {
                var args = new ThoughtsChangeEventArgs(this);
                args.Set(type, o, beforeState);
                Changed?.Invoke(this, args);
                return args.Handled;
            }
        }

        #endregion

    }

}
