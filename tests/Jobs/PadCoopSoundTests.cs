using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DallaLio.Game;
using DallaLio.Game.Entities;
using DallaLio.Game.Level;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.UI;
using DallaLio.UI.Menus;
using Procyon.Tests.Procyon;
using Xunit;

namespace Procyon.Tests.Jobs
{
    public class PadCoopSoundTests
    {
        // XInput button bits.
        const ushort DPadDown = 0x0002, DPadLeft = 0x0004, Start = 0x0010, RB = 0x0200, A = 0x1000, B = 0x2000;

        /// <summary>
        /// Presses pad buttons until the condition holds (menus ignore input while they slide in).
        /// </summary>
        static bool PadUntil(GameDriver d, int pad, ushort buttons, Func<bool> condition, int tries = 60)
        {
            for (int i = 0; i < tries && !condition(); i++)
            {
                d.PadPress(pad, buttons);
                d.RunUntil(condition, 30);
                Thread.Sleep(10);
            }
            return condition();
        }

        /// <summary>
        /// Moves the top menu's cursor with the pad's D-pad to item index and presses A.
        /// </summary>
        static void PadChoose(GameDriver d, int pad, int index)
        {
            var menu = (MenuBase)LayerManager.Top();
            Assert.True(d.RunUntil(() => !menu.Transitioning), GameDriver.Stack());
            Assert.True(PadUntil(d, pad, DPadDown, () => menu.Selection == index, 20), GameDriver.Stack());
            d.PadPress(pad, A);
        }

        static bool Settled()
        {
            var menu = LayerManager.Top() as MenuBase;
            return menu != null && !menu.Transitioning;
        }

        static void WaitFor<T>(GameDriver d) where T : MenuBase
        {
            Assert.True(d.RunUntil(() => LayerManager.Top() is T && Settled()), typeof(T).Name + " not on top: " + GameDriver.Stack());
        }

        static void PadToMain(GameDriver d, int pad)
        {
            XInputPads.SetState(pad, new XINPUT_GAMEPAD());
            Assert.True(d.RunUntilTop<GameIntro>(), GameDriver.Stack());
            Assert.True(PadUntil(d, pad, A, () => LayerManager.Top() is Main), GameDriver.Stack());
        }

        /// <summary>
        /// From a sign-in prompt driven by the pad: Create New Player, type a fresh name, A.
        /// </summary>
        static string PadCreatePlayer(GameDriver d, int pad)
        {
            WaitFor<PlayerNameSelect>(d);
            var p1 = PlayerManager.Player1;
            PadChoose(d, pad, GameSettings.PlayerNames.Any(n => p1 == null || n != p1.Gamertag) ? 2 : 1);
            WaitFor<PlayerNameEdit>(d);
            string name = "hF" + Guid.NewGuid().ToString("N").Substring(0, 8);
            d.Type(name);
            d.PadPress(pad, A);
            return name;
        }

        static void Hold(int pad, ushort buttons = 0, byte rightTrigger = 0, short stickX = 0)
        {
            XInputPads.SetState(pad, new XINPUT_GAMEPAD { wButtons = buttons, bRightTrigger = rightTrigger, sThumbLX = stickX });
        }

