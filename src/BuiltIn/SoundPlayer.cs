/*
 * Plays the SoundAsset when the action runs and records the event for simulation playback. The
 * player is built lazily over an in-memory copy of the asset data and cached in StateCache. Any
 * property change disposes the player, so the next run rebuilds it from the current values.
 */
using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Stations;
using ABB.Robotics.RobotStudio;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Modeling.BuiltIn
{
    class SoundPlayer : ActionBase
    {
        private System.Media.SoundPlayer EnsureSound(SmartComponent component)
        {
            object obj;
            if (!component.StateCache.TryGetValue("SoundPlayer", out obj))
            {
                System.IO.Stream stream = null;
                Asset soundAsset = (Asset)component.Properties["SoundAsset"].Value;
                // With no asset nothing is cached and null is returned, so Execute does nothing.
                if (soundAsset != null)
                {
                    stream = new System.IO.MemoryStream(soundAsset.GetData());
                }

                if (stream != null)
                {
                    obj = new System.Media.SoundPlayer(stream);
                    component.StateCache.Add("SoundPlayer", obj);
                }
            }
            return obj as System.Media.SoundPlayer;
        }

        protected override bool Execute(SmartComponent component)
        {
            System.Media.SoundPlayer player = EnsureSound(component);
            if (player != null)
            {
                player.Play();
                // The event is recorded only when a sound was actually started.
                SimRecorder.RecordEvent(component, SimEventType.Sound);
            }
            return true;
        }

        public override void OnPropertyValueChanged(SmartComponent component, DynamicProperty changedProperty, object oldValue)
        {
            object obj;
            if (component.StateCache.TryGetValue("SoundPlayer", out obj))
            {
                ((System.Media.SoundPlayer)obj).Stream.Dispose();
                ((System.Media.SoundPlayer)obj).Dispose();
            }
            // Removing the key does nothing when no player was cached.
            component.StateCache.Remove("SoundPlayer");
        }
    }
}
