using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Stops the simulation
	/// </summary>
	internal class StopSimulation : ActionBase
	{
		/// <summary>
		/// Executes when called in simulation or by the IOSignals
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <returns>True if executed successfully otherwise false</returns>
		protected override bool Execute( SmartComponent component )
		{
			// A stop is requested only while running or paused, and it is not awaited. The action
			// reports success either way.
			if( Simulator.State == SimulationState.Running || Simulator.State == SimulationState.Paused )
			{
				Simulator.StopAsync();
			}

			return true;
		}
	}

}
