/*
 * Tracks objects created as transient during simulation and wraps edits to them so they leave no
 * undo steps and raise no change events. A static map links each transient object to the property
 * that refers to it. AfterSimulationStopped deletes every entry in that map and clears those
 * properties. An instance is meant for a using block: a constructor may suspend undo and events,
 * and Dispose restores them.
 */
using System;
using System.Collections.Generic;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using RobotStudio.Services.Modeling;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    public class TransientChange : IDisposable
    {
        /// <summary>
        /// Maps each transient object to the property that holds it, or to null. The map is shared
        /// by every component.
        /// </summary>
        private static Dictionary<GraphicComponent, DynamicProperty> _transientObjects;
        private bool _isTransient;
        private bool _isSuspended;
        private bool _resumeEvents;


        static TransientChange()
        {
            _transientObjects = new Dictionary<GraphicComponent, DynamicProperty>();
        }
        /// <summary>
        /// Runs the whole cleanup with undo and change events off, then switches both back on.
        /// </summary>
        public static void AfterSimulationStopped()
        {
            if (_transientObjects.Count > 0)
            {
                ABB.Robotics.RobotStudio.Project.UndoContext.SuspendUndoStep();
                RobotStudioAPI.EnableProjectObjectChangedEvents = false;
                foreach (KeyValuePair<GraphicComponent, DynamicProperty> kvp in _transientObjects)
                {
                    if (kvp.Value != null)
                    {
                        kvp.Value.Value = null;
                    }
                    IHasGraphicComponents parent = kvp.Key.Parent as IHasGraphicComponents;
                    if (parent != null)
                    {
                        parent.GraphicComponents.Remove(kvp.Key, false);
                    }
                    kvp.Key.Delete();
                }
                _transientObjects.Clear();
                ABB.Robotics.RobotStudio.Project.UndoContext.ResumeUndoStep();
                RobotStudioAPI.EnableProjectObjectChangedEvents = true;
            }
        }

        private void Init()
        {
            // With recording enabled, undo and events keep running and only the transient flag is
            // set.
            _isTransient = true;
            if (!Simulator.RecordingEnabled)
            {
                _isSuspended = true;
                ABB.Robotics.RobotStudio.Project.UndoContext.SuspendUndoStep();
                // Remembers whether events were on, so that Dispose re-enables them only if this
                // instance turned them off.
                _resumeEvents = RobotStudioAPI.EnableProjectObjectChangedEvents;
                if (_resumeEvents)
                {
                    RobotStudioAPI.EnableProjectObjectChangedEvents = false;
                }
            }
        }

        public TransientChange(bool enable)
        {
            if (enable && IsSimulating)
            {
                Init();
            }
        }

        public TransientChange(GraphicComponent gc)
        {
            // Only objects already registered as transient get the suspended treatment, so edits
            // to ordinary objects still record undo.
            if (gc != null && _transientObjects.ContainsKey(gc) && IsSimulating)
            {
                Init();
            }
        }

        public void AddObject(GraphicComponent gc, DynamicProperty sourceProp)
        {
            // Ignored unless this instance was created transient during simulation. Adding the
            // same object again replaces its property.
            if (gc != null && IsSimulating && _isTransient)
                _transientObjects[gc] = sourceProp;
        }

        public void DeleteObject(GraphicComponent gc, bool failIfMechanismLink)
        {
            if (gc == null)
                return;

            DynamicProperty prop;
            bool transient = _transientObjects.TryGetValue(gc, out prop);

            IHasGraphicComponents parent = gc.Parent as IHasGraphicComponents;
            if (parent != null)
            {
                // Deleting a normal object that lies under a link of a Mechanism throws
                // ArgumentException.
                if (!transient && failIfMechanismLink)
                {
                    IMechanismLink mLink = gc.GetInternalParentOfType<IMechanismLink>(true);
                    if (mLink != null && ((ProjectObject)mLink).Parent is Mechanism)
                    {
                        throw new ArgumentException(string.Format("Not allowed to remove '{0}' from mechanism '{1}'", gc, ((ProjectObject)mLink).Parent));
                    }
                }

                if (!transient)
                {
                    // For a normal object, undo and events are briefly restored so its removal is
                    // recorded. They are then suspended again so that Dispose still balances.
                    if (_isSuspended)
                    {
                        ABB.Robotics.RobotStudio.Project.UndoContext.ResumeUndoStep();
                    }
                    if (_resumeEvents)
                    {
                        RobotStudioAPI.EnableProjectObjectChangedEvents = true;
                    }

                }
                bool removeGfx = IsSimulating && Simulator.RecordingEnabled ;
                // The second argument is false for transient objects and while simulating with
                // recording on.
                parent.GraphicComponents.Remove(gc, !removeGfx && !transient);

                if (!transient)
                {
                    if (_isSuspended)
                    {
                        ABB.Robotics.RobotStudio.Project.UndoContext.SuspendUndoStep();
                    }
                    if (_resumeEvents)
                    {
                        RobotStudioAPI.EnableProjectObjectChangedEvents = false;
                    }
                }
            }
            if (transient)
            {
                // If nothing was suspended, as with recording on, the object remains registered,
                // and AfterSimulationStopped deletes it.
                if (_isSuspended)
                {
                    if (prop != null)
                    {
                        prop.Value = null;
                    }
                    _transientObjects.Remove(gc);
                    gc.Delete();
                }
            }
        }

        public bool IsTransient(GraphicComponent gc)
        {
            return _transientObjects.ContainsKey(gc);
        }

        static bool IsSimulating
        {
            get { return Simulator.State == SimulationState.Running || Simulator.State == SimulationState.Paused; }
        }

        #region IDisposable Members

        /// <summary>
        /// Reverses what Init suspended. Both flags stay false when Init did not run, so nothing
        /// changes then.
        /// </summary>
        public void Dispose()
        {
            if (_isSuspended)
            {
                ABB.Robotics.RobotStudio.Project.UndoContext.ResumeUndoStep();
            }

            if (_resumeEvents)
            {
                RobotStudioAPI.EnableProjectObjectChangedEvents = true;
            }
        }

        #endregion
    }
}
