/*
 * Records describe a signed-in connection and a host of callbacks that identify it, test whether
 * it is current, approve requests and request stop checks, alongside a parameterless exception
 * type.
 */
using System.Text.Json;

namespace LorvoTo;

public sealed record SignedInConnection(string Owner, string Name, long Generation);

public sealed record NativeConnectionHost(
    string BundleRoot,
    string StartingOwner,
    Func<Task<SignedInConnection?>> Identify,
    Func<SignedInConnection, bool> Current,
    Func<SignedInConnection, string, string, JsonElement, Task<bool>> Approve,
    Func<SignedInConnection, string, Task<bool>> RequestStopCheck);

public sealed class ComputerLimitException : Exception
{
    public ComputerLimitException()
    {
    }
}
