// Stand-in for the soul code in a Sytavan S3's firmware. The robot is not here: this keeps the robot's
// soul (the SDK's own Soul class and its rules) and answers the soul commands (device 0x02) the way the
// firmware does, in the reply formats of DESIGN.md, with the async soul, level-up, xp and boost messages.
using System;
using RennoVex.Internal;
using RennoVex.Internal.SytavanSoul;
using RennoVex.Internal.SytavanSoul.SoulRepresentation;
using RennoVex.Utils;
using UnityEngine;

namespace RennoVex.Platform
{
    internal class SimulatedSoulFirmware
    {
        private const byte SytavanDeviceId = 0x02;
        private const byte ResponseOk = 0x00;
        private const byte ResponseError = 0x01;
        private const int PasswordLength = 4;
        private const int SoulReadMessageLength = 1024;

        private const byte SoulReadAsyncId = 0x0D;
        private const byte LevelUpAsyncId = 0x0E;
        private const byte XpUpdateAsyncId = 0x10;
        private const byte BoostUpdateAsyncId = 0x11;

        private readonly System.Random _random = new System.Random();
        private Soul _soul;
        private uint _password;
        private EditorNativeDevice _boostDevice;
        private float _boostDrainSeconds;

        public SimulatedSoulFirmware()
        {
            _soul = Soul.DefaultS2Soul;
        }

        /// <summary>
        /// Handles a device 0x02 command when it is a soul command; false otherwise.
        /// </summary>
        public bool HandleCommand(EditorNativeDevice device, byte commandId, byte[] data)
        {
            switch (commandId)
            {
                case 0x31:
                    Boost(device, data);
                    return true;
                case 0x41:
                    if (CheckPassword(device, commandId, data))
                    {
                        _soul.SetModifiersBytes(WithoutPassword(data));
                        Reply(device, commandId, new byte[0]);
                    }
                    return true;
                case 0x46:
                    Reply(device, commandId, new byte[0]);
                    byte[] message = new byte[SoulReadMessageLength];
                    Array.Copy(_soul.RawSoul, message, SoulFormatIndexConstants.SoulLength);
                    device.SendAsyncMessage(SoulReadAsyncId, message);
                    return true;
                case 0x47:
                    if (CheckPassword(device, commandId, data))
                    {
                        _soul = new Soul(WithoutPassword(data));
                        // a written soul counts one more commit, as SoulControl's copy does when told it was written
                        _soul.AddCommit();
                        Reply(device, commandId, new byte[0]);
                    }
                    return true;
                case 0x48:
                    ReplyOkOrError(device, commandId, _soul.TryRefillBoost(), new byte[0]);
                    return true;
                case 0x49:
                    SoulConsumable.ConsumableType boughtType = (SoulConsumable.ConsumableType)data[0];
                    bool bought = _soul.TryBuyConsumable(boughtType, data[1]);
                    ReplyOkOrError(device, commandId, bought, Concat(
                        BitUtils.UnsignedValueToByteArray(_soul.ConsumableManager.GetConsumable(boughtType).AvailableCount, 2),
                        BitUtils.UnsignedValueToByteArray(_soul.Cores, 4)));
                    return true;
                case 0x4A:
                    SoulConsumable.ConsumableType usedType = (SoulConsumable.ConsumableType)data[0];
                    bool used = _soul.TryUseConsumable(usedType);
                    ReplyOkOrError(device, commandId, used, Concat(
                        new byte[] { data[0] },
                        BitUtils.UnsignedValueToByteArray(_soul.ConsumableManager.GetConsumable(usedType).AvailableCount, 2)));
                    return true;
                case 0x4B:
                    if (CheckPassword(device, commandId, data))
                    {
                        _soul.AddCores(BitUtils.ToUInt32(data, PasswordLength, false));
                        Reply(device, commandId, BitUtils.UnsignedValueToByteArray(_soul.Cores, 4));
                    }
                    return true;
                case 0x4C:
                    if (CheckPassword(device, commandId, data))
                    {
                        AddExperience(device, commandId, data[PasswordLength]);
                    }
                    return true;
                case 0x4D:
                    if (CheckPassword(device, commandId, data))
                    {
                        byte attributeId = data[PasswordLength];
                        bool upgraded = _soul.TryUpgradeAttribute((SoulAttribute.SoulAttributeType)attributeId);
                        ReplyOkOrError(device, commandId, upgraded, Concat(
                            new byte[] { attributeId },
                            BitUtils.UnsignedValueToByteArray(_soul.GetAttribute((SoulAttribute.SoulAttributeType)attributeId).SkillLevel, 2),
                            BitUtils.UnsignedValueToByteArray(_soul.AttributePoints, 2)));
                    }
                    return true;
                case 0x4E:
                    // a new password for every seed asked for
                    _password = (uint)_random.Next();
                    Reply(device, commandId, BitUtils.UnsignedValueToByteArray(_password, 4));
                    return true;
                case 0x70:
                    _soul.FreeRefillBoost();
                    Reply(device, commandId, new byte[0]);
                    return true;
                case 0x71:
                    if (CheckPassword(device, commandId, data))
                    {
                        bool spent = _soul.TrySpendCores(BitUtils.ToUInt32(data, PasswordLength, false));
                        ReplyOkOrError(device, commandId, spent, BitUtils.UnsignedValueToByteArray(_soul.Cores, 4));
                    }
                    return true;
                case 0x72:
                    if (CheckPassword(device, commandId, data))
                    {
                        _soul.SuperSecretFlagsBank1 = BitUtils.ToUInt64(data, PasswordLength, false);
                        _soul.SuperSecretFlagsBank2 = BitUtils.ToUInt64(data, PasswordLength + 8, false);
                        _soul.SuperSecretFlagsBank3 = BitUtils.ToUInt64(data, PasswordLength + 16, false);
                        _soul.SuperSecretFlagsBank4 = BitUtils.ToUInt64(data, PasswordLength + 24, false);
                        Reply(device, commandId, new byte[0]);
                    }
                    return true;
                case 0x73:
                    StopBoost();
                    _soul = Soul.DefaultS2Soul;
                    Reply(device, commandId, new byte[0]);
                    return true;
                default:
                    return false;
            }
        }

