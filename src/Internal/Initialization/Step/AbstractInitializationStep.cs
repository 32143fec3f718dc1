/*
 * Base for one initialization unit. Subclasses start their work in Perform and call MarkDone when
 * finished, which raises InitializationStepComplete with the step itself.
 */
namespace RennoVex.Internal.Initialization.Step
{
	public abstract class AbstractInitializationStep
	{
		public delegate void InitializationStepCompleteHandler(AbstractInitializationStep step);
		private InitializationStepCompleteHandler _initializationStepCompleteInvoker;
		public event InitializationStepCompleteHandler InitializationStepComplete
		{
			add
			{
				_initializationStepCompleteInvoker += value;
			}
			remove
			{
				_initializationStepCompleteInvoker -= value;
			}
		}

		protected IRobot _robot;

		public abstract void Perform();

		public AbstractInitializationStep(IRobot robot)
		{
			_robot = robot;
		}

		/// <summary>
		/// By default, aborting counts as completion, so listeners advance as if the step had
		/// finished.
		/// </summary>
		public virtual void Abort()
		{
			MarkDone();
		}

		protected void MarkDone()
		{
			_initializationStepCompleteInvoker(this);
		}
	}
}
