/*
 * Extends Timer with Count separate pulse times. Changing Count keeps Time1..TimeN and
 * Output1..OutputN in step with it, and each output pulses once when the running clock passes its
 * time. The clock lives in Timer's CurrentMs cache entry and CurrentTime property.
 * QuerySimulationStep asks for a step that ends at the nearest future time.
 */
using System;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class MultiTimer : Timer
	{
		public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
		{
			if (changedProperty.Name != "Count")
			{
				return;
			}
			// Missing Time properties up to Count are added and existing ones keep their values;
			// those above Count are removed up to the first gap, so going from Count 5 to 2
			// removes Time3 to Time5.
			int count = (int)changedProperty.Value;
			int i = 1;
			for (; i <= count; i++)
			{
				DynamicProperty timeProperty = component.Properties["Time" + i];
				if (timeProperty == null)
				{
					timeProperty = new DynamicProperty("Time" + i, "System.Double");
					timeProperty.Attributes.Add(KnownAttributeKey.Quantity, "Time");
					timeProperty.Attributes.Add(KnownAttributeKey.MinValue, "0");
					component.Properties.Add(timeProperty);
				}
			}
			while (true)
			{
				DynamicProperty timeProperty = component.Properties["Time" + i];
				if (timeProperty == null)
				{
					break;
				}
				component.Properties.Remove(timeProperty.Name);
				i++;
			}
			int j;
			for (j = 1; j <= count; j++)
			{
				IOSignal outputSignal = component.IOSignals["Output" + j];
				if (outputSignal == null)
				{
					// The same add-and-trim is done for outputs, which are made read-only and
					// auto-reset.
					outputSignal = new IOSignal("Output" + j, IOSignalType.DigitalOutput);
					outputSignal.ReadOnly = true;
					outputSignal.AutoReset = true;
					component.IOSignals.Add(outputSignal);
				}
			}
			while (true)
			{
				IOSignal outputSignal = component.IOSignals["Output" + j];
				if (outputSignal == null)
				{
					break;
				}
				component.IOSignals.Remove(outputSignal.Name);
				j++;
			}
		}

		public override double QuerySimulationStep(SmartComponent component, double dPrevSimTime)
		{
			if ((int)component.IOSignals["Active"].Value == 0)
			{
				return 0.0;
			}
			double currentTime = GetCurrentTime(component);
			double nextTime = double.MaxValue;
			int count = (int)component.Properties["Count"].Value;
			for (int i = 1; i <= count; i++)
			{
				// Times are scaled by 1000 to match the millisecond clock, and only future ones
				// count; for example, a clock at 1500 with times 1, 2 and 3 gives a next time of
				// 2000, so a step of 500 is requested.
				double time = (double)component.Properties["Time" + i].Value * 1000.0;
				if (currentTime < time && time < nextTime)
				{
					nextTime = time;
				}
			}
			// With no future time left, 0 is returned as the step.
			if (nextTime == double.MaxValue)
			{
				return 0.0;
			}
			return nextTime - currentTime;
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
			int count = (int)component.Properties["Count"].Value;
			for (int i = 1; i <= count; i++)
			{
				double time = (double)component.Properties["Time" + i].Value * 1000.0;
				// Fires outputs whose time lies after the old clock and at or before the new clock
				// plus 0.1. The tolerance catches a time just missed by rounding, and the strict
				// lower bound stops the same output firing again next step.
				if (currentTime < time && time <= newTime + 0.1)
				{
					component.IOSignals["Output" + i].Pulse();
				}
			}
		}
	}
}
