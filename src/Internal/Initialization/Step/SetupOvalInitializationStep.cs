/*
 * Initializes the robot's Oval control and then resets its Ovm, completing only after the reset is
 * reported. Perform throws ArgumentException for robots that are not an IOvalControlManager.
 */
using System;
using RennoVex.Language;

namespace RennoVex.Internal.Initialization.Step
{
	class SetupOvalInitializationStep : AbstractInitializationStep
	{
		private IOvalControl _ovalControl;
		private bool _registered;

		public SetupOvalInitializationStep(IRobot robot) : base(robot)
		{
		}

		public override void Perform()
		{
			var manager = _robot as IOvalControlManager;
			if (null == manager)
			{
				throw new ArgumentException("SetupOvalInitializationStep can only be performed on robots that support Oval");
			}

			_ovalControl = manager.OvalControl;
			// Handlers are attached before Initialize so its Initialized notice cannot be missed.
			Register();
			_ovalControl.Initialize();
		}

		public override void Abort()
		{
			Unregister();
			
			base.Abort();
		}

		private void OvalControl_Initialized(IOvalControl control)
		{
			_ovalControl.ResetOvm();
		}

		private void Register()
		{
			_ovalControl.Initialized += OvalControl_Initialized;
			_ovalControl.OvmDidReset += OvalControl_OvmDidReset;
		
			_registered = true;
		}

		private void Unregister()
		{
			// The flag makes this a no-op when Abort runs before Perform or after completion has
			// already detached the handlers.
			if (_registered)
			{
				_ovalControl.OvmDidReset -= OvalControl_OvmDidReset;
				_ovalControl.Initialized -= OvalControl_Initialized;			

				_registered = false;
			}
		}

		private void OvalControl_OvmDidReset(IRobot robot)
		{
			Unregister();

			MarkDone();
		}
	}
}
