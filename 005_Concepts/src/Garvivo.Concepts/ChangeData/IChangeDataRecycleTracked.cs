/*
 * Internal contract exposing a read-only RecycleBin flag on change data types.
 */
namespace Garvivo.Concepts.ChangeData
{
    internal interface IChangeDataRecycleTracked
    {
        public bool RecycleBin { get; }
    }
}
