/*
 * Holds one node's state within one arrangement: its 2D location, group membership, touching
 * neighbours and path steps. Group changes and moves are reported to the node's container, and
 * leaving the last group can detach the node from its container entirely. Distance tests compare
 * 2D locations on a shared plane and sphere-surface positions otherwise.
 */
namespace Garvivo.Concepts;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

public class MeltetixArrangementData : IPathNode, IKeyNode {
    /// <summary>
    /// Squared, so touching means a distance under 10 units; IsCloseTo and IsFarFrom use 15 and 20.
    /// </summary>
    private const  float TouchingDistanceSquared = 100f;
    public readonly Arrangement Arrangement;

    public readonly Meltetix Meltetix;
    private         MeltetixGroup? _currentGroup;
    internal float DistanceFromMeltetixGroupCentreSquared;
    internal bool  IsAssignedToAGroup;
    internal bool  IsCoveredByKeyThought;
    public   Vector2 Location;

    /// <summary>
    /// Valid only while the entry has a group.
    /// </summary>
    internal Vector3 Location3D => CurrentGroup!.Map2DToSphereSurface(Location);

    public List<MeltetixArrangementData> Touching = [];

    public List<PathStep> PathsIncoming { get; } = [];
    public List<PathStep> PathsOutgoing { get; } = [];

    internal MeltetixArrangementData(Meltetix meltetix, Arrangement arrangement) {
        Meltetix       = meltetix;
        Arrangement = arrangement;
    }

    public Vector2 MeanTouchingLocation { get; set; }

    /// <summary>
    /// Leaving a group, or moving to a group in another container, resets the entry to the origin,
    /// deselects the node if this arrangement is current, and drops its path steps. Clearing the
    /// group detaches the node from its container only if none of its other arrangement entries
    /// still has a group. Within the same container, the group is simply swapped with one change
    /// callback.
    /// </summary>
    public MeltetixGroup? CurrentGroup {
        get => _currentGroup;
        set {
            if (value == _currentGroup)
                return;

            if (_currentGroup != null && _currentGroup.Thorts.Contains(this))
                _currentGroup.Remove(this);

            MeltetixGroup? prev;

            if (value == null || Meltetix.Thoughts != value.Arrangement.Thoughts) {
                if (Meltetix.Thoughts != null) {
                    if (Meltetix.Thoughts.CurrentArrangementInternal == Arrangement)
                        Meltetix.Selected = false;

                    SetLocation(Vector2.Zero, false, false);

                    prev           = _currentGroup;
                    _currentGroup = null;

                    Meltetix.Thoughts.MeltetixGroupChange(Arrangement.Guid, Meltetix, prev);

                    foreach (var step in new List<PathStep>(PathsIncoming)) Arrangement.PathStepRemove(step);
                    foreach (var step in new List<PathStep>(PathsOutgoing)) Arrangement.PathStepRemove(step);
                }

                var prevThoughts = Meltetix.Thoughts;

                if (value != null) {
                    if (Meltetix.Thoughts != value.Arrangement.Thoughts)
                        Meltetix.Thoughts = value.Arrangement.Thoughts;
                }
                else if (!Meltetix.ArrangementData.Any(o => o.Value != this && o.Value.CurrentGroup != null)) {
                    Meltetix.Thoughts = null;
                }

                if (Meltetix.Thoughts != null && prevThoughts != Meltetix.Thoughts) {
                    prev           = _currentGroup;
                    _currentGroup = value;

                    Meltetix.Thoughts.MeltetixGroupChange(Arrangement.Guid, Meltetix, prev);
                }
            }
            else {
                prev           = _currentGroup;
                _currentGroup = value;

                Arrangement.Thoughts.MeltetixGroupChange(Arrangement.Guid, Meltetix, prev);
            }

            if (value != null && !value.Thorts.Contains(this))
                value.Add(this);
        }
    }

    /// <summary>
    /// Path and key-node code sees MeanTouchingLocation, which is assigned outside this class,
    /// instead of Location.
    /// </summary>
    public Vector2 NodeLocation => MeanTouchingLocation;
    public Matrix TextDrawOffsetMatrix => Matrix.Identity;

    public Guid Guid => Meltetix.Guid;

    public bool Selected {
        get => Meltetix.Selected;
        set => Meltetix.Selected = value;
    }

    public object? Data {
        get => Meltetix.Data;
        set => Meltetix.Data = value;
    }

    /// <summary>
    /// NaN coordinates throw. Any move marks the group's touching locations dirty; only manual
    /// moves also flag the node as moved and restart the group's equilibrium.
    /// </summary>
    internal void SetLocation(Vector2 location, bool automatic, bool suppressEvent = false) {
        if (float.IsNaN(location.X) || float.IsNaN(location.Y))
            throw new BadThoughtsException("Setting location including NaNs.");

        var prev = Location;
        Location = location;

        if (!automatic)
            Meltetix.MovedManually = true;

        if (CurrentGroup != null) {
            CurrentGroup.TouchingLocationsDirty = true;

            if (!automatic)
                CurrentGroup.HasReachedEquilibrium = false;
        }

        if (Meltetix.Thoughts != null && !suppressEvent) {
            Meltetix.Thoughts.MeltetixMove(Meltetix, Arrangement.Guid, prev, automatic);
        }
    }

    internal bool IsTouching(MeltetixArrangementData other) {
        // An entry never touches itself. Entries in the same group, or in groups that share a
        // plane, compare 2D locations; otherwise both must have a group, and their sphere-surface
        // positions are compared.
        if (this != other)
            if (CurrentGroup == other.CurrentGroup || (CurrentGroup != null && CurrentGroup.SharesPlaneWith(other.CurrentGroup))) {
                if ((Location - other.Location).LengthSquared() < TouchingDistanceSquared)
                    return true;
            }
            else if (CurrentGroup != null && other.CurrentGroup != null) {
                if ((Location3D - other.Location3D).LengthSquared() < TouchingDistanceSquared)
                    return true;
            }

        return false;
    }

    /// <summary>
    /// Unlike IsTouching, an entry counts as close to itself.
    /// </summary>
    internal bool IsCloseTo(MeltetixArrangementData other) {
        if (this == other)
            return true;

        if (CurrentGroup == other.CurrentGroup || (CurrentGroup!=null && CurrentGroup.SharesPlaneWith(other.CurrentGroup))) {
            if ((Location - other.Location).LengthSquared() < 225f)
                return true;
        }
        else if (CurrentGroup != null && other.CurrentGroup != null && (Location3D - other.Location3D).LengthSquared() < 225f)
            return true;

        return false;
    }

    /// <summary>
    /// Compares 2D locations only, regardless of groups.
    /// </summary>
    internal bool IsFarFrom(MeltetixArrangementData other) {
        if (this == other)
            return false;

        if ((Location - other.Location).LengthSquared() > 400f)
            return true;

        return false;
    }
}
