// Stand-in for the Knx.Falcon SDK (served by no registry): the lock state of the manufacturer SDK.
namespace Knx.Falcon.ManufacturerSdk;

internal static class SdkLock
{
    // No unlock ever succeeds in the stand-in; only the test assembly (InternalsVisibleTo) sets this, to start behind the lock.
    internal static bool Unlocked;
}
