/*
 * Keeps a first-in first-out list of station objects in two linked forms. One is a live Queue in
 * the component's StateCache. The other is the Queue property, a semicolon-separated list of
 * UniqueIds that is stored with the component. The Enqueue, Dequeue, Delete, Clear and DeleteAll
 * signals edit both forms and refresh Front and NumberOfObjects. Delete and DeleteAll also remove
 * the objects from the station. Every handler reaches the live queue through EnsureCache, which
 * rebuilds it on each call.
 */
using System;
using System.Collections.Generic;

using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    class Queue : SmartComponentCodeBehind
    {
        /// <summary>
        /// Each call drains the cached queue into a new one and stores that instead. A queue
        /// obtained earlier is therefore emptied by a later call, so callers must not keep one
        /// across calls.
        /// </summary>
        internal static System.Collections.Generic.Queue<ProjectObject> EnsureCache(SmartComponent component)
        {
            System.Collections.Generic.Queue<ProjectObject> cacheQueue = new System.Collections.Generic.Queue<ProjectObject>();
            //Try to initialize from cache
            if (component.StateCache.ContainsKey("Queue"))
            {
                System.Collections.Generic.Queue<ProjectObject> q = (System.Collections.Generic.Queue<ProjectObject>)component.StateCache["Queue"];
                int count = q.Count;
                while (q.Count > 0)
                {
                    ProjectObject o = q.Dequeue();
                    // Objects no longer in a project, such as deleted ones, are dropped here.
                    if (o.ContainingProject != null)
                    {
                        cacheQueue.Enqueue(o);
                    }
                }
                component.StateCache.Remove("Queue");
                // The property is rewritten only when something was dropped. For example, ids
                // "a;b;c" with b deleted become "a;c".
                if (cacheQueue.Count != count)
                    component.Properties["Queue"].Value = String.Join(";", Array.ConvertAll(cacheQueue.ToArray(), o => o.UniqueId));
            }
            else
            {
                //Initialize from uniqueIds in semicolon separated string from property
                string[] uniqueIds = ((string)component.Properties["Queue"].Value).Split(
                   new Char[] { ';' },
                    StringSplitOptions.RemoveEmptyEntries);
                foreach (string uniqueId in uniqueIds)
                {
                    // Ids that no longer resolve to an object are skipped.
                    ProjectObject o = component.ContainingProject.GetObjectFromUniqueId(uniqueId);
                    if (o != null)
                    {
                        cacheQueue.Enqueue(o);
                    }
                }
            }
            component.StateCache.Add("Queue", cacheQueue);
            return cacheQueue;
        }

        public override IEnumerable<ProjectObject> QueryCollection(SmartComponent component)
        {
            return EnsureCache(component);
        }

        public override void OnIOSignalValueChanged(SmartComponent component, IOSignal signal)
        {
            //Only care about TRUE signals
            if (((int)signal.Value) == 0) return;

            if (signal.Name == "Enqueue")
            {
                ProjectObject back = component.Properties["Back"].Value as ProjectObject;
                if (back != null)
                {
                    //Check that it too isn't in the queue before enqueueing
                    System.Collections.Generic.Queue<ProjectObject> q = EnsureCache(component);
                    if (!q.Contains(back))
                    {
                        q.Enqueue(back);
                        //Update the queue semicolon separated string
                        string queue = (string)component.Properties["Queue"].Value;
                        if (!String.IsNullOrEmpty(queue))
                        {
                            queue += ";";
                        }
                        queue += back.UniqueId;
                        component.Properties["Queue"].Value = queue;

                        // Front remains the head of the queue, so adding to a non-empty queue
                        // leaves it unchanged.
                        component.Properties["Front"].Value = q.Peek();
                        component.Properties["NumberOfObjects"].Value = q.Count;
                    }
                }
            }
            else if (signal.Name == "Dequeue" || signal.Name == "Delete")
            {
                System.Collections.Generic.Queue<ProjectObject> q = EnsureCache(component);
                if (q.Count > 0)
                {
                    GraphicComponent go = q.Dequeue() as GraphicComponent;
                    //Update the queue semicolon separated string
                    string queue = (string)component.Properties["Queue"].Value;
                    // Cutting up to the first semicolon removes the head id: "a;b;c" becomes
                    // "b;c", and a lone "a" becomes empty.
                    int index = queue.IndexOf(';');
                    queue = (index != -1) ? queue.Substring(index + 1) : String.Empty;
                    component.Properties["Queue"].Value = queue;

                    component.Properties["Front"].Value = (q.Count > 0) ? q.Peek() : null;
                    component.Properties["NumberOfObjects"].Value = q.Count;

                    // Only Delete removes the dequeued object. Passing true throws if the object
                    // sits under a mechanism link, unless it is a transient copy.
                    if (go != null && signal.Name == "Delete")
                    {
                        using (TransientChange transientChange = new TransientChange(go))
                        {
                            transientChange.DeleteObject(go, true);
                        }
                    }
                }
            }
            else if (signal.Name == "Clear" || signal.Name == "DeleteAll")
            {
                // The copy is taken before the live queue is cleared on the next line, so it keeps
                // the objects that DeleteAll must remove.
                System.Collections.Generic.Queue<ProjectObject> q = new System.Collections.Generic.Queue<ProjectObject>(EnsureCache(component));
                EnsureCache(component).Clear();
                component.Properties["Queue"].Value = String.Empty;
                component.Properties["Front"].Value = null;
                component.Properties["NumberOfObjects"].Value = 0;

                if (signal.Name == "DeleteAll")
                {
                    foreach (ProjectObject o in q)
                    {
                        GraphicComponent go = o as GraphicComponent;
                        if (go != null)
                        {
                            using (TransientChange transientChange = new TransientChange(go))
                            {
                                transientChange.DeleteObject(go, true);
                            }
                        }
                    }
                }
                q.Clear();
            }
        }
    }
}
