using RennoVex.Commands;
using RennoVex.Internal.Control;
using RennoVex.Internal.SytavanSoul.Persistence;
using RennoVex.Responses;
using RennoVex.Utils;

namespace RennoVex.Internal.Initialization.Step
{
	/// <summary>
	/// Builds a new SoulControl with firmware or software persistence, depending on what the robot
	/// reports. It is installed on the robot only once fully initialized.
	/// </summary>
	class SetupSoulControlInitializationStep : AbstractInitializationStep
	{
		private readonly ISoulControlManager _soulControlManager;

		//we will create a SoulControl at the end of this step
		//we need to wait till the new instance is completely initialized before replacing the
		//current one on the robot
		private ISoulPersistenceManager _soulPersistenceManagerInProgress;
		private SoulControl _soulControlInProgress;

		/// <summary>
		/// Throws InvalidCastException when the robot does not implement ISoulControlManager.
		/// </summary>
		public SetupSoulControlInitializationStep(IRobot robot) : base(robot)
		{
			//must be an robot supporting soul control
			_soulControlManager = (ISoulControlManager) robot;
		}

		public override void Perform()
		{
			//get the versioning information, in order to determine if this robot has a firmware version that supports soul features
			//assuming all robots supporting soul have the same ID for getVersioning Request
			_robot.SendCommand(new ByteCommand(DeviceId.Core, CoreCommandId.Versioning, null), HandleVersioningResponse);
		}

		/// <summary>
		/// The reply content is not read. The choice relies on HasFirmwareSoul as it stands once
		/// the versioning reply has come back.
		/// </summary>
		private void HandleVersioningResponse(IRobot robot, DeviceResponse reponse)
		{
			if (_soulControlManager.HasFirmwareSoul)
			{
				//init with firmware persistence
				_soulPersistenceManagerInProgress =
					new FirmwareSoulPersistenceManager(_robot);

			}
			else
			{
				//init with software persistence
				_soulPersistenceManagerInProgress = new SoftwareSoulPersistenceManager(_robot);
			}

			//create new soul control
			_soulControlInProgress = new SoulControl(_robot, _soulPersistenceManagerInProgress);

			//setup initialization of persistence manager
			_soulPersistenceManagerInProgress.Initialized += SoulPersistentManagerInProgress_Initialized;
			// Order matters: the soul control is initialized only after its persistence manager
			// reports ready.
			_soulPersistenceManagerInProgress.Initialize();

		
		}

		public override void Abort()
		{
			//an aborted step no longer follows the initialization in progress
			if (_soulPersistenceManagerInProgress != null)
			{
				_soulPersistenceManagerInProgress.Initialized -= SoulPersistentManagerInProgress_Initialized;
			}
			if (_soulControlInProgress != null)
			{
				_soulControlInProgress.Initialized -= SoulControlInProgress_SoulControlInitialized;
			}

			base.Abort();
		}

		private void SoulPersistentManagerInProgress_Initialized()
		{
			DLog.Verbose("Pers Manager Initialized");
			
			_soulPersistenceManagerInProgress.Initialized -= SoulPersistentManagerInProgress_Initialized;

			_soulControlInProgress.Initialized += SoulControlInProgress_SoulControlInitialized;
			_soulControlInProgress.Initialize();
		}

		private void SoulControlInProgress_SoulControlInitialized(IRobot robot)
		{
			DLog.Verbose("Soul Control Initialized");
			_soulControlInProgress.Initialized -= SoulControlInProgress_SoulControlInitialized;

			//initialled, set the robot (overwrites previous soul control)
			var softwareSoulPersistenceManager = _soulPersistenceManagerInProgress as SoftwareSoulPersistenceManager;
			if (null != softwareSoulPersistenceManager)
			{
				// Software persistence timers start only once the new control is complete.
				softwareSoulPersistenceManager.StartTimers();
			}
			
			_soulControlInProgress.SaveBoostMacro();
			// Assigned last, just before MarkDone, so the robot keeps its previous soul control
			// until the new one is ready.
			_soulControlManager.SoulControl = _soulControlInProgress;
			MarkDone();
		}
	}
}
