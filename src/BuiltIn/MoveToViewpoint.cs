using System.Collections.Generic;
using System.Linq;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations.Forms;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Moves the view to a viewpoint
	/// </summary>
	internal class MoveToViewpoint : ActionBase
    {
		/// <summary>
		/// Called every time a simulation step is calculated
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="simulationTime">The new simulation time</param>
		/// <param name="previousTime">The simulation time before the update</param>
		public override void OnSimulationStep( SmartComponent component, double simulationTime, double previousTime )
		{
            // The base step runs first, then any pending camera move is advanced.
            base.OnSimulationStep( component, simulationTime, previousTime );

			object obj;

			if( component.StateCache.TryGetValue( "CurrentMove", out obj ) )
			{
				CameraMove move = (CameraMove) obj;

				// Tick returning false means the move is finished, so it is dropped and Executed
				// is pulsed once.
				if( !move.Tick( simulationTime ) )
				{
					component.StateCache.Remove( "CurrentMove" );
					component.IOSignals["Executed"].Pulse();
				}
			}
		}

		/// <summary>
		/// Called when simulation ends. Should clean up any pending state.
		/// </summary>
		/// <param name="component">The smart component</param>
		public override void OnSimulationStop( SmartComponent component )
		{
			base.OnSimulationStop( component );

			// on stop remove this from the dictionary since we should now have reset to the begining
			component.StateCache.Remove( "CurrentMove" );
		}

		/// <summary>
		/// Executes when called in simulation or by the IOSignals
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <returns>True if executed successfully otherwise false</returns>
		protected override bool Execute( SmartComponent component )
		{
            Camera cam = component.Properties["Viewpoint"].Value as Camera;

			if( cam == null )
				return false;

			GraphicControl gc = GraphicControl.ActiveGraphicControl;

			if( gc == null )
				return false;

			// Time is scaled by 1000 before it is passed to CameraMove, e.g. 1.5 becomes 1500.0.
			double time = ((double)component.Properties["Time"].Value) * 1000.0;

			// if the animation time is zero set the view immediately
			if( time == 0 || (
				Simulator.State != SimulationState.Running &&
				Simulator.State != SimulationState.Paused ) )
			{
				gc.SyncCamera( cam, true, 0f );
				return true;
			}


			component.StateCache["CurrentMove"] = new CameraMove( gc, cam, Simulator.CurrentTime, time );
			// False means not yet done. Completion is reported later from OnSimulationStep.
			return false;
		}
	}

}
