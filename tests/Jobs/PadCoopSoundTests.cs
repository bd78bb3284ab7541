using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DallaLio.Game;
using DallaLio.Game.Entities;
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
        const ushort DPadLeft = 0x0004, Start = 0x0010, RB = 0x0200, A = 0x1000, B = 0x2000;

        static void PadToMain(GameDriver d, int pad)
        {
            XInputPads.SetState(pad, new XINPUT_GAMEPAD());
            Assert.True(d.RunUntilTop<GameIntro>(), GameDriver.Stack());
            Assert.True(d.PadPressUntil(pad, A, () => LayerManager.Top() is Main), GameDriver.Stack());
        }

        /// <summary>
        /// From a sign-in prompt driven by the pad: Create New Player, type a fresh name, A.
        /// </summary>
        static string PadCreatePlayer(GameDriver d, int pad)
        {
            d.Settle<PlayerNameSelect>();
            d.PadChooseMenuItem(pad, "Create New Player");
            d.Settle<PlayerNameEdit>();
            string name = GameDriver.NewPlayerName("hF");
            d.Type(name);
            d.PadPress(pad, A);
            return name;
        }

        static void Hold(int pad, ushort buttons = 0, byte rightTrigger = 0, short stickX = 0)
        {
            XInputPads.SetState(pad, new XINPUT_GAMEPAD { wButtons = buttons, bRightTrigger = rightTrigger, sThumbLX = stickX });
        }

        /// <summary>
        /// Pad 0 alone drives the menus to its gamepad settings (sign-in on the way),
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
                d.PadChooseMenuItem(0, "Help & Options");
                d.Settle<HelpOptions>();
                d.PadChooseMenuItem(0, "Settings");
                d.Settle<SettingsWindows>();
                d.PadChooseMenuItem(0, "Input Settings"); // chosen by the pad
                string name = PadCreatePlayer(d, 0);
                d.Settle<GamepadSettingsMenu>();
                d.PadChooseMenuItem(0, "Bullet");
                d.Settle<ButtonSelectBox>();
                d.Frames(5);
                d.PadPress(0, RB);
                d.Settle<GamepadSettingsMenu>();
                d.PadChooseMenuItem(0, "Accept Changes");
                d.Settle<SettingsWindows>();
                PlayerSettingsManager.GetSettings(PlayerManager.Player1).RunTutorial = false;

                Assert.True(d.PadPressUntil(0, B, GameDriver.Settled<Main>), GameDriver.Stack());
                d.PadChooseMenuItem(0, "Start New Game"); // then A through join, player, Begin 1P, Standard, Start Game
                Assert.True(d.PadPressUntil(0, A, () => LayerManager.Contains(typeof(GameLayer)), 300), GameDriver.Stack());
                Assert.True(d.RunUntil(() => !LayerManager.Contains(typeof(LevelStartup)), 20000), GameDriver.Stack());
                var ship = GameDriver.CurrentLevel.Players[0];

                Hold(0, RB);
                d.Frames(30);
                Assert.True(ship.Statistics.BulletsFired > 0, "RB does not fire");
                Hold(0, rightTrigger: 255);
                Assert.True(d.RunUntil(() => XInputPads.GetVibration(0).wLeftMotorSpeed > 0, 1000), "no rumble; charge " + ship.WeaponCharge);

                Hold(0);
                Assert.True(d.PadPressUntil(0, Start, GameDriver.Settled<Main>), GameDriver.Stack());
                d.PadChooseMenuItem(0, "Help & Options"); // of the pause menu
                d.Settle<HelpOptions>();
                d.PadChooseMenuItem(0, "Settings");
                d.Settle<SettingsWindows>();
                d.PadChooseMenuItem(0, "Input Settings");
                d.Settle<GamepadSettingsMenu>();
                d.PadPress(0, DPadLeft); // Rumble: Off
                d.PadChooseMenuItem(0, "Accept Changes");
                d.Settle<SettingsWindows>();
                Assert.True(d.PadPressUntil(0, B, () => !(LayerManager.Top() is MenuBase)), GameDriver.Stack());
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

        /// <summary>
        /// Co-op: the keyboard is player 1, pad 1 joins as player 2 (its own sign-in),
        /// Begin 2P leads to a level with two ships and two HUDs, and each ship moves only from
        /// its own device.
        /// </summary>
        [Fact]
        public void SecondPadJoinsAndBothShipsMoveFromTheirOwnDevices()
        {
            using (var d = new GameDriver())
            {
                d.ToMainMenu();
                d.JoinAsNewPlayer("hF");
                GameDriver.KeyboardPlayerWithoutTutorial();
                XInputPads.SetState(1, new XINPUT_GAMEPAD());
                d.Frames(3);
                d.PadPress(1, A);
                PadCreatePlayer(d, 1);
                d.Settle<PlayerSelection>();
                Assert.NotNull(PlayerManager.Player2);
                Assert.NotSame(PlayerManager.Player1.Controller, PlayerManager.Player2.Controller);

                d.BeginMode("Standard Mode");
                d.Press(Keys.Enter);
                var level = d.SkipToPlay();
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
        /// The voices playing now that stay playing while one of them is given a further buffer
        /// (a streaming song refills; effects are one buffer each).
        /// </summary>
        static XAudio2SourceVoice Streaming()
        {
            var sw = Stopwatch.StartNew();
            while (!XAudio2SourceVoice.Live.Any(GameDriver.VoicePlaying) && sw.ElapsedMilliseconds < 2000)
                Thread.Sleep(5);
            var live = XAudio2SourceVoice.Live;
            var given = live.Select(v => v.BuffersSubmitted).ToArray();
            var steady = live.Select(GameDriver.VoicePlaying).ToArray();
            while (sw.ElapsedMilliseconds < 6000)
            {
                Thread.Sleep(5);
                for (int i = 0; i < live.Length; i++)
                {
                    steady[i] &= GameDriver.VoicePlaying(live[i]);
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
                // Every effect named a second time, as when two cues share a sound file, still loads.
                var again = new global::Procyon.Audio.SoundEffects();
                Assert.True(RunUntilAudio(d, again.AllLoaded), "effects named twice never load");
                Assert.True(d.PressUntil(Keys.Enter, () => LayerManager.Top() is StartScreen), GameDriver.Stack());
                var theme = Streaming();
                Assert.NotNull(theme);

                var given = XAudio2SourceVoice.Live.ToDictionary(v => v, v => v.BuffersSubmitted);
                Assert.True(d.PressUntil(Keys.Enter, () => LayerManager.Top() is Main), GameDriver.Stack());
                Assert.Contains(XAudio2SourceVoice.Live, v => v != theme && v.BuffersSubmitted > given[v]);

                d.JoinAsNewPlayer("hF");
                GameDriver.KeyboardPlayerWithoutTutorial();
                d.BeginMode("Standard Mode");
                d.Press(Keys.Enter);
                d.SkipToPlay();
                var music = Streaming();
                Assert.NotNull(music);

                given = XAudio2SourceVoice.Live.ToDictionary(v => v, v => v.BuffersSubmitted);
                d.KeyDown(Keys.A);
                Assert.True(RunUntilAudio(d, () => XAudio2SourceVoice.Live.Any(v => v != music && GameDriver.VoicePlaying(v) && v.BuffersSubmitted > given[v])), "no weapon cue");
                var held = XAudio2SourceVoice.Live.Where(v => v != music && GameDriver.VoicePlaying(v) && v.BuffersSubmitted > given[v]).ToList();
                for (int i = 0; i < 30; i++)
                {
                    d.Frame();
                    Thread.Sleep(10);
                    held.RemoveAll(v => !GameDriver.VoicePlaying(v));
                }
                var weapon = Assert.Single(held);

                d.Press(Keys.Escape);
                Assert.True(RunUntilAudio(d, () => LayerManager.Top() is Main && !XAudio2SourceVoice.Live.Any(GameDriver.VoicePlaying)), "still playing in pause: " + GameDriver.Stack());
                d.Settle<Main>();
                d.Press(Keys.Escape);
                Assert.True(RunUntilAudio(d, () => GameDriver.VoicePlaying(music) && GameDriver.VoicePlaying(weapon)), "not resumed: " + GameDriver.Stack());
            }
        }
    }
}
