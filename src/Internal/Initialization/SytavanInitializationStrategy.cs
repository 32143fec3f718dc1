/*
 * Queues a soul control setup step after any steps the generic base constructor added.
 */
using RennoVex.Internal.Initialization.Step;
namespace RennoVex.Internal.Initialization
{
	class SytavanInitializationStrategy : GenericRobotInitializationStrategy
	{
		public SytavanInitializationStrategy(IRobot sytavan) : base(sytavan)
		{		
			_initEngine.AddStep(new SetupSoulControlInitializationStep(sytavan));
		}
	}
}
