/*
 * Lists failure categories with fixed numbers; the default value is Http, not Unknown.
 */
namespace Patcher.Swarm;

public enum FailureKind
{
    Http = 0,
    Network = 1,
    Timeout = 2,
    Io = 3,
    Integrity = 4,
    Unknown = 5
}
