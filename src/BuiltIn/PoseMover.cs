/*
 * A JointMover whose target is one of the mechanism's stored poses rather than the J properties.
 * Pose is an index into a list built in the same order in two places. That order is the sync
 * position if present, then the home position if present, then the user-defined positions.
 * QueryPropertyAttributeValue offers those indices and names as choices, and CalcEndPose turns the
 * chosen index back into joint values. Timed motion, pausing and cancelling are inherited.
 */
using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class PoseMover : JointMover
	{
		public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
		{
			// Replaces the base handler, so no J properties are built. A Mechanism change raises a
			// change on Pose so its choices are queried again.
			if (changedProperty.Name == "Mechanism")
			{
				component.RaisePropertyChanged(component.Properties["Pose"]);
			}
		}

		public override string QueryPropertyAttributeValue(SmartComponent component, DynamicProperty property, string attribute)
		{
			if (property.Name == "Pose")
			{
				Mechanism mechanism = component.Properties["Mechanism"].Value as Mechanism;
				List<string> values = new List<string>();
				List<string> displayValues = new List<string>();
				if (mechanism != null)
				{
					int index = 0;
					// The order here must match CalcEndPose, or an index would pick a different
					// pose.
					if (mechanism.GetSyncPosition().Length > 0)
					{
						values.Add(index++.ToString());
						displayValues.Add("SyncPose");
					}
					if (mechanism.GetHomePosition().Length > 0)
					{
						values.Add(index++.ToString());
						displayValues.Add("HomePose");
					}
					foreach (string key in mechanism.GetUserDefinedJointPositions().Keys)
					{
						values.Add(index++.ToString());
						displayValues.Add(key);
					}
				}
				if (attribute == KnownAttributeKey.AllowedValues)
				{
					// Values and names are joined with ';', for example "0;1;2" with
					// "SyncPose;HomePose;name".
					return string.Join(";", values.ToArray());
				}
				if (attribute == KnownAttributeKey.DisplayValues)
				{
					return string.Join(";", displayValues.ToArray());
				}
			}
			return base.QueryPropertyAttributeValue(component, property, attribute);
		}

		/// <summary>
		/// The returned pose is absolute; Relative is not read here.
		/// </summary>
		protected override double[] CalcEndPose(SmartComponent component)
		{
			Mechanism mechanism = component.Properties["Mechanism"].Value as Mechanism;
			int pose = (int)component.Properties["Pose"].Value;
			List<double[]> poses = new List<double[]>();
			double[] position = mechanism.GetSyncPosition();
			if (position.Length > 0)
			{
				poses.Add(position);
			}
			position = mechanism.GetHomePosition();
			if (position.Length > 0)
			{
				poses.Add(position);
			}
			poses.AddRange(mechanism.GetUserDefinedJointPositions().Values);
			if (pose < poses.Count)
			{
				return poses[pose];
			}
			// An index beyond the list gives all zeros, sized to the active joints.
			return new double[mechanism.GetActiveJoints().Length];
		}
	}
}
