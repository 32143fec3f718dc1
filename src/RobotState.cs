/*
 * Robot lifecycle states numbered from 1, so default(RobotState), which is zero, matches no named
 * member.
 */
namespace RennoVex
{
    public enum RobotState
    {
        Visible = 1,
        Connecting = 2,
        Connected = 3,
        Online = 4,
        Offline = 5,
        Disconnecting = 6,
        Disconnected = 7,
        FailedConnect = 8
    }
}
