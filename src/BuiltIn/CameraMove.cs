using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// A move of the view to a viewpoint over a time of the simulation
	/// </summary>
	internal class CameraMove
	{
		private double _endTime;

		/// <summary>
		/// Starts moving the view of the graphic control to the camera
		/// </summary>
		/// <param name="gc">The graphic control</param>
		/// <param name="cam">The camera to move to</param>
		/// <param name="startTime">The simulation time when the move starts (ms)</param>
		/// <param name="duration">The time of the move (ms)</param>
		public CameraMove( GraphicControl gc, Camera cam, double startTime, double duration )
		{
			// Both times are in milliseconds. For example, a start of 2000 and a duration of 500
			// end the move at 2500.
			_endTime = startTime + duration;
			// The view animation itself is driven by the graphic control; this class only tracks
			// when it ends.
			gc.SyncCamera( cam, true, (float) duration );
		}

		/// <summary>
		/// Called every simulation step
		/// </summary>
		/// <param name="simulationTime">The simulation time (ms)</param>
		/// <returns>True while the move is running</returns>
		public bool Tick( double simulationTime )
		{
			return simulationTime < _endTime;
		}
	}
}
