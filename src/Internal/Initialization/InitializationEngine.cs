/*
 * Runs queued initialization steps strictly one after another, raising a notice after each step
 * and once at the end. Steps are queued with AddStep or AddStepBatch before Run, which fixes the
 * remaining count and starts the first step. Each step's completion event triggers the next
 * PerformNextStep, so the chain advances through callbacks rather than a loop. Abort clears the
 * running flag and aborts the current step.
 */
using System.Collections.Generic;
using RennoVex.Internal.Initialization.Batch;
using RennoVex.Internal.Initialization.Step;
using RennoVex.Utils;

namespace RennoVex.Internal.Initialization
{
	class InitializationEngine
	{

		public delegate void AllInitializationStepsCompletedHandler();
		private AllInitializationStepsCompletedHandler _allInitializationStepsCompletedInvoker;
		public event AllInitializationStepsCompletedHandler AllInitializationStepsCompleted
		{
			add
			{
				_allInitializationStepsCompletedInvoker += value;
			}
			remove
			{
				_allInitializationStepsCompletedInvoker -= value;
			}
		}

		public delegate void InitializationStepCompletedHandler(string lastCompletedCommandDci);
		private InitializationStepCompletedHandler _initializationStepCompletedInvoker;
		public event InitializationStepCompletedHandler InitializationStepCompleted
		{
			add
			{
				_initializationStepCompletedInvoker += value;
			}
			remove
			{
				_initializationStepCompletedInvoker -= value;
			}
		}

		private readonly IList<AbstractInitializationStep> _initializationSteps = new List<AbstractInitializationStep>();
		/// <summary>
		/// Counts the steps not yet completed. The current step's index is derived from it, so it
		/// is the engine's only progress cursor.
		/// </summary>
		private int _remainingTasks;

		private bool _running;

		public void AddStep(AbstractInitializationStep step)
		{
			_initializationSteps.Add(step);
		}

		public void AddStepBatch(IInitializationStepBatch batch)
		{
			var steps = batch.Steps;

			for (int i = 0; i < steps.Count; i++)
			{
				AddStep(steps[i]);
			}
		}

		public void Run()
		{
			_running = true;
			_remainingTasks = _initializationSteps.Count;

			PerformNextStep();
		}

		public void Abort()
		{
			DLog.Verbose("Aborting init engine");
			// Clearing the flag first matters because the step's abort reports completion. That
			// decrements the count and calls PerformNextStep, which then stops instead of starting
			// the next step.
			_running = false;

			var currentStep = GetCurrentInitializationStep();
			if (currentStep != null)
			{
				currentStep.Abort();
			}
		}

		private void PerformNextStep()
		{
			if (!_running)
			{
				DLog.Verbose("Init engine is not running. Stopping step.");
				return;
			}

			var currentStep = GetCurrentInitializationStep();
			if (null == currentStep)
			{
				_allInitializationStepsCompletedInvoker();
				return;
			}
			
			currentStep.InitializationStepComplete += Step_InitializationStepComplete;
			DLog.Verbose("Performing next initialization step: " + currentStep);
			currentStep.Perform();
			
		}

		private void Step_InitializationStepComplete(AbstractInitializationStep step)
		{
			step.InitializationStepComplete -= Step_InitializationStepComplete;
			DLog.Verbose("Initializtion step complete: " + step);
			
			_remainingTasks--;

			if (_initializationStepCompletedInvoker != null)
			{
				_initializationStepCompletedInvoker(step.ToString());
			}
			
			PerformNextStep();
		}

		private AbstractInitializationStep GetCurrentInitializationStep()
		{


			if (0 == _remainingTasks)
			{
				return null;
			}
			
			// With six steps and four completed, remaining is 2, so the index is 6 - 2 = 4, the
			// fifth step.
			int nextStepIndex = _initializationSteps.Count - _remainingTasks;
			
			
			return _initializationSteps[nextStepIndex];
		}
	}
}
