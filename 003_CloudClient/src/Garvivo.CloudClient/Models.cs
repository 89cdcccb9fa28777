/*
 * Shared data types for the cloud client: the protobuf contracts LocalOptions, CacheTimeState and
 * ListString, and the event argument classes for connectivity changes and finished cloud requests.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;
using System.Net;

namespace Garvivo.CloudClient
{
    /// <summary>
    /// Per-install options stored as a protobuf message; the member numbers, not the names or the
    /// declaration order, identify each field in stored data, so existing numbers must not be
    /// changed or reused.
    /// </summary>
    [ProtoContract]
    public class LocalOptions
    {
        /// <summary>
        /// IsRequired makes protobuf-net write the field even when it is false; with default
        /// settings a false bool is otherwise left out, and because deserialization starts from
        /// these initializers, a field that defaults to true would come back as true.
        /// </summary>
        [ProtoMember(6, IsRequired = true)]
        public bool ShowArrangementsTab = true;

        [ProtoMember(8, IsRequired = true)]
        public bool ShowCategoriesTab = true;

        [ProtoMember(1, IsRequired = true)]
        public bool OpenInFullScreen;

        [ProtoMember(3, IsRequired = true)]
        public bool ShowLinkSpheres = true;

        [ProtoMember(4, IsRequired = true)]
        public bool ShowEmbedSpheres = true;

        [ProtoMember(7, IsRequired = true)]
        public bool ShowHistoryTab = true;

        [ProtoMember(9, IsRequired = true)]
        public bool ShowPicturesTab = true;

        [ProtoMember(10, IsRequired = true)]
        public bool ShowThemesTab = true;

        [ProtoMember(12, IsRequired = true)]
        public bool HideTsHelp = false;

        [ProtoMember(11, IsRequired = true)]
        public bool HidePathsTab = false;

        [ProtoMember(13, IsRequired = true)]
        public bool ShowPresentMode = true;

        [ProtoMember(14, IsRequired = true)]
        public bool ShowExploreMode = true;

        [ProtoMember(2, IsRequired = true)]
        public bool SoundDisabled;

        /// <summary>
        /// The bool and long members from here on default to false or 0, so leaving such a value
        /// out of stored data and restoring the initializer gives the same result.
        /// </summary>
        [ProtoMember(16)]
        public bool AiConnectionEnabled = false;

        [ProtoMember(17)]
        public bool OnboardingCompleted = false;

        [ProtoMember(18)]
        public string GuidanceGatesCsv = "";

        [ProtoMember(20)]
        public string OnboardingAiPosture = "";

        [ProtoMember(19)]
        public bool GuidanceDismissedAll = false;

        [ProtoMember(22)]
        public bool AiCollaboratorChoiceMade = false;

        [ProtoMember(21)]
        public bool AiCollaboratorEnabled = false;

        [ProtoMember(23)]
        public bool TeachingEnabled = false;

        [ProtoMember(24)]
        public bool TeachingChoiceMade = false;

        [ProtoMember(25)]
        public string GuidanceDemoCountsCsv = "";

        [ProtoMember(26)]
        public long GuidanceActivityTicks = 0;

        [ProtoMember(27)]
        public long SessionsStarted = 0;

        /// <summary>
        /// The one later member that defaults to true, so it is marked required like the earlier
        /// options that default to true.
        /// </summary>
        [ProtoMember(28, IsRequired = true)]
        public bool SocraticEnabled = true;

        [ProtoMember(29)]
        public bool NoticeChoiceMade = false;

        [ProtoMember(30)]
        public bool MomentumDisabled = false;

        [ProtoMember(31)]
        public string FeatureUsageCsv = "";

        [ProtoMember(32)]
        public string FeatureOffersCsv = "";

        [ProtoMember(33)]
        public long LastFeatureOfferUnix = 0;

        [ProtoMember(34)]
        public string WhatsNewSeenVersion = "";
    }

    /// <summary>
    /// Good carries the new value of ConnectivityNotifier.Connected.
    /// </summary>
    public class ConnectivityEventArgs : EventArgs
    {
        public readonly bool Good;

        public ConnectivityEventArgs(bool good)
        {
            Good = good;
        }
    }

    /// <summary>
    /// Both maps are created by the initializers, so they are non-null even when stored data has no
    /// entries for them.
    /// </summary>
    [ProtoContract]
    public class CacheTimeState
    {
        [ProtoMember(1)]
        public Dictionary<String, long> TimeLastVisited = new Dictionary<String, long>();

        [ProtoMember(2)]
        public Dictionary<String, long> TimeLastSaved = new Dictionary<String, long>();
    }

    /// <summary>
    /// A protobuf contract type over List&lt;string&gt;, so a list of strings can be serialized as
    /// a type of its own; the parameterless constructor gives deserialization a way to create an
    /// empty instance.
    /// </summary>
    [ProtoContract]
    public class ListString : List<string>
    {
        public ListString(IEnumerable<string> existing) : base(existing)
        {}

        public ListString(int capacity) : base(capacity) {}

        public ListString() : base() {}
    }

    /// <summary>
    /// ResponseCodes is the request's own list, one status per attempt in order, so its last entry
    /// is the final status.
    /// </summary>
    public class CloudRequestEventArgs : EventArgs
    {
        public String Endpoint;
        public List<HttpStatusCode> ResponseCodes;
        public Double ResponseTime; // Seconds

        public CloudRequestEventArgs(String endpoint, List<HttpStatusCode> responseCodes, Double responseTime)
        {
            Endpoint = endpoint;
            ResponseCodes = responseCodes;
            ResponseTime = responseTime;
        }
    }
}
