/*
 * Two-level priority for AddMessage; Low is the default value.
 */
namespace Garvivo.Processing;


public enum Priority {
    Low,
    High
}
