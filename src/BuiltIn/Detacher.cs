using System.Linq;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Detaches a child
	/// </summary>
	internal class Detacher : ActionBase
	{
		/// <summary>
		/// Execute the detach action
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <returns>True if successful, otherwise false</returns>
		protected override bool Execute( ABB.Robotics.RobotStudio.Stations.SmartComponent component )
		{
			IAttachableChild child = component.Properties["Child"].Value as IAttachableChild;

			if( child == null )
				return false;

			// Mechanism links are never detached by this action.
			if( child is IMechanismLink )
				return false;

			bool result = false;

			using( new TransientChange( child as GraphicComponent ) )
			{
				// check properties
				bool keepPosition = (bool)component.Properties["KeepPosition"].Value;

				// The global matrix is captured before detaching so the child can keep its world
				// position once the parent frame is gone.
				Matrix4 globalTrans = Matrix4.Identity;
				if( keepPosition )
					globalTrans = (( IHasTransform ) child).Transform.GlobalMatrix;

				// detach from the parent found among the station attachments, false if there is none
				result = ( Station.ActiveStation.Attachments.FirstOrDefault( a => a.AttachmentChild == child )?.AttachmentParent as IAttachableParent )?.Detach( child )?? false;

				// restore global matrix
				if( keepPosition )
					(( IHasTransform ) child).Transform.GlobalMatrix = globalTrans;
			}

			// The result is false when the child had no parent among the station attachments.
			return result;
		}
	}

}
