/*
 * Carries the sphere ID, editing ID and HTTP status code that SphereEditingOperations.EditingError
 * reports when an edit session ends fatally.
 */
namespace Garvivo.Processing;

using System;

using Garvivo.CloudClient;

public class EditErrorEventArgs : EventArgs
{
    public EditErrorEventArgs(string sphereId, string editingId, System.Net.HttpStatusCode code)
    {
        this.SphereId = sphereId;
        this.EditingId = editingId;
        this.Code = code;
    }

    public readonly System.Net.HttpStatusCode Code;
    internal readonly string EditingId;
    public readonly string SphereId;
}
