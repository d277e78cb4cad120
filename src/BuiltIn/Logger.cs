/*
 * Builds a log message from the Format template, whose {name} or {name:type} placeholders become
 * dynamic properties of the component. The message is written to the RobotStudio log with the
 * chosen Severity when the action runs. The template is parsed again on every property change
 * except Message and Severity. Parsing creates or retypes properties as needed and removes any
 * that the template no longer names.
 */
using System;
using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    class Logger : ActionBase
    {
        public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
        {
            // Changes to Message or Severity do not alter the template, so parsing is skipped.
            if (changedProperty.Name == "Message"
                || changedProperty.Name == "Severity")
            {
                return;
            }

            // Starts by marking every placeholder property for removal. Each one the template
            // still names is struck from this list below.
            List<string> removeProps = new List<string>();
            foreach (DynamicProperty d in component.Properties)
            {
                if (d.Name != "Format"
                    && d.Name != "Message"
                    && d.Name != "Severity")
                {
                    removeProps.Add(d.Name);
                }
            }
            string format = (string)component.Properties["Format"].Value;
            string message = "";

            int parseOffset = 0;
            while (parseOffset < format.Length)
            {
                int start = format.IndexOf('{', parseOffset);
                if (start == -1)
                {
                    message += format.Substring(parseOffset);
                    break;
                }
                else
                {
                    message += format.Substring(parseOffset, start - parseOffset);
                    // parseOffset moves just past the closing brace. For "Got {n:i}!", the brace
                    // at 4 closes at 8, which gives offset 9 and the name text "n:i".
                    parseOffset = 1 + format.IndexOf('}', start + 1);

                    // With no closing brace, IndexOf returned -1, so the rest of the format from
                    // the open brace on is left out of the message.
                    if (parseOffset == 0)
                        break;
                    string prop = format.Substring(start + 1, parseOffset - start - 2).Trim();

                    string[] temp = prop.Split(new Char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

                    // An empty or invalid name appends nothing, so "{}" vanishes from the message.
                    if (temp.Length > 0 && SmartComponentManager.IsValidIdentifier(temp[0]))
                    {
                        prop = temp[0];
                        if (removeProps.Contains(prop))
                        {
                            removeProps.Remove(prop);
                        }
                        String type;
                        // The type letter after the colon selects the property type: d is Double,
                        // i is Int32 and o is ProjectObject. Any other letter, or none, gives
                        // String.
                        if (temp.Length == 1)
                            type = typeof(String).FullName;
                        else
                            switch (temp[1])
                            {
                                case "d":
                                    type = typeof(Double).FullName; break;
                                case "i":
                                    type = typeof(Int32).FullName; break;
                                case "o":
                                    type = typeof(ProjectObject).FullName; break;
                                default:
                                    type = typeof(String).FullName; break;
                            }
                        DynamicProperty p = component.Properties[prop];
                        // A property of the wrong type is replaced by a new one, so changing {n:i}
                        // to {n:d} discards the old value.
                        if (p == null || p.ValueType.FullName != type)
                        {
                            if (p != null)
                            {
                                component.Properties.Remove(prop);
                            }
                            component.Properties.Add(p = new DynamicProperty(prop, type));
                        }
                        object value = p.Value;
                        // A null value shows as "(null)".
                        message += value != null ? value.ToString() : "(null)";
                    }
                }
            }

            //Cleanup unused properties
            foreach (string s in removeProps)
            {
                component.Properties.Remove(s);
            }
            component.Properties["Message"].Value = message;
        }

        protected override bool Execute(SmartComponent component)
        {
            string completeMessage = (string)component.Properties["Message"].Value;
            // Severity is stored as an int and cast to the log severity enum.
            LogMessageSeverity logSeverity = (LogMessageSeverity)(int)component.Properties["Severity"].Value;
            ABB.Robotics.RobotStudio.Logger.AddMessage(new LogMessage(completeMessage, logSeverity));
            return true;
        }
    }
}
