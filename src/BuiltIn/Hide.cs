using System;
using System.Linq;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Sets visibility to false
	/// </summary>
	internal class Hide : ActionBase
	{
		/// <summary>
		/// Validates a new property value
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="owningProperty">The property to be set</param>
		/// <param name="newValue">The property value to be set</param>
		/// <returns>The validation result</returns>
		public override ValueValidationInfo QueryPropertyValueValid( SmartComponent component, DynamicProperty owningProperty, object newValue )
		{
			// Any property accepts only null or a graphic object. Anything else fails validation.
			return new ValueValidationInfo(
				( newValue == null || newValue is IGfxObject )
				? ValueValidationResult.Ok
				: ValueValidationResult.Failed );
		}

		/// <summary>
		/// Executes when called in simulation or by the IOSignals
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <returns>True if executed successfully otherwise false</returns>
		protected override bool Execute( SmartComponent component )
		{
			ProjectObject obj = component.Properties["Object"].Value as ProjectObject;

			if( obj == null )
				return false;

			// check what geometries the project object has. If it has a collection we go through each
			// geometry in the collection otherwise we handle a primitive project object.
			var collectionObjects = SmartComponent.GetCollectionObjects( obj );

			// The object may expand to several items, and those that are not graphic objects are
			// skipped.
			foreach( var gfx in collectionObjects.OfType<IGfxObject>() )
			{
				using( new TransientChange( gfx as GraphicComponent ) )
				{
					GfxProperties.SetVisible( gfx, false );
				}
			}

			// The action succeeds once an object is set, even if nothing was hidden.
			return true;
		}
	}

}
