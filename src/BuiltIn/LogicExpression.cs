using System;
using System.Collections.Generic;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.Math;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    /// <summary>
    /// Drives Result from a boolean expression. Each variable name in the expression has a digital
    /// input of the same name.
    /// </summary>
    internal class LogicExpression : SmartComponentCodeBehind
    {
        /// <summary>
        /// The parsed expression stays in the state cache, so a signal change only sets one
        /// variable and evaluates again.
        /// </summary>
        private static readonly string CacheKey = "Expression";

        public override ValueValidationInfo QueryPropertyValueValid(SmartComponent component, DynamicProperty property, object newValue)
        {
            if (property.Name == "Expression")
            {
                if (string.IsNullOrEmpty((string)newValue))
                {
                    // Empty expressions are considered valid but not evaluated
                    return ValueValidationInfo.Valid;
                }
                ABB.Robotics.Math.LogicExpression expression = new ABB.Robotics.Math.LogicExpression((string)newValue);
                if (!expression.IsValid)
                {
                    return new ValueValidationInfo(ValueValidationResult.ErrorInvalidSyntax);
                }
            }
            return ValueValidationInfo.Valid;
        }

        public override void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal)
        {
            // Result is the output and is never treated as an expression variable.
            if (changedSignal.Name != "Result")
            {
                if (component.StateCache.ContainsKey(CacheKey))
                {
                    ABB.Robotics.Math.LogicExpression expression = (ABB.Robotics.Math.LogicExpression)component.StateCache[CacheKey];
                    // A signal counts as true only when its value is exactly 1.
                    expression.SetVariableValue(changedSignal.Name, ((int)changedSignal.Value) == 1);
                    if (expression.IsValid)
                    {
                        component.IOSignals["Result"].Value = expression.Evaluate() ? 1 : 0;
                    }
                }
                else
                {
                    // Without a cached expression, it is parsed again here, but the set of signals
                    // is left unchanged.
                    UpdateExpression(component, false);
                }
            }
        }

        public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
        {
            if (changedProperty.Name == "Expression")
            {
                // Only an edited expression rebuilds the input signals.
                UpdateExpression(component, true);
            }
        }

        /// <summary>
        /// Updates the expression result in "Result" signal
        /// </summary>
        /// <param name="component"></param>
        /// <param name="updateVariables">If true, the IO signals will be created/removed to match the current variable names in the expression</param>
        private void UpdateExpression(SmartComponent component, bool updateVariables)
        {
            string expressionString = component.Properties["Expression"].Value as string;
            if (string.IsNullOrEmpty(expressionString))
            {
                // Empty expressions are valid
                component.StateCache.Remove(CacheKey);
                return;
            }
            ABB.Robotics.Math.LogicExpression expression = new ABB.Robotics.Math.LogicExpression(expressionString);
            // Even an invalid expression is cached, so later signal changes skip evaluation
            // through IsValid rather than parsing again.
            component.StateCache[CacheKey] = expression;
            if (expression.IsValid)
            {
                if (updateVariables)
                {
                    // Add/remove signals to match the variable names in the expression
                    List<string> signalsToRemove = new List<string>();
                    // Signals still named by a variable survive with their current values. For
                    // example, changing "A & B" to "A | C" keeps A, adds C and removes B.
                    foreach (IOSignal signal in component.IOSignals)
                    {
                        if (signal.Name != "Result")
                        {
                            // Assume all except Result should be removed and re-added if still in expression
                            signalsToRemove.Add(signal.Name);
                        }
                    }
                    foreach (string variable in expression.VariableNames)
                    {
                        if (signalsToRemove.Contains(variable) == true)
                        {
                            // Keep this one, as it's still matching the variable name
                            signalsToRemove.Remove(variable);
                        }
                        else
                        {
                            // No signal for this variable, add new one
                            IOSignal newSignal = new IOSignal(variable, IOSignalType.DigitalInput);
                            component.IOSignals.Add(newSignal);
                        }
                    }
                    foreach (string nameToRemove in signalsToRemove)
                    {
                        component.IOSignals.Remove(nameToRemove);
                    }
                }

                // Update input variables in expression to those in I/O signals
                foreach (IOSignal signal in component.IOSignals)
                {
                    if (signal.Name != "Result")
                    {
                        expression.SetVariableValue(signal.Name, ((int)signal.Value) == 1);
                    }
                }
                // Update output
                component.IOSignals["Result"].Value = expression.Evaluate() ? 1 : 0;
            }
        }
    }
}
