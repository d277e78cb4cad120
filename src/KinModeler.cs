/*
 * Provides an internal IApiKinModeler implementation built through an empty parameterless
 * constructor.
 */
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Modeling
{
	internal class KinModeler : IApiKinModeler
	{
		#region Constructor
			public KinModeler()
			{
			}
		#endregion
	}
}
