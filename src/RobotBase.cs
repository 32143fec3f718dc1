/*
 * Shared robot core that sits between the app and a platform-specific native bridge. Commands
 * leave through SendCommand, which can queue a one-shot completion handler. Replies come back
 * through ReceiveResponse and ReceiveAsyncMessage, are turned into typed objects by the two
 * factories, and go to that handler and the public events. Native notifications drive State, whose
 * setter can replay a cached connect, abort initialization and report every change to
 * RobotProvider. Going online sends a versioning request, and the reply decides whether the
 * initialization strategy runs or initialization completes at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using RennoVex.AsyncMessages;
using RennoVex.Commands;
using RennoVex.Internal;
using RennoVex.Internal.Bridge;
using RennoVex.Internal.Control;
using RennoVex.Internal.Initialization;
using RennoVex.Responses;
using RennoVex.Utils;
using UnityEngine;

namespace RennoVex
{
    public abstract class RobotBase : ILEDHandler, IRobot, IRobotInitializationListener
    {
        public delegate void InitializationStatusUpdatedDelegate( IRobot robot, string lastCommandDciString );

        /// <summary>
        /// Each event has an explicit backing delegate field, so the class raises it by invoking
        /// that field after a null check.
        /// </summary>
        public event ReceivedResponseHandler ReceivedResponse
        {
            add { _receivedResponseInvoker += value; }
            remove { _receivedResponseInvoker -= value; }
        }

        public event ReceivedAsyncMessageHandler ReceivedAsyncMessage
        {
            add { _receivedAsyncInvoker += value; }
            remove { _receivedAsyncInvoker -= value; }
        }

        public event InitializationStatusUpdatedDelegate InitializationStatusUpdated
        {
            add { _initializationStatusUpdatedInvoker += value; }
            remove { _initializationStatusUpdatedInvoker -= value; }
        }

        /// <summary>
        /// All control properties are rebuilt by CreateNewControls at construction and on each
        /// Reset. A reference taken before a reset points to a disposed control.
        /// </summary>
        public FirmwareControl FirmwareControl { get; private set; }
        public string Identifier { get { return _identifier; } }
        public ConfigurationControl ConfigurationControl { get; private set; }
        public SensorControl SensorControl { get; private set; }
        public CollisionControl CollisionControl { get; private set; }
        public DriveControl DriveControl { get; private set; }
        public MacroControl MacroControl { get; private set; }
        public OrbBasicControl OrbBasicControl { get; private set; }
        public Color RGBLEDColor
        {
            get {
                return _color; 
            }


            // Each channel is scaled from 0–1 to a byte with truncation: r = 0.5 gives 127. A
            // trailing zero byte is appended, and no response is requested. The getter returns the
            // last value set here, not one read from the robot.
            set
            {
                _color = value;
                byte[] data = { (byte)(_color.r * 255f), (byte)(_color.g * 255f), (byte)(_color.b * 255f), 0 };
                var command = new ByteCommand(DeviceId.Sytavan, SytavanCommandId.RgbLedOutput, data) {RequestsResponse = false};
                SendCommand(command);
            }
        }

        public string Name 
        { 
            get {
                return _name; 
            }

            // The name is sent as UTF-8 bytes without requesting a response. The local copy is
            // updated right after sending, with no confirmation from the robot.
            set
            {
                var data = Encoding.UTF8.GetBytes(value);
                var command = new ByteCommand(DeviceId.Core, CoreCommandId.SetBluetoothName, data);
                command.RequestsResponse = false;
                SendCommand(command);
                _name = value;
            }
        }

        public RobotState State 
        {
            get 
            { 
                return _state; 
            }

            // Side effects run in this order: a cached connect is scheduled, initialization is
            // aborted when Connected turns into Disconnecting, and then RobotProvider receives the
            // old and new state.
            internal set
            {
                var oldState = _state; 
                _state = value;

                // Connect caches a request made while Connected or Online. The request is replayed
                // once the robot reaches Connected, Disconnected or Offline, and the flag is
                // cleared so it replays only once.
                if (_cachedConnectRequest) {
                    if (_state == RobotState.Connected || _state == RobotState.Disconnected || _state == RobotState.Offline) {
                        DLog.Warn("Using cached connect request!");
                        _cachedConnectRequest = false;
                        // The timer fires once after 250 ms on a thread-pool thread. If the robot
                        // is still Connected or Online at that point, Connect caches the request
                        // again.
                        _cachedConnectRequestTimer = new Timer( obj => {
                            Connect();
                            _cachedConnectRequestTimer.Dispose();
                        }, 
                            null, 
                            250, // deferring just by a bit to let the robot get ready for the next connection request
                            Timeout.Infinite);
                    }
                }

                // Only this transition aborts the strategy, because Connected is the state that
                // IsInitializing treats as initializing.
                if (_state == RobotState.Disconnecting && oldState == RobotState.Connected) {
                    DLog.Verbose("Disconnecting during initializing. Stopping init engine.");
                    _initializationStrategy.Abort();
                }

                RobotProvider.Instance.HandleInternalRobotStateChange(this, oldState, _state);
            }
        }

        public bool MaintainBackgroundConnection
        {
            get {
                return _maintainBackgroundConnection;
            }

            // The flag goes to the bridge immediately. Subclass Disconnect methods read it to
            // choose between a plain native disconnect and Sleep.
            set {
                _maintainBackgroundConnection = value;
                _nativeDeviceBridge.SetMaintainBackgroundConnection(_maintainBackgroundConnection);
            }
        }

        /// <summary>
        /// Relies on RobotState ordering: every state from Connected up to, but not including,
        /// Disconnecting counts as connected.
        /// </summary>
        public bool IsConnected { get { return State >= RobotState.Connected && State < RobotState.Disconnecting; } }
        public bool IsOnline { get { return State == RobotState.Online; } }
        public bool IsInitializing { get { return State == RobotState.Connected; } }
        public bool MainAppCorrupt { get; private set; }

        /// <summary>
        /// Picks the native bridge for the current platform, starts in Visible, and registers the
        /// sleep and versioning reply types in the shared ResponseFactory, which warns on each
        /// robot after the first. It then builds the controls. Subclasses set
        /// _initializationStrategy only after this returns.
        /// </summary>
        internal RobotBase( string id )
        {
            DLog.Log("Robot({0})", id);
            _identifier = id;
            _nativeDeviceBridge = GetNativeDeviceBridge(_identifier);
            _state = RobotState.Visible;

            ResponseFactory.RegisterResponseType(SleepDci, typeof(SleepResponse));
            ResponseFactory.RegisterResponseType(GetVersioningDci, typeof(GetVersioningResponse));

            CreateNewControls();
        }

        /// <summary>
        /// Requests are ignored while Connecting and only cached while Connected or Online. In
        /// every other state they go straight to the native bridge.
        /// </summary>
        public void Connect()
        {
            if (_state == RobotState.Connecting) {
                DLog.Warn("Robot is already connecting, ignoring request...");
                return;
            } else if (_state == RobotState.Connected || _state == RobotState.Online) {
                DLog.Warn("Caching connect request as the robot is not offline to receive it.");
                _cachedConnectRequest = true;
                return;
            }

            _nativeDeviceBridge.Connect();
        }

        /// <summary>
        /// A handler is stored under the command's device and command pair, and the first matching
        /// reply in ReceiveResponse consumes it. The flags tell the bridge whether to expect a
        /// reply and whether to reset the inactivity timeout.
        /// </summary>
        public void SendCommand( DeviceCommand command, CompletionHandler handler = null )
        {
            byte deviceId = command.DeviceId;
            byte commandId = command.CommandId;

            if (handler != null) {
                // A handler given with a command that requests no response is logged and dropped,
                // and the command is still sent.
                if (!command.RequestsResponse) {
                    DLog.Error("Cannot use a completion handler with this DCI [{0}, {1}], it does not request a response", deviceId, commandId);
                } else {
                    _completionHandlerDatas.Add(new CompetionHandlerData(deviceId, commandId, handler));
                }
            }

            BridgeCommandFlags flags = 0;
            if (command.RequestsResponse) {
                flags |= BridgeCommandFlags.RequestsReponse;
            }

            if (command.ResetsTimeout) {
                flags |= BridgeCommandFlags.ResetInactivityTimeout;
            }

            _nativeDeviceBridge.WriteToNativeDevice(flags, deviceId, commandId, command.Data);
        }

        public void Sleep()
        {
            // GoToSleep goes out with a payload of five zero bytes.
            var command = new ByteCommand(DeviceId.Core, CoreCommandId.GoToSleep, new byte[5]);
            SendCommand(command);
        }

        /// <summary>
        /// Acts only while Online or Disconnecting. It detaches the versioning listener, disposes
        /// each control, builds fresh ones and calls Initialize, which sends a new versioning
        /// request. _isResetting marks this for InitializeFromStrategy.
        /// </summary>
        public virtual void Reset()
        {
            if (ShouldReset()) {
                _isResetting = true;
                ReceivedResponse -= HandleReceivedResponse;

                ConfigurationControl.Dispose();
                SensorControl.Dispose();
                CollisionControl.Dispose();
                DriveControl.Dispose();
                MacroControl.Dispose();
                OrbBasicControl.Dispose();
                FirmwareControl.Dispose();

                CreateNewControls();

                Initialize();
            }
        }

        /// <summary>
        /// IRobotInitializationListener callback that forwards progress text to
        /// InitializationStatusUpdated subscribers.
        /// </summary>
        public void InitialzationStatusUpdated( IRobot robot, string lastCommandDciString )
        {
            if (_initializationStatusUpdatedInvoker != null) {
                _initializationStatusUpdatedInvoker(robot, lastCommandDciString);
            }
        }

        /// <summary>
        /// Enables power-state notifications and then moves to Online, which the State setter
        /// reports to RobotProvider. HandleReceivedResponse also calls this directly when the main
        /// app is flagged corrupt, skipping the strategy.
        /// </summary>
        public void InitializationCompleted( IRobot robot )
        {
            ConfigurationControl.EnablePowerStateNotifications();
            State = RobotState.Online;
        }

        public void SetBackLED( float intensity )
        {
            // Intensity 0–1 maps to one byte with truncation, so 0.25 gives 63.
            var value = (byte) (intensity * 255f);
            var command = new ByteCommand(DeviceId.Sytavan, SytavanCommandId.BackLedOutput, new byte[] { value });
            command.RequestsResponse = false;
            SendCommand(command);
        }

        /// <summary>
        /// Builds the typed response and flags a corrupt main app. It then passes the response to
        /// at most one completion handler, the earliest queued for the same pair, and finally
        /// raises ReceivedResponse for every reply.
        /// </summary>
        internal void ReceiveResponse( byte responseCode, byte deviceId, byte commandId, byte[] data )
        {
            var response = ResponseFactory.MakeResponse(responseCode, deviceId, commandId, data);

            if (response.Code == DeviceResponse.ResponseCode.MainAppCorrupt) {
                MainAppCorrupt = true; 
                DLog.Error("Main App corrupt for this sytavan ");
            }

            int completedHandlerIndex = -1;
            for (int i = 0; i < _completionHandlerDatas.Count; i++) {
                if (_completionHandlerDatas[i].Matches(deviceId, commandId)) {
                    completedHandlerIndex = i;
                    break;
                }
            }

            if (completedHandlerIndex != -1) {
                CompetionHandlerData compHandlerData = _completionHandlerDatas[completedHandlerIndex];
                // The entry is removed before the call, so each handler runs only once, even if it
                // sends the same command again.
                _completionHandlerDatas.RemoveAt(completedHandlerIndex);
                compHandlerData.Handler(this, response);
            }

            if (_receivedResponseInvoker != null) {
                _receivedResponseInvoker(this, response);
            }
        }

        /// <summary>
        /// Async messages never reach completion handlers; only ReceivedAsyncMessage subscribers
        /// see them.
        /// </summary>
        internal void ReceiveAsyncMessage( byte deviceId, byte commandId, byte[] data )
        {
            var message = AsyncMessageFactory.MakeAsyncMessage(deviceId, commandId, data);

            if (_receivedAsyncInvoker != null) {
                _receivedAsyncInvoker(this, message);
            }
        }

        /// <summary>
        /// Online does not set State here. It starts Initialize, and State becomes Online later
        /// through InitializationCompleted. Notifications missing from the table leave State
        /// unchanged.
        /// </summary>
        internal virtual void ReceiveNativeNotification( NativeNotification notification )
        {
            if (notification == NativeNotification.Online) {
                Initialize();
            } else if (NotificationToStateTranslation.ContainsKey(notification)) {
                // Reset runs before the state change because ShouldReset checks the current state.
                // After Disconnected is set, State would be neither Online nor Disconnecting.
                if (notification == NativeNotification.Disconnected) {
                    Reset();
                }

                State = NotificationToStateTranslation[notification];
            }
        }

        internal void Initialize()
        {
            // Removing before adding leaves exactly one subscription, however many times
            // Initialize is called.
            ReceivedResponse -= HandleReceivedResponse;
            ReceivedResponse += HandleReceivedResponse;

            // The reply to this request is what HandleReceivedResponse waits for before running
            // the strategy.
            SendCommand(new ByteCommand(GetVersioningDci));

            // This runs on each Initialize, so later calls overwrite the shared entry and log a
            // warning.
            AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.GoingToSleepNotification, typeof(SleepDidOccurMessage));
        }

        protected void DisconnectNative()
        {
            _nativeDeviceBridge.Disconnect();
        }

        private bool ShouldReset()
        {
            return State == RobotState.Online || State == RobotState.Disconnecting;
        }

        /// <summary>
        /// Reacts only to the versioning reply and unsubscribes itself, so later responses are not
        /// inspected. A main app major version of "0" marks the app corrupt and completes
        /// initialization without the strategy.
        /// </summary>
        private void HandleReceivedResponse( IRobot robot, DeviceResponse response )
        {
            if (response is GetVersioningResponse) {
                ReceivedResponse -= HandleReceivedResponse;
                DLog.Verbose(Identifier + " received versioning response, can now initialize");

                var versioningResp = (GetVersioningResponse)response;
                if (versioningResp.Versioning.MainSytavanApp.Major.Equals("0")) {
                    MainAppCorrupt = true;
                    InitializationCompleted(this);
                } else {
                    DLog.Verbose("Robot is main app valid, initialzing.");
                    MainAppCorrupt = false;
                    InitializeFromStrategy();
                }
            }
        }

        /// <summary>
        /// Both branches call the strategy the same way; the reset branch only clears _isResetting.
        /// </summary>
        private void InitializeFromStrategy( )
        {
            if (_isResetting) {
                _isResetting = false;
                _initializationStrategy.Initialize();
            } else { 
                _initializationStrategy.Initialize();
            }
        }

        /// <summary>
        /// Chooses the bridge class from the Unity runtime platform, checking Android, iOS, Windows
        /// Store/Phone and then the editor. It creates the class by assembly-qualified name with
        /// the identifier as the constructor argument. On any other platform, result stays null and
        /// construction of the robot fails with the exception below.
        /// </summary>
        private INativeDeviceBridge GetNativeDeviceBridge( string identifier )
        {
            INativeDeviceBridge result = null;
            if (Application.platform == RuntimePlatform.Android) {
                result = (INativeDeviceBridge)System.Activator.CreateInstance(Type.GetType("RennoVex.Platform.AndroidNativeDevice, Assembly-CSharp-firstpass"), identifier);
            } else if (Application.platform == RuntimePlatform.IPhonePlayer) {
                result = (INativeDeviceBridge)System.Activator.CreateInstance(Type.GetType("RennoVex.Platform.IOSNativeDevice, Assembly-CSharp-firstpass"), identifier);
            } else if (Application.platform == RuntimePlatform.WSAPlayerARM || Application.platform == RuntimePlatform.WSAPlayerX64 || Application.platform == RuntimePlatform.WSAPlayerX86 || Application.platform == RuntimePlatform.WP8Player) {
                result = (INativeDeviceBridge)System.Activator.CreateInstance(Type.GetType("RennoVex.Platform.WindowsNativeDevice, Assembly-CSharp-firstpass"), identifier);
            } else if (Application.isEditor) {
                result = (INativeDeviceBridge)System.Activator.CreateInstance(Type.GetType("RennoVex.Platform.EditorNativeDevice, Assembly-CSharp-firstpass"), identifier);
            }

            if (result == null) {
                throw new ArgumentNullException("Native bridge was unable to be reached!");
            }

            return result;
        }

        /// <summary>
        /// Each control receives this robot. Reset relies on this to replace the disposed set.
        /// </summary>
        private void CreateNewControls()
        {
            ConfigurationControl = new ConfigurationControl(this);
            SensorControl = new SensorControl(this);
            CollisionControl = new CollisionControl(this);
            DriveControl = new DriveControl(this);
            MacroControl = new MacroControl(this);
            OrbBasicControl = new OrbBasicControl(this);
            FirmwareControl = new FirmwareControl(this);
        }

        protected INativeDeviceBridge _nativeDeviceBridge;
        /// <summary>
        /// Assigned by subclass constructors, and used by State, Reset and InitializeFromStrategy.
        /// </summary>
        internal IRobotInitializationStrategy _initializationStrategy;

        private readonly string _identifier;
        private bool _cachedConnectRequest;
        private Timer _cachedConnectRequestTimer;
        private Color _color;
        private InitializationStatusUpdatedDelegate _initializationStatusUpdatedInvoker;
        private bool _isResetting;
        private bool _maintainBackgroundConnection;
        private string _name;
        private ReceivedResponseHandler _receivedResponseInvoker;
        private RobotState _state;
        private ReceivedAsyncMessageHandler _receivedAsyncInvoker;
        /// <summary>
        /// Pending one-shot handlers in send order. Several can share a pair, and replies consume
        /// them earliest first.
        /// </summary>
        private IList<CompetionHandlerData> _completionHandlerDatas = new List<CompetionHandlerData>();

        private static readonly DeviceCommandId SleepDci = new DeviceCommandId(DeviceId.Core, CoreCommandId.GoToSleep);
        private static readonly DeviceCommandId GetVersioningDci = new DeviceCommandId(DeviceId.Core, CoreCommandId.Versioning);
        /// <summary>
        /// Maps bridge notifications to robot states. Notifications not listed here do not change
        /// State.
        /// </summary>
        private static readonly Dictionary<NativeNotification, RobotState> NotificationToStateTranslation = new Dictionary<NativeNotification, RobotState>
        {
            {NativeNotification.Connecting, RobotState.Connecting},
            {NativeNotification.Connected, RobotState.Connected},
            {NativeNotification.Online, RobotState.Online},
            {NativeNotification.Offline, RobotState.Offline},
            {NativeNotification.Disconnected, RobotState.Disconnected},
            {NativeNotification.FailedConnect, RobotState.FailedConnect}
        };

        private class CompetionHandlerData
        {
            public ushort ResponseDci { get; private set; }
            public CompletionHandler Handler { get; private set; }

            /// <summary>
            /// Uses the same packing as ResponseFactory, with the device id in the high byte:
            /// device 0x00 with command 0x02 gives 0x0002.
            /// </summary>
            public CompetionHandlerData( byte deviceId, byte commandId, CompletionHandler handler )
            {
                ResponseDci = (ushort)((deviceId << 8) + commandId);
                Handler = handler;
            }

            public bool Matches( byte deviceId, byte commandId )
            {
                var dci = (ushort)((deviceId << 8) + commandId);
                return ResponseDci == dci;
            }
        }

        /// <summary>
        /// Each robot kind supplies its own address and its own disconnect behaviour.
        /// </summary>
        public abstract string BluetoothAddress { get; }
        public abstract void Disconnect();
    }
}
