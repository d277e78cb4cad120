/*
 * Lets the user pick one .sat file by name. A Directory change fills the allowed values of
 * SelectedPart from that folder. A SelectedPart change swaps the component's graphics for the
 * loaded Part.
 */
using System.Collections.Generic;

using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;
using RobotStudio.Resources;
using System.Security.Cryptography;
using System.IO;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    class PartSelectorV2 : SmartComponentCodeBehind
    {
        public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
        {
            if (changedProperty.Name == "Directory")
            {
                string[] filenames = Directory.Exists((string)changedProperty.Value) ? Directory.GetFiles((string)changedProperty.Value, "*.sat") : new string[0];

                // Starts as null and gains a semicolon before every name after the first: x.sat,
                // y.sat and z.sat give "x;y;z". No files leaves it null.
                string allowedValues = null;
                foreach (string s in filenames)
                {
                    if (allowedValues == null)
                        allowedValues = "";
                    else
                        allowedValues += ";";

                    allowedValues += Path.GetFileNameWithoutExtension(s);
                }
                component.Properties["SelectedPart"].Attributes.Add(KnownAttributeKey.AllowedValues, allowedValues);
            }
            else if (changedProperty.Name == "SelectedPart")
            {
                // Removes the first graphic component until none remain, so the list is empty
                // before the new part is added.
                while (component.GraphicComponents.Count > 0)
                {
                    component.GraphicComponents.Remove(component.GraphicComponents[0]);
                }

                // The file name is SelectedPart plus ".sat" inside Directory, with a null
                // Directory treated as empty. A missing file leaves no part loaded.
                string path = Path.Combine((string)component.Properties["Directory"].Value ?? "",(string)changedProperty.Value + ".sat");
                if (File.Exists(path))
                {
                    Part p = Part.Load(path);
                    component.GraphicComponents.Add(p);
                }
            }
        }
    }
}
