/*
 * Declares two internal values; Suspended is zero, so an unset UprisingLaunchStage reads as
 * Suspended.
 */
namespace ZenveMex.Services;

internal enum UprisingLaunchStage
{
    Suspended,
    PipeClosed
}
