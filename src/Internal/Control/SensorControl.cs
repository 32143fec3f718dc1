/*
 * Turns the robot's streamed sensor packets into typed events, and uses the set of subscribed
 * events to decide which sensors the robot is asked to stream. StartDataStreaming builds a mask
 * from whichever event backing fields are non-null, stores it in CurrentMask and sends it along
 * with a sample divisor. Each incoming streaming message is sliced against that same CurrentMask.
 * A handler added after streaming starts is therefore not requested until StartDataStreaming is
 * called again. Gyro-limit messages skip the mask and go straight to their subscribers, and
 * Dispose clears all handlers, unhooks from the robot and zeroes the mask.
 */
using System;
using RennoVex.AsyncMessages;
using RennoVex.Commands;
using RennoVex.Responses;
using RennoVex.Sensor;
using RennoVex.Utils;

namespace RennoVex.Internal.Control
{
	public class SensorControl : AbstractFullyDisposable, IGyroNotifier
	{
		#region Field

		/// <summary>
		/// Quaternion components arrive as 16-bit fixed-point values scaled by this, so a raw 5000
		/// becomes 0.5f.
		/// </summary>
		private const float QuaternionFixedPointDivisor = 10000.0f;

		/// <summary>
		/// Native sample rate that the requested rate is divided into to get the divisor sent to
		/// the robot.
		/// </summary>
		private static readonly int _kRobotNativeHz = 400;
		private readonly IRobot _robot;

		/// <summary>
		/// Event backing fields; a non-null field means at least one subscriber, which is what
		/// GenerateMask checks when choosing sensors.
		/// </summary>
		private AccelerometerUpdatedDelegate _accelerometerUpdatedInvoker;
		private AttitudeUpdatedDelegate _attitudeUpdatedInvoker;
		private GyroLimitExceededDelegate _gyroLimitExceededInvoker;
		private GyrometerUpdatedDelegate _gyrometerUpdatedInvoker;
		private LocationUpdatedDelegate _locationUpdatedInvoker;
		private QuaternionUpdatedDelegate _quaternionUpdatedInvoker;
		private VelocityUpdatedDelegate _velocityUpdatedInvoker;

		#endregion Field

		public SensorControl(IRobot robot)
		{
			_robot = robot;

			// These registrations let the factories build typed response and message objects for
			// these ids, which the handler below tests for by type.
			ResponseFactory.RegisterResponseType(DeviceId.Sytavan, SytavanCommandId.GetTemperature, typeof (GetTemperatureResponse));
			AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.SensorDataStreaming, typeof (SensorUpdateMessage));
			AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.GyroAxisLimitExceeded, typeof (GyroLimitExceededMessage));

