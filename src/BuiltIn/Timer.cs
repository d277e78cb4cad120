/*
 * Pulses Output at StartTime and, when Repeat is set and Interval is positive, at every Interval
 * after it, while Active is 1. The clock is kept in milliseconds in the CurrentMs cache entry and
 * mirrored in seconds to the CurrentTime property. QuerySimulationStep asks for a step ending at
 * the next pulse, and OnSimulationStep advances the clock and pulses when that time falls within
 * the step. Reset zeroes the clock.
 */
using System;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class Timer : SmartComponentCodeBehind
	{
		public override SimulationActorState QuerySimulationState(SmartComponent component)
		{
			if ((int)component.IOSignals["Active"].Value != 1)
			{
				return SimulationActorState.NotParticipating;
			}
			return SimulationActorState.NotDone;
		}

		public override void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal)
		{
			if (changedSignal.Name == "Reset" && (int)changedSignal.Value == 1)
			{
				component.Properties["CurrentTime"].Value = 0.0;
				component.StateCache["CurrentMs"] = 0.0;
			}
		}

		protected double GetCurrentTime(SmartComponent component)
		{
			if (!component.StateCache.TryGetValue("CurrentMs", out object value))
			{
				// Before the cache holds a value, the clock comes from the CurrentTime property
				// converted from seconds.
				value = (double)component.Properties["CurrentTime"].Value * 1000.0;
			}
			return (double)value;
		}

		public override void OnSimulationStart(SmartComponent component)
		{
			component.Properties["CurrentTime"].Value = 0.0;
			component.StateCache.Clear();
		}

		public override double QuerySimulationStep(SmartComponent component, double dPrevSimTime)
		{
			if ((int)component.IOSignals["Active"].Value == 0)
			{
				return 0.0;
			}
			double currentTime = GetCurrentTime(component);
			double startTime = (double)component.Properties["StartTime"].Value * 1000.0;
			double interval = (double)component.Properties["Interval"].Value * 1000.0;
			// Rounds the intervals elapsed up to the next whole one; for example, start 1000,
			// interval 500 and clock 1700 give ceil(1.4) = 2, a pulse at 2000 and a step of 300.
			// Without Repeat the next pulse is the start time.
			double intervalCount = ((bool)component.Properties["Repeat"].Value && interval > 0.0) ? Math.Ceiling((currentTime - startTime) / interval) : 0.0;
			double nextPulseTime = startTime + intervalCount * interval;
			// A pulse time that is not ahead of the clock means nothing is pending, so 0 is
			// returned.
			if (nextPulseTime <= currentTime)
			{
				return 0.0;
			}
			return nextPulseTime - currentTime;
		}

		public override void OnSimulationStep(SmartComponent component, double dSimTime, double dPrevSimTime)
		{
			if ((int)component.IOSignals["Active"].Value == 0)
			{
				return;
			}
			double currentTime = GetCurrentTime(component);
			double newTime = currentTime + (dSimTime - dPrevSimTime);
			component.Properties["CurrentTime"].Value = newTime * 0.001;
			component.StateCache["CurrentMs"] = newTime;
			double startTime = (double)component.Properties["StartTime"].Value * 1000.0;
			double interval = (double)component.Properties["Interval"].Value * 1000.0;
			double intervalCount = ((bool)component.Properties["Repeat"].Value && interval > 0.0) ? Math.Ceiling((currentTime - startTime) / interval) : 0.0;
			double nextPulseTime = startTime + intervalCount * interval;
			// A clock well before StartTime gives a negative count, and requiring it to be
			// non-negative stops a repeating timer pulsing before StartTime. The 0.1 tolerance
			// catches a pulse just missed by rounding.
			if (intervalCount >= 0.0 && currentTime < nextPulseTime && nextPulseTime <= newTime + 0.1)
			{
				component.IOSignals["Output"].Pulse();
			}
		}
	}
}
