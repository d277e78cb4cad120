using System;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class MultiTimer : Timer
	{
		public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
		{
			if (!(changedProperty.Name == "Count"))
			{
				return;
			}
			int num = (int)changedProperty.Value;
			int i = 1;
			for (; i <= num; i++)
			{
				DynamicProperty dynamicProperty = component.Properties["Time" + i];
				if (dynamicProperty == null)
				{
					dynamicProperty = new DynamicProperty("Time" + i, "System.Double");
					dynamicProperty.Attributes.Add(KnownAttributeKey.Quantity, "Time");
					dynamicProperty.Attributes.Add(KnownAttributeKey.MinValue, "0");
					component.Properties.Add(dynamicProperty);
				}
			}
			while (true)
			{
				DynamicProperty dynamicProperty2 = component.Properties["Time" + i];
				if (dynamicProperty2 == null)
				{
					break;
				}
				component.Properties.Remove(dynamicProperty2.Name);
				i++;
			}
			int j;
			for (j = 1; j <= num; j++)
			{
				IOSignal iOSignal = component.IOSignals["Output" + j];
				if (iOSignal == null)
				{
					iOSignal = new IOSignal("Output" + j, IOSignalType.DigitalOutput);
					iOSignal.ReadOnly = true;
					iOSignal.AutoReset = true;
					component.IOSignals.Add(iOSignal);
				}
			}
			while (true)
			{
				IOSignal iOSignal2 = component.IOSignals["Output" + j];
				if (iOSignal2 == null)
				{
					break;
				}
				component.IOSignals.Remove(iOSignal2.Name);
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
			double num = double.MaxValue;
			int num2 = (int)component.Properties["Count"].Value;
			for (int i = 1; i <= num2; i++)
			{
				double num3 = (double)component.Properties["Time" + i].Value * 1000.0;
				if (currentTime < num3 && num3 < num)
				{
					num = num3;
				}
			}
			if (!(num < double.MaxValue))
			{
				return 0.0;
			}
			return num - currentTime;
		}

		public override void OnSimulationStep(SmartComponent component, double dSimTime, double dPrevSimTime)
		{
			if ((int)component.IOSignals["Active"].Value == 0)
			{
				return;
			}
			double currentTime = GetCurrentTime(component);
			double num = currentTime + (dSimTime - dPrevSimTime);
			component.Properties["CurrentTime"].Value = num * 0.001;
			component.StateCache["CurrentMs"] = num;
			int num2 = (int)component.Properties["Count"].Value;
			for (int i = 1; i <= num2; i++)
			{
				double num3 = (double)component.Properties["Time" + i].Value * 1000.0;
				if (currentTime < num3 && num3 <= num + 0.1)
				{
					component.IOSignals["Output" + i].Pulse();
				}
			}
		}
	}
}
