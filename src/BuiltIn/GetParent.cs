using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// GetParent
	/// </summary>
	internal class GetParent : SmartComponentCodeBehind
	{
		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedProperty">The changed property</param>
		/// <param name="oldValue">The old property value</param>
		public override void OnPropertyValueChanged( ABB.Robotics.RobotStudio.Stations.SmartComponent component, ABB.Robotics.RobotStudio.Stations.DynamicProperty changedProperty, object oldValue )
		{
			if( changedProperty.Name == "Child" )
			{
				ProjectObject child = component.Properties["Child"].Value as ProjectObject;
				// Faces and wires report their owning Body rather than their direct parent. An
				// empty child gives an empty parent.
				ProjectObject parent = (child != null) ? ( (child is ABB.Robotics.RobotStudio.Stations.Face || child is ABB.Robotics.RobotStudio.Stations.Wire) ? child.GetInternalParentOfType< ABB.Robotics.RobotStudio.Stations.Body >() : child.Parent ) : null;

				component.Properties["Parent"].Value = parent;
			}
		}
	}

}
