using System;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Selector
	/// </summary>
	internal class Selector : SmartComponentCodeBehind
	{
		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedProperty">The changed property</param>
		/// <param name="oldValue">The old property value</param>
		public override void OnPropertyValueChanged( SmartComponent component, DynamicProperty changedProperty, object oldValue )
		{
			// Only a Parent or Index change recomputes Child; skipping Child avoids re-running
			// when Child is set below.
			if( changedProperty.Name != "Child" )
			{
				IHasGraphicComponents parent = (IHasGraphicComponents)component.Properties["Parent"].Value;
				GraphicComponent child = null;

				if( parent != null )
				{
					int index = (int)component.Properties["Index"].Value;

					if( index >= 0 && parent.GraphicComponents.Count > index )
					{
						child = parent.GraphicComponents[index];
					}
				}

				// Child becomes null when there is no parent or Index is out of range.
				component.Properties["Child"].Value = child;
			}
		}

	}

}
