using System.Collections.Generic;
using System.Linq;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Sets the parent of a component
	/// </summary>
	internal class SetParent : SmartComponentCodeBehind
	{
		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedSignal">The changed signal</param>
		public override void OnIOSignalValueChanged( SmartComponent component, IOSignal changedSignal )
		{
			// Only Execute reaching 1 triggers the move. Other signals and falling edges are
			// ignored.
			if( changedSignal.Name == "Execute" && (int)changedSignal.Value == 1 )
			{
				// check properties
				IHasGraphicComponents newParent = component.Properties["Parent"].Value as IHasGraphicComponents;
				GraphicComponent child = component.Properties["Child"].Value as GraphicComponent;

				// If either the child or the parent is missing, nothing is changed.
				if( child != null && newParent != null )
				{
					bool keepTrans = (bool)component.Properties["KeepTransform"].Value;

					Matrix4 trans = Matrix4.Identity;
					// The global matrix is read before the move, because the new parent changes
					// the frame the local transform is relative to.
					if( keepTrans )
						trans = child.Transform.GlobalMatrix;

					// remove from old parent
					IHasGraphicComponents oldParent = child.Parent as IHasGraphicComponents;

					if( oldParent != null )
						oldParent.GraphicComponents.Remove( child, false );

					newParent.GraphicComponents.Add( child );

					// restore global matrix
					if( keepTrans )
						child.Transform.GlobalMatrix = trans;
				}
			}
		}
	}

}
