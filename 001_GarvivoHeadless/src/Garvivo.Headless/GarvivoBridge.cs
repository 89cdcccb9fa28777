/*
 * Singleton bridge between callers and the command server, with every reply returned as JSON. Init
 * builds a CommandServer around the engine and subscribes to the engine's SphereChanged. Each
 * snapshot is wrapped with an event name and the current sphere id, then raised through Event.
 * Call forwards a command to Execute and returns the reply string as an already completed Task.
 * Before Init, or when Execute throws, Call returns an error object with ok set to false, so
 * callers always get JSON back.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Garvivo.Headless
{
    /// <summary>
    /// In-process entry point to the command surface. Commands go in through <see cref="Call"/>;
    /// sphere changes of the engine are pushed back as JSON through <see cref="Event"/>.
    /// </summary>
    public sealed class GarvivoBridge
    {
        public static readonly GarvivoBridge Instance = new GarvivoBridge();

        CommandServer _server;

        public event Action<JsonElement> Event;

        GarvivoBridge()
        {
        }

        public void Init(IAgentEngine engine)
        {
            _server = new CommandServer(engine);
            // The handler reads CurrentSphereId when each change fires, not once at Init time.
            engine.SphereChanged += snapshot =>
            {
                try
                {
                    var ev = JsonSerializer.SerializeToElement(new
                    {
                        @event = "sphere_changed",
                        sphereId = engine.CurrentSphereId,
                        sphere = snapshot
                    });
                    // Having no subscribers is allowed, so a change with no listeners is simply
                    // dropped.
                    Event?.Invoke(ev);
                }
                catch
                {
                    // Best effort.
                }
            };
        }

        public Task<string> Call(string cmd, object args = null)
        {
            // This guard covers any Call made before Init, when no server exists yet.
            if (_server == null)
                return Task.FromResult(JsonSerializer.Serialize(new
                {
                    ok = false,
                    error = new { code = "not_initialised", message = "Garvivo engine not started." }
                }));

            try
            {
                // Execute runs synchronously on the caller's thread, so the returned Task has
                // already completed.
                return Task.FromResult(_server.Execute(cmd, args));
            }
            catch (Exception ex)
            {
                return Task.FromResult(JsonSerializer.Serialize(new
                {
                    ok = false,
                    error = new { code = "bridge_error", message = ex.Message }
                }));
            }
        }
    }
}
