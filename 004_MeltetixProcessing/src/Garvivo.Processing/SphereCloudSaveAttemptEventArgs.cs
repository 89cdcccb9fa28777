namespace Garvivo.Processing;

using System;

using Garvivo.Concepts;

/// <summary>
/// Carries the outcome of a cloud save attempt for a sphere.
/// </summary>
internal class SphereCloudSaveAttemptEventArgs : EventArgs
{
    /// <summary>
    /// True if the server reported a conflict with the base version.
    /// </summary>
    internal readonly bool Conflict;

    /// <summary>
    /// The cloud version assigned by the server on a successful save.
    /// </summary>
    internal readonly string NewCloudVersion;

    /// <summary>
    /// Unix-seconds timestamp at which the save was initiated.
    /// </summary>
    internal readonly long SaveAttemptSyncTime;

    /// <summary>
    /// Counter used to discard superseded save results.
    /// </summary>
    internal readonly long SaveAttemptDiscardCounter;

    /// <summary>
    /// The thoughts that were part of this save.
    /// </summary>
    internal readonly ThoughtsReader SavedThoughts;

    /// <summary>
    /// The local string ID of the sphere this save belongs to.
    /// </summary>
    internal readonly string SphereId;

    /// <summary>
    /// Every field is readonly, so one instance describes exactly one save attempt and is never
    /// updated after construction.
    /// </summary>
    public SphereCloudSaveAttemptEventArgs(
        string sphereId,
        string newCloudVersion,
        ThoughtsReader savedThoughts,
        long saveAttemptUnixTime,
        long saveAttemptDiscardCounter,
        bool conflict)
    {
        this.SphereId = sphereId;
        this.NewCloudVersion = newCloudVersion;
        this.SavedThoughts = savedThoughts;
        // The saveAttemptUnixTime argument is stored under the name SaveAttemptSyncTime.
        this.SaveAttemptSyncTime = saveAttemptUnixTime;
        this.SaveAttemptDiscardCounter = saveAttemptDiscardCounter;
        this.Conflict = conflict;
    }
}
