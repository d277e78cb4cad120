using System;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Converter between different types of properties/IO
	/// </summary>
	internal class Converter : SmartComponentCodeBehind
	{
		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedProperty">The changed property</param>
		/// <param name="oldValue">The old property value</param>
		public override void OnPropertyValueChanged( SmartComponent component, DynamicProperty changedProperty, object oldValue )
		{
			// Each branch returns, so one change drives exactly one mapping.
			if( changedProperty.Name == "AnalogProperty" )
			{
				component.IOSignals["AnalogOutput"].Value = changedProperty.Value;
				return;
			}

			if( changedProperty.Name == "DigitalProperty" )
			{
				component.IOSignals["DigitalOutput"].Value = changedProperty.Value;
				// Any digital value other than 1 counts as false.
				component.Properties["BooleanProperty"].Value = (int)changedProperty.Value == 1;
				return;
			}

			if( changedProperty.Name == "BooleanProperty" )
			{
				// True maps to 1 and false to 0, keeping the digital and boolean properties in
				// step.
				component.Properties["DigitalProperty"].Value = (bool)changedProperty.Value?1:0;
				return;
			}

			if( changedProperty.Name == "GroupProperty" )
			{
				component.IOSignals["GroupOutput"].Value = changedProperty.Value;
				return;
			}
		}

		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="signal">The changed signal</param>
		public override void OnIOSignalValueChanged( SmartComponent component, IOSignal signal )
		{
			// Inputs are copied into the matching properties, not straight to the outputs.
			if( signal.Name == "AnalogInput" )
			{
				component.Properties["AnalogProperty"].Value = signal.Value;
				return;
			}

			if( signal.Name == "DigitalInput" )
			{
				component.Properties["DigitalProperty"].Value = signal.Value;
				return;
			}

			if( signal.Name == "GroupInput" )
			{
				component.Properties["GroupProperty"].Value = signal.Value;
				return;
			}
		}
	}

}
