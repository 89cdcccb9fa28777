using Garvivo.CloudClient;

namespace Garvivo.Processing;

/// <summary>The sharing code of a sphere and what it lets its holders do.</summary>
public class SharingCodePermissions {
    public string Code { get; set; }
    public bool CanRead { get; set; }
    public bool CanEdit { get; set; }
    public bool CanCopy { get; set; }

    /// <summary>
    /// Copies the four sharing code fields straight from the response. No checks or defaults are
    /// applied.
    /// </summary>
    public static SharingCodePermissions ExtractSharingCodePermissions(PermissionListResponse permList) {
        return new SharingCodePermissions {
            Code = permList.SharingCode,
            CanRead = permList.SharingCodeCanRead,
            CanEdit = permList.SharingCodeCanEdit,
            CanCopy = permList.SharingCodeCanCopy
        };
    }
}
