using System;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    internal class LinearMover : LinearMoverBase
    {
        public override void OnSimulationStep(SmartComponent component, double dSimTime, double dPrevSimTime)
        {
            // Movement continues on every step while Execute stays at 1, so it acts as a level
            // rather than a pulse.
            if ((int)(component.IOSignals["Execute"].Value) == 0)
            {
                // Not executing
                return;
            }
            if (!(component.Properties["Object"].Value is IHasTransform))
            {
                return;
            }

            // dSimTime and dPrevSimTime are in milliseconds, while speed is in mm/second - thus, the 0.001s conversion
            double distance = (dSimTime - dPrevSimTime)*0.001*(double)(component.Properties["Speed"].Value);
            // For example, a 20 ms step at Speed 100 gives 0.02 * 100 = 2 mm.
            DoMove(component, distance);
        }
    }
}
