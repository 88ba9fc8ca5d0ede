/*
 * Declares four values; Checking is first, so it is numbered zero and is the enum's default.
 */
namespace ZenveMex.Services;

public enum AgentAccessState
{
    Checking,
    Eligible,
    Unavailable,
    Error
}
