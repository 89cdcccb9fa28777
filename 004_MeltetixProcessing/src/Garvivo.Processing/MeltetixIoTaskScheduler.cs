/*
 * One shared TaskFactory backed by a LimitedConcurrencyLevelTaskScheduler constructed with 4.
 */
using Garvivo.Network;

namespace Garvivo.Processing;

public static class MeltetixIoTaskScheduler {
    public static TaskFactory TaskFactory { get; } = new(new LimitedConcurrencyLevelTaskScheduler(4));
}
