/*
 * String values for power commands: shut down, reboot, fast restart, standby.
 */
namespace MagSharp.Constants;

public static class PowerManagementCommand
{
    public const string ShutDown = "shut-down";

    public const string Reboot = "reboot";

    public const string FastRestart = "fast-restart";

    public const string Standby = "standby";
}
