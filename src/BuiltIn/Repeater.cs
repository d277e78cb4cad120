/*
 * When Execute changes to 1, Output is pulsed Count times in a row within the same call. A Count
 * of zero or less gives no pulse, and a change to 0 does nothing.
 */
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    internal class Repeater : SmartComponentCodeBehind
    {
        public override void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal)
        {
            if (changedSignal.Name == "Execute" && (int)changedSignal.Value == 1)
            {
                IOSignal output = component.IOSignals["Output"];
                int count = (int)component.Properties["Count"].Value;

                for (int i = 0; i < count; i++)
                {
                    output.Pulse();
                }
            }
        }
    }
}
