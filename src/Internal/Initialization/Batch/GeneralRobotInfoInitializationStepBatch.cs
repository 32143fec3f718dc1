/*
 * Builds a fixed list of six command steps that read general robot information: Bluetooth info,
 * persistent and temporary option flags, SKU, chassis ID and auto-reconnect state. An engine that
 * takes this batch runs the steps in list order, one at a time. Three steps carry a completion
 * callback that copies a value from the reply onto the robot: name, SKU and chassis ID. The other
 * three only wait for their reply.
 */
using System.Collections.Generic;
using RennoVex.Internal.Initialization.Step;
using RennoVex.Responses;

namespace RennoVex.Internal.Initialization.Batch
{
	class GeneralRobotInfoInitializationStepBatch : IInitializationStepBatch
	{
		private readonly DeviceCommandId _getBluetoothInfoDci = new DeviceCommandId(DeviceId.Core, CoreCommandId.GetBluetoothInfo);
		private readonly DeviceCommandId _getSkuDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.GetSku);
		private readonly DeviceCommandId _readAutoReconnectDci = new DeviceCommandId(DeviceId.Core, CoreCommandId.GetAutoReconnect);
		private readonly DeviceCommandId _readPersisitentOptionFlagsDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.GetPersistentOptionFlags);
		private readonly DeviceCommandId _readTemporaryOptionFlagsDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.GetTemporaryOptionFlags);
		private readonly DeviceCommandId _getChassisIdDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.GetChassisId);
		
		public IList<AbstractInitializationStep> Steps { get; private set; }
		
		public GeneralRobotInfoInitializationStepBatch(IRobot robot)
		{
			Steps = new List<AbstractInitializationStep>();
			
			// Each callback casts the reply without checking. This holds because a command step
			// calls its handler only when the reply's runtime type equals the type passed here.
			Steps.Add(new CommandInitializationStep(robot, _getBluetoothInfoDci, typeof(GetBluetoothInfoResponse),
			                                        GetBluetoothInfoStepCompleted));
			Steps.Add(new CommandInitializationStep(robot, _readPersisitentOptionFlagsDci, typeof(GetPersistentOptionFlagsResponse)));
			Steps.Add(new CommandInitializationStep(robot, _readTemporaryOptionFlagsDci, typeof(GetTemporaryOptionFlagsResponse)));
			Steps.Add(new CommandInitializationStep(robot, _getSkuDci, typeof(GetSkuResponse), GetSkuStepCompleted));
			Steps.Add(new CommandInitializationStep(robot, _getChassisIdDci, typeof(GetChassisIdResponse), GetChassisIdStepCompleted));
			Steps.Add(new CommandInitializationStep(robot, _readAutoReconnectDci, typeof(ReadAutoReconnectResponse)));
		}

		private void GetBluetoothInfoStepCompleted(IRobot robot, DeviceResponse response)
		{
			// The callbacks write to the robot handed to them with the reply. That robot has
			// already been matched by Identifier against the robot the step was built with.
			robot.Name = ((GetBluetoothInfoResponse)response).Name;
		}

		private void GetSkuStepCompleted(IRobot robot, DeviceResponse response)
		{
			robot.ConfigurationControl.Sku = ((GetSkuResponse) response).SkuString;
		}

		private void GetChassisIdStepCompleted(IRobot robot, DeviceResponse response)
		{
			robot.ConfigurationControl.ChassisId = ((GetChassisIdResponse) response).ChassisId;
		}
	}
}