        /// <summary>
        /// J38 + J43: pad 0 alone drives the menus to its gamepad settings (sign-in on the way),
        /// rebinds Bullet to RB and accepts; in game RB fires, and holding Powerup (RT) until the
        /// energy crosses one sixth rumbles pad 0. Rumble turned off from the pause menu's settings
        /// keeps the pad still through the same crossing; both choices are on disk.
        /// </summary>
        [Fact]
        public void PadRebindsBulletAndRumblesOnlyWhenOn()
        {
            using (var d = new GameDriver())
            {
                PadToMain(d, 0);
                PadChoose(d, 0, 3); // Help & Options
                WaitFor<HelpOptions>(d);
                PadChoose(d, 0, 3); // Settings
                WaitFor<SettingsWindows>(d);
                PadChoose(d, 0, 1); // Input Settings, chosen by the pad
                string name = PadCreatePlayer(d, 0);
                WaitFor<GamepadSettingsMenu>(d);
                PadChoose(d, 0, 2); // Bullet
                WaitFor<ButtonSelectBox>(d);
                d.Frames(5);
                d.PadPress(0, RB);
                WaitFor<GamepadSettingsMenu>(d);
                PadChoose(d, 0, 8); // Accept Changes
                WaitFor<SettingsWindows>(d);
                PlayerSettingsManager.GetSettings(PlayerManager.Player1).RunTutorial = false;

                Assert.True(PadUntil(d, 0, B, () => LayerManager.Top() is Main && Settled()), GameDriver.Stack());
                PadChoose(d, 0, 1); // Start New Game; then A through join, player, Begin 1P, Standard, Start Game
                Assert.True(PadUntil(d, 0, A, () => LayerManager.Contains(typeof(GameLayer)), 300), GameDriver.Stack());
                Assert.True(d.RunUntil(() => !LayerManager.Contains(typeof(LevelStartup)), 20000), GameDriver.Stack());
                var ship = LayerManager.GetEntry<GameLayer>(0).Level.Players[0];

                Hold(0, RB);
                d.Frames(30);
                Assert.True(ship.Statistics.BulletsFired > 0, "RB does not fire");
                Hold(0, rightTrigger: 255);
                Assert.True(d.RunUntil(() => XInputPads.GetVibration(0).wLeftMotorSpeed > 0, 1000), "no rumble; charge " + ship.WeaponCharge);

                Hold(0);
                Assert.True(PadUntil(d, 0, Start, () => LayerManager.Top() is Main && Settled()), GameDriver.Stack());
                PadChoose(d, 0, 4); // Help & Options of the pause menu
                WaitFor<HelpOptions>(d);
                PadChoose(d, 0, 3);
                WaitFor<SettingsWindows>(d);
                PadChoose(d, 0, 1);
                WaitFor<GamepadSettingsMenu>(d);
                d.PadPress(0, DPadLeft); // Rumble: Off
                PadChoose(d, 0, 8);
                WaitFor<SettingsWindows>(d);
                Assert.True(PadUntil(d, 0, B, () => !(LayerManager.Top() is MenuBase)), GameDriver.Stack());
                Assert.True(d.RunUntil(() => ship.WeaponCharge >= 1, 1000), "no recharge");
                Hold(0, rightTrigger: 255);
                int most = 0;
                d.RunUntil(() => { most = Math.Max(most, XInputPads.GetVibration(0).wLeftMotorSpeed); return ship.WeaponCharge < 0.1f; }, 1000);
                Assert.True(ship.WeaponCharge < 0.1f, "shield did not drain");
                Assert.Equal(0, most);

                var saved = new PlayerInfo(PlayerManager.Player1.Controller, name);
                PlayerSettingsManager.LoadPlayerSettings(saved, true);
                Assert.Equal(XboxButton.RightShoulder, PlayerSettingsManager.GetSettings(saved).XboxBulletButton);
                Assert.False(PlayerSettingsManager.GetSettings(saved).Rumble);
            }
        }

        static bool KeyUntil(GameDriver d, Keys key, Func<bool> condition, int tries = 100)
        {
            for (int i = 0; i < tries && !condition(); i++)
            {
                d.Press(key);
                d.RunUntil(condition, 30);
                Thread.Sleep(10);
            }
            return condition();
        }

        /// <summary>
        /// Main menu -> Start New Game -> the keyboard joins as a new player (arrow keys move it).
        /// </summary>
        static void KeyboardJoins(GameDriver d)
        {
            WaitFor<Main>(d);
            d.Press(Keys.Enter);
            WaitFor<PlayerSelection>(d);
            d.Press(Keys.Enter);
            WaitFor<PlayerNameSelect>(d);
            if (GameSettings.PlayerNames.Any())
                d.Press(Keys.Down);
            d.Press(Keys.Enter);
            WaitFor<PlayerNameEdit>(d);
            d.Type("hF" + Guid.NewGuid().ToString("N").Substring(0, 8));
            d.Press(Keys.Enter);
            WaitFor<PlayerSelection>(d);
            var settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
            settings.MouseType = MouseType.None;
            settings.RunTutorial = false;
        }

        /// <summary>
        /// Begin -> Standard -> Start Game (stage 1), then waits for play past the title card.
        /// </summary>
        static Level StartWithKeyboard(GameDriver d)
        {
            d.Press(Keys.Enter);
            WaitFor<ModeSelect>(d);
            d.Press(Keys.Enter);
            WaitFor<LevelSelect>(d);
            d.Press(Keys.Enter);
            Assert.True(d.RunUntil(() => LayerManager.Contains(typeof(GameLayer)) && !LayerManager.Contains(typeof(LevelStartup)), 20000), GameDriver.Stack());
            return LayerManager.GetEntry<GameLayer>(0).Level;
        }

