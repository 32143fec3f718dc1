/*
 * Contracts for robot initialization and firmware updates. A strategy runs or aborts
 * initialization, and a listener receives status updates carrying the last command string and a
 * completion call. A batch exposes its steps as an indexed list, and the firmware bridge checks,
 * reports versions and flashes images per robot id, either locally or remotely.
 */
namespace RennoVex.Internal.Initialization
{
    internal interface IRobotInitializationStrategy
    {
        void Initialize();
        void Abort();
    }

    internal interface IRobotInitializationListener
    {
        void InitialzationStatusUpdated(
            IRobot robot,
            string lastCommandDciString
        );

        void InitializationCompleted(IRobot robot);
    }
}

namespace RennoVex.Internal.Initialization.Batch
{
    using Internal.Initialization.Step;

    using System.Collections.Generic;

    internal interface IInitializationStepBatch
    {
        IList<AbstractInitializationStep> Steps { get; }
    }
}

namespace RennoVex.Internal.FirmwareUpdate
{
    public interface IFirmwareUpdateBridge
    {
        string GetUpdateVersion(string robotId);
        void CheckForUpdate(string robotId, bool useRemote);
        void FlashLatestImage(string robotId, bool useRemote);
        void SetAccessCode(string robotId, string accessCode);
        void SetLocalFirmwareVersioningPath(string robotId, string path);
        void SetFirmwareServerRootUrl(string url);
    }
}
