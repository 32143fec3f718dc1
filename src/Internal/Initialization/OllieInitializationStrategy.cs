/*
 * Queues an Oval setup step after any steps the generic base constructor added for this Ollie.
 */
using RennoVex.Internal.Initialization.Step;

namespace RennoVex.Internal.Initialization
{
	class OllieInitializationStrategy : GenericRobotInitializationStrategy
	{
		public OllieInitializationStrategy(Ollie ollie) : base(ollie)
		{
			_initEngine.AddStep(new SetupOvalInitializationStep(ollie));
		}
	}
}