        private void AddExperience(EditorNativeDevice device, byte commandId, byte minutes)
        {
            int levelsGained = _soul.AddExperienceMinutes(minutes);
            byte[] xp = new byte[] { (byte)(_soul.CurrentXpPercentage * byte.MaxValue) };
            Reply(device, commandId, xp);
            if (levelsGained > 0)
            {
                device.SendAsyncMessage(LevelUpAsyncId, Concat(
                    BitUtils.UnsignedValueToByteArray(_soul.RobotLevel, 2),
                    BitUtils.UnsignedValueToByteArray(_soul.AttributePoints, 2)));
                device.SendAsyncMessage(XpUpdateAsyncId, xp);
            }
        }

        private void Boost(EditorNativeDevice device, byte[] data)
        {
            // [1] starts draining the meter, [0] stops it
            if (data.Length > 0 && data[0] == 1)
            {
                if (_boostDevice == null)
                {
                    SytavanBridgeBehaviour.Instance.TimerUpdated += HandleTimerUpdated;
                }
                _boostDevice = device;
                _boostDrainSeconds = 0f;
            }
            else
            {
                StopBoost();
            }
            Reply(device, 0x31, new byte[0]);
        }

        private void StopBoost()
        {
            if (_boostDevice == null)
            {
                return;
            }
            SytavanBridgeBehaviour.Instance.TimerUpdated -= HandleTimerUpdated;
            _boostDevice = null;
        }

        private void HandleTimerUpdated()
        {
            _boostDrainSeconds += Time.deltaTime;
            if (_boostDrainSeconds < (float)Soul.BoostDrainInterval.TotalSeconds)
            {
                return;
            }
            _boostDrainSeconds -= (float)Soul.BoostDrainInterval.TotalSeconds;

            if (!_soul.TryDrainBoost())
            {
                StopBoost();
                return;
            }
            _boostDevice.SendAsyncMessage(BoostUpdateAsyncId, new byte[] { (byte)(_soul.BoostRemaining * byte.MaxValue) });
        }

        private bool CheckPassword(EditorNativeDevice device, byte commandId, byte[] data)
        {
            if (data.Length >= PasswordLength && BitUtils.ToUInt32(data, 0, false) == _password)
            {
                return true;
            }
            DLog.Warn("SimulatedSoulFirmware: wrong soul password for 02/{0:X2}", commandId);
            device.SendResponse(SytavanDeviceId, commandId, ResponseError, new byte[0]);
            return false;
        }

        private static byte[] WithoutPassword(byte[] data)
        {
            byte[] payload = new byte[data.Length - PasswordLength];
            Array.Copy(data, PasswordLength, payload, 0, payload.Length);
            return payload;
        }

        private static void Reply(EditorNativeDevice device, byte commandId, byte[] data)
        {
            device.SendResponse(SytavanDeviceId, commandId, ResponseOk, data);
        }

        private static void ReplyOkOrError(EditorNativeDevice device, byte commandId, bool ok, byte[] data)
        {
            device.SendResponse(SytavanDeviceId, commandId, ok ? ResponseOk : ResponseError, data);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            int length = 0;
            foreach (byte[] part in parts)
            {
                length += part.Length;
            }
            byte[] result = new byte[length];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                Array.Copy(part, 0, result, offset, part.Length);
                offset += part.Length;
            }
            return result;
        }
    }
}
