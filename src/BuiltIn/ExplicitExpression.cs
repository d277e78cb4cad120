using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Represents a mathematical expression
	/// </summary>
	internal class ExplicitExpression : Expression
	{
	}

}
