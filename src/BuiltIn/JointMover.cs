/*
 * Moves a mechanism's joints to a target pose, either at once or in a straight line over a set
 * duration during simulation. When Mechanism changes, properties J1..Jn are rebuilt from the
 * mechanism's joint types and static limits. Relative switches their limits to difference ranges
 * and makes the target an offset from the current joint values. Execute stores TimeLeft in
 * StateCache, and each simulation step moves every joint a fraction of its remaining gap. When
 * time runs out or the joints arrive, MoveToEnd sets the final pose, pulses Executed and clears
 * Executing. The target comes from the overridable CalcEndPose and is cached as EndPose until the
 * move ends or is cancelled.
 */
using System.Collections.Generic;
using System.Globalization;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class JointMover : SmartComponentCodeBehind
	{
		/// <summary>
		/// Execute and Cancel write both Executing and Paused, while Pause writes only Paused;
		/// every other input falls back to the base answer.
		/// </summary>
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
			// A TimeLeft entry exists only while a timed move is pending, so without one the
			// component stays out of stepping.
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
				// Removes J1, J2, ... and stops at the first missing number, clearing the previous
				// mechanism's joint properties before new ones are made.
				int joint = 1;
				while (component.Properties.Contains("J" + joint))
				{
					component.Properties.Remove("J" + joint);
					joint++;
				}
				Mechanism mechanism = changedProperty.Value as Mechanism;
				// With no mechanism the component is left with no joint properties at all.
				if (mechanism == null)
				{
					return;
				}
				JointType[] jointTypes = mechanism.GetJointTypes();
				mechanism.GetStaticJointLimits(out double[] lower, out double[] upper);
				for (int i = 0; i < jointTypes.Length; i++)
				{
					DynamicProperty jointProperty = new DynamicProperty("J" + (i + 1), "System.Double");
					if (jointTypes[i] == JointType.Linear)
					{
						jointProperty.Attributes.Add(KnownAttributeKey.Quantity, "Length");
					}
					else if (jointTypes[i] == JointType.Rotational)
					{
						jointProperty.Attributes.Add(KnownAttributeKey.Quantity, "Angle");
					}
					// In relative mode the range is the full span of possible offsets; for
					// example, limits -170 and 170 give -340 to 340.
					if ((bool)component.Properties["Relative"].Value)
					{
						// InvariantCulture keeps a point as the decimal separator whatever the
						// machine's locale.
						jointProperty.Attributes.Add(KnownAttributeKey.MinValue, System.Convert.ToString(lower[i] - upper[i], CultureInfo.InvariantCulture));
						jointProperty.Attributes.Add(KnownAttributeKey.MaxValue, System.Convert.ToString(upper[i] - lower[i], CultureInfo.InvariantCulture));
					}
					else
					{
						jointProperty.Attributes.Add(KnownAttributeKey.MinValue, System.Convert.ToString(lower[i], CultureInfo.InvariantCulture));
						jointProperty.Attributes.Add(KnownAttributeKey.MaxValue, System.Convert.ToString(upper[i], CultureInfo.InvariantCulture));
					}
					jointProperty.Attributes.Add(KnownAttributeKey.Slider, "true");
					component.Properties.Add(jointProperty);
				}
			}
			else
			{
				// Any property other than Mechanism and Relative is ignored.
				if (changedProperty.Name != "Relative")
				{
					return;
				}
				Mechanism mechanism = component.Properties["Mechanism"].Value as Mechanism;
				if (mechanism != null)
				{
					mechanism.GetStaticJointLimits(out double[] lower, out double[] upper);
					// Only joint properties that already exist are updated, and the new mode is
					// read from the changed value itself.
					for (int j = 0; j < lower.Length; j++)
					{
						string name = "J" + (j + 1);
						DynamicProperty jointProperty = component.Properties[name];
						if (jointProperty != null)
						{
							if ((bool)changedProperty.Value)
							{
								jointProperty.Attributes[KnownAttributeKey.MinValue] = System.Convert.ToString(lower[j] - upper[j], CultureInfo.InvariantCulture);
								jointProperty.Attributes[KnownAttributeKey.MaxValue] = System.Convert.ToString(upper[j] - lower[j], CultureInfo.InvariantCulture);
							}
							else
							{
								jointProperty.Attributes[KnownAttributeKey.MinValue] = System.Convert.ToString(lower[j], CultureInfo.InvariantCulture);
								jointProperty.Attributes[KnownAttributeKey.MaxValue] = System.Convert.ToString(upper[j], CultureInfo.InvariantCulture);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Computes the target once and caches it, so a relative target stays fixed even though the
		/// joint values it was based on change during the move.
		/// </summary>
		private double[] GetEndPose(SmartComponent component)
		{
			double[] endPose;
			if (component.StateCache.TryGetValue("EndPose", out object obj))
			{
				endPose = (double[])obj;
			}
			else
			{
				endPose = CalcEndPose(component);
				component.StateCache.Add("EndPose", endPose);
			}
			return endPose;
		}

		protected virtual double[] CalcEndPose(SmartComponent component)
		{
			List<double> endPose = new List<double>();
			double[] currentValues = null;
			// In relative mode each Jn is added to the current value of joint n; for example,
			// current 30 and J1 = 15 give a target of 45.
			if ((bool)component.Properties["Relative"].Value)
			{
				Mechanism mechanism = component.Properties["Mechanism"].Value as Mechanism;
				if (mechanism != null)
				{
					currentValues = mechanism.GetJointValues();
				}
			}
			int joint = 1;
			DynamicProperty jointProperty;
			// The pose length follows the J properties present, reading J1, J2, ... up to the
			// first missing one.
			while ((jointProperty = component.Properties["J" + joint]) != null)
			{
				double jointValue = (double)jointProperty.Value;
				if (currentValues != null)
				{
					jointValue += currentValues[joint - 1];
				}
				endPose.Add(jointValue);
				joint++;
			}
			return endPose.ToArray();
		}

		public override void OnIOSignalValueChanged(SmartComponent component, IOSignal signal)
		{
			// Only non-zero values act; a signal returning to 0 does nothing.
			if ((int)signal.Value == 0)
			{
				return;
			}
			switch (signal.Name)
			{
			case "Execute":
				component.IOSignals["Paused"].Value = 0;
				component.IOSignals["Executing"].Value = 1;
				// The factor of 1000 puts Duration on the same scale as the simulation time
				// differences subtracted from TimeLeft.
				double duration = (double)component.Properties["Duration"].Value * 1000.0;
				// A zero duration, or a simulator that is not running, sets the final pose at once
				// instead of stepping towards it.
				if (duration == 0.0 || Simulator.State == SimulationState.Stopped || Simulator.State == SimulationState.Ready)
				{
					MoveToEnd(component);
				}
				else if (!component.StateCache.ContainsKey("TimeLeft"))
				{
					component.StateCache["TimeLeft"] = duration;
				}
				break;
			case "Cancel":
				// Dropping both cache entries makes the next Execute compute a fresh target and
				// duration.
				component.StateCache.Remove("TimeLeft");
				component.StateCache.Remove("EndPose");
				component.IOSignals["Paused"].Value = 0;
				component.IOSignals["Executing"].Value = 0;
				break;
			case "Pause":
				component.IOSignals["Paused"].Value = 1;
				break;
			// Copies the mechanism's current joint values into J1..Jn and then switches to
			// absolute mode, so those values are read as positions rather than offsets.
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
			// Removing TimeLeft first takes the component out of stepping; EndPose is removed in
			// finally so even a failed set leaves no stale target.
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
			// While paused, TimeLeft is not reduced, so the remaining duration is kept for
			// resuming.
			if ((int)component.IOSignals["Executing"].Value == 0 || (int)component.IOSignals["Paused"].Value == 1)
			{
				return;
			}
			if (!component.StateCache.TryGetValue("TimeLeft", out object timeLeft))
			{
				return;
			}
			// Once time is used up, the final pose is set exactly rather than by one more partial
			// step.
			if ((double)timeLeft <= 0.0)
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
			bool atEndPose = true;
			for (int i = 0; i < jointValues.Length; i++)
			{
				// Speed is the remaining gap over the remaining time, which gives linear motion;
				// for example, joint 0 to 90 with TimeLeft 1000 and a 100 step moves to 9, then
				// the gap of 81 over 900 again gives 9.
				double speed = (endPose[i] - jointValues[i]) / (double)timeLeft;
				if (speed != 0.0)
				{
					atEndPose = false;
				}
				jointValues[i] += speed * (dSimTime - dPrevSimTime);
			}
			// If every gap is already zero the move finishes early.
			if (atEndPose)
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
				// In finally, so time still counts down if SetJointValues throws; a negative
				// result is caught by the check on the next step.
				component.StateCache["TimeLeft"] = (double)timeLeft - (dSimTime - dPrevSimTime);
			}
		}
	}
}
