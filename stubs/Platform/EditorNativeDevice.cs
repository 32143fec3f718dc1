// Stand-in for the phone's native Bluetooth link to one robot. It plays the simulated robot of the same
// identifier (SimulatedRobot): it connects at once, keeps what each command changes, answers as the robot's
// firmware would, and, as native code does, talks to the SDK only through BridgeUpdateFactory and
// BridgeBase.Instance.Dispatch.
using System;
using System.Text;
using RennoVex.Internal;
using RennoVex.Internal.Bridge;
using RennoVex.Internal.Persistence;
using RennoVex.Utils;

namespace RennoVex.Platform
{
    public class EditorNativeDevice : INativeDeviceBridge
    {
        private const byte ResponseOk = 0x00;
        private const byte ResponseMainAppCorrupt = 0x34;

        private readonly string _identifier;
        private readonly SimulatedRobot _robot;
        private bool _connected;

        public EditorNativeDevice(string identifier)
        {
            _identifier = identifier;
            _robot = SimulatedRobot.Get(identifier);
        }

        public void Connect()
        {
            if (_robot == null)
            {
                Notify(NativeNotification.FailedConnect);
                return;
            }
            if (_connected)
            {
                return;
            }

            _connected = true;
            Notify(NativeNotification.Connecting);
            Notify(NativeNotification.Connected);
            Notify(NativeNotification.Online);
        }

        public void Disconnect()
        {
            if (!_connected)
            {
                return;
            }

            _connected = false;
            Notify(NativeNotification.Disconnected);
        }

        public string GetSerialNumber()
        {
            return _robot.Address;
        }

        public void SetMaintainBackgroundConnection(bool value)
        {
        }

        public void SetRemoteSignalStrengthUpdateInterval(byte updateInterval)
        {
            _robot.RemoteSignalStrengthUpdateInterval = updateInterval;
        }

        public void WriteToNativeDevice(BridgeCommandFlags bridgeCommandFlags, byte deviceId, byte commandId, byte[] data)
        {
            if (!_connected)
            {
                DLog.Verbose("{0} is not connected, dropping command {1:X2}/{2:X2}", _identifier, deviceId, commandId);
                return;
            }

            if (data == null)
            {
                data = new byte[0];
            }
            _robot.Commands.Add(new ReceivedCommand(deviceId, commandId, data));

            if (_robot.IsLE)
            {
                Notify(NativeNotification.RadioAck);
            }

            bool requestsResponse = (bridgeCommandFlags & BridgeCommandFlags.RequestsReponse) != 0;

            // without a main app only the bootloader's core commands are served
            if (deviceId == DeviceId.Sytavan && _robot.MainAppVersion == 0)
            {
                if (requestsResponse)
                {
                    SendResponse(deviceId, commandId, ResponseMainAppCorrupt, new byte[0]);
                }
                return;
            }

            if (deviceId == DeviceId.Sytavan && _robot.SoulFirmware != null && _robot.SoulFirmware.HandleCommand(this, commandId, data))
            {
                return;
            }

            byte[] reply = Perform(deviceId, commandId, data);
            if (requestsResponse)
            {
                SendResponse(deviceId, commandId, ResponseOk, reply);
            }

            if (deviceId == DeviceId.Core && commandId == CoreCommandId.GoToSleep)
            {
                Disconnect();
            }
        }

        internal void SendResponse(byte deviceId, byte commandId, byte responseCode, byte[] data)
        {
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateResponseUpdate(_identifier, responseCode, deviceId, commandId, data));
        }

        internal void SendAsyncMessage(byte asyncId, byte[] data)
        {
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateAsyncUpdate(_identifier, DeviceId.Sytavan, asyncId, data));
        }

        /// <summary>
        /// Applies the command to the simulated robot and gives the data of its reply.
        /// </summary>
        private byte[] Perform(byte deviceId, byte commandId, byte[] data)
        {
            if (deviceId == DeviceId.Core)
            {
                switch (commandId)
                {
                    case CoreCommandId.Versioning:
                        // recordVersion, model, hardware, mainAppVersion, mainAppRevision, bootloader, orbBasic, macro, apiMajor, apiMinor
                        return new byte[] { 0x02, (byte)_robot.ModelNumber, 0x01, _robot.MainAppVersion, _robot.MainAppRevision, 0x10, 0x33, 0x04, 0x01, 0x10 };
                    case CoreCommandId.SetBluetoothName:
                        _robot.Name = Encoding.UTF8.GetString(data);
                        break;
                    case CoreCommandId.GetBluetoothInfo:
                        return GetBluetoothInfo();
                }
            }
            else if (deviceId == DeviceId.Sytavan)
            {
                switch (commandId)
                {
                    case SytavanCommandId.SetHeading:
                        _robot.Heading = BitUtils.ToUInt16(data, 0, false);
                        break;
                    case SytavanCommandId.Roll:
                        _robot.Speed = data[0];
                        _robot.Heading = BitUtils.ToUInt16(data, 1, false);
                        break;
                    case SytavanCommandId.RgbLedOutput:
                        _robot.Color = new byte[] { data[0], data[1], data[2] };
                        break;
                    case SytavanCommandId.BackLedOutput:
                        _robot.BackLed = data[0];
                        break;
                    case SytavanCommandId.GetChassisId:
                        return BitUtils.UnsignedValueToByteArray(_robot.ChassisId, 2);
                    case SytavanCommandId.GetSku:
                        return Encoding.ASCII.GetBytes(_robot.Sku);
                    case SytavanCommandId.RunMacro:
                        _robot.MacroId = data[0];
                        break;
                    case SytavanCommandId.InitMacroExecutive:
                    case SytavanCommandId.AbortMacro:
                        _robot.MacroId = 0;
                        break;
                    case SytavanCommandId.GetMacroStatus:
                        return new byte[] { _robot.MacroId, 0x00, 0x00 };
                    case SytavanCommandId.GetOvalStashHash:
                        return GetStashHashes();
                    case SytavanCommandId.WritePersistentPage:
                        // blockId (2), then the page
                        var page = new byte[data.Length - 2];
                        Array.Copy(data, 2, page, 0, page.Length);
                        _robot.PageCrcs[BitUtils.ToUInt16(data, 0, false) - 1] = CrcGenerator.GenerateCrc32(page);
                        break;
                    case SytavanCommandId.GetPersistentPageCrc:
                        return BitUtils.UnsignedValueToByteArray(_robot.PageCrcs[BitUtils.ToUInt16(data, 0, false) - 1], 4);
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// Name (16 bytes ASCII, zero-padded), address (12 ASCII hex), a zero byte, colour code (3 ASCII letters).
        /// </summary>
        private byte[] GetBluetoothInfo()
        {
            var info = new byte[32];
            byte[] name = Encoding.ASCII.GetBytes(_robot.Name);
            Array.Copy(name, 0, info, 0, Math.Min(name.Length, 16));
            Encoding.ASCII.GetBytes(_robot.Address, 0, 12, info, 16);
            Encoding.ASCII.GetBytes(_robot.ColorCode, 0, 3, info, 29);
            return info;
        }

        private byte[] GetStashHashes()
        {
            var hashes = new byte[_robot.StashHashes.Length * 4];
            for (int i = 0; i < _robot.StashHashes.Length; i++)
            {
                BitUtils.WriteUInt32(_robot.StashHashes[i], hashes, i * 4);
            }
            return hashes;
        }

        private void Notify(NativeNotification notification)
        {
            int modelNumber = _robot != null ? _robot.ModelNumber : 0;
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateNotificationUpdate(_identifier, modelNumber, (byte)notification));
        }
    }
}
