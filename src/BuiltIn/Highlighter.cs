/*
 * Tints a chosen graphic object with a Selection render state while the Active signal is nonzero,
 * and removes the tint otherwise. The colour comes from the Color and Opacity properties. Each add
 * or remove is paired with a HighlightChange pushed onto the project undo context, so undo and
 * redo replay the render-state edits. When Object changes, the highlight is first stripped from
 * the previous object, and Update then applies the current state to the new one.
 */
using System;

using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;
using System.Drawing;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    /// <summary>
    /// Undo record for one highlight edit. Redo repeats the recorded action and Undo applies its
    /// opposite, both on render-state slot 0.
    /// </summary>
    class HighlightChange : IChange
    {
        private bool _highlight;
        private IGfxObject _obj;
        private Color _clr;

        internal HighlightChange(IGfxObject obj, Color color, bool highlight)
        {
            _highlight = highlight;
            _obj = obj;
            _clr = color;
        }

        #region IChange Members

        public void Redo()
        {
            if (_highlight)
            {
                _obj.Gfx.AddRenderState(GfxRenderStateUsage.Selection, _clr, 0);
            }
            else
            {
                _obj.Gfx.RemoveRenderState(GfxRenderStateUsage.Selection, 0);
            }
        }

        public void Undo()
        {
            if (_highlight)
            {
                _obj.Gfx.RemoveRenderState(GfxRenderStateUsage.Selection, 0);
            }
            else
            {
                _obj.Gfx.AddRenderState(GfxRenderStateUsage.Selection, _clr, 0);
            }
        }

        #endregion
    }
    class Highlighter : SmartComponentCodeBehind
    {

        public override void OnLoad(SmartComponent component)
        {
            base.OnLoad(component);
            // Applies the stored Active state as soon as the component is loaded.
            Update(component);
        }

        public override ValueValidationInfo QueryPropertyValueValid(SmartComponent component, DynamicProperty property, object newValue)
        {
            ABB.Robotics.Math.Vector3 val = (ABB.Robotics.Math.Vector3)newValue;
            // Each of the three channels must lie in 0..255, the range Color.FromArgb accepts. For
            // example, (300, 0, 0) is reported TooLarge.
            if (val.x < 0 || val.y < 0 || val.z < 0)
                return new ValueValidationInfo(ValueValidationResult.TooSmall);
            else if (val.x > 255 || val.y > 255 || val.z > 255)
                return new ValueValidationInfo(ValueValidationResult.TooLarge);
            return ValueValidationInfo.Valid;
        }


        public override void OnIOSignalValueChanged(SmartComponent component, IOSignal changedSignal)
        {
            Update(component);
        }

        public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
        {
            //First remove old object, unless it was the first change
            if(changedProperty.Name == "Object")
            {
                // oldValue is null the first time Object is set, so nothing is removed then.
                IGfxObject oldGfx = oldValue as IGfxObject;
                if(oldGfx != null)
                {
                    oldGfx.Gfx.RemoveRenderState(GfxRenderStateUsage.Selection, 0);
                    Project.UndoContext.AddChange(new HighlightChange(oldGfx, GetColor(component), false));
                }
            }
            Update(component);
        }

        private Color GetColor(SmartComponent component)
        {
            ABB.Robotics.Math.Vector3 col = (ABB.Robotics.Math.Vector3)component.Properties["Color"].Value;
            // Opacity becomes alpha, and the vector's x, y and z become red, green and blue. Color
            // (255, 0, 0) with Opacity 128 gives half-transparent red.
            return Color.FromArgb((int)component.Properties["Opacity"].Value, (int)col[0], (int)col[1], (int)col[2]);
        }

        private void Update(SmartComponent component)
        {
            GraphicComponent gc = (GraphicComponent)component.Properties["Object"].Value;
            if (gc == null)
            {
                return;
            }

            // TransientChange suspends undo and change events only when the object is a registered
            // transient copy during simulation, so edits to ordinary objects keep their undo
            // records.
            using (TransientChange tc = new TransientChange(gc))
            {
                Color color = GetColor(component);

                IGfxObject gfxObj = gc as IGfxObject;
                // Any nonzero Active value turns the highlight on.
                if ((int)component.IOSignals["Active"].Value != 0)
                {
                    gfxObj.Gfx.AddRenderState(GfxRenderStateUsage.Selection, color, 0);
                    Project.UndoContext.AddChange(new HighlightChange(gc, color, true));
                }
                else
                {
                    gfxObj.Gfx.RemoveRenderState(GfxRenderStateUsage.Selection, 0);
                    Project.UndoContext.AddChange(new HighlightChange(gfxObj, color, false));
                }
            }
        }
    }
}