			// Dispose removes this subscription again, so a disposed instance stops receiving
			// robot messages.
			_robot.ReceivedAsyncMessage += HandleRobotReceivedAsyncMessage;
		}

		#region Event

		public event GyroLimitExceededDelegate GyroLimitExceeded
		{
			add { _gyroLimitExceededInvoker += value; }
			remove { _gyroLimitExceededInvoker -= value; }
		}

		public event LocationUpdatedDelegate LocationUpdated
		{
			add { _locationUpdatedInvoker += value; }
			remove { _locationUpdatedInvoker -= value; }
		}

		public event VelocityUpdatedDelegate VelocityUpdated
		{
			add { _velocityUpdatedInvoker += value; }
			remove { _velocityUpdatedInvoker -= value; }
		}

		public event AccelerometerUpdatedDelegate AccelerometerUpdated
		{
			add { _accelerometerUpdatedInvoker += value; }
			remove { _accelerometerUpdatedInvoker -= value; }
		}

		public event GyrometerUpdatedDelegate GyrometerUpdated
		{
			add { _gyrometerUpdatedInvoker += value; }
			remove { _gyrometerUpdatedInvoker -= value; }
		}

		public event AttitudeUpdatedDelegate AttitudeUpdated
		{
			add { _attitudeUpdatedInvoker += value; }
			remove { _attitudeUpdatedInvoker -= value; }
		}

		public event QuaternionUpdatedDelegate QuaternionUpdated
		{
			add { _quaternionUpdatedInvoker += value; }
			remove { _quaternionUpdatedInvoker -= value; }
		}

		#endregion Event

		protected override void Dispose(bool disposing)
		{
			_accelerometerUpdatedInvoker = null;
			_attitudeUpdatedInvoker = null;
			_gyrometerUpdatedInvoker = null;
			_gyroLimitExceededInvoker = null;
			_locationUpdatedInvoker = null;
			_quaternionUpdatedInvoker = null;
			_velocityUpdatedInvoker = null;

			_robot.ReceivedAsyncMessage -= HandleRobotReceivedAsyncMessage;

			// Zeroing the mask matches the stopped state that StopDataStreaming also leaves
			// behind.
			CurrentMask = 0;
		}

		/// <summary>
		/// Mask most recently sent to the robot, or zero when streaming is stopped; the message
		/// handler reads it to decide how each packet is laid out.
		/// </summary>
		public ulong CurrentMask { get; private set; }

		public void StartDataStreaming(int hz)
		{
			_robot.SendCommand(CreateDataStreamingMessage(hz), null);
		}

		public void StopDataStreaming()
		{
			_robot.SendCommand(CreateDataStreamingMessage(0), null);
		}

		/// <summary>
		/// Computes the mask and divisor and updates CurrentMask as a side effect; for example, hz
		/// 100 gives div 400/100 = 4, while hz 0 or below clears the mask and uses div 1.
		/// </summary>
		private DeviceCommand CreateDataStreamingMessage(int hz)
		{
			int div;

			if (hz > 0)
			{
				CurrentMask = GenerateMask();
				div = _kRobotNativeHz/hz;
			}
			else
			{
				CurrentMask = 0;
				div = 1;
			}

			var divBytes = BitUtils.UnsignedValueToByteArray((ushort) div, 2);
			// Frame count per packet is always 1.
			var psBytes  = BitUtils.UnsignedValueToByteArray(1, 2);
			var maskBytes = BitUtils.UnsignedValueToByteArray(CurrentMask, 8);
			// The payload puts mask bytes 4 to 7 first, then a zero byte, then mask bytes 0 to 3,
			// after the divisor and frame count.
			return new ByteCommand(DeviceId.Sytavan, SytavanCommandId.SetDataStreaming, new[]
				{
					// Sample Divisor
					divBytes[0], divBytes[1],
					// Sample number of frames
					psBytes[0], psBytes[1],
					maskBytes[4], maskBytes[5], maskBytes[6], maskBytes[7],
					(byte) 0x00,
					maskBytes[0], maskBytes[1], maskBytes[2], maskBytes[3],
				});
		}

		#region Mask

		/// <summary>
		/// Only current subscribers contribute bits; GyroLimitExceeded has no bit because it
		/// arrives as its own message type.
		/// </summary>
		private ulong GenerateMask()
		{
			ulong ret = 0;

			if (_accelerometerUpdatedInvoker != null)
			{
				ret |= (ulong) DataStreaming.Accelerometer;
			}
			if (_attitudeUpdatedInvoker != null)
			{
				ret |= (ulong) DataStreaming.Attitude;
			}
			if (_gyrometerUpdatedInvoker != null)
			{
				ret |= (ulong) DataStreaming.Gyrometer;
			}
			if (_locationUpdatedInvoker != null)
			{
				ret |= (ulong) DataStreaming.Location;
			}
			if (_quaternionUpdatedInvoker != null)
			{
				ret |= (ulong) DataStreaming.Quat;
			}
			if (_velocityUpdatedInvoker != null)
			{
				ret |= (ulong) DataStreaming.Velocity;
			}

			return ret;
		}

		#endregion Mask

		private void HandleRobotReceivedAsyncMessage(IRobot robot, AsyncMessage message)
		{
			if (message is SensorUpdateMessage)
			{
				AccelerometerReading accel = null;
				AttitudeReading attitude = null;
				GyroReading gyro = null;
				LocatorReading locator = null;
				QuaternionReading quat = null;
				LocatorReading velocity = null;

				byte[] data = message.Data;
				// Reading the mask once means the whole packet is sliced against a single value.
				ulong mask = CurrentMask;

				// The check assumes each set mask bit stands for one two-byte value, so a mask
				// with 9 bits set expects 18 bytes; packets of any other length are dropped
				// without notice.
				if (data.Length != CountBits(mask)*2)
				{
					return;
				}

				// Values are read in a fixed order: attitude, accelerometer, gyro, quaternion,
				// location, velocity. The bit positions do not change that order, so reordering
				// these blocks changes which bytes each reading gets.
				int pos = 0;

				if (MaskHasFlag(mask, DataStreaming.Attitude))
				{
					short pitch = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short roll = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short yaw = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					attitude = new AttitudeReading(pitch, roll, yaw);
				}
				if (MaskHasFlag(mask, DataStreaming.Accelerometer))
				{
					short x = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short y = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short z = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					accel = new AccelerometerReading(x, y, z);
				}
				if (MaskHasFlag(mask, DataStreaming.Gyrometer))
				{
					short gx = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short gy = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short gz = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					gyro = new GyroReading(gx, gy, gz);
				}
				if (MaskHasFlag(mask, DataStreaming.Quat))
				{
					short q0 = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short q1 = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short q2 = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short q3 = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					quat = new QuaternionReading(
						q0/QuaternionFixedPointDivisor,
						q1/QuaternionFixedPointDivisor,
						q2/QuaternionFixedPointDivisor,
						q3/QuaternionFixedPointDivisor);
				}
				if (MaskHasFlag(mask, DataStreaming.Location))
				{
					short locX = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short locY = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					locator = new LocatorReading(locX, locY);
				}
				if (MaskHasFlag(mask, DataStreaming.Velocity))
				{
					short velX = BitUtils.ToInt16(data, pos, false);
					pos += 2;
					short velY = BitUtils.ToInt16(data, pos, false);
					// Velocity is the last block, so pos is not advanced afterwards.
					velocity = new LocatorReading(velX, velY);
				}

				// Events fire only after the whole packet has been parsed, and each fires only if
				// its reading was present and it still has a subscriber.
				if (attitude != null && _attitudeUpdatedInvoker != null)
				{
					_attitudeUpdatedInvoker(_robot, attitude);
				}
				if (accel != null && _accelerometerUpdatedInvoker != null)
				{
					_accelerometerUpdatedInvoker(_robot, accel);
				}
				if (gyro != null && _gyrometerUpdatedInvoker != null)
				{
					_gyrometerUpdatedInvoker(_robot, gyro);
				}
				if (quat != null && _quaternionUpdatedInvoker != null)
				{
					_quaternionUpdatedInvoker(_robot, quat);
				}
				if (locator != null && _locationUpdatedInvoker != null)
				{
					_locationUpdatedInvoker(_robot, locator);
				}
				if (velocity != null && _velocityUpdatedInvoker != null)
				{
					_velocityUpdatedInvoker(_robot, velocity);
				}
			}
			else if (message is GyroLimitExceededMessage)
			{
				// Gyro-limit messages are forwarded whatever the current mask or streaming state.
				DLog.Log("ReceiveRobotResponse (drive control): Gyro Exceeded");
				
				if (_gyroLimitExceededInvoker != null)
				{
					_gyroLimitExceededInvoker(_robot, ((GyroLimitExceededMessage) message).GyroAxisLimitExceeded);
				}
			}
		}

		private static bool MaskHasFlag(ulong mask, DataStreaming flag)
		{
			return ((mask & (ulong) flag) != 0);
		}

		/// <summary>
		/// Tests all 64 bits one at a time; for example, 0b1011 gives 3.
		/// </summary>
		private static int CountBits(ulong num)
		{
			int count = 0;
			for (int pos = 0; pos < 64; pos++)
			{
				if (((num >> pos) & 1) > 0)
				{
					count++;
				}
			}
			return count;
		}

		#region Delegate

		public delegate void AccelerometerUpdatedDelegate(IRobot robot, AccelerometerReading reading);

		public delegate void AttitudeUpdatedDelegate(IRobot robot, AttitudeReading reading);

		public delegate void GyrometerUpdatedDelegate(IRobot robot, GyroReading reading);

		public delegate void LocationUpdatedDelegate(IRobot robot, LocatorReading reading);

		public delegate void QuaternionUpdatedDelegate(IRobot robot, QuaternionReading reading);

		/// <summary>
		/// Velocity reuses LocatorReading, so its two values arrive in the same x and y shape as
		/// location.
		/// </summary>
		public delegate void VelocityUpdatedDelegate(IRobot robot, LocatorReading velocityReading);

		#endregion Delegate
	}
}
