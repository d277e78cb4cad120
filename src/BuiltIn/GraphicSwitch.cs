/*
 * Makes a pair of parts act as a two-state switch: an Input signal of 1 shows PartHigh and hides
 * PartLow, 0 does the reverse, and the value is copied to Output. Clicking either part in the
 * graphics view toggles Input, and the visibility change then follows through
 * OnIOSignalValueChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio.Stations.Forms;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    class GraphicSwitch : SmartComponentCodeBehind
    {
        /// <summary>
        /// Runs once per type, so one pick handler serves every switch component in the active
        /// station.
        /// </summary>
        static GraphicSwitch()
        {
            GraphicPicker.GraphicPick += new GraphicPickEventHandler(GraphicPicker_GraphicPick);
        }

        private static void GraphicPicker_GraphicPick(object sender, GraphicPickEventArgs e)
        {
            Part p = e.PickedObject as Part;
            if (p == null) return;

            //Loop all SC:s and check if the picked object is one of the source objects
            foreach (SmartComponent sc in Station.ActiveStation.FindGraphicComponentsByType(typeof(SmartComponent)))
            {
                // Matches components whose code-behind is this class and whose high or low part is
                // the clicked part. Selection is cancelled so that the click toggles the switch
                // instead of selecting the part.
                if (sc.CodeBehindLocation.StartsWith(typeof(GraphicSwitch).FullName)
                    && (p == sc.Properties["PartHigh"].Value as Part || p == sc.Properties["PartLow"].Value as Part))
                {
                    e.CancelSelection = true;
                    //Click on the Visualized object, toggle boolean source
                    sc.IOSignals["Input"].Value = 1 - (int)sc.IOSignals["Input"].Value; //Toggle boolean
                }
            }
        }

        public override IEnumerable<IOSignal> QueryInternalConnections(SmartComponent component, IOSignal input)
        {
            // Any input signal is reported as able to change Output.
            return new IOSignal[] { component.IOSignals["Output"] };
        }

        public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
        {
            Part value = changedProperty.Value as Part;
            // A newly assigned part takes its visibility from the current Input, so it matches the
            // switch state without waiting for a toggle.
            int on = (int)component.IOSignals["Input"].Value;
            if (value != null)
            {
                if (changedProperty.Name == "PartHigh")
                {
                    value.Visible = (on == 1);
                }
                if (changedProperty.Name == "PartLow")
                {
                    value.Visible = (on == 0);
                }
            }
        }

        public override void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal)
        {
            if (changedSignal.Name == "Input")
            {
                Part pHigh = component.Properties["PartHigh"].Value as Part;
                Part pLow = component.Properties["PartLow"].Value as Part;
                if (pHigh != null)
                {
                    pHigh.Visible = ((int)changedSignal.Value == 1);
                }
                if (pLow != null)
                {
                    pLow.Visible = ((int)changedSignal.Value == 0);
                }
                component.IOSignals["Output"].Value = changedSignal.Value;
            }
        }
    }
}
