using System.Collections.Generic;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	public class MoveAlongCurve : SmartComponentCodeBehind
	{
		public override ValueValidationInfo QueryPropertyValueValid(SmartComponent component, DynamicProperty owningProperty, object newValue)
		{
			if (owningProperty.Name == "WirePart")
			{
				if (newValue == null)
				{
					return ValueValidationInfo.Valid;
				}
				foreach (Body body in ((Part)newValue).Bodies)
				{
					if (body.BodyType == BodyType.Wire)
					{
						return ValueValidationInfo.Valid;
					}
				}
				return new ValueValidationInfo(ValueValidationResult.Error, "Contains no wire body");
			}
			return base.QueryPropertyValueValid(component, owningProperty, newValue);
		}

		public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
		{
			if (changedProperty.Name == "WirePart" || changedProperty.Name == "Object")
			{
				component.StateCache.Clear();
			}
		}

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

		public override void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal)
		{
			if ((int)changedSignal.Value == 0)
			{
				return;
			}
			switch (changedSignal.Name)
			{
			case "Execute":
				component.IOSignals["Paused"].Value = 0;
				component.IOSignals["Executing"].Value = 1;
				break;
			case "Cancel":
				component.StateCache.Clear();
				component.IOSignals["Paused"].Value = 0;
				component.IOSignals["Executing"].Value = 0;
				break;
			case "Pause":
				component.IOSignals["Paused"].Value = 1;
				break;
			}
		}

		public override void OnSimulationStart(SmartComponent component)
		{
			component.StateCache.Clear();
		}

		public override SimulationActorState QuerySimulationState(SmartComponent component)
		{
			if ((int)component.IOSignals["Executing"].Value != 1)
			{
				return SimulationActorState.NotParticipating;
			}
			return SimulationActorState.NotDone;
		}

		public override void OnSimulationStep(SmartComponent component, double simulationTime, double previousTime)
		{
			if ((int)component.IOSignals["Executing"].Value == 0 || (int)component.IOSignals["Paused"].Value == 1)
			{
				return;
			}
			IHasTransform hasTransform = (IHasTransform)component.Properties["Object"].Value;
			Part part = (Part)component.Properties["WirePart"].Value;
			if (hasTransform == null || part == null)
			{
				return;
			}
			component.StateCache.TryGetValue("BodyIndex", out object value);
			int num = 0;
			if (value != null)
			{
				num = (int)value;
			}
			component.StateCache.TryGetValue("ShellIndex", out value);
			int num2 = 0;
			if (value != null)
			{
				num2 = (int)value;
			}
			component.StateCache.TryGetValue("WireIndex", out value);
			int num3 = 0;
			if (value != null)
			{
				num3 = (int)value;
			}
			component.StateCache.TryGetValue("CoedgeIndex", out value);
			int num4 = 0;
			if (value != null)
			{
				num4 = (int)value;
			}
			Body body = part.Bodies[num];
			Body body2 = body;
			Shell shell = body.Shells[num2];
			Wire wire = shell.Wires[num3];
			Coedge coedge = wire.Coedges[num4];
			Edge edge = coedge.Edge;
			Edge edge2 = edge;
			bool reversed = coedge.Reversed;
			bool flag = reversed;
			double num5 = (double)component.Properties["Speed"].Value;
			double length = edge.Length;
			double num6 = length;
			bool flag2 = false;
			double num7 = 0.0;
			if (component.StateCache.TryGetValue("Distance", out value))
			{
				num7 = (double)value;
			}
			double num8 = num7 + num5 * (simulationTime - previousTime) * 0.001;
			while (num8 > length)
			{
				num8 -= length;
				if (wire.Closed && num4 == wire.Coedges.Count - 1)
				{
					num4 = 0;
				}
				else
				{
					num4++;
				}
				while (num4 >= wire.Coedges.Count)
				{
					num3++;
					for (; num3 >= shell.Wires.Count; num3 = 0)
					{
						num2++;
						for (; num2 >= body2.Shells.Count; num2 = 0)
						{
							num++;
							if (num >= part.Bodies.Count)
							{
								flag2 = true;
								num8 = length;
								break;
							}
							body2 = part.Bodies[num];
						}
						if (flag2)
						{
							break;
						}
						shell = body2.Shells[num2];
					}
					if (flag2)
					{
						break;
					}
					wire = shell.Wires[num3];
					num4 = 0;
				}
				if (flag2)
				{
					break;
				}
				Coedge coedge2 = wire.Coedges[num4];
				edge2 = coedge2.Edge;
				flag = coedge2.Reversed;
				length = edge2.Length;
			}
			Matrix4 globalMatrix = body.Transform.GlobalMatrix;
			Matrix4 globalMatrix2 = body2.Transform.GlobalMatrix;
			double parameterAtLength = edge.GetParameterAtLength(reversed ? (num6 - num7) : num7);
			double parameterAtLength2 = edge2.GetParameterAtLength(flag ? (length - num8) : num8);
			Vector3 vector = globalMatrix.MultiplyPoint(edge.GetPointAtParameter(parameterAtLength));
			Vector3 vector2 = globalMatrix2.MultiplyPoint(edge2.GetPointAtParameter(parameterAtLength2));
			Vector3 vector3 = vector2 - vector;
			Vector3 b = globalMatrix.MultiplyVector(edge.GetTangent(parameterAtLength));
			Vector3 a = globalMatrix2.MultiplyVector(edge2.GetTangent(parameterAtLength2));
			Vector3 b2 = b.Cross(a);
			if (b2.Length() == 0.0 || (bool)component.Properties["KeepOrientation"].Value)
			{
				Matrix4 globalMatrix3 = hasTransform.Transform.GlobalMatrix;
				Matrix4 globalMatrix4 = globalMatrix3;
				globalMatrix4.Translation += vector3;
				hasTransform.Transform.GlobalMatrix = globalMatrix4;
			}
			else
			{
				b2.Normalize();
				b.Normalize();
				a.Normalize();
				Vector3 a2 = b2.Cross(b);
				Vector3 a3 = b2.Cross(a);
				Matrix4 a4 = new Matrix4(b, a2, b2, vector);
				Matrix4 b3 = new Matrix4(a, a3, b2, vector2);
				a4.InvertRigid();
				Matrix4 globalMatrix5 = a4 * hasTransform.Transform.GlobalMatrix;
				hasTransform.Transform.GlobalMatrix = b3 * globalMatrix5;
			}
			if (flag2)
			{
				component.StateCache.Clear();
				component.IOSignals["Executed"].Pulse();
				component.IOSignals["Executing"].Value = 0;
			}
			else
			{
				component.StateCache["Distance"] = num8;
				component.StateCache["BodyIndex"] = num;
				component.StateCache["ShellIndex"] = num2;
				component.StateCache["WireIndex"] = num3;
				component.StateCache["CoedgeIndex"] = num4;
			}
		}
	}
}
