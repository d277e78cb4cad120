/*
 * Keeps the chosen robot's TCP trace and the Enabled signal in step. Choosing a robot copies its
 * trace state onto Enabled. Changing Enabled turns tracing on or off, and setting Clear to 1 wipes
 * the trace. A mechanism that is not a robot is rejected, and the handlers do nothing while no
 * robot is set.
 */
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    internal class TraceTCP : SmartComponentCodeBehind
    {
        public override ValueValidationInfo QueryPropertyValueValid(SmartComponent component, DynamicProperty property, object newValue)
        {
            Mechanism robot = (Mechanism)newValue;
            // Null passes as valid, so the Robot property can be left empty; only a non-robot
            // mechanism is refused.
            if (robot != null && robot.MechanismType != MechanismType.Robot)
            {
                return new ValueValidationInfo(ValueValidationResult.Invalid, "Must be a robot");
            }
            return ValueValidationInfo.Valid;
        }

        public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
        {
            Mechanism robot = (Mechanism)changedProperty.Value;
            if (robot != null)
            {
                // Enabled becomes 1 if the newly chosen robot already traces and 0 otherwise.
                component.IOSignals["Enabled"].Value = robot.TraceTCP ? 1 : 0;
            }
        }

        public override void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal)
        {
            Mechanism robot = (Mechanism)component.Properties["Robot"].Value;
            if (robot != null)
            {
                if (changedSignal.Name == "Enabled")
                {
                    // Any value other than 1, such as 0, turns tracing off.
                    robot.TraceTCP = (int)changedSignal.Value == 1;
                }
                else if (changedSignal.Name == "Clear" && (int)changedSignal.Value == 1)
                {
                    // Only a Clear value of 1 reaches here, so setting Clear back to 0 leaves the
                    // trace as it is.
                    robot.ClearTrace();
                }
            }
        }
    }
}
