using System;
using System.Collections.Generic;
using System.Linq;
using ABB.Robotics.Math;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;

namespace RobotStudio.Services.Modeling.BuiltIn
{
	/// <summary>
	/// Represents a mathematical expression
	/// </summary>
	internal class Expression : SmartComponentCodeBehind
	{
		/// <summary> Key of the cached expression in the state cache </summary>
		private static readonly string CacheKey = "Expression";

		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="property">The dynamic property to be checked</param>
		/// <param name="newValue">The new value</param>
		/// <returns>Value validation result</returns>
		public override ValueValidationInfo QueryPropertyValueValid( ABB.Robotics.RobotStudio.Stations.SmartComponent component, ABB.Robotics.RobotStudio.Stations.DynamicProperty property, object newValue )
		{
			// Only the Expression property is checked. An empty expression is accepted and later
			// leaves everything unchanged.
			if( property.Name == "Expression" )
			{
				if( string.IsNullOrEmpty( (string)newValue ) )
				{
					return ValueValidationInfo.Valid;
				}

				MathExpression testExpression = new MathExpression( (string)newValue );

				if( !testExpression.IsValid )
				{
					return new ValueValidationInfo( ValueValidationResult.InvalidSyntax );
				}
			}

			return ValueValidationInfo.Valid;
		}

		/// <summary>
		/// The actual implementation inside codebehind
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="changedProperty">The changed property</param>
		/// <param name="oldValue">The old property value</param>
		public override void OnPropertyValueChanged( ABB.Robotics.RobotStudio.Stations.SmartComponent component, ABB.Robotics.RobotStudio.Stations.DynamicProperty changedProperty, object oldValue )
		{
			// A new expression rebuilds the variable properties as well as the result.
			if( changedProperty.Name == "Expression" )
			{
				UpdateExpression( component, true );
				return;
			}

			// Result is written by this component, so its own change is not evaluated again.
			if( changedProperty.Name == "Result" )
				return;

			// This path reuses the parsed expression and updates only the changed variable. Every
			// other property is assumed to hold a double.
			if( component.StateCache.ContainsKey( CacheKey ) )
			{
				MathExpression cachedExpression = (MathExpression) component.StateCache[CacheKey];
				cachedExpression.SetVariableValue( changedProperty.Name, (double) changedProperty.Value );

				if( cachedExpression.IsValid )
				{
					component.Properties["Result"].Value = cachedExpression.Evaluate();
				}
				return;
			}

			// When nothing is cached yet, the expression is parsed and evaluated without changing
			// the set of variables.
			UpdateExpression( component, false );
		}

		/// <summary>
		/// Updates the current expression evaluation result and dynamic properties.
		/// </summary>
		/// <param name="component">The smart component</param>
		/// <param name="updateVariables">If true variables will be updated</param>
		private void UpdateExpression( SmartComponent component, bool updateVariables )
		{
			string expressionStr = component.Properties["Expression"].Value as string;

			// An empty expression leaves the properties, the result and any earlier cached
			// expression as they are.
			if( string.IsNullOrEmpty( expressionStr ) )
			{
				return;
			}

			MathExpression expression = new MathExpression( expressionStr );

			// Even an invalid expression is cached, so later variable edits skip evaluation
			// instead of parsing again.
			component.StateCache[CacheKey] = expression;

			if( expression.IsValid )
			{
				if( updateVariables )
				{
					// get all the variables to publish
					List<string> oldVariables = new List<string>();

					foreach( DynamicProperty prop in component.Properties )
					{
						// Every double property except Result is treated as a variable. For "a+b"
						// with existing a and c, a is kept, b is added at 0.0 and c is removed.
						if( prop.ValueType == typeof( double ) && prop.Name != "Result" )
							oldVariables.Add( prop.Name );
					}

					// update dynamic properties, for each variable tha does not exist, add
					foreach( string var in expression.VariableNames )
					{
						if( oldVariables.Contains( var ) )
						{
							oldVariables.Remove( var );
							continue;
						}

						// add real property
						DynamicProperty p = new DynamicProperty( var, "System.Double" );
						p.Value = 0.0;
						component.Properties.Add( p );
					}

					// for each remaining, remove since they don't exist anymore
					foreach( string var in oldVariables )
					{
						component.Properties.Remove( var );
					}
				}

				// update the value of the variables
				foreach( DynamicProperty prop in component.Properties )
				{
					if( prop.ValueType != typeof( double ) ||
						prop.Name == "Result" )
						continue;

					// A freshly parsed expression holds no values, so every variable is set before
					// evaluating.
					expression.SetVariableValue( prop.Name, (double) prop.Value );
				}

				// Calculate result
				component.Properties["Result"].Value = expression.Evaluate();
			}
		}
	}

}
