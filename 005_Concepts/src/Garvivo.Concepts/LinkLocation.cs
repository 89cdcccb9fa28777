/*
 * Keeps one 3D vector for each Guid under a string Id, and converts to and from
 * SerializableLinkLocation in both directions. A new instance gets a Vector3.Backward entry for
 * every Guid in the Thoughts arrangement order. A deserialized instance copies the stored map. The
 * indexer and Remove let internal code change single entries afterwards. The static helpers build
 * and parse ids that start with "net:" and hold two or three parts joined by '|'. Only the
 * instance members touch the vector map.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Garvivo.Concepts
{
    public class LinkLocation
    {
        /// <summary>
        /// Gives every Guid in ArrangementOrder the same starting vector, Backward. If a Guid
        /// appears more than once, the later assignment overwrites the earlier one, so the map
        /// never holds duplicates.
        /// </summary>
        internal LinkLocation(Thoughts thoughts, string id)
        {
            Id = id;

            foreach (var guid in thoughts.ArrangementOrder)
            {
                _location[guid] = Vector3.Backward;
            }
        }

        /// <summary>
        /// Rebuilds the map entry by entry from the stored form, so the new instance holds the same
        /// Guids as the serialized location.
        /// </summary>
        internal LinkLocation(SerializableLinkLocation serializedLocation)
        {
            Id = serializedLocation.Id;

            foreach (var (guid, vec3) in serializedLocation.Location)
            {
                _location[guid] = vec3.ToVector3();
            }
        }

        private readonly Dictionary<Guid, Vector3> _location = [];

        public const string NetworkDirectionIdPrefix = "net:";
        public const char NetworkDirectionIdSeparator = '|';

        public readonly string Id;

        public bool IsNetworkDirection => IsNetworkDirectionId(Id);

        public static bool IsNetworkDirectionId(string id)
        {
            // A null id returns false and does not throw. Ordinal comparison keeps the prefix test
            // independent of culture.
            return id is not null && id.StartsWith(NetworkDirectionIdPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// ComposeSpinId("a", "b") gives "net:a|b". This has the same two-part shape that
        /// TrySplitIdParts and TrySplitNetworkDirectionId accept.
        /// </summary>
        public static string ComposeSpinId(string otherSphereId, string selfSphereId)
        {
            return NetworkDirectionIdPrefix + otherSphereId + NetworkDirectionIdSeparator + selfSphereId;
        }

        /// <summary>
        /// ComposeNetworkSpinId("n", "a", "b") gives "net:n|a|b", the three-part form.
        /// </summary>
        public static string ComposeNetworkSpinId(string networkSphereId, string otherSphereId, string selfSphereId)
        {
            return NetworkDirectionIdPrefix + networkSphereId + NetworkDirectionIdSeparator + otherSphereId + NetworkDirectionIdSeparator + selfSphereId;
        }

        /// <summary>
        /// Strips the prefix and splits on '|'. It accepts only two or three parts, and none may be
        /// empty. "net:a|b|c" gives [a, b, c]. "net:a" and "net:a||b" both return false. On failure
        /// parts stays null.
        /// </summary>
        public static bool TrySplitIdParts(string id, out List<string> parts)
        {
            parts = null;

            if (!IsNetworkDirectionId(id))
            {
                return false;
            }

            List<string> split = [.. id.Substring(NetworkDirectionIdPrefix.Length).Split(NetworkDirectionIdSeparator)];

            if (split.Count < 2 || split.Count > 3)
            {
                return false;
            }

            foreach (var s in split)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return false;
                }
            }

            parts = split;

            return true;
        }

        /// <summary>
        /// Reverses TrySplitIdParts without checking its input: ["a", "b"] gives "net:a|b". Part
        /// count and empty parts are not checked here.
        /// </summary>
        public static string ComposeIdParts(List<string> parts)
        {
            return NetworkDirectionIdPrefix + string.Join(NetworkDirectionIdSeparator.ToString(), [.. parts]);
        }

        /// <summary>
        /// Splits at the first separator only. So "net:n|a|b" yields network "n" and other "a|b",
        /// and a three-part id still parses.
        /// </summary>
        public static bool TrySplitNetworkDirectionId(string id, out string networkSphereId, out string otherSphereId)
        {
            networkSphereId = null;
            otherSphereId = null;

            if (!IsNetworkDirectionId(id))
            {
                return false;
            }

            string payload = id.Substring(NetworkDirectionIdPrefix.Length);
            int splitIndex = payload.IndexOf(NetworkDirectionIdSeparator);

            // A splitIndex of -1 means there is no separator, and 0 means the first part is empty.
            // A separator as the last character means the second part is empty. All three cases
            // fail.
            if (splitIndex <= 0 || splitIndex == payload.Length - 1)
            {
                return false;
            }

            networkSphereId = payload.Substring(0, splitIndex);
            otherSphereId = payload.Substring(splitIndex + 1);

            return true;
        }

        public static string ComposeNetworkDirectionId(string networkSphereId, string otherSphereId)
        {
            return NetworkDirectionIdPrefix + networkSphereId + NetworkDirectionIdSeparator + otherSphereId;
        }

        /// <summary>
        /// Reading a Guid that is not in the map throws KeyNotFoundException, so call ContainsKey
        /// first when unsure. The setter adds the Guid or replaces its entry.
        /// </summary>
        public Vector3 this[Guid guid]
        {
            get
            {
                return _location[guid];
            }
            internal set
            {
                _location[guid] = value;
            }
        }

        /// <summary>
        /// Copies each vector into a new SerializableVector3 in the stored map. The constructor
        /// that takes a SerializableLinkLocation reverses this.
        /// </summary>
        internal SerializableLinkLocation Serialize()
        {
            SerializableLinkLocation serializedLocation = new()
            {
                Id = Id
            };

            foreach (var (guid, vec3) in _location)
            {
                serializedLocation.Location[guid] = new(vec3);
            }

            return serializedLocation;
        }

        /// <summary>
        /// Returns false if the Guid was not present.
        /// </summary>
        internal bool Remove(Guid guid)
        {
            return _location.Remove(guid);
        }

        public bool ContainsKey(Guid guid)
        {
            return _location.ContainsKey(guid);
        }
    }
}
