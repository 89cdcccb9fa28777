using System;
using System.Collections.Generic;

namespace Garvivo.CloudClient
{
    /// <summary>
    /// A class containing information about a user's permissions on an item
    /// </summary>
    public class UserPermissions
    {
        public UserPermissions()
        {
        }

        /// <summary>
        /// Copies one server entry; note that PendingOwner comes from canPendingOwner. A null entry
        /// throws.
        /// </summary>
        public UserPermissions(PermissionListResponse.PermissionListEntry entry)
        {
            CanRead = entry.canRead;
            CanEdit = entry.canEdit;
            CanCopy = entry.canCopy;
            PendingOwner = entry.canPendingOwner;
            Email = entry.userEmail;
            Name = entry.UserName;
            FacebookId = entry.FacebookId;
            ProfilePictureId = entry.ProfilePictureId;
            Id = entry.Id;
        }

        /// <summary>
        /// The user's ID
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// The user's email
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// The user's name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The user's Facebook ID
        /// </summary>
        public string FacebookId { get; set; }
        /// <summary>
        /// The User Picture ID
        /// </summary>
        public string ProfilePictureId { get; set; }
        /// <summary>
        /// Can the user read this file?
        /// </summary>
        public bool CanRead { get; set; }
        /// <summary>
        /// Can the user edit this file?
        /// </summary>
        public bool CanEdit { get; set; }
        /// <summary>
        /// Can the user make a copy of this file?
        /// </summary>
        public bool CanCopy { get; set; }
        /// <summary>
        /// Has the file owner transferred ownership as well as these permissions?
        /// </summary>
        public bool PendingOwner { get; set; }

        /// <summary>
        /// Keeps the input order and count. A null list throws, and a null element throws in the
        /// constructor.
        /// </summary>
        public static List<UserPermissions> ConvertListPermissions(List<PermissionListResponse.PermissionListEntry> list)
        {
            List<UserPermissions> permissList = new List<UserPermissions>(list.Count);
            foreach (PermissionListResponse.PermissionListEntry p in list)
            {
                permissList.Add(new UserPermissions(p));
            }
            return permissList;
        }
    }
}
