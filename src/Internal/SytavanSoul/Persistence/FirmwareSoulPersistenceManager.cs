using System;
using RennoVex.AsyncMessages;
using RennoVex.Commands;
using RennoVex.Responses;
using RennoVex.Utils;

namespace RennoVex.Internal.SytavanSoul.Persistence
{
	/// <summary>
	/// This class is the "firmware" implementation of the soul abstract manager.
	/// It translates the virtual actions of the manager to DCI commands expected
	/// by the firmware implementation.
	/// </summary>
	class FirmwareSoulPersistenceManager : AbstractSoulPersistenceManager
	{
		/// <summary>
		/// This is the robot to use in sending commands.
		/// </summary>
		readonly IRobot _robot;

		/// <summary>
		/// This is the password to use on any command
		/// </summary>
		uint _soulPassword = 0;

		#region DCIs
		
		private static readonly DeviceCommandId SeedDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.GetSeed);
		private static readonly DeviceCommandId ReadSoulBlockDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.GetSsb);
		private static readonly DeviceCommandId WriteSoulBlockDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.SetSsb);
		private static readonly DeviceCommandId SetSoulModifiersDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.SetSsbModifiers);
		private static readonly DeviceCommandId ResetSoulDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.ResetSoulBlock);
		private static readonly DeviceCommandId BuyConsumableDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.BuyConsumable);
		private static readonly DeviceCommandId WriteSuperSecretFlagsBanksDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.SetSsbUnlockFlagsBlock);
		private static readonly DeviceCommandId UseConsumableDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.UseConsumable);
		private static readonly DeviceCommandId AddCoresDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.AddCores);
		private static readonly DeviceCommandId SpendCoresDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.RemoveCores);
		private static readonly DeviceCommandId BoostDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.Boost);
		private static readonly DeviceCommandId RefillBankDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.RefillBank);
		private static readonly DeviceCommandId FreeRefillBankDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.FreeRefillBank);
		private static readonly DeviceCommandId AddExpDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.AddXp);
		private static readonly DeviceCommandId UpgradeAttributeDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.LevelUpAttribute);

		#endregion

		#region Constructor

		/// <summary>
		/// This is the only available constructor for a Firmware Soul Persitence
		/// Manager instance.
		/// </summary>
		/// <param name="robot">
		/// This is the robot to act on.
		/// </param>
		public FirmwareSoulPersistenceManager(IRobot robot)
		{
			// The async message and response types are registered before subscribing to async
			// messages. The casts in the callbacks below rely on these registrations, and an
			// unexpected response type would throw InvalidCastException. Commands whose callbacks
			// only read IsOk, or that have no callback, are not registered.
			_robot = robot;

			//register messages for soul persistence
			AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.SytavanSoulData, typeof(SoulReadMessage));
			AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.XpUpdateNotification, typeof(ExperienceUpdateMessage));
			AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.LevelUpNotification, typeof(LevelUpMessage));
			AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.BoostUpdateNotification, typeof(BoostUpdateMessage));

			//register responses for soul commands
			ResponseFactory.RegisterResponseType(SetSoulModifiersDci.DeviceId, SetSoulModifiersDci.CommandId, typeof(SoulBlockWriteModifiersResponse));
			ResponseFactory.RegisterResponseType(AddExpDci.DeviceId, AddExpDci.CommandId, typeof(AddExperienceResponse));
			ResponseFactory.RegisterResponseType(UpgradeAttributeDci.DeviceId, UpgradeAttributeDci.CommandId, typeof(UpgradeAttributeResponse));
			ResponseFactory.RegisterResponseType(BuyConsumableDci.DeviceId, BuyConsumableDci.CommandId, typeof(BuyConsumableResponse));
			ResponseFactory.RegisterResponseType(UseConsumableDci.DeviceId, UseConsumableDci.CommandId, typeof(UseConsumableResponse));
			ResponseFactory.RegisterResponseType(AddCoresDci.DeviceId, AddCoresDci.CommandId, typeof(GrantCoresResponse));
			ResponseFactory.RegisterResponseType(SpendCoresDci.DeviceId, SpendCoresDci.CommandId, typeof(SpendCoresResponse));
			ResponseFactory.RegisterResponseType(RefillBankDci.DeviceId, RefillBankDci.CommandId, typeof(RefillBankResponse));
			ResponseFactory.RegisterResponseType(FreeRefillBankDci.DeviceId, FreeRefillBankDci.CommandId, typeof(FreeRefillBankResponse));
			ResponseFactory.RegisterResponseType(SeedDci.DeviceId, SeedDci.CommandId, typeof(GetSeedResponse));
			
			// Register for robot info events
			_robot.ReceivedAsyncMessage += Robot_ReceivedAsyncMessage;
		}

		#endregion

		#region Disposal

		/// <summary>
		/// Internal dispose handler that will perform the disposal process
		/// of this instance, if not already disposed.
		/// </summary>
		/// <param name="disposing"> True if we're in the process of disposing</param>
		protected override void DisposeInternal(bool disposing)
		{
			// The soul-read handler is removed as well in case a read is still pending. Removing
			// an absent handler does nothing.
			_robot.ReceivedAsyncMessage -= Robot_ReceivedAsyncMessage;
			_robot.ReceivedAsyncMessage -= Robot_ReceivedAsyncMessage_SoulReadNotification;
		}

		#endregion

		#region AbstractSoulPersistenceManager overrides

		public override void Initialize ()
		{
			// If the seed is refused, _soulPassword keeps its previous value (0 initially), and
			// NotifyInitialized is still called.
			_robot.SendCommand(new ByteCommand(SeedDci), delegate(IRobot robot, DeviceResponse response)
				{
					//store off the password, unless the robot refused to give it
					GetSeedResponse seedResponse = response as GetSeedResponse;
					if (seedResponse != null && seedResponse.IsOk)
					{
						_soulPassword = seedResponse.Password;
					}
					else
					{
						DLog.Error("Could not get the soul password: " + response.Code);
					}
					NotifyInitialized();
				});
		}

		/// <summary>
		/// Subscribed before the command is sent so the notification cannot arrive unheard. The
		/// handler removes itself after the first SoulReadMessage.
		/// </summary>
		public override void ReadSoulFromPersistence ()
		{
			//register this guy for receiving the read soul notification
			_robot.ReceivedAsyncMessage += Robot_ReceivedAsyncMessage_SoulReadNotification;

			//send the command requesting it
			_robot.SendCommand(new ByteCommand(ReadSoulBlockDci));
		}
		private void Robot_ReceivedAsyncMessage_SoulReadNotification(IRobot robot, AsyncMessage message)
		{
			SoulReadMessage readNotification = message as SoulReadMessage;
			// Other messages are ignored and the handler stays subscribed.
			if (readNotification == null)
			{
				return;
			}

			//stop listening for responses
			_robot.ReceivedAsyncMessage -= Robot_ReceivedAsyncMessage_SoulReadNotification;

			//notify the soul that it was read from persistence
			NotifySoulReadFromPersistence(readNotification.RawSoul);
		}

		public override void WriteSoulToPersistence (byte[] rawSoul)
		{
			// get the raw soul with the password in front
			byte[] bytes = GetBytesWithPassword(rawSoul);

			ByteCommand command = new ByteCommand(WriteSoulBlockDci, bytes);
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				//success or not, we'll send notification
				NotifySoulWrittenToPersistence(response.IsOk);
			});
		}

		public override void WriteModifiers (byte[] modifiers)
		{
			// get the raw modifiers with the password in front
			byte[] bytes = GetBytesWithPassword(modifiers);

			ByteCommand command = new ByteCommand(SetSoulModifiersDci, bytes);
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				//success or not, we'll send notification
				NotifySoulModifiersUpdated(response.IsOk);
			});
		}

		public override void WriteSoulReset ()
		{
			_robot.SendCommand(new ByteCommand(ResetSoulDci),
				delegate(IRobot robot, DeviceResponse response)
				{
					NotifySoulReset(response.IsOk);
				});
		}

		/// <summary>
		/// Layout: 4 password bytes, 4 core bytes, then 0x00, 9 bytes in all. Spend uses the same
		/// layout with 0x01.
		/// </summary>
		public override void WriteAddCores (uint cores)
		{
			// cast it as a 4-byte array
			byte[] coresData = BitUtils.UnsignedValueToByteArray(cores, 4);

			// We need to add a different-still suffix to disambiguate from spend cores
			byte[] coresWithPassword = GetBytesWithPassword(coresData);
			byte[] bytes = new byte[coresWithPassword.Length + 1];  // one extra byte for "add vs spend"
			Array.Copy(coresWithPassword, bytes, coresWithPassword.Length);
			bytes[bytes.Length - 1] = 0; // add is 00

			ByteCommand command = new ByteCommand(AddCoresDci, bytes);
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				// On failure no notification is sent, so listeners keep the old core count.
				if (!response.IsOk)
					return;

				// success, send notification with the new # of cores
				GrantCoresResponse coresResponse = (GrantCoresResponse)response;
				NotifySoulCoresUpdated(coresResponse.CoresRemaining);
			});
		}

		public override void WriteSpendCores (uint cores)
		{
			//cast it as a 4-byte array
			byte[] coresData = BitUtils.UnsignedValueToByteArray(cores, 4);

			// We need to add a different-still suffix to disambiguate from add cores
			byte[] coresWithPassword = GetBytesWithPassword(coresData);
			byte[] bytes = new byte[coresWithPassword.Length + 1];  // one extra byte for "add vs spend"
			Array.Copy(coresWithPassword, bytes, coresWithPassword.Length);
			bytes[bytes.Length - 1] = 1; // spend is 01

			ByteCommand command = new ByteCommand(SpendCoresDci, bytes);
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				if (!response.IsOk)
					return;

				// success, send the new number of cores that remain
				SpendCoresResponse coresResponse = (SpendCoresResponse)response;
				NotifySoulCoresUpdated(coresResponse.CoresRemaining);
			});
		}

		public override void WriteUseConsumable (SoulConsumable.ConsumableType consumableId)
		{
			// Unlike most writes, this sends no password prefix, only the consumable id truncated
			// to one byte.
			ByteCommand command = new ByteCommand(UseConsumableDci, new []{(byte) consumableId});
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				// if error, no message
				if (!response.IsOk)
				{
					return;
				}

				// send the notification
				UseConsumableResponse consumableResponse = (UseConsumableResponse) response;
				// The id reported comes from the response, not from the request.
				NotifySoulConsumableUsed((SoulConsumable.ConsumableType) consumableResponse.Id, consumableResponse.QuantityRemaining);
			});
		}

		public override void WriteSuperSecretFlagsBanks (ulong[] flagBanks)
		{
			// Each bank takes 8 bytes; for example, 3 banks give 24 bytes, plus 4 bytes of
			// password for 28 in all. No callback is given, so no notification follows.
			byte[] banks = new byte[flagBanks.Length * 8]; // 8 bytes per 8-byte bank
			for (int i = 0; i < flagBanks.Length; i++)
			{
				BitUtils.WriteUInt64(flagBanks[i], banks, i*8);
			}

			// get the raw data with the password in front
			byte[] bytes = GetBytesWithPassword(banks);

			ByteCommand command = new ByteCommand(WriteSuperSecretFlagsBanksDci, bytes);
			_robot.SendCommand(command);
		}

		public override void WriteBuyConsumable (SoulConsumable.ConsumableType consumableId, byte amount)
		{
			// Two bytes with no password prefix: the id truncated to a byte, then the amount.
			ByteCommand command = new ByteCommand(BuyConsumableDci, new[] {(byte) consumableId, amount});
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				// if error, no message
				if (!response.IsOk)
				{
					return;
				}

				// send the notification
				BuyConsumableResponse consumableResponse = (BuyConsumableResponse) response;
				// Cores are notified as well because buying spends them. The id comes from the
				// request, not the response.
				NotifySoulConsumableBought(consumableId, consumableResponse.Quantity, consumableResponse.CoresRemaining);
				NotifySoulCoresUpdated(consumableResponse.CoresRemaining);
			});
		}

		public override void WriteStartBoost ()
		{
			// The callback ignores IsOk, so BoostStarted is reported even if the robot refused.
			ByteCommand command = new ByteCommand(BoostDci, new byte[]{1});    // 1 = start boost
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				// just send the notification that the boost was started
				// we don't get an OK/FAIL
				NotifySoulBoostStarted();
			});
		}

		public override void WriteStopBoost ()
		{
			// new byte[1] is zero-filled, which is the stop value.
			ByteCommand command = new ByteCommand(BoostDci, new byte[1]); // 0 = stop boost
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				// just send the notification that the boost was stopped
				// we don't get an OK/FAIL
				NotifySoulBoostStopped();
			});
		}

		/// <summary>
		/// Sends a single zero byte as the bank index and reports the bank as full (1.0) only on
		/// success.
		/// </summary>
		public override void WriteRefillBoost ()
		{
			// the refill bank command also takes a parameter to determine which bank
			// to refill, but we only have one bank, so it doesn't really matter
			ByteCommand command = new ByteCommand(RefillBankDci, new byte[1]);
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				// the message will be error if there's not enough cores
				RefillBankResponse refillBankResponse = (RefillBankResponse) response;
				if (!refillBankResponse.IsOk)
				{
					return;
				}

				// notify that the boost was refilled
				NotifySoulBoostUpdated(1.0f);
			});
		}

		/// <summary>
		/// Same payload as WriteRefillBoost, but on a different command id.
		/// </summary>
		public override void WriteFreeRefillBoost ()
		{
			// the refill bank command also takes a parameter to determine which bank
			// to refill, but we only have one bank, so it doesn't really matter
			ByteCommand command = new ByteCommand(FreeRefillBankDci, new byte[1]);
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				// the message will be error if the player's not allowed to
				FreeRefillBankResponse freeRefillBankResponse = (FreeRefillBankResponse)response;
				if (!freeRefillBankResponse.IsOk)
				{
					return;
				}

				// notify that the boost was refilled
				NotifySoulBoostUpdated(1.0f);
			});
		}

		/// <summary>
		/// The cast keeps only the low byte outside a checked context; for example, 300 minutes is
		/// sent as 44 (300 - 256).
		/// </summary>
		public override void WriteAddExperienceMinutes (uint minutes)
		{
			// the firmware takes it as a byte
			byte[] minutesArray = new byte[] {(byte) minutes};

			// get the data with the password
			byte[] bytes = GetBytesWithPassword(minutesArray);

			ByteCommand command = new ByteCommand(AddExpDci, bytes);
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				if (!response.IsOk)
				{
					return;
				}
				AddExperienceResponse addExperienceResponse = (AddExperienceResponse) response;
				NotifySoulExperienceUpdated(addExperienceResponse.CurrentXpPercentage);
			});
		}

		public override void WriteUpgradeAttribute (SoulAttribute.SoulAttributeType type)
		{
			// The attribute type is truncated to one byte before the password is prepended.
			byte[] typeData = new byte[] {(byte) type};

			// get the data with the password
			byte[] bytes = GetBytesWithPassword(typeData);

			ByteCommand command = new ByteCommand(UpgradeAttributeDci, bytes);
			_robot.SendCommand(command, delegate(IRobot robot, DeviceResponse response)
			{
				if (!response.IsOk)
					return;

				UpgradeAttributeResponse upgradeAttributeResponse = (UpgradeAttributeResponse)response;
				NotifySoulAttributeUpdated(upgradeAttributeResponse.AttributeId, upgradeAttributeResponse.AttributeLevel, upgradeAttributeResponse.AttributePoints);
			});
		}

		#endregion
		
		#region Handlers
		/// <summary>
		/// Handles the standing notifications subscribed in the constructor. Each message is tested
		/// against all three types.
		/// </summary>
		void Robot_ReceivedAsyncMessage(IRobot robot, AsyncMessage message)
		{
			// boost update
			BoostUpdateMessage boostUpdate = message as BoostUpdateMessage;
			if (boostUpdate != null)
			{
				NotifySoulBoostUpdated(boostUpdate.BoostRemaining);
			}

			// xp update
			ExperienceUpdateMessage xpUpdate = message as ExperienceUpdateMessage;
			if (xpUpdate != null)
			{
				NotifySoulExperienceUpdated(xpUpdate.CurrentXpPercentage);
			}

			// level up update
			LevelUpMessage levelUpUpdate = message as LevelUpMessage;
			if (levelUpUpdate != null)
			{
				NotifySoulLevelUpdated(levelUpUpdate.CurrentLevel, levelUpUpdate.CurrentAttributePoints);
			}
		}
		#endregion

		#region Helpers

		/// <summary>
		/// Layout: the 4-byte password, then the data unchanged. For example, 1 byte of data
		/// becomes 5 bytes.
		/// </summary>
		byte[] GetBytesWithPassword(byte[] bytes)
		{
			// we send the password first, then the data
			byte[] bytesWithPassword = new byte[bytes.Length + 4];
			// _soulPassword is 0 until Initialize's seed response succeeds, so writes sent before
			// that carry 0.
			BitUtils.WriteUInt32(_soulPassword, bytesWithPassword, 0);
			Array.Copy(bytes, 0, bytesWithPassword, 4, bytes.Length);
			return bytesWithPassword;
		}

		#endregion
	}
}
