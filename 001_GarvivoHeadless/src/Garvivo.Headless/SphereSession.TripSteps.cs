/*
 * Edits the stored steps of a trip. Each public method parses the trip id and finds the matching
 * SerializableTrip through MetadataManager. It rebuilds a Trip from it, checks the step index or
 * new order, changes the Trip, and writes it back through EditTrip. If any check fails, the method
 * returns false and writes nothing. The class also holds static colour tables, a case-insensitive
 * colour-word map, surface texture file names and a TangleModel container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Processing;
using Garvivo.Network;

namespace Garvivo.Headless
{
    /// <summary>
    /// The headless stand-in for a sphere: a live <see cref="Thoughts"/> model plus per-sphere state
    /// and derived lookups.
    /// </summary>
    internal sealed partial class SphereSession
    {
        /// <summary>
        /// Patches a stored trip step: its description/name, and either retargets its arrangement or
        /// recomputes its camera target (focus Group / Meltetix) against the step's own arrangement.
        /// </summary>
        public bool EditTripStep(string tripId, int stepIndex, string description, string arrangementId,
            string focusGroupId, string focusMeltetixId, string name, float comfortableZoom = 88f)
        {
            if (!Guid.TryParse(tripId, out Guid tg))
                return false;
            SerializableTrip stored = MetadataManager.GetTripsList().Find(o => o.Guid == tg);
            if (stored == null)
                return false;
            var trip = new Trip(stored);
            // The index must fall within the current step list, so for an empty trip every index
            // fails.
            if (stepIndex < 0 || stepIndex >= trip.TripSteps.Count)
                return false;

            TripStep step = trip.TripSteps[stepIndex];
            // A null description leaves the existing one, but an empty string clears it. The name
            // differs: both null and empty leave it unchanged.
            if (description != null)
                step.Description = description;
            if (!string.IsNullOrEmpty(name))
                step.Name = name;
            // The step is only retargeted to an arrangement that exists in Thoughts.Arrangements.
            // An unknown or malformed id is ignored without failing the edit.
            if (!string.IsNullOrEmpty(arrangementId) && Guid.TryParse(arrangementId, out Guid aid)
                && Thoughts.Arrangements.ContainsKey(aid))
            {
                step.Arrangement = aid;
            }

            bool focusChanged = false;
            // When both ids are given, the group wins. Whichever target is chosen, the other is
            // reset to Guid.Empty, so at most one of the two stays selected.
            if (!string.IsNullOrEmpty(focusGroupId) && Guid.TryParse(focusGroupId, out Guid gid))
            {
                step.SelectedGroup = gid;
                step.SelectedMeltetix = Guid.Empty;
                focusChanged = true;
            }
            else if (!string.IsNullOrEmpty(focusMeltetixId) && Guid.TryParse(focusMeltetixId, out Guid tid))
            {
                step.SelectedMeltetix = tid;
                step.SelectedGroup = Guid.Empty;
                focusChanged = true;
            }

            // The camera target is chosen in this order: raised meltetix, then group, then
            // meltetix. If none is set, it is Guid.Empty.
            Guid focusId = step.RaisedMeltetix != Guid.Empty ? step.RaisedMeltetix
                : step.SelectedGroup != Guid.Empty ? step.SelectedGroup
                : step.SelectedMeltetix;

            // When the focus changed, fit the zoom to the focus target in plain sphere view
            // (no raised meltetix, no network sphere).
            if (focusChanged && step.RaisedMeltetix == Guid.Empty && step.ViewMode == 1
                && string.IsNullOrEmpty(step.NetworkSphereId))
            {
                // When GroupFitZoom returns null, the step keeps its previous zoom.
                float? fitZoom = GroupFitZoom(step.Arrangement, focusId, comfortableZoom);
                if (fitZoom.HasValue)
                    step.Zoom = fitZoom.Value;
            }

            // The camera is recomputed even when the focus did not change, so a step moved to
            // another arrangement is aimed within it. A zoom of zero or less falls back to 88; for
            // example, a stored zoom of 0 positions the camera as if the zoom were 88.
            step.CameraLocation = StepCameraLocation(step.Arrangement, focusId, step.Zoom > 0f ? step.Zoom : 88f);
            // The up vector is derived from the new camera location, so it must be computed after
            // that location.
            step.UpVector = StepUpVector(step.CameraLocation);

            MetadataManager.EditTrip(trip.Serialize());
            return true;
        }

        /// <summary>
        /// Removes one step from a stored trip.
        /// </summary>
        public bool DeleteTripStep(string tripId, int stepIndex)
        {
            if (!Guid.TryParse(tripId, out Guid tg))
                return false;
            SerializableTrip stored = MetadataManager.GetTripsList().Find(o => o.Guid == tg);
            if (stored == null)
                return false;
            var trip = new Trip(stored);
            if (stepIndex < 0 || stepIndex >= trip.TripSteps.Count)
                return false;
            trip.RemoveTripStep(trip.TripSteps[stepIndex]);
            MetadataManager.EditTrip(trip.Serialize(), true);
            return true;
        }

        /// <summary>
        /// Reorders a trip's steps by a list of old indices, where the new position k takes the
        /// step that was at newOrder[k].
        /// </summary>
        public bool ReorderTripSteps(string tripId, List<int> newOrder)
        {
            if (newOrder == null || !Guid.TryParse(tripId, out Guid tg))
                return false;
            SerializableTrip stored = MetadataManager.GetTripsList().Find(o => o.Guid == tg);
            if (stored == null)
                return false;
            var trip = new Trip(stored);
            int n = trip.TripSteps.Count;
            if (newOrder.Count != n)
                return false;
            var seen = new bool[n];
            // This check requires newOrder to be a permutation of 0..n-1. With n = 3, the list
            // [2,0,1] passes, [0,0,1] fails on the repeated 0, and [0,1,3] fails because 3 is out
            // of range.
            foreach (int i in newOrder) { if (i < 0 || i >= n || seen[i]) return false; seen[i] = true; }
            var reordered = new List<TripStep>(n);
            foreach (int i in newOrder) reordered.Add(trip.TripSteps[i]);
            trip.SetTripSteps(reordered);
            MetadataManager.EditTrip(trip.Serialize());
            return true;
        }

        static readonly Microsoft.Xna.Framework.Color[] CategoryPastels =
        {
            new(235,170,170), new(240,200,160), new(240,230,160), new(190,225,175),
            new(170,215,220), new(175,195,235), new(210,180,232), new(232,180,214),
        };
        /// <summary>
        /// Lookup ignores case, and synonyms share one tuple. For example, "GRAY", "grey", "white"
        /// and "default" all give (218, 218, 218).
        /// </summary>
        private static readonly Dictionary<string, (int r, int g, int b)> ColourWords =
            new Dictionary<string, (int, int, int)>(StringComparer.OrdinalIgnoreCase)
            {
                ["grey"] = (218, 218, 218), ["gray"] = (218, 218, 218), ["white"] = (218, 218, 218),
                ["default"] = (218, 218, 218), ["red"] = (235, 142, 142), ["pink"] = (235, 142, 142),
                ["green"] = (164, 235, 142), ["blue"] = (142, 186, 235), ["yellow"] = (218, 235, 142),
                ["orange"] = (235, 197, 142), ["purple"] = (207, 142, 235), ["violet"] = (207, 142, 235),
                ["magenta"] = (207, 142, 235),
            };
        static readonly Microsoft.Xna.Framework.Color[] PathTypePalette =
        {
            new(0, 174, 239), new(0, 166, 81), new(247, 148, 29), new(190, 30, 45),
            new(0, 113, 188), new(141, 198, 63), new(146, 39, 143), new(0, 130, 130),
        };
        static readonly SphereSurfaceLocationRules SurfaceRules = new SphereSurfaceLocationRules();
        static readonly string[] SurfaceTextureNames =
        {
            "Clouds.jpg", "Zones.jpg", "Planets - Earth.jpg", "Planets - Jupiter.jpg", "Planets - Mars.jpg",
            "Planets - Moon.jpg", "Planets - Neptune.jpg", "Planets - Saturn.jpg", "Planets - Sun.jpg",
            "Planets - Uranus.jpg",
        };

        /// <summary>
        /// Mutable holder of per-node and per-group data. Its dictionaries and edge list start
        /// empty, while the Dir, Slot and EdgesOf arrays are left null and must be assigned before
        /// use.
        /// </summary>
        private sealed class TangleModel
        {
            public float Radius;
            public Microsoft.Xna.Framework.Vector3[] Dir;
            public int[] Slot;
            public List<(int a, int b)> Edges = new();
            public Dictionary<Guid, int> NodeOf = new();
            public List<Guid> GroupIds = new();
            public Dictionary<Guid, MeltetixGroup> Group = new();
            public Dictionary<Guid, Microsoft.Xna.Framework.Vector3> GroupDir = new();
            public Dictionary<Guid, Microsoft.Xna.Framework.Vector3> GroupUp = new();
            public Dictionary<Guid, Microsoft.Xna.Framework.Vector2[]> Slots = new();
            /// <summary>
            /// Maps each group id to its members, each given as a node id paired with that member's
            /// arrangement data.
            /// </summary>
            public Dictionary<Guid, List<(int nodeId, MeltetixArrangementData t)>> Members = new();
            public Dictionary<Guid, float> Floor = new();
            public List<int>[] EdgesOf;
        }
    }
}
