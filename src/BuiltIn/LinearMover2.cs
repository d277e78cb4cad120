/*
 * Moves the object in the Object property a set Distance over a set Duration, split across
 * simulation steps. An Execute signal rising to 1 stores the remaining distance and time in the
 * component's StateCache. Each OnSimulationStep then moves a proportional share and shrinks both
 * values. MoveToEnd finishes the move, clears the cache and signals completion. A cached TimeLeft
 * key marks a move in progress, and both QuerySimulationState and the Execute handler rely on it.
 */
using System.Collections.Generic;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    internal class LinearMover2 : LinearMoverBase
    {
        public override IEnumerable<IOSignal> QueryInternalConnections(SmartComponent component, IOSignal input)
        {
            string signalName = input.Name;
            // Only Execute has an output that it changes at once; every other input uses the base
            // class answer.
            if (signalName == "Execute")
            {
                // Signals on output side that may be altered when input is changed
                return new IOSignal[] { component.IOSignals["Executing"] };
            }
            return base.QueryInternalConnections(component, input);
        }

        public override SimulationActorState QuerySimulationState(SmartComponent component)
        {
            // A move counts as running exactly while TimeLeft is cached, and MoveToEnd is what
            // removes it.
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
                // Executing is raised before either branch, so it is already 1 even when the move
                // completes immediately below and MoveToEnd drops it again.
                component.IOSignals["Executing"].Value = 1;
                double millisecondsDuration = (double)(component.Properties["Duration"].Value)*1000;
                double distanceToMove = (double)(component.Properties["Distance"].Value);
                // With a zero duration, or when the simulation is paused or stopped, the whole
                // distance is applied at once.
                if (millisecondsDuration == 0 || Simulator.State == SimulationState.Paused || Simulator.State == SimulationState.Stopped)
                {
                    // Move to end immediately
                    MoveToEnd(component, distanceToMove);
                }
                else
                {
                    // Start execution if not already started
                    if (!component.StateCache.ContainsKey("TimeLeft"))
                    {
                        // Only reached when no move is pending, so a repeated Execute during a
                        // move leaves the remaining distance and time as they are.
                        component.StateCache["DistanceLeft"] = distanceToMove;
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
            if (!component.StateCache.ContainsKey("TimeLeft"))
            {
                // Either idle or done
                return;
            }
            double msecLeft = (double)(component.StateCache["TimeLeft"]);
            double distanceLeft = (double)(component.StateCache["DistanceLeft"]);
            // The step is the remaining distance spread evenly over the remaining time. With
            // Distance 100 and Duration 2 s (2000 ms), a 20 ms step moves 100 / 2000 * 20 = 1.
            // That leaves 99 over 1980 ms, which again gives 1 per 20 ms step.
            if (distanceLeft != 0 && msecLeft > 0)
            {
                // Move a part of the distance
                double stepLength = distanceLeft / msecLeft * (simulationTime - previousTime);
                // Clamping stops a long step from passing the end in either direction; the step
                // then equals distanceLeft, so the subtraction below leaves exactly 0.
                if (stepLength > 0 && stepLength > distanceLeft)
                {
                    stepLength = distanceLeft;
                }
                else if (stepLength < 0 && stepLength < distanceLeft)
                {
                    stepLength = distanceLeft;
                }
                DoMove(component, stepLength);
                distanceLeft -= stepLength;
                msecLeft -= (simulationTime - previousTime);
                component.StateCache["DistanceLeft"] = distanceLeft;
                component.StateCache["TimeLeft"] = msecLeft;
            }
            // The move ends on the exact zero from the clamp, or once time has run out, in which
            // case MoveToEnd applies whatever distance is still left.
            if (distanceLeft == 0 || msecLeft <= 0)
            {
                // Move to end
                MoveToEnd(component, distanceLeft);
            }
        }

        private void MoveToEnd(SmartComponent component, double distanceLeft)
        {
            if (distanceLeft != 0)
            {
                DoMove(component, distanceLeft);
            }
            component.StateCache.Remove("TimeLeft");
            component.StateCache.Remove("DistanceLeft");
            component.IOSignals["Executed"].Pulse();
            component.IOSignals["Executing"].Value = 0;
        }
    }
}
