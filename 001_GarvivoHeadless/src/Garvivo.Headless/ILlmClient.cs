using System.Threading.Tasks;

namespace Garvivo.Headless;

/// <summary>A pluggable LLM. Configured by <see cref="IAgentEngine.ConnectAgent"/> — the key lives here,
/// on the user's PC, and is sent only to the provider they chose (never to Garvivo).</summary>
public interface ILlmClient
{
    /// <summary>
    /// Identifies the provider that receives the key and the prompt, so callers can report which
    /// service answered.
    /// </summary>
    string Provider { get; }
    string Model { get; }
    Task<string> CompleteAsync(string systemPrompt, string userMessage);
}

/// <summary>An LLM client that can be handed the agent's OWN <see cref="PromptAssembly"/>
/// (2026-05-25). <see cref="TellAgentAsync"/> builds the prompt as a structured object — instruction +
/// route steps + host context + stage payload + the message — once, and a client that implements this
/// takes those parts directly as the provider's instruction + user message, rather than re-flattening a
/// joined string the provider splits back apart (the duplication the 2026-05-25 fix removed). A plain
/// string-only <see cref="ILlmClient"/> keeps the joined-prompt path unchanged.</summary>
public interface IPromptPartsLlmClient : ILlmClient
{
    /// <summary>
    /// Takes the assembled prompt parts directly rather than a joined string, so the parts never
    /// have to be split back apart.
    /// </summary>
    Task<string> CompleteAsync(PromptAssembly prompt, string userMessage);
}
