/*
 * Reports and toggles the startup setting, and can repair it while it is enabled.
 */
namespace ScnShot.Core.Platform;

public interface IStartupService
{
    bool IsEnabled { get; }
    bool SetEnabled(bool enabled);
    void RepairIfEnabled();
}
