/*
 * Scheduler that passes 1, plus an optional and possibly null task factory, to its base.
 */
using System.Threading.Tasks;

namespace Garvivo.Network
{
    public sealed class OrderedTaskScheduler : LimitedConcurrencyLevelTaskScheduler
    {
        public OrderedTaskScheduler(TaskFactory wrappedFactory = null) : base(1, wrappedFactory)
        {
        }
    }
}
