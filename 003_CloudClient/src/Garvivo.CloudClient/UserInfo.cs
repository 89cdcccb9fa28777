/*
 * Protobuf contracts for the user account and login data exchanged with the server, plus extension
 * methods that decide access to premium and paywalled features from that account data. The
 * extensions treat a null UserInfo as having no access.
 */
using ProtoBuf;

namespace Garvivo.CloudClient
{
    /// <summary>
    /// The ProtoMember numbers are the wire tags. Declaration order does not matter, but changing a
    /// number stops data encoded with the old tag from reaching that field.
    /// </summary>
    [ProtoContract]
    public class UserInfo
    {
        /// <summary>
        /// Because none of the members are required, a field absent from a message keeps its
        /// default of false, 0 or null.
        /// </summary>
        [ProtoMember(52, IsRequired = false)] public bool AllowedPictureSearch;
        [ProtoMember(53, IsRequired = false)] public bool AllowedTripsSync;
        [ProtoMember(54, IsRequired = false)] public bool AllowedSphereSync;
        [ProtoMember(55, IsRequired = false)] public bool AllowedSphereSharing;
        [ProtoMember(60, IsRequired = false)] public string AccountType;
        [ProtoMember(61, IsRequired = false)] public long AvailableBetaInvites;
        [ProtoMember(1, IsRequired = false)] public string Email;
        [ProtoMember(91, IsRequired = false)] public bool FacebookConnected;
        [ProtoMember(2, IsRequired = false)] public string Id;
        [ProtoMember(11, IsRequired = false)] public string LifetimeId;
        [ProtoMember(21, IsRequired = false)] public ulong MaximumSphereCount;
        [ProtoMember(41, IsRequired = false)] public long OptionInImprovementProgramme;
        [ProtoMember(42, IsRequired = false)] public bool OptionSingleOrgMode;
        [ProtoMember(22, IsRequired = false)] public ulong OwnedSphereCount;
        [ProtoMember(23, IsRequired = false)] public ulong OwnedOrgCount;
        [ProtoMember(24, IsRequired = false)] public ulong JoinedOrgCount;
        [ProtoMember(31, IsRequired = false)] public bool PromptedForImprovementProgramme;
        /// <summary>
        /// A long flag rather than a bool. HasPremiumFeatures treats only the value 1 as
        /// subscribed.
        /// </summary>
        [ProtoMember(51, IsRequired = false)] public long Subscriber;
        [ProtoMember(59, IsRequired = false)] public long SubscriptionExpiryUnix;
        [ProtoMember(101, IsRequired = false)] public bool GraceActive;
        [ProtoMember(102, IsRequired = false)] public long GraceExpiryUnix;
        [ProtoMember(103, IsRequired = false)] public bool TrialActive;
        [ProtoMember(104, IsRequired = false)] public long TrialEndUnix;
        [ProtoMember(105, IsRequired = false)] public bool SubscriptionAutorenews;
        [ProtoMember(106, IsRequired = false)] public bool OwnSphereSync;
        [ProtoMember(201, IsRequired = false)] public bool OptionSingleOrgModeChanged;
    }

    /// <summary>
    /// Protobuf contract for the app id, token and user id returned by login, with tags 2, 21 and
    /// 1.
    /// </summary>
    [ProtoContract]
    public class LoginInfo
    {
        [ProtoMember(2, IsRequired = false)] public string AppId;
        [ProtoMember(21, IsRequired = false)] public string Token;
        [ProtoMember(1, IsRequired = false)] public string UserId;
    }

    public static class UserInfoExtensions
    {
        /// <summary>
        /// Returns true for an active subscriber or trial. Otherwise it returns true for any
        /// non-empty AccountType except "Default" and "ContentSubscriber", so "Trial" with
        /// TrialActive false still counts.
        /// </summary>
        public static bool HasPremiumFeatures(this UserInfo info)
        {
            if (info == null)
                return false;
            if (info.Subscriber == 1 || info.TrialActive)
                return true;

            string accountType = info.AccountType;
            if (string.IsNullOrEmpty(accountType))
                return false;

            // "ContentSubscriber" is excluded here but allowed by CanViewPaywalledContent, so such
            // an account can view paywalled content without premium features.
            return accountType != "Default" && accountType != "ContentSubscriber";
        }

        /// <summary>
        /// An active grace period grants access regardless of AccountType. Otherwise only the three
        /// listed account types qualify, and the Subscriber and TrialActive fields are not
        /// consulted.
        /// </summary>
        public static bool CanViewPaywalledContent(this UserInfo info)
        {
            if (info == null)
                return false;
            if (info.GraceActive)
                return true;

            string accountType = info.AccountType;
            return accountType == "Subscriber" || accountType == "Trial" || accountType == "ContentSubscriber";
        }
    }
}
