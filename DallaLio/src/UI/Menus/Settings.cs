/*
 * Audio settings menu with two pivots that step sound and music volume in tens from 0 to 100. Each
 * change is written to GameSettings and sent to the audio player at once, so the player hears it
 * right away. The volumes held when the menu opened are kept. On exit they are restored unless
 * Accept was chosen, which sets a flag and writes the settings out.
 */
using System;
using ProcyonPlatform.Math;

using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Math;
using DallaLio.Game;

namespace DallaLio.UI.Menus
{
    public class Settings : MenuBase, IGamerRequired
    {
        ILoader content;

        MenuPivot sound;
        MenuPivot music;

        /// <summary>
        /// Volumes captured at open; OnExit restores these when the menu is left without accepting.
        /// </summary>
        int originalMusic;
        int originalSound;

        bool accept = false;

        public Settings(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller)
            : base(renderer, parent, font, controller, true)
        {
            this.content = content;

            originalMusic = GameSettings.MusicVolume;
            originalSound = GameSettings.SoundVolume;

            SetButtonText("", null, "Accept Settings", new Action(AcceptSettingsCallback), "Cancel", new Action(MenuBackCallback));

            AddTitle("Audio Settings");

            const float width = 1.0f;

            // The pivot index is the volume divided by 10, so a stored 70 opens on "70%" at index
            // 7. Integer division drops any remainder, so 75 also opens on index 7.
            sound = new MenuPivot(renderer, font, "Sound Volume", new string[] { "Off", "10%", "20%",  "30%", "40%",
                    "50%","60%", "70%", "80%","90%","100%"}, originalSound / 10, SoundChanged, 0.4f, width);
            AddMenuItem(sound);

            music = new MenuPivot(renderer, font, "Music Volume", new string[] { "Off", "10%", "20%",  "30%", "40%",
                    "50%", "60%", "70%","80%","90%","100%"}, originalMusic / 10, MusicChanged, 0.4f, width);
            AddMenuItem(music);
        }

        private void SoundChanged(int i)
        {
            // Inverse of the index mapping: index 7 becomes volume 70.
            GameSettings.SoundVolume = i * 10;
            ProcyonContext.SoundEffects.SetVolume(GameSettings.SoundVolume);
        }

        private void MusicChanged(int i)
        {
            GameSettings.MusicVolume = i * 10;
            ProcyonContext.Music.SetVolume(GameSettings.MusicVolume);
        }

        void DummyPivot(int b) { }

        void AcceptSettingsCallback()
        {
            accept = true;
            GameSettings.Write();

            ExitMenu();
        }

        protected override void OnExit()
        {
            if(!accept)
            {
                // The values are restored through the change handlers, so GameSettings and the
                // live audio volumes both revert.
                MusicChanged(originalMusic / 10);
                SoundChanged(originalSound / 10);
            }
            base.OnExit();
        }
    }
}
