/*
 * Attacher is an action that, when triggered, attaches the object held in its Child property to
 * the object in its Parent property. Validation rejects a Child and Parent pair that the parent
 * says it cannot attach. Changing Parent refreshes Flange, whose allowed and display values come
 * from the parent mechanism's tool data or flanges as index strings. Execute first tries a direct
 * attach on the parent. Otherwise it uses the tool data or flange chosen by the Flange index,
 * applying Mount and a frame built from Offset and Orientation.
 */
using System;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio;
using RobotStudio.API.Internal;
using System.Collections.Generic;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	class Attacher : ActionBase
	{
        public override ValueValidationInfo QueryPropertyValueValid(SmartComponent component, DynamicProperty property, object newValue)
        {
            if (property.Name == "Parent" || property.Name == "Child")
            {
                // Whichever property is being changed takes the new value and the other is read
                // from its current setting, so the pair is checked as it would be after the
                // change.
                IAttachableChild child = (property.Name == "Child" ? newValue : component.Properties["Child"].Value) as IAttachableChild;
                IAttachableParent parent = (property.Name == "Parent" ? newValue : component.Properties["Parent"].Value) as IAttachableParent;

                // The pair is rejected only when both sides are set; a missing side passes
                // validation.
                if (child != null && parent != null && !parent.CanAttachChild(child))
                {
                    return new ValueValidationInfo(ValueValidationResult.InvalidValue);
                }
            }

            return ValueValidationInfo.Valid;
        }

        public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, Object oldValue)
        {
            if (changedProperty.Name == "Parent")
            {
                // Flange's choice list depends on Parent, so a change notification is raised for
                // Flange as well.
                component.RaisePropertyChanged(component.Properties["Flange"]);
            }
        }

        public override string QueryPropertyAttributeValue(ABB.Robotics.RobotStudio.Stations.SmartComponent component, ABB.Robotics.RobotStudio.Stations.DynamicProperty property, string attribute)
        {
            if (property.Name == "Flange")
            {
                Mechanism mechanism = component.Properties["Parent"].Value as Mechanism;

                List<string> displayValues = new List<string>();
                List<string> values = new List<string>();
                int displayIndex = 0;

                if (mechanism != null)
                {
                    if (mechanism.MechanismType == MechanismType.Tool)
                    {
                        foreach (var toolData in mechanism.GetToolDataInfo())
                        {
                            displayValues.Add(toolData.Name);
                            // Allowed values are positional indices; for example, two tool data
                            // named A and B give allowed values "0;1" and display values "A;B",
                            // and Execute uses the chosen index on the same array.
                            values.Add((displayIndex++).ToString());
                        }
                    }
                    else
                    {
                        foreach (var flange in mechanism.GetFlanges())
                        {
                            displayValues.Add(flange.Name);
                            values.Add((displayIndex++).ToString());
                        }
                    }
                }
                else
                {
                    // With no mechanism parent, a single empty entry with value "0" keeps both
                    // lists non-empty.
                    displayValues.Add(string.Empty);
                    values.Add("0");
                }

                if (attribute == KnownAttributeKey.AllowedValues)
                {
                    return string.Join(";", values.ToArray());
                }

                if (attribute == KnownAttributeKey.DisplayValues)
                {
                    return string.Join(";", displayValues.ToArray());
                }
            }
            return base.QueryPropertyAttributeValue(component, property, attribute);
        }

        protected override bool Execute(SmartComponent component)
		{
            IAttachableChild child = component.Properties["Child"].Value as IAttachableChild;
            if (child == null)
                return false;

            // Mechanism links are refused as children even if a parent would accept them.
            if (child is IMechanismLink)
                return false;

            ProjectObject projectParent = component.Properties["Parent"].Value as ProjectObject;

            // Flange is an index into the arrays fetched again below; an index past their end
            // makes Execute fall through to false.
            int flange = (int) component.Properties["Flange"].Value;
			bool mount = (bool) component.Properties["Mount"].Value;
			Matrix4 frame = new Matrix4((Vector3) component.Properties["Offset"].Value, 
				(Vector3) component.Properties["Orientation"].Value);

            // The attach runs inside a TransientChange scope for the child, which is disposed on
            // every return path.
            using (new TransientChange(child as GraphicComponent))
            {
                IAttachableParent parent = projectParent as IAttachableParent;
                if (parent != null && parent.CanAttachChild(child))
                {
                    // A parent that accepts the child directly takes precedence, so the flange
                    // route is tried only when this fails.
                    return parent.Attach(child, mount, frame);
                }

                Mechanism mechanism = projectParent as Mechanism;
                if (mechanism != null)
                {
                    if (mechanism.MechanismType == MechanismType.Tool)
                    {
                        ToolDataInfo[] flanges = mechanism.GetToolDataInfo();

                        if (flange < flanges.Length)
                        {
                            // The tool data attach takes no frame, so Offset and Orientation have
                            // no effect on this path.
                            return flanges[flange].Attach(child, mount);
                        }
                    }
                    else
                    {
                        Flange[] flanges = mechanism.GetFlanges();

                        if (flange < flanges.Length)
                        {
                            return flanges[flange].Attach(child, mount, frame);
                        }
                    }
                }
            }
            return false;
        }
	}
}
