/*
 * Shared by the rotator components. It rejects a zero Axis and shows ReferenceObject only when
 * Reference is Object. Its DoRotate turns the moved object, and each object in its collection, by
 * an angle about an axis through CenterPoint, in the frame chosen by Reference. Subclasses decide
 * the angle on each call.
 */
using System;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    internal class RotatorBase : SmartComponentCodeBehind
    {
        public override ValueValidationInfo QueryPropertyValueValid(SmartComponent component, DynamicProperty property, object newValue)
        {
            if (property.Name == "Axis")
            {
                Vector3 vector = ((Vector3)newValue);
                // A zero-length axis gives no rotation direction, so it is refused before DoRotate
                // can use it.
                if (vector.Length() == 0)
                {
                    return new ValueValidationInfo(ValueValidationResult.ErrorValueIncorrect);
                }
            }
            return ValueValidationInfo.Valid;
        }

        public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
        {
            if (changedProperty.Name == "Reference")
            {
                component.Properties["ReferenceObject"].UIVisible = ((string)(changedProperty.Value) == "Object");
            }
        }

        /// <summary>
        /// Performs a rotation
        /// </summary>
        /// <param name="component"></param>
        /// <param name="angle">The step in degrees</param>
        protected void DoRotate(SmartComponent component, double angle)
        {
            IHasTransform movedObject = component.Properties["Object"].Value as IHasTransform;
            if (movedObject == null)
            {
                return;
            }
            Vector3 centerPointValue = (Vector3)(component.Properties["CenterPoint"].Value);
            // Unlike the linear mover's Direction, Axis is passed to Rotate without being
            // normalized here.
            Vector3 axis = (Vector3)(component.Properties["Axis"].Value);
            string referenceValue = (string)(component.Properties["Reference"].Value);
            // Iterate over all collection objects
            foreach (ProjectObject projectObject in SmartComponent.GetCollectionObjects(movedObject as ProjectObject))
            {
                IHasTransform targetObject = projectObject as IHasTransform;
                if (targetObject != null)
                {
					// Under transient change
					using (TransientChange chg = new TransientChange(projectObject as GraphicComponent))
					{
						// Each object is changed inside a TransientChange scope; a Reference
						// outside these four cases leaves it unrotated.
						switch (referenceValue)
						{
							case "Local":
								Matrix4 LocalMatrix = targetObject.Transform.Matrix;
								// Local maps CenterPoint and Axis through the object's current
								// matrix, so the pivot and axis move with the object; for example,
								// CenterPoint (0, 0, 0) is the object's own origin.
								LocalMatrix.Rotate(LocalMatrix.MultiplyPoint(centerPointValue), LocalMatrix.MultiplyVector(axis), angle);
								targetObject.Transform.Matrix = LocalMatrix;
								break;
							case "Parent":
								Matrix4 matrix = targetObject.Transform.Matrix;
								// Parent and Global take CenterPoint and Axis as given, in the
								// parent frame and the world frame respectively.
								matrix.Rotate(centerPointValue, axis, angle);
								targetObject.Transform.Matrix = matrix;
								break;
							case "Global":
								Matrix4 GlobalMatrix = targetObject.Transform.GlobalMatrix;
								GlobalMatrix.Rotate(centerPointValue, axis, angle);
								targetObject.Transform.GlobalMatrix = GlobalMatrix;
								break;
							case "Object":
								IHasTransform referenceObject = component.Properties["ReferenceObject"].Value as IHasTransform;
								if (referenceObject != null)
								{
									// Object rotates in the reference object's frame; with no
									// reference object set, this object is skipped.
									Matrix4 RelativeMatrix = targetObject.Transform.GetRelativeTransform(referenceObject);
									RelativeMatrix.Rotate(centerPointValue, axis, angle);
									targetObject.Transform.SetRelativeTransform(referenceObject, RelativeMatrix);
								}
								break;
						}
					}
				}
            }
        }
    }
}
