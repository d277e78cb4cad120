using System;
using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Converter between Vector3 and Double
	/// </summary>
	internal class VectorConverter : SmartComponentCodeBehind
	{
		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedProperty">The changed property</param>
		/// <param name="oldValue">The old property value</param>
		public override void OnPropertyValueChanged( SmartComponent component, DynamicProperty changedProperty, object oldValue )
		{
			if( changedProperty.Name == "Vector" )
			{
				if( !component.StateCache.ContainsKey( "Lock" ) )
				{
					// The vector is split into X, Y and Z only when the change did not come from
					// the else branch below.
					Vector3 v = (Vector3)changedProperty.Value;

					component.Properties["X"].Value = v.x;
					component.Properties["Y"].Value = v.y;
					component.Properties["Z"].Value = v.z;
				}
			}
			else
			{
				// Lock marks that Vector is being rebuilt from X, Y and Z, so the Vector branch
				// does not write these values back.
				component.StateCache.Add( "Lock", true );

				// Any change other than Vector rebuilds the whole vector from all three
				// components.
				component.Properties["Vector"].Value = new Vector3(
					(double)component.Properties["X"].Value,
					(double)component.Properties["Y"].Value,
					(double)component.Properties["Z"].Value );

				component.StateCache.Remove( "Lock" );
			}
		}
	}

}
