using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    internal class Rotator : RotatorBase
    {
        public override void OnSimulationStep(SmartComponent component, double dSimTime, double dPrevSimTime)
        {
            if ((int)(component.IOSignals["Execute"].Value) == 0)
            {
                // Not executing
                return;
            }

            // dSimTime and dPrevSimTime are in milliseconds, while speed is in degrees/second - thus, the 0.001s conversion
            double angle = (dSimTime - dPrevSimTime)*0.001*(double)(component.Properties["Speed"].Value);

            // Rotation continues while Execute stays at 1. For example, a 20 ms step at Speed 90
            // gives 0.02 * 90 = 1.8 degrees.
            DoRotate(component, angle);
        }
    }
}
