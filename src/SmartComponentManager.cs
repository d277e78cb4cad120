using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using System.Reflection;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Modeling
{
    /// <summary>
    /// Routes smart component events to their code-behind. Code-behind exceptions are reported
    /// through Error and never reach the caller, except in LibraryReplaced.
    /// </summary>
    public class SmartComponentManager : ISmartComponentManager
    {
        private static DataRecorderSmartComponentSource _dataRecorderSource;
        #region Construct

        // added static constructor which initializes the code behind manager
        static SmartComponentManager()
        {

            // Runs once per type, so every manager instance shares a single recorder source.
            _dataRecorderSource = new DataRecorderSmartComponentSource("RobotStudio.SmartComponentSource");
            
            // codebehind is loaded from user directory
            CodeBehindManager.Initialize(
                Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "ABB Industrial IT\\Robotics IT\\RobotStudio\\"));

            // Property and signal writes below are wrapped in try/catch, since this source may not
            // be present in the recorder when they run.
            Simulator.DataRecorder.Sources.Add(_dataRecorderSource);

        }

        /// <summary>
        /// Holds the properties and signals currently being set, so a binding or connection chain
        /// can detect that it has come back to a target it is already writing.
        /// </summary>
        public Stack<object> Context { get { return _context; } }

        private List<SmartComponent> _pendingOnLoad = new List<SmartComponent>();
        private Stack<object> _context = new Stack<object>();

        internal SmartComponentManager()
        {
            // Hook up Undone/Redone to a method which clears the state cache of all smart components in the station
           
            Project.UndoContext.Undone += UndoContext_UndoneRedone;
            Project.UndoContext.Redone += UndoContext_UndoneRedone;
        }

        /// <summary>
        /// Undo or redo can leave cached state stale, so every smart component in the active
        /// station loses its cache. Nothing happens without an active station.
        /// </summary>
        void UndoContext_UndoneRedone(object sender, EventArgs e)
        {
            Station station = Station.ActiveStation;
            if (station == null)
                return;

            foreach (SmartComponent sm in station.FindGraphicComponentsByType(typeof(SmartComponent)))
            {
                // Remember to dispose everything in statecache
                foreach (var item in sm.StateCache)
                {
                    // Clear only drops the references, so disposable entries must be disposed
                    // first.
                    if (item.Value is IDisposable)
                        (item.Value as IDisposable).Dispose();
                }

                sm.StateCache.Clear();
            }
        }
        #endregion
        public static event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Sender is always null. With no subscriber the error is dropped silently.
        /// </summary>
        internal static void RaiseError(ErrorEventArgs args)
        {
            if (Error != null)
                Error.Invoke(null, args);
        }

        #region InterfaceImplementation

        public void InitializeCodeBehind(SmartComponent smartComponent)
        {
            SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(smartComponent);
            if (codeBehind != null)
            {
                try
                {
                    codeBehind.OnInitialize(smartComponent);
                }
                catch (Exception ex)
                {
                    RaiseError(new ErrorEventArgs(smartComponent, ErrorCode.CodeBehindException, ex, smartComponent.Name));
                }
            }
        }

        /// <summary>
        /// Null is ignored. Components wait here until LoadComplete is called for their own
        /// project.
        /// </summary>
        public void ComponentLoaded(SmartComponent component)
        {
            if (component != null)
            {
                _pendingOnLoad.Add(component);
            }
        }

        /// <summary>
        /// Only components of this project get OnLoad. Those of other projects stay queued for
        /// their own LoadComplete.
        /// </summary>
        public void LoadComplete(Project proj)
        {
            // first call onLoad for the codebehind
            foreach (SmartComponent comp in _pendingOnLoad.Where(sc => sc.ContainingProject == proj))
            {
                SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(comp);
                if (codeBehind != null)
                {
                    try
                    {
                        codeBehind.OnLoad(comp);
                    }
                    catch (Exception ex)
                    {
                        RaiseError(new ErrorEventArgs(comp, ErrorCode.CodeBehindException, ex, comp.Name));
                    }
                }
            }

            // Removal happens after the loop, because changing the list while the Where query
            // enumerates it would throw.
            _pendingOnLoad.RemoveAll(sc => sc.ContainingProject == proj);
        }

        /// <summary>
        /// Route the event to the smartcomponent' code behind and to any property bindings associated with it
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="oldValue"></param>
        public void PropertyValueChanged(DynamicProperty prop, object oldValue)
        {
            // first update bindings
            foreach (PropertyBinding binding in prop.GetBindings())
            {
                // Bindings are updated before the code-behind is told, so it sees targets that
                // already hold the new value.
                UpdateBinding(prop, binding);
            }

            // route event to smart component code behind if necessary
            SmartComponent comp = prop.Parent as SmartComponent;
            if (comp != null)
            {
                SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(comp);
                if (codeBehind != null)
                {
                    try
                    {
                        codeBehind.OnPropertyValueChanged(comp, prop, oldValue);

                    }
                    catch (Exception ex)
                    {
                        RaiseError(new ErrorEventArgs(comp, ErrorCode.CodeBehindException, ex, comp.Name));
                    }
                }

                try
                {
                    // CurrentTime is scaled by 0.001 before recording, e.g. 2500 is written as
                    // 2.5.
                    _dataRecorderSource.WritePropertyValue(Simulator.CurrentTime*0.001, comp, prop, prop.Value);
                }
                catch // it may throw an argument exception if source is not in dataRecorder. 
                {
                }
            }
        }

        public void IOSignalValueChanged(IOSignal signal)
        {
            // first update connections
            foreach (IOConnection connection in signal.GetConnections())
            {
                UpdateConnection(connection.Parent, connection.TargetObject, connection.TargetSignal,
                                 signal.Value, connection.AllowCycle);
            }

            // route event to smart component code behind if necessary
            SmartComponent comp = signal.Parent as SmartComponent;
            if (comp != null)
            {
                SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(comp);
                if (codeBehind != null)
                {
                    try
                    {
                        codeBehind.OnIOSignalValueChanged(comp, signal);

                    }
                    catch (Exception ex)
                    {
                        RaiseError(new ErrorEventArgs(comp, ErrorCode.CodeBehindException, ex, comp.Name));
                    }
                } 

                try
                {
                    // Get current simulation time
                    double simTime = Simulator.CurrentTime * 0.001;
                    // If IO signal was changed in simulation we should write the value to the applied simulation time and not the
                    // calculated (accepted)
                    if (Simulator.State == SimulationState.Playing)
                    {
                        // While playing, the accepted time replaces the current time, e.g.
                        // accepted 1000 gives 1.0.
                        simTime = ApiServices.Simulator.AcceptedSimTime() * 0.001;
                    }
                    
                    // In event-triggered mode the write moves one resolution step later, e.g.
                    // accepted 1000 and resolution 24 give 1.024.
                    if (Simulator.State == SimulationState.Playing && Simulator.ActiveConfiguration.VirtualTimeMode == VirtualTimeMode.EventTriggered)
                    {
                        simTime += Simulator.Resolution*0.001;
                    }

                    _dataRecorderSource.WriteIOSignalValue(simTime, comp, signal, signal.Value);
                }
                catch // it may throw an argument exception if source is not in dataRecorder. 
                {
                }
            }
        }

        /// <summary>
        /// Update binding with the target corresponding to source
        /// </summary>
        /// <param name="binding"></param>
        public void UpdateBinding(PropertyBinding binding)
        {
            // A source that lacks dynamic properties or the named property is skipped without
            // raising an error.
            IHasDynamicProperties source = binding.SourceObject as IHasDynamicProperties;
            if (source == null) return;

            DynamicProperty sourceProp = source.Properties[binding.SourceProperty];
            if (sourceProp == null) return;

            UpdateBinding(sourceProp, binding);
        }

        /// <summary>
        /// Update connection with the target corresponding to source
        /// </summary>
        /// <param name="connection"></param>
        public void UpdateConnection(IOConnection connection)
        {
            // A source that lacks IO signals or the named signal is skipped without raising an
            // error.
            IHasIOSignals source = connection.SourceObject as IHasIOSignals;
            if (source == null) return;

            IOSignal sourceSignal = source.IOSignals[connection.SourceSignal];
            if (sourceSignal == null) return;

            UpdateConnection(connection.Parent, connection.TargetObject, connection.TargetSignal,
                             sourceSignal.Value, connection.AllowCycle);
        }

        /// <summary>
        /// Update IOSignal signal of target owner. If target is a bindable smart component the target will be a t the signal with the name signal
        /// otherwise it will act on the target's input signal for the s
        /// If signals can not be connected an error event will be raised
        /// </summary>
        /// <param name="target"></param>
        /// <param name="value"></param>
        /// <param name="signal"></param>
        public void UpdateConnection(ProjectObject owner, ProjectObject target, string signal, object value, bool allowCycle)
        {
            // Both branches below are checked on their own, so a target that is both a signal
            // holder and a controller gets both updates.
            IHasIOSignals hiss = target as IHasIOSignals;
            // update target if somthing sensible is found to update
            if (hiss != null)
            {
                IOSignal targetSignal = hiss.IOSignals[signal];
                if (targetSignal != null)
                {
                    // A signal already on the context stack means this connection chain has looped
                    // back to it. Without AllowCycle it is reported and left unchanged.
                    if (!allowCycle && _context.Contains(targetSignal))
                    {
                        RaiseError(new ErrorEventArgs(owner, ErrorCode.IllegalIOConnection, signal));
                    }
                    else
                    {
                        // Setting the value can fire IOSignalValueChanged, which comes back here.
                        // The stack entry lets those nested calls see this target.
                        _context.Push(targetSignal);
                        ValueValidationInfo res = targetSignal.TrySetValue(value);
                        _context.Pop();

                        if (!res.Success)
                        {
                            RaiseError(new ErrorEventArgs(owner, ErrorCode.ConnectionFailed, res, signal));
                        }
                    }
                }
            }

            RsIrc5Controller rsController = (target as RsIrc5Controller);
            if (rsController != null)
            {
                try
                {
                    // Wait blocks until the controller has taken the value, so failures arrive as
                    // AggregateException.
                    ApiServices.Controller.SetIOValue(rsController, signal, value, true, true).Wait();
                }
                catch (AggregateException ex)
                {
                    // The inner exception is reported, so the error shows the real cause and not
                    // the wrapper.
                    RaiseError(new ErrorEventArgs(owner, ErrorCode.ConnectionFailed, ex.InnerException, signal));
                }
                catch (NullReferenceException ex)
                {
                    // RefOlift5392
                    // We can accept this null reference exception, it occurs when the rapid background task
                    // is recompiling. During this the external objects collection is cleared temporarily.

                    if (rsController.ControllerConnection == null)
                    {	// external objects collection is being recreated
                        // A null reference is only logged while ControllerConnection is null.
                        // Otherwise it propagates unchanged.
                        ABB.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex, false);
                    }
                    else
                    {
                        throw; // be nice and don't destroy the stack track.
                    }
                }
            } 
        }

        /// <summary>
        /// Return how long time untill next simulation step is required
        /// Zero means no simulation required and negative numbers means no upper bound
        /// </summary>
        /// <returns></returns>
        public double QuerySimStep(SmartComponent smartComponent, double dPrevSimTime)
        {
            // Zero is also returned when there is no code-behind or it throws, which means no
            // simulation is required.
            double simStep = 0;
            SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(smartComponent);
            if (codeBehind != null)
            {
                try
                {
                    simStep = codeBehind.QuerySimulationStep(smartComponent, dPrevSimTime);
                }
                catch (Exception ex)
                {
                    RaiseError(new ErrorEventArgs(smartComponent, ErrorCode.CodeBehindException, ex,
                                                  smartComponent.Name));
                }
            }

            return simStep;
        }

        /// <summary>
        /// Simulation loop wants to set simulation time to ...
        /// </summary>
        /// <param name="dSimTime"></param>
        /// <param name="dPrevSimTime"></param>
        public void BeginSetSimTime(SmartComponent smartComponent, double dSimTime, double dPrevSimTime)
        {
            SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(smartComponent);
            if (codeBehind != null)
            {
                try
                {
                    codeBehind.OnSimulationStep(smartComponent, dSimTime, dPrevSimTime);
                }
                catch (Exception ex)
                {
                    RaiseError(new ErrorEventArgs(smartComponent, ErrorCode.CodeBehindException, ex,
                                                  smartComponent.Name));
                }
            }
        }

        /// <summary>
        /// Querry for what state the smart component wants the simulation to have SimulationRunning/SimulationReady/SimulationStop
        /// A Smart component can not set the simulation to SimulationReady with this method, only SimulationRunning or SimulationStop.
        /// </summary>
        /// <param name="smartComponent"></param>
        /// <returns></returns>
        public SimulationActorState GetSimulationActorState(SmartComponent smartComponent)
        {
            SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(smartComponent);
            if (codeBehind != null)
            {
                try
                {
                    return codeBehind.QuerySimulationState(smartComponent);
                }
                catch (Exception ex)
                {
                    RaiseError(new ErrorEventArgs(smartComponent, ErrorCode.CodeBehindException, ex,
                                                  smartComponent.Name));
                }
            }

            // Reached when there is no code-behind or it threw.
            return SimulationActorState.SimulationStopped;
        }

        /// <summary>
        /// Simulation is starting
        /// </summary>
        /// <param name="smartComponent"></param>
        public void Start(SmartComponent smartComponent)
        {
            SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(smartComponent);
            if (codeBehind != null)
            {
                try
                {
                    codeBehind.OnSimulationStart(smartComponent);
                }
                catch (Exception ex)
                {
                    RaiseError(new ErrorEventArgs(smartComponent, ErrorCode.CodeBehindException, ex,
                                                  smartComponent.Name));
                }
            }
        }

        /// <summary>
        /// Simulation is stoping
        /// </summary>
        /// <param name="smartComponent"></param>
        public void Stop(SmartComponent smartComponent)
        {
            SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(smartComponent);
            if (codeBehind != null)
            {
                try
                {
                    codeBehind.OnSimulationStop(smartComponent);
                }
                catch (Exception ex)
                {
                    RaiseError(new ErrorEventArgs(smartComponent, ErrorCode.CodeBehindException, ex,
                                                  smartComponent.Name));
                }
            }
            // copies made during the simulation are removed when it stops
            BuiltIn.TransientChange.AfterSimulationStopped();
        }

        /// <summary>
        /// Querrys what collection of objects the smart component corresponds to in the simulator
        /// </summary>
        /// <param name="smartComponent"></param>
        /// <returns></returns>
        public IEnumerable<ProjectObject> QueryCollection(SmartComponent smartComponent)
        {
            SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(smartComponent);
            if (codeBehind != null)
            {
                try
                {
                    return codeBehind.QueryCollection(smartComponent);
                }
                catch (Exception ex)
                {
                    RaiseError(new ErrorEventArgs(smartComponent, ErrorCode.CodeBehindException, ex,
                                                  smartComponent.Name));
                }
            }

            // Reached when there is no code-behind or it threw.
            return new ProjectObject[] {smartComponent}; //Assume responsible for itself
        }

        /// <summary>
        /// Querrys if a new value for a property is valid or not and why
        /// A application might enforce its property values to follow some criteria
        /// An example of this might be that a smart component maintains physical correctness and thus rejects property values
        /// that would make the component physically unsound or in some other way interacts invalidly with the stations environment
        ///     a ball might need to avoid being co-located with another ball or a platform with height restriction 
        /// The property is set to an invalid value it will be ignored
        /// </summary>
        /// <param name="smartComponent"></param>
        /// <param name="newValue"></param>
        /// <returns></returns>
        public ValueValidationInfo QueryPropertyValueValid(SmartComponent smartComponent, DynamicProperty prop, object newValue)
        {
            SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(smartComponent);
            if (codeBehind != null)
            {
                try
                {
                    return codeBehind.QueryPropertyValueValid(smartComponent, prop, newValue);
                }
                catch (Exception ex)
                {
                    RaiseError(new ErrorEventArgs(smartComponent, ErrorCode.CodeBehindException, ex,
                                                  smartComponent.Name));
                    // A throwing code-behind rejects the value and passes the exception text as
                    // the reason.
                    return new ValueValidationInfo(ValueValidationResult.GenericValidationFailure, ex.ToString());
                }
            }

            // Without code-behind every value is accepted.
            return ValueValidationInfo.Valid;
        }

        /// <summary>
        /// Querrys the value of a specified attribute for a property. The attributes and its values
        /// are by definition application specific
        /// </summary>
        /// <param name="smartComponent"></param>
        /// <param name="prop"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public string QueryPropertyAttributeValue(SmartComponent smartComponent, DynamicProperty prop, string attribute)
        {
            SmartComponentCodeBehind codeBehind = CodeBehindManager.GetCodeBehind(smartComponent);
            if (codeBehind != null)
            {
                try
                {
                    return codeBehind.QueryPropertyAttributeValue(smartComponent, prop, attribute);
                }
                catch (Exception ex)
                {
                    RaiseError(new ErrorEventArgs(smartComponent, ErrorCode.CodeBehindException, ex,
                                                  smartComponent.Name));
                }
            }

            // Reached when there is no code-behind or it threw.
            return String.Empty;
        }

        
        #endregion

        #region Internal

        /// <summary>
        /// update binding with respect to new value in a source property
        /// </summary>
        /// <param name="sourceProp"></param>
        /// <param name="binding"></param>
        private void UpdateBinding(DynamicProperty sourceProp, PropertyBinding binding)
        {
            // The dynamic property path has priority. Once the target property exists, the CLR
            // path is never tried, even if setting fails.
            IHasDynamicProperties hdp = binding.TargetObject as IHasDynamicProperties;
            // try to set it as dynamic property
            if (hdp != null)
            {
                DynamicProperty targetProp = hdp.Properties[binding.TargetProperty];
                if (targetProp != null)
                {
                    // Same cycle rule as for IO connections: a property already on the stack is
                    // not set again unless AllowCycle is true.
                    if (!binding.AllowCycle && _context.Contains(targetProp))
                    {
                        RaiseError(new ErrorEventArgs(binding.Parent, ErrorCode.IllegalPropertyBinding, targetProp.Name));
                        return;
                    }

                    _context.Push(targetProp);
                    // Setting the value can fire PropertyValueChanged and nested bindings, which
                    // check the stack pushed above.
                    ValueValidationInfo res = targetProp.TrySetValue(sourceProp.Value);
                    _context.Pop();

                    if (!res.Success)
                    {
                        RaiseError(new ErrorEventArgs(binding.Parent, ErrorCode.BindingFailed, res, targetProp.Name));
                    }

                    return;
                }
            }

            // try to set it through CLR property
            object uiTarget;
            PropertyInfo propInfo;
            // Reached only when the target has no dynamic property of that name.
            if(StationsHelper.GetCLRBindingTargetPropertyInfo(binding, out uiTarget, out propInfo))
            {
                // A value type that does not fit is skipped without raising an error, unlike a
                // failed dynamic property set.
                if (!propInfo.PropertyType.IsAssignableFrom(sourceProp.ValueType))
                {
                    return;
                }
                propInfo.SetValue(uiTarget, sourceProp.Value, null);
            }
        }

        /// <summary>
        /// Accepts a letter first, then letters, digits or '_', in either case. "Speed_2" passes,
        /// while "2Speed", "_a" and "" fail. Null throws NullReferenceException from
        /// ToLowerInvariant.
        /// </summary>
        public static bool IsValidIdentifier(string id)
        {
            // Lower-casing first lets the 'a'..'z' test accept upper case. Characters outside
            // ASCII still fall outside that range and are rejected.
            id = id.ToLowerInvariant();
            if (id.Length == 0)
                return false;

            for (int i = 0; i < id.Length; ++i)
            {
                var ch = id[i];
                if (ch < 'a' || ch > 'z')
                {
                    if (i == 0)
                        return false;

                    if (ch < '0' || ch > '9')
                    {
                        if (ch != '_')
                            return false;
                    }
                }
            }

            return true;
        }

        public void LibraryReplaced(SmartComponent component)
        {
            var codeBehind = CodeBehindManager.GetCodeBehind(component);
            if (codeBehind != null)
            {
                // Unlike the other hooks, exceptions from OnLibraryReplaced are not caught and
                // reach the caller.
                codeBehind.OnLibraryReplaced(component);
            }
        }

        #endregion
    }
}
