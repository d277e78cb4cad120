/*
 * Keeps an integer Count property driven by three input signals: a change to 1 on Increase adds
 * one, on Decrease subtracts one, and on Reset sets it to zero. A change to 0, or a signal with
 * any other name, leaves Count untouched.
 */
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    internal class Counter : SmartComponentCodeBehind
    {
        public override void OnIOSignalValueChanged(SmartComponent component, IOSignal signal)
        {
            if ((int)signal.Value == 1)
            {
                DynamicProperty countProperty = component.Properties["Count"];

                if (signal.Name == "Increase")
                {
                    countProperty.Value = (int)countProperty.Value + 1;
                }
                else if (signal.Name == "Decrease")
                {
                    countProperty.Value = (int)countProperty.Value - 1;
                }
                else if (signal.Name == "Reset")
                {
                    countProperty.Value = 0;
                }
            }
        }
    }
}