        /// <summary>
        /// J8 + J23/J24 co-op: the keyboard is player 1, pad 1 joins as player 2 (its own sign-in),
        /// Begin 2P leads to a level with two ships and two HUDs, and each ship moves only from
        /// its own device.
        /// </summary>
        [Fact]
        public void SecondPadJoinsAndBothShipsMoveFromTheirOwnDevices()
        {
            using (var d = new GameDriver())
            {
                Assert.True(d.RunUntilTop<GameIntro>(), GameDriver.Stack());
                Assert.True(KeyUntil(d, Keys.Enter, () => LayerManager.Top() is Main), GameDriver.Stack());
                KeyboardJoins(d);
                XInputPads.SetState(1, new XINPUT_GAMEPAD());
                d.Frames(3);
                d.PadPress(1, A);
                PadCreatePlayer(d, 1);
                WaitFor<PlayerSelection>(d);
                Assert.NotNull(PlayerManager.Player2);
                Assert.NotSame(PlayerManager.Player1.Controller, PlayerManager.Player2.Controller);

                var level = StartWithKeyboard(d);
                Assert.Equal(2, level.Players.Length);
                int huds = 0;
                for (Layer l = LayerManager.Top(); l != null; l = l.Prev)
                    huds += l is MainHud ? 1 : 0;
                Assert.Equal(2, huds);

                Player one = level.Players[0], two = level.Players[1];
                float x1 = one.Position.X, x2 = two.Position.X;
                d.KeyDown(Keys.Right);
                d.Frames(30);
                d.KeyUp(Keys.Right);
                d.Frames(30);
                Assert.True(one.Position.X > x1, "keyboard did not move player 1");
                Assert.Equal(x2, two.Position.X);

                x1 = one.Position.X;
                Hold(1, stickX: -32767);
                d.Frames(30);
                Hold(1);
                Assert.True(two.Position.X < x2, "pad 1 did not move player 2");
                Assert.Equal(x1, one.Position.X);
            }
        }

        /// <summary>
        /// Started, with audio still queued.
        /// </summary>
        static unsafe bool Playing(XAudio2SourceVoice voice)
        {
            XAUDIO2_VOICE_STATE state;
            voice.GetState(&state);
            return voice.IsStarted && state.BuffersQueued > 0;
        }

        /// <summary>
        /// The voices playing now that stay playing while one of them is given a further buffer
        /// (a streaming song refills; effects are one buffer each).
        /// </summary>
        static XAudio2SourceVoice Streaming()
        {
            var sw = Stopwatch.StartNew();
            while (!XAudio2SourceVoice.Live.Any(Playing) && sw.ElapsedMilliseconds < 2000)
                Thread.Sleep(5);
            var live = XAudio2SourceVoice.Live;
            var given = live.Select(v => v.BuffersSubmitted).ToArray();
            var steady = live.Select(Playing).ToArray();
            while (sw.ElapsedMilliseconds < 6000)
            {
                Thread.Sleep(5);
                for (int i = 0; i < live.Length; i++)
                {
                    steady[i] &= Playing(live[i]);
                    if (steady[i] && live[i].BuffersSubmitted > given[i])
                        return live[i];
                }
            }
            return null;
        }

        static bool RunUntilAudio(GameDriver d, Func<bool> condition)
        {
            return d.RunUntil(() => { Thread.Sleep(2); return condition(); }, 1000);
        }

        /// <summary>
        /// Sounds and music through SoundEffects/Music -> Procyon.Audio.System -> RenmeFen ->
        /// the XAudio2 stand-in: Theme streams after the intro, UI_GameStart is given to a voice,
        /// in game the level music streams and the held weapon cue plays; pause holds every
        /// voice and resuming plays the music and the weapon again.
        /// </summary>
        [Fact]
        public void CuesAndMusicReachTheVoicesAndPauseHoldsThem()
        {
            using (var d = new GameDriver())
            {
                Assert.True(d.RunUntilTop<GameIntro>(), GameDriver.Stack());
                Assert.True(KeyUntil(d, Keys.Enter, () => LayerManager.Top() is StartScreen), GameDriver.Stack());
                var theme = Streaming();
                Assert.NotNull(theme);

                var given = XAudio2SourceVoice.Live.ToDictionary(v => v, v => v.BuffersSubmitted);
                Assert.True(KeyUntil(d, Keys.Enter, () => LayerManager.Top() is Main), GameDriver.Stack());
                Assert.Contains(XAudio2SourceVoice.Live, v => v != theme && v.BuffersSubmitted > given[v]);

                KeyboardJoins(d);
                StartWithKeyboard(d);
                var music = Streaming();
                Assert.NotNull(music);

                given = XAudio2SourceVoice.Live.ToDictionary(v => v, v => v.BuffersSubmitted);
                d.KeyDown(Keys.A);
                Assert.True(RunUntilAudio(d, () => XAudio2SourceVoice.Live.Any(v => v != music && Playing(v) && v.BuffersSubmitted > given[v])), "no weapon cue");
                var held = XAudio2SourceVoice.Live.Where(v => v != music && Playing(v) && v.BuffersSubmitted > given[v]).ToList();
                for (int i = 0; i < 30; i++)
                {
                    d.Frame();
                    Thread.Sleep(10);
                    held.RemoveAll(v => !Playing(v));
                }
                var weapon = Assert.Single(held);

                d.Press(Keys.Escape);
                Assert.True(RunUntilAudio(d, () => LayerManager.Top() is Main && !XAudio2SourceVoice.Live.Any(Playing)), "still playing in pause: " + GameDriver.Stack());
                WaitFor<Main>(d);
                d.Press(Keys.Escape);
                Assert.True(RunUntilAudio(d, () => Playing(music) && Playing(weapon)), "not resumed: " + GameDriver.Stack());
            }
        }
    }
}
