/*
 * Supplies the device identifier string as a replaceable platform dependency.
 */
namespace ScnShot.Core.Platform;

public interface IMachineIdProvider
{
    string GetDeviceId();
}
