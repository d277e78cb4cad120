/*
 * Places the object in the Object property at a fixed Position and Orientation when the action
 * runs, in the frame picked by Reference. ReferenceObject is shown only while Reference is Object.
 * Execute returns false when no object is set and true otherwise, including when nothing was
 * changed.
 */
using System;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    internal class Positioner : ActionBase
    {
        public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
        {
            base.OnPropertyValueChanged(component, changedProperty, oldValue);
            if (changedProperty.Name == "Reference")
            {
				component.Properties["ReferenceObject"].UIVisible = ((string)(changedProperty.Value) == "Object");
            }
        }
		protected override bool Execute(SmartComponent component)
		{
            IHasTransform targetObject = component.Properties["Object"].Value as IHasTransform;
			if (targetObject == null)
			{
				return false;
			}
			Vector3 positionValue = (Vector3)(component.Properties["Position"].Value);
			Vector3 orientationValue = (Vector3)(component.Properties["Orientation"].Value);
			string referenceValue = (string)(component.Properties["Reference"].Value);

			Matrix4 Matrix = new Matrix4(positionValue, orientationValue);
			switch (referenceValue)
			{
				case "Local":
					// Local multiplies onto the current matrix, so each run offsets the object
					// again from where it already is; Parent, Global and Object set an absolute
					// pose instead.
					targetObject.Transform.Matrix = targetObject.Transform.Matrix*Matrix;
					break;
				case "Parent":
					targetObject.Transform.Matrix = Matrix;
					break;
				case "Global":
					targetObject.Transform.GlobalMatrix = Matrix;
					break;
                case "Object":
                    IHasTransform referenceObject = component.Properties["ReferenceObject"].Value as IHasTransform;
                    // With no reference object set nothing moves, yet Execute still returns true.
                    if (referenceObject != null)
                    {
                        targetObject.Transform.SetRelativeTransform(referenceObject, Matrix);
                    }
                    break;
			}
			return true;
		}
    }
}
