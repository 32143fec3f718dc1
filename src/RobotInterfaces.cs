/*
 * Public robot contracts and their event delegates. IRobot is the core: identity, state,
 * per-feature control objects, LED colour, command sending with an optional completion handler,
 * and connect, disconnect, sleep and reset. Capability interfaces add driving, LEDs, sleep, soul
 * access and notifier events. ISytavan combines the back LED, robot and soul manager contracts
 * with its own motion methods. A second namespace defines the Oval control contract, with events
 * for initialization, notifications, queue emptying, acks, resets, stash hash changes and program
 * synchronization.
 */
using System;

namespace RennoVex
{
    using Commands;
    using Internal;
    using AsyncMessages;
    using Responses;

    using UnityEngine;

    /// <summary>
    /// Has the same signature as ReceivedResponseHandler, so one method can be converted to either
    /// delegate type.
    /// </summary>
    public delegate void CompletionHandler(IRobot robot, DeviceResponse reponse);

    public delegate void ReceivedResponseHandler(IRobot robot, DeviceResponse response);
    public delegate void ReceivedAsyncMessageHandler(IRobot robot, AsyncMessage message);
    public delegate void RobotChangedStateDelegate(IRobot robot, RobotState previousState, RobotState newState);
    /// <summary>
    /// This delegate and SignalStrengthUpdatedDelegate share a signature but are distinct types, so
    /// an instance of one cannot be added to an event of the other without wrapping it.
    /// </summary>
    public delegate void RobotSignalStrengthUpdatedDelegate(IRobot robot, int signalStrength);
    public delegate void SignalStrengthUpdatedDelegate(IRobot robot, int signalStrength);
    public delegate void RobotReceivedRadioAckDelegate(IRobot robot);
    /// <summary>
    /// Passes both the previous and the current battery state, so a handler sees the transition
    /// without having to track state itself.
    /// </summary>
    public delegate void PowerStateUpdatedDelegate(IRobot robot, Internal.Power.BatteryState previousState, Internal.Power.BatteryState currentState);
    public delegate void RemoteSignalStrengthUpdateDelegate(IRobot robot, int signalStrength);
    public delegate void GyroLimitExceededDelegate(
        IRobot robot,
        GyroLimitExceededMessage.GyroAxisLimitExceededMask axisMask
    );

    public interface IRobot
    {
        event ReceivedResponseHandler ReceivedResponse;

        event ReceivedAsyncMessageHandler ReceivedAsyncMessage;

        string Identifier { get; }

        string BluetoothAddress { get; }

        RobotState State { get; }

        string Name { get; set; }

        Internal.Control.ConfigurationControl ConfigurationControl { get; }

        Internal.Control.SensorControl SensorControl { get; }

        Internal.Control.CollisionControl CollisionControl { get; }

        Internal.Control.DriveControl DriveControl { get; }

        Internal.Control.MacroControl MacroControl { get; }

        Internal.Control.OrbBasicControl OrbBasicControl { get; }

        Color RGBLEDColor { get; set; }

        bool IsConnected { get; }
        bool IsOnline { get; }
        bool IsInitializing { get; }
        bool MainAppCorrupt { get; }

        /// <summary>
        /// The handler defaults to null, so callers may send a command without supplying a
        /// completion callback.
        /// </summary>
        void SendCommand(DeviceCommand command, CompletionHandler handler = null);
        void Connect();
        void Disconnect();
        void Sleep();
        void Reset();

        Internal.Control.FirmwareControl FirmwareControl { get; }
        bool MaintainBackgroundConnection { get; set; }
    }

    public interface IBackLEDHandler
    {
        void SetBackLED(float intensity);
    }

    public interface IColorHandler
    {
        void SetRGBLED(float red, float green, float blue);
    }

    public interface IDriveable
    {
        void Roll(int heading, float speed);
        void Roll(int heading, float speed, byte mode);
        void SetHeading(int heading);
        void Stop();
    }

    /// <summary>
    /// Repeats IRobot's RGBLEDColor and IBackLEDHandler's SetBackLED, so a class implementing
    /// several of these can satisfy all of them with one public member.
    /// </summary>
    public interface ILEDHandler
    {
        Color RGBLEDColor { get; set; }

        void SetBackLED(float intensity);
    }

