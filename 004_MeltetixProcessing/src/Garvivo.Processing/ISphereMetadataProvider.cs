/*
 * Read-only view of one sphere's metadata: identity and owner, status and permission flags,
 * sharing count, save and visit times, organization and sync state. Its one method,
 * BumpTimeVisited, is the only member that is not a getter.
 */
namespace Garvivo.Processing;

public interface ISphereMetadataProvider {
    string Id { get; }

    string Name { get; }

    string Owner { get; }

    bool Archived { get; }

    bool Favorite { get; }

    bool Public { get; }

    bool Paywalled { get; }

    bool CanCopy { get; }

    bool CanEdit { get; }

    bool CanArchive { get; }

    bool CanFavorite { get; }

    bool CloudSynced { get; }

    ulong SharingCount { get; }

    ulong TimeLastSaved { get; }

    ulong TimeLastVisited { get; }

    long Organization { get; }
    
    int SharedWithUs { get; }

    void BumpTimeVisited();

    bool Unsynced { get; }
}
