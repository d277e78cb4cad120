/*
 * Rotates the object in the Object property by a set Angle over a set Duration, split across
 * simulation steps. An Execute signal rising to 1 stores the remaining angle and time in the
 * component's StateCache. Each OnSimulationStep turns a proportional share and shrinks both
 * values. MoveToEnd applies any remainder, clears the cache, pulses Executed and drops Executing.
 * A cached TimeLeft marks a rotation in progress for QuerySimulationState and the Execute handler.
 */
using System.Collections.Generic;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    internal class Rotator2 : RotatorBase
    {
        public override IEnumerable<IOSignal> QueryInternalConnections(SmartComponent component, IOSignal input)
        {
            string signalName = input.Name;
            // Only Execute changes an output at once, namely Executing; every other input uses the
            // base class answer.
            if (signalName == "Execute")
            {
                // Signals on output side that may be altered when input is changed
                return new IOSignal[] { component.IOSignals["Executing"] };
            }
            return base.QueryInternalConnections(component, input);
        }

        public override SimulationActorState QuerySimulationState(SmartComponent component)
        {
            // The rotation counts as running exactly while TimeLeft is cached.
            if (component.StateCache.ContainsKey("TimeLeft"))
            {
                return SimulationActorState.Executing;
            }
            return SimulationActorState.NotExecuted;
        }

        public override void OnIOSignalValueChanged(SmartComponent component, IOSignal signal)
        {
            if ((int)(signal.Value) == 0)
            {
                // If 0, we don't care
                return;
            }
            string signalName = signal.Name;
            if (signalName == "Execute")
            {
                // Executing goes to 1 before the branch below, even when MoveToEnd resets it
                // straight away.
                component.IOSignals["Executing"].Value = 1;
                // Component duration is in seconds, but simulation is in ms. Hence duration ms = duration s * 1000.
                double millisecondsDuration = (double)(component.Properties["Duration"].Value)*1000;
                double angleToRotate = (double)(component.Properties["Angle"].Value);
                
                // A zero duration, or a paused or stopped simulation, applies the full angle in
                // one go.
                if (millisecondsDuration == 0 || Simulator.State == SimulationState.Paused || Simulator.State == SimulationState.Stopped)
                {
                    // Move to end immediately
                    MoveToEnd(component, angleToRotate);
                }
                else
                {
                    // Start execution if not already started
                    if (!component.StateCache.ContainsKey("TimeLeft"))
                    {
                        // Only reached with no rotation pending, so a further Execute mid-rotation
                        // neither restarts nor extends it.
                        component.StateCache["AngleLeft"] = angleToRotate;
                        component.StateCache["TimeLeft"] = millisecondsDuration;
                    }
                }
            }
        }

        public override void OnSimulationStep(SmartComponent component, double simulationTime, double previousTime)
        {
            if ((int)(component.IOSignals["Executing"].Value) == 0)
            {
                // Not executing
                return;
            }
            object state;
            if (component.StateCache.TryGetValue("TimeLeft", out state) == false)
            {
                // Either idle or done
                return;
            }
            double msecLeft = (double)state;
            double angleLeft = (double)(component.StateCache["AngleLeft"]);
            // The remaining angle is spread over the remaining time. Angle 90 and Duration 3 s
            // (3000 ms) give 90 / 3000 * 30 = 0.9 degrees for a 30 ms step. That leaves 89.1 over
            // 2970 ms, again 0.9 per 30 ms.
            if (angleLeft != 0 && msecLeft > 0)
            {
                // Move a part of the distance
                double stepLength = angleLeft / msecLeft * (simulationTime - previousTime);
                // Clamping to angleLeft stops a long step from overshooting in either direction
                // and makes the subtraction below reach exactly 0.
                if (stepLength > 0 && stepLength > angleLeft)
				{
					stepLength = angleLeft;
				}
				else if (stepLength < 0 && stepLength < angleLeft)
	            {
		            stepLength = angleLeft;
	            }
                DoRotate(component, stepLength);
                angleLeft -= stepLength;
                msecLeft -= (simulationTime - previousTime);
                component.StateCache["AngleLeft"] = angleLeft;
                component.StateCache["TimeLeft"] = msecLeft;
            }
            // The rotation finishes on that exact zero or when time has run out; any leftover
            // angle is then applied by MoveToEnd.
            if (angleLeft == 0 || msecLeft <= 0)
            {
                // Move to end
                MoveToEnd(component, angleLeft);
            }
        }

        private void MoveToEnd(SmartComponent component, double angleLeft)
        {
            if (angleLeft != 0)
            {
                DoRotate(component, angleLeft);
            }
            component.StateCache.Remove("TimeLeft");
            component.StateCache.Remove("AngleLeft");
            component.IOSignals["Executed"].Pulse();
            component.IOSignals["Executing"].Value = 0;
        }
    }
}
