/*
 * Acts as the modeling entry point. It holds a smart component manager created in the constructor,
 * builds the XML compiler lazily on first access, and hands out a new kin modeler on each call.
 * Its two public handlers keep each simulation configuration of a station in step with the
 * component tree. Added smart components that can be simulated join each configuration's simulated
 * objects, and removed components leave them. Both handlers then recurse into child graphic
 * components, so one call covers a whole subtree.
 */
using System;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Modeling
{
    public class ModelingService : IApiModelingService
    {
        private ISmartComponentManager _smartComponentService;
        private IApiXmlCompiler _xmlCompiler;

        public ModelingService()
        {
            _smartComponentService = new SmartComponentManager();
        }

        public ISmartComponentManager SmartComponent { get { return _smartComponentService; } }

        public IApiXmlCompiler XmlCompiler
        {
            get
            {
                if (_xmlCompiler == null)
                {
                    _xmlCompiler = new XmlCompiler();
                }

                return _xmlCompiler;
            }
        }

        /// <summary>
        /// A fresh instance comes back on every call; unlike the XML compiler, nothing is cached.
        /// </summary>
        public IApiKinModeler CreateKinModeler() { return new KinModeler(); }

        #region Public methods
        /// <summary>
        /// The smart component service will automatically add and remove components attached to a simulation runs
        /// </summary>
        /// <param name="component"></param>
        public void OnComponentAdded(GraphicComponent component)
        {
            Station station = component.ContainingProject as Station;
            // components are only simulated if the owning station is present
            if (station == null) return;

            SmartComponent smartComponent = component as SmartComponent;
            // Components that are not simulatable smart components are not added themselves, but
            // their children are still visited below.
            if (smartComponent != null && smartComponent.CanBeSimulated && station != null)
            {
                foreach (SimulationConfiguration simConfig in station.SimulationConfigurations)
                {
                    simConfig.SimulatedObjects.Add(smartComponent);
                }
            }

            IHasGraphicComponents hasGraphicComponents = component as IHasGraphicComponents;
            if (hasGraphicComponents != null)
            {
                foreach (GraphicComponent childComponent in hasGraphicComponents.GraphicComponents)
                {
                    this.OnComponentAdded(childComponent);
                }
            }
        }

        /// <summary>
        /// The smart component service will automatically add and remove components attached to a simulation
        /// </summary>
        /// <param name="component"></param>
        public void OnComponentRemoved(GraphicComponent component)
        {
            // Removal looks up the active station, while addition uses the component's own
            // containing project.
            Station station = Station.ActiveStation;
            if (station == null) return;

            foreach (SimulationConfiguration simConfig in station.SimulationConfigurations)
            {
                // Configurations that do not hold the component are skipped. The child recursion
                // below runs even when the station has no configurations.
                if (simConfig.SimulatedObjects.Contains(component))
                {
                    simConfig.SimulatedObjects.Remove(component);
                }
            }

            IHasGraphicComponents hasGraphicComponents = component as IHasGraphicComponents;
            if (hasGraphicComponents != null)
            {
                foreach (GraphicComponent childComponent in hasGraphicComponents.GraphicComponents)
                {
                    this.OnComponentRemoved(childComponent);
                }
            }
        }
        #endregion
    }
}