    public interface ISleepable
    {
        /// <summary>
        /// C# takes default arguments from the static type at the call site, so a call made through
        /// this interface uses SleepType.Normal. IRobot's own Sleep takes no argument at all.
        /// </summary>
        void Sleep(SleepType type = SleepType.Normal);
    }

    public interface ISoulControlManager
    {
        Internal.Control.ISoulControl SoulControl { get; set; }

        bool HasFirmwareSoul { get; }
    }

    /// <summary>
    /// Declares its own Roll, Stop and SetHeading rather than extending IDriveable, so an ISytavan
    /// is not an IDriveable unless its class also implements that interface.
    /// </summary>
    public interface ISytavan : IBackLEDHandler, IRobot, ISoulControlManager
    {
        bool IsS3 { get; }

        bool SoftCalibrateEnable { get; set; }

        int SoftCalibrateOffset { get; set; }

        void SetStabilization(bool stabilization);
        void Roll(int heading, float speed);
        void Stop();
        void Spin(int heading);
        void SetHeading(int heading);
    }

    public interface IRobotSignalStrengthUpdatedNotifier
    {
        event RobotSignalStrengthUpdatedDelegate RobotSignalStrengthUpdated;
    }

    public interface ISignalStrengthNotifier
    {
        event SignalStrengthUpdatedDelegate SignalStrengthUpdated;
    }

    public interface IRobotChangedStateNotifier
    {
        event RobotChangedStateDelegate RobotChangedState;
    }

    public interface IRadioAckNotifier
    {
        event RobotReceivedRadioAckDelegate RobotReceivedRadioAck;
    }

    public interface IPowerStateMonitor
    {
        event PowerStateUpdatedDelegate PowerStateUpdated;

        Internal.Power.BatteryState PowerState { get; }
        Internal.Power.BatteryState PreviousPowerState { get; }
        void EnablePowerStateNotifications();
    }

    public interface IRemoteSignalStrengthNotifier
    {
        event RemoteSignalStrengthUpdateDelegate RemoteSignalStrengthUpdated;
        void SetRemoteSignalStrengthUpdateInterval(int updateInteval);
    }

    public interface IGyroNotifier
    {
        event GyroLimitExceededDelegate GyroLimitExceeded;
    }

    public interface IOvalControlManager
    {
        Language.IOvalControl OvalControl { get; }
    }
}

namespace RennoVex.Language
{
    using System;

    using RennoVex.ByteKeyValueShare.Internal;
    using RennoVex.Internal.Initialization;
    using RennoVex.Internal.Initialization.Batch;
    using RennoVex.Internal.Initialization.Step;

    public interface IMacroCommand
    {
        System.Collections.Generic.List<byte> GetBytes();
    }

    public interface IOvalControl
    {
        event OvalControlInitializedHandler Initialized;

        event OvalNotificationReceivedDelegate OvalNotificationReceived;

        event OvalQueueEmptiedDelegate OvalQueueEmptied;

        event OvalAckReceivedDelegate OvalAckReceived;

        event OvmDidResetDelegate OvmDidReset;

        event OvalStashHashChangedDelegate OvalStashHashChanged;

        event SynchronizeProgramsCompleteDelegate SynchronizeProgramsComplete;

        bool UseApiResponses { get; set; }

        bool EnableCompileReportOutput { get; set; }


        void Initialize();

        void SynchronizePrograms(int stashId, UInt32 stashHash, string[] programs);

        void SendOval(string program);

        void SendOval(string[] programs);

        void ResetOvm();

        void ForceGlobalAllocationOnNextCompile();
    }

    /// <summary>
    /// The Oval delegates pass an IOvalCompatibleRobot, except the initialized handler, which
    /// passes the IOvalControl itself.
    /// </summary>
    public delegate void OvalAckReceivedDelegate(IOvalCompatibleRobot robot);
    public delegate void OvalControlInitializedHandler(IOvalControl control);
    public delegate void OvalNotificationReceivedDelegate(IOvalCompatibleRobot robot, float[] values);
    public delegate void OvalQueueEmptiedDelegate(IOvalCompatibleRobot robot);
    public delegate void OvalStashHashChangedDelegate(IOvalCompatibleRobot robot, int stashId, UInt32 newStashHash);
    public delegate void OvmDidResetDelegate(IOvalCompatibleRobot robot);
    public delegate void SynchronizeProgramsCompleteDelegate(IOvalCompatibleRobot robot);
}
