/*
 * A directed step from BeginGuid to GotoGuid, tagged with PathTypeGuid. It can be built directly
 * or from its serialized form, and Serialize writes the three Guids back.
 */
using System;

namespace Garvivo.Concepts
{
    public class PathStep
    {
        internal PathStep(SerializablePathStep serializedPathStep)
        {
            BeginGuid = serializedPathStep.BeginGuid;
            GotoGuid = serializedPathStep.GotoGuid;
            PathTypeGuid = serializedPathStep.PathTypeGuid;
        }

        public PathStep(Guid beginGuid, Guid gotoGuid, Guid pathTypeGuid)
        {
            BeginGuid = beginGuid;
            GotoGuid = gotoGuid;
            PathTypeGuid = pathTypeGuid;
        }

        public readonly Guid BeginGuid;
        public readonly Guid GotoGuid;
        public readonly Guid PathTypeGuid;

        /// <summary>
        /// Serialize does not write this untyped slot, so it does not survive a round trip.
        /// </summary>
        public object Data;

        internal SerializablePathStep Serialize()
        {
            return new()
            {
                BeginGuid = BeginGuid,
                GotoGuid = GotoGuid,
                PathTypeGuid = PathTypeGuid
            };
        }
    }
}
