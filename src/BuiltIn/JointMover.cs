using System.Collections.Generic;
using System.Globalization;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class JointMover : SmartComponentCodeBehind
	{
		public override IEnumerable<IOSignal> QueryInternalConnections(SmartComponent component, IOSignal input)
		{
			switch (input.Name)
			{
			case "Execute":
			case "Cancel":
				return new IOSignal[2]
				{
					component.IOSignals["Executing"],
					component.IOSignals["Paused"]
				};
			case "Pause":
				return new IOSignal[1]
				{
					component.IOSignals["Paused"]
				};
			default:
				return base.QueryInternalConnections(component, input);
			}
		}

		public override SimulationActorState QuerySimulationState(SmartComponent component)
		{
			if (!component.StateCache.ContainsKey("TimeLeft"))
			{
				return SimulationActorState.NotParticipating;
			}
			return SimulationActorState.NotDone;
		}

		public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
		{
			if (changedProperty.Name == "Mechanism")
			{
				int num = 1;
				while (component.Properties.Contains("J" + num))
				{
					component.Properties.Remove("J" + num);
					num++;
				}
				Mechanism mechanism = changedProperty.Value as Mechanism;
				if (mechanism == null)
				{
					return;
				}
				JointType[] jointTypes = mechanism.GetJointTypes();
				mechanism.GetStaticJointLimits(out double[] lower, out double[] upper);
				for (int i = 0; i < jointTypes.Length; i++)
				{
					DynamicProperty dynamicProperty2 = new DynamicProperty("J" + (i + 1), "System.Double");
					if (jointTypes[i] == JointType.Linear)
					{
						dynamicProperty2.Attributes.Add(KnownAttributeKey.Quantity, "Length");
					}
					else if (jointTypes[i] == JointType.Rotational)
					{
						dynamicProperty2.Attributes.Add(KnownAttributeKey.Quantity, "Angle");
					}
					if ((bool)component.Properties["Relative"].Value)
					{
						dynamicProperty2.Attributes.Add(KnownAttributeKey.MinValue, System.Convert.ToString(lower[i] - upper[i], CultureInfo.InvariantCulture));
						dynamicProperty2.Attributes.Add(KnownAttributeKey.MaxValue, System.Convert.ToString(upper[i] - lower[i], CultureInfo.InvariantCulture));
					}
					else
					{
						dynamicProperty2.Attributes.Add(KnownAttributeKey.MinValue, System.Convert.ToString(lower[i], CultureInfo.InvariantCulture));
						dynamicProperty2.Attributes.Add(KnownAttributeKey.MaxValue, System.Convert.ToString(upper[i], CultureInfo.InvariantCulture));
					}
					dynamicProperty2.Attributes.Add(KnownAttributeKey.Slider, "true");
					component.Properties.Add(dynamicProperty2);
				}
			}
			else
			{
				if (!(changedProperty.Name == "Relative"))
				{
					return;
				}
				Mechanism mechanism2 = component.Properties["Mechanism"].Value as Mechanism;
				if (mechanism2 != null)
				{
					mechanism2.GetStaticJointLimits(out double[] lower2, out double[] upper2);
					for (int j = 0; j < lower2.Length; j++)
					{
						string name = "J" + (j + 1);
						DynamicProperty dynamicProperty3 = component.Properties[name];
						if (dynamicProperty3 != null)
						{
							if ((bool)changedProperty.Value)
							{
								dynamicProperty3.Attributes[KnownAttributeKey.MinValue] = System.Convert.ToString(lower2[j] - upper2[j], CultureInfo.InvariantCulture);
								dynamicProperty3.Attributes[KnownAttributeKey.MaxValue] = System.Convert.ToString(upper2[j] - lower2[j], CultureInfo.InvariantCulture);
							}
							else
							{
								dynamicProperty3.Attributes[KnownAttributeKey.MinValue] = System.Convert.ToString(lower2[j], CultureInfo.InvariantCulture);
								dynamicProperty3.Attributes[KnownAttributeKey.MaxValue] = System.Convert.ToString(upper2[j], CultureInfo.InvariantCulture);
							}
						}
					}
				}
			}
		}

		private double[] GetEndPose(SmartComponent component)
		{
			double[] array;
			if (component.StateCache.TryGetValue("EndPose", out object obj))
			{
				array = (double[])obj;
			}
			else
			{
				array = CalcEndPose(component);
				component.StateCache.Add("EndPose", array);
			}
			return array;
		}

		protected virtual double[] CalcEndPose(SmartComponent component)
		{
			List<double> list = new List<double>();
			double[] array = null;
			if ((bool)component.Properties["Relative"].Value)
			{
				Mechanism mechanism = component.Properties["Mechanism"].Value as Mechanism;
				if (mechanism != null)
				{
					array = mechanism.GetJointValues();
				}
			}
			int num = 1;
			DynamicProperty dynamicProperty;
			while ((dynamicProperty = component.Properties["J" + num]) != null)
			{
				double num2 = (double)dynamicProperty.Value;
				if (array != null)
				{
					num2 += array[num - 1];
				}
				list.Add(num2);
				num++;
			}
			return list.ToArray();
		}

		public override void OnIOSignalValueChanged(SmartComponent component, IOSignal signal)
		{
			if ((int)signal.Value == 0)
			{
				return;
			}
			switch (signal.Name)
			{
			case "Execute":
				component.IOSignals["Paused"].Value = 0;
				component.IOSignals["Executing"].Value = 1;
				double num = (double)component.Properties["Duration"].Value * 1000.0;
				if (num == 0.0 || Simulator.State == SimulationState.Stopped || Simulator.State == SimulationState.Ready)
				{
					MoveToEnd(component);
				}
				else if (!component.StateCache.ContainsKey("TimeLeft"))
				{
					component.StateCache["TimeLeft"] = num;
				}
				break;
			case "Cancel":
				component.StateCache.Remove("TimeLeft");
				component.StateCache.Remove("EndPose");
				component.IOSignals["Paused"].Value = 0;
				component.IOSignals["Executing"].Value = 0;
				break;
			case "Pause":
				component.IOSignals["Paused"].Value = 1;
				break;
			case "GetCurrent":
			{
				Mechanism mechanism = component.Properties["Mechanism"].Value as Mechanism;
				if (mechanism == null)
				{
					break;
				}
				double[] jointValues = mechanism.GetJointValues();
				for (int i = 0; i < jointValues.Length; i++)
				{
					string name = "J" + (i + 1);
					DynamicProperty dynamicProperty = component.Properties[name];
					if (dynamicProperty != null)
					{
						dynamicProperty.Value = jointValues[i];
					}
				}
				component.Properties["Relative"].Value = false;
				break;
			}
			}
		}

		private void MoveToEnd(SmartComponent component)
		{
			component.StateCache.Remove("TimeLeft");
			Mechanism mechanism = component.Properties["Mechanism"].Value as Mechanism;
			if (mechanism == null)
			{
				return;
			}
			try
			{
				mechanism.SetJointValues(GetEndPose(component), false);
			}
			finally
			{
				component.StateCache.Remove("EndPose");
			}
			component.IOSignals["Executed"].Pulse();
			component.IOSignals["Executing"].Value = 0;
		}

		public override void OnSimulationStep(SmartComponent component, double dSimTime, double dPrevSimTime)
		{
			if ((int)component.IOSignals["Executing"].Value == 0 || (int)component.IOSignals["Paused"].Value == 1)
			{
				return;
			}
			if (!component.StateCache.TryGetValue("TimeLeft", out object value))
			{
				return;
			}
			if ((double)value <= 0.0)
			{
				MoveToEnd(component);
				return;
			}
			Mechanism mechanism = component.Properties["Mechanism"].Value as Mechanism;
			if (mechanism == null)
			{
				return;
			}
			double[] jointValues = mechanism.GetJointValues();
			double[] endPose = GetEndPose(component);
			bool flag = true;
			for (int i = 0; i < jointValues.Length; i++)
			{
				double num = (endPose[i] - jointValues[i]) / (double)value;
				if (num != 0.0)
				{
					flag = false;
				}
				jointValues[i] += num * (dSimTime - dPrevSimTime);
			}
			if (flag)
			{
				MoveToEnd(component);
				return;
			}
			try
			{
				mechanism.SetJointValues(jointValues, false);
			}
			finally
			{
				component.StateCache["TimeLeft"] = (double)value - (dSimTime - dPrevSimTime);
			}
		}
	}
}
