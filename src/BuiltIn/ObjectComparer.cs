using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// ObjectComparer
	/// </summary>
	internal class ObjectComparer : SmartComponentCodeBehind
	{
		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedProperty">The changed property</param>
		/// <param name="oldValue">The old property value</param>
		public override void OnPropertyValueChanged( ABB.Robotics.RobotStudio.Stations.SmartComponent component, ABB.Robotics.RobotStudio.Stations.DynamicProperty changedProperty, object oldValue )
		{
			ProjectObject objA = (ProjectObject)component.Properties["ObjectA"].Value;
			ProjectObject objB = (ProjectObject)component.Properties["ObjectB"].Value;


			// Output is 1 when both properties hold the same object, and also when both are empty.
			component.IOSignals["Output"].Value = ( objA == objB ) ? 1 : 0;
		}
	}

}
