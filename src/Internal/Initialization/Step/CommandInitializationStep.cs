/*
 * Sends one command to the robot and completes when a matching reply arrives, passing the reply to
 * an optional handler first.
 */
using System;
using RennoVex.Commands;
using RennoVex.Responses;

namespace RennoVex.Internal.Initialization.Step
{
	class CommandInitializationStep : AbstractInitializationStep
	{
		private readonly byte[] _data;
		private readonly DeviceCommandId _dci;
		private readonly CompletionHandler _handler;
		private readonly Type _responseType;
		private bool _registeredForResponse;

		public CommandInitializationStep(IRobot robot, DeviceCommandId dci, Type responseType, CompletionHandler handler = null, byte[] data = null) : base(robot)
		{
			_dci = dci;
			_responseType = responseType;
			_handler = handler;
			_data = data;
		}

		public override void Perform()
		{
			// The reply type is registered for this device and command pair before the command is
			// sent. Listening also starts before sending, so a reply cannot arrive unobserved.
			ResponseFactory.RegisterResponseType(_dci.DeviceId, _dci.CommandId, _responseType);
			_robot.ReceivedResponse += RobotOnReceivedResponse;
			_registeredForResponse = true;
			_robot.SendCommand(new ByteCommand(_dci, _data), null);
		}


		public override string ToString()
		{
			return _dci.ToString();
		}

		public override void Abort()
		{
			if (_registeredForResponse)
			{
				_robot.ReceivedResponse -= RobotOnReceivedResponse;
			}
			
			base.Abort();
		}
		
		private void RobotOnReceivedResponse(IRobot robot, DeviceResponse response)
		{
			// Replies from other robots, matched by Identifier, are ignored, as are replies of any
			// other exact runtime type. A subclass of the expected type does not match.
			if (false == robot.Identifier.Equals(_robot.Identifier) || response.GetType() != _responseType)
			{
				return;
			}
			
			_robot.ReceivedResponse -= RobotOnReceivedResponse;


			if (null != _handler)
			{
				_handler(robot, response);
			}
			MarkDone();
		}
	}
}
