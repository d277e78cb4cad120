using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Stations;
using RobotStudio.API.Internal;
using ABB.Robotics.RobotStudio;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Comparer
	/// </summary>
	internal class Comparer : SmartComponentCodeBehind
	{
		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedProperty">The changed property</param>
		/// <param name="oldValue">The old property value</param>
		public override void OnPropertyValueChanged( SmartComponent component, DynamicProperty changedProperty, object oldValue )
		{
			// Both values must hold doubles for these casts to succeed.
			double valueA = (double)component.Properties["ValueA"].Value;
			double valueB = (double)component.Properties["ValueB"].Value;

			string currentOp = (string) component.Properties["Operator"].Value;

			bool result = false;

			// An unrecognised operator leaves the result false. With a NaN operand, every
			// comparison except "!=" is false.
			switch( currentOp )
			{
				case "==": result = ( valueA == valueB ); break;
				case "!=": result = ( valueA != valueB ); break;
				case "<":  result = ( valueA < valueB ); break;
				case "<=": result = ( valueA <= valueB ); break;
				case ">":  result = ( valueA > valueB ); break;
				case ">=": result = ( valueA >= valueB ); break;
			}

			// 0 = False
			// 1 = True
			component.IOSignals["Output"].Value = result ? 1 : 0;
		}
	}

}
