/*
 * Moves an object along the wire edges of a part at a set speed during simulation. Progress is
 * kept in StateCache as body, shell, wire and coedge indices plus the distance along the current
 * edge. Each step adds speed times step time to that distance and walks forward through coedges,
 * wires, shells and bodies as edges are used up. The object is then moved by the displacement
 * between the old and new curve points, and rotated with the tangent unless KeepOrientation is
 * set. Execute starts the move and Pause holds it. Cancel, simulation start, or a change of
 * WirePart or Object reset progress. Passing the last body pulses Executed and clears Executing.
 */
using System.Collections.Generic;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	public class MoveAlongCurve : SmartComponentCodeBehind
	{
		public override ValueValidationInfo QueryPropertyValueValid(SmartComponent component, DynamicProperty owningProperty, object newValue)
		{
			// A WirePart needs at least one wire body; null is accepted so the property can be
			// cleared.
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
				// Clearing the cache restarts the walk from the first edge, because the old
				// indices belong to the previous part.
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
			// Execute does not reset progress, so after a Pause the move continues from the cached
			// position.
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
			// A paused move still counts as participating, since Executing stays 1.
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
			IHasTransform movedObject = (IHasTransform)component.Properties["Object"].Value;
			Part part = (Part)component.Properties["WirePart"].Value;
			if (movedObject == null || part == null)
			{
				return;
			}
			// A missing entry defaults to 0, so an empty cache starts at the first coedge of the
			// first wire of the first body.
			component.StateCache.TryGetValue("BodyIndex", out object value);
			int bodyIndex = 0;
			if (value != null)
			{
				bodyIndex = (int)value;
			}
			component.StateCache.TryGetValue("ShellIndex", out value);
			int shellIndex = 0;
			if (value != null)
			{
				shellIndex = (int)value;
			}
			component.StateCache.TryGetValue("WireIndex", out value);
			int wireIndex = 0;
			if (value != null)
			{
				wireIndex = (int)value;
			}
			component.StateCache.TryGetValue("CoedgeIndex", out value);
			int coedgeIndex = 0;
			if (value != null)
			{
				coedgeIndex = (int)value;
			}
			// The start values describe where the previous step ended; the end values begin equal
			// and change only if the distance runs past the current edge.
			Body body = part.Bodies[bodyIndex];
			Body endBody = body;
			Shell shell = body.Shells[shellIndex];
			Wire wire = shell.Wires[wireIndex];
			Coedge coedge = wire.Coedges[coedgeIndex];
			Edge edge = coedge.Edge;
			Edge endEdge = edge;
			bool reversed = coedge.Reversed;
			bool endReversed = reversed;
			double speed = (double)component.Properties["Speed"].Value;
			double length = edge.Length;
			double startLength = length;
			bool reachedEnd = false;
			double startDistance = 0.0;
			if (component.StateCache.TryGetValue("Distance", out value))
			{
				startDistance = (double)value;
			}
			// The step's travel is speed times elapsed time times 0.001; for example, speed 100
			// over a 50 step adds 5.
			double distance = startDistance + speed * (simulationTime - previousTime) * 0.001;
			// Whole edges are used up while the distance exceeds the current edge; for example, 12
			// on a 10-long edge leaves 2 on the next edge.
			while (distance > length)
			{
				distance -= length;
				// A closed wire wraps from its last coedge back to the first, so the walk never
				// leaves a closed wire.
				if (wire.Closed && coedgeIndex == wire.Coedges.Count - 1)
				{
					coedgeIndex = 0;
				}
				else
				{
					coedgeIndex++;
				}
				// Past an open wire's last coedge, the walk goes to the next wire, then shell,
				// then body; each for loop sets the inner index back to 0 when the outer index
				// moves on.
				while (coedgeIndex >= wire.Coedges.Count)
				{
					wireIndex++;
					for (; wireIndex >= shell.Wires.Count; wireIndex = 0)
					{
						shellIndex++;
						for (; shellIndex >= endBody.Shells.Count; shellIndex = 0)
						{
							bodyIndex++;
							if (bodyIndex >= part.Bodies.Count)
							{
								// Past the last body, the distance is clamped to the end of the
								// current edge and the move is marked finished.
								reachedEnd = true;
								distance = length;
								break;
							}
							endBody = part.Bodies[bodyIndex];
						}
						if (reachedEnd)
						{
							break;
						}
						shell = endBody.Shells[shellIndex];
					}
					if (reachedEnd)
					{
						break;
					}
					wire = shell.Wires[wireIndex];
					coedgeIndex = 0;
				}
				if (reachedEnd)
				{
					break;
				}
				Coedge nextCoedge = wire.Coedges[coedgeIndex];
				endEdge = nextCoedge.Edge;
				endReversed = nextCoedge.Reversed;
				length = endEdge.Length;
			}
			// The start point uses the previous step's edge, body and distance. Only the
			// difference is applied, so the object keeps its offset from the curve rather than
			// being placed on it.
			Matrix4 startMatrix = body.Transform.GlobalMatrix;
			Matrix4 endMatrix = endBody.Transform.GlobalMatrix;
			// On a reversed coedge, distance is measured from the edge's other end, hence length
			// minus distance.
			double startParameter = edge.GetParameterAtLength(reversed ? (startLength - startDistance) : startDistance);
			double endParameter = endEdge.GetParameterAtLength(endReversed ? (length - distance) : distance);
			Vector3 startPoint = startMatrix.MultiplyPoint(edge.GetPointAtParameter(startParameter));
			Vector3 endPoint = endMatrix.MultiplyPoint(endEdge.GetPointAtParameter(endParameter));
			Vector3 translation = endPoint - startPoint;
			Vector3 startTangent = startMatrix.MultiplyVector(edge.GetTangent(startParameter));
			Vector3 endTangent = endMatrix.MultiplyVector(endEdge.GetTangent(endParameter));
			Vector3 binormal = startTangent.Cross(endTangent);
			// Parallel tangents give a zero cross product and no defined rotation axis, so only
			// the translation is applied.
			if (binormal.Length() == 0.0 || (bool)component.Properties["KeepOrientation"].Value)
			{
				Matrix4 objectMatrix = movedObject.Transform.GlobalMatrix;
				objectMatrix.Translation += translation;
				movedObject.Transform.GlobalMatrix = objectMatrix;
			}
			else
			{
				binormal.Normalize();
				startTangent.Normalize();
				endTangent.Normalize();
				// Frames are built from tangent, side and binormal at both points. The object's
				// pose relative to the start frame is reapplied at the end frame, turning it with
				// the tangent about the binormal.
				Vector3 startSide = binormal.Cross(startTangent);
				Vector3 endSide = binormal.Cross(endTangent);
				Matrix4 startFrame = new Matrix4(startTangent, startSide, binormal, startPoint);
				Matrix4 endFrame = new Matrix4(endTangent, endSide, binormal, endPoint);
				// The vectors are unit length and mutually perpendicular, so the start frame is
				// rigid and can be inverted as such.
				startFrame.InvertRigid();
				Matrix4 relativeMatrix = startFrame * movedObject.Transform.GlobalMatrix;
				movedObject.Transform.GlobalMatrix = endFrame * relativeMatrix;
			}
			if (reachedEnd)
			{
				// Clearing the cache at the end makes the next Execute start again from the first
				// edge.
				component.StateCache.Clear();
				component.IOSignals["Executed"].Pulse();
				component.IOSignals["Executing"].Value = 0;
			}
			else
			{
				component.StateCache["Distance"] = distance;
				component.StateCache["BodyIndex"] = bodyIndex;
				component.StateCache["ShellIndex"] = shellIndex;
				component.StateCache["WireIndex"] = wireIndex;
				component.StateCache["CoedgeIndex"] = coedgeIndex;
			}
		}
	}
}
