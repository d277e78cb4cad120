using System;
using ABB.Robotics.RobotStudio.Stations;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Generates a random value between a minimum and a maximum
	/// </summary>
	internal class Random : ActionBase
	{
		/// <summary>
		/// A bound being validated is held here so the other bound can be checked against it; null
		/// means read the property. Both are cleared once a change is applied.
		/// </summary>
		private double? _min;
		private double? _max;
		/// <summary>
		/// One generator is shared by all instances.
		/// </summary>
		private static System.Random _rand = new System.Random();

		/// <summary>
		/// Validates a new property value
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="owningProperty">The property to be set</param>
		/// <param name="newValue">The property value to be set</param>
		/// <returns>The validation result</returns>
		public override ValueValidationInfo QueryPropertyValueValid( SmartComponent component, DynamicProperty owningProperty, object newValue )
		{
			if( owningProperty.Name == "Min" )
			{
				_min = (double)newValue;
				_max = _max ?? (double) component.Properties["Max"].Value;

				// Min must be strictly below Max; equal bounds fail. Min 5 with Max 5 returns
				// GreaterOrEqual.
				if( ( _min < _max && _min.HasValue && _max.HasValue ) )
					return ValueValidationInfo.Valid;

				// A rejected value is dropped so later checks read the property again.
				_min = null;
				return new ValueValidationInfo( ValueValidationResult.GreaterOrEqual );
			}

			if( owningProperty.Name == "Max" )
			{
				_max = (double)newValue;
				_min = _min ?? (double)component.Properties["Min"].Value;

				if( _min < _max && _min.HasValue && _max.HasValue )
					return ValueValidationInfo.Valid;

				_max = null;
				return new ValueValidationInfo( ValueValidationResult.LessOrEqual );
			}

			return ValueValidationInfo.Valid;
		}

		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedProperty">The changed property</param>
		/// <param name="oldValue">The old property value</param>
		public override void OnPropertyValueChanged( SmartComponent component, DynamicProperty changedProperty, object oldValue)
		{
			if( changedProperty.Name == "Min" )
			{
				_min = null;
				return;
			}

			if( changedProperty.Name == "Max" )
			{
				_max = null;
				return;
			}
		}

		/// <summary>
		/// Executes when called in simulation or by the IOSignals
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <returns>True if executed successfully otherwise false</returns>
		protected override bool Execute( SmartComponent component )
		{
			double min = (double)component.Properties["Min"].Value;
			double max = (double)component.Properties["Max"].Value;

			// NextDouble lies in [0, 1), so the result lies in [Min, Max). With Min 2, Max 4 and
			// 0.5 the value is 3.
			component.Properties["Value"].Value = min + ( _rand.NextDouble() * ( max - min ));
			return true;
		}
	}

}
