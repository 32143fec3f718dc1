/*
 * Queues an Oval setup step after any steps the generic base constructor added for this BB8 robot.
 */
using RennoVex.Internal.Initialization.Step;

namespace RennoVex.Internal.Initialization
{
	class RayRobotInitializationStrategy : GenericRobotInitializationStrategy
	{
		public RayRobotInitializationStrategy(BB8 robot) : base(robot)
		{
			_initEngine.AddStep(new SetupOvalInitializationStep(robot));
		}
	}
}
