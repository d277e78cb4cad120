using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	internal class PoseMover : JointMover
	{
		public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
		{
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
				List<string> list = new List<string>();
				List<string> list2 = new List<string>();
				if (mechanism != null)
				{
					int num = 0;
					if (mechanism.GetSyncPosition().Length > 0)
					{
						list.Add(num++.ToString());
						list2.Add("SyncPose");
					}
					if (mechanism.GetHomePosition().Length > 0)
					{
						list.Add(num++.ToString());
						list2.Add("HomePose");
					}
					foreach (string key in mechanism.GetUserDefinedJointPositions().Keys)
					{
						list.Add(num++.ToString());
						list2.Add(key);
					}
				}
				if (attribute == KnownAttributeKey.AllowedValues)
				{
					return string.Join(";", list.ToArray());
				}
				if (attribute == KnownAttributeKey.DisplayValues)
				{
					return string.Join(";", list2.ToArray());
				}
			}
			return base.QueryPropertyAttributeValue(component, property, attribute);
		}

		protected override double[] CalcEndPose(SmartComponent component)
		{
			Mechanism mechanism = component.Properties["Mechanism"].Value as Mechanism;
			int num = (int)component.Properties["Pose"].Value;
			List<double[]> list = new List<double[]>();
			double[] syncPosition = mechanism.GetSyncPosition();
			if (syncPosition.Length > 0)
			{
				list.Add(syncPosition);
			}
			syncPosition = mechanism.GetHomePosition();
			if (syncPosition.Length > 0)
			{
				list.Add(syncPosition);
			}
			list.AddRange(mechanism.GetUserDefinedJointPositions().Values);
			if (num < list.Count)
			{
				return list[num];
			}
			return new double[mechanism.GetActiveJoints().Length];
		}
	}
}
