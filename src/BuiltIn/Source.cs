/*
 * Creates a copy of the Source object each time the action runs and publishes the newest copy in
 * the Copy property. Each copy goes under Parent, or under the source's own parent when Parent is
 * empty, at the given Position and Orientation. When Transient is set during simulation, the copy
 * is registered with TransientChange, hidden from the UI and made unpickable, and it is deleted
 * when simulation stops.
 */
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    class Source : ActionBase
    {
        /// <summary>
        /// Counter for copy names, kept per code-behind instance: a template named "Box" yields
        /// "Box_1", "Box_2" and so on.
        /// </summary>
        private int _nameSuffixNo = 1;

        public override ABB.Robotics.RobotStudio.Stations.ValueValidationInfo QueryPropertyValueValid(
            ABB.Robotics.RobotStudio.Stations.SmartComponent component,
            ABB.Robotics.RobotStudio.Stations.DynamicProperty property,
            object newValue)
        {
            ProjectObject parent = component.Parent;
            while (parent != null)
            {
                // Rejects any of the component's own ancestors as a value, for every property.
                if (newValue == parent)
                {
                    return new ValueValidationInfo(ValueValidationResult.InvalidObject);
                }
                parent = parent.Parent;
            }
            return ValueValidationInfo.Valid;
        }

        protected override bool Execute(SmartComponent component)
        {
            GraphicComponent template = component.Properties["Source"].Value as GraphicComponent;
            if (template == null)
                return false;

            IHasGraphicComponents parent = component.Properties["Parent"].Value as IHasGraphicComponents;
            if (parent == null)
                parent = template.Parent as IHasGraphicComponents;

            using (TransientChange transientChange = new TransientChange((bool)component.Properties["Transient"].Value))
            {
                GraphicComponent gc = template.CopyInstance();
                parent.GraphicComponents.Add(gc);
                // Registers the copy only if this change is transient. Copy is the property that
                // is cleared when the copy is later deleted.
                transientChange.AddObject(gc, component.Properties["Copy"]);

                Vector3 pos = (Vector3)component.Properties["Position"].Value;
                Vector3 orient = (Vector3)component.Properties["Orientation"].Value;
                gc.Transform.Matrix = new Matrix4(pos, orient);

                gc.UIVisible = !transientChange.IsTransient(gc);
                gc.PickingEnabled = !transientChange.IsTransient(gc);

                gc.Name = template.Name + "_" + _nameSuffixNo;
                gc.Visible = true;
                _nameSuffixNo++;

                component.Properties["Copy"].Value = gc;
            }

            return true;
        }
    }
}
