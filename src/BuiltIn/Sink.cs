/*
 * Deletes the object named by the Object property when the action runs. The property is cleared
 * first so it no longer points at the removed object.
 */
using System;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    class Sink : ActionBase
    {
        protected override bool Execute(SmartComponent component)
        {
            GraphicComponent go = component.Properties["Object"].Value as GraphicComponent;

            using (TransientChange transientChange = new TransientChange(go))
            {
                component.Properties["Object"].Value = null;
                transientChange.DeleteObject(go, true);
            }

            return true;
        }
    }
}
