using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DallaLio;
using DallaLio.Game;
using DallaLio.Game.Components;
using DallaLio.Game.Entities;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.UI;
using DallaLio.UI.Menus;
using DallaLio.Utility;
using RenmeFen;
using Xunit;
using Level = DallaLio.Game.Level.Level;

// The program keeps its state in statics (ProcyonContext, LayerManager, PlayerManager), so tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Procyon.Tests.Procyon
{
    /// <summary>
    /// Runs the program in-process as Program.RunGame joins it (the window, ProcyonGame, one
    /// Update and Render a frame) over the generated Content, with 60 Hz frames, and feeds keys
    /// through the window's form.
    /// </summary>
    sealed class GameDriver : IDisposable
    {
        public readonly Window Window;
        public readonly ProcyonGame Game;
        static int runs;

        public GameDriver()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // The audio system is a static made once per process; the previous run disposed it.
            if (runs++ > 0)
                global::Procyon.Audio.SoundEffects.system = new global::Procyon.Audio.System();
            // Menus unsubscribe from these static events only when they exit, and a previous run's
            // menus were dropped without exiting.
            foreach (var name in new[] { "OnGraphicsSettingsChanged", "OnGraphicsDeviceChanged" })
                typeof(global::DallaLio.ProcyonContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Window = new Window("ProcyonWindow", "Procyon", 30, 30, 1280, 720);
            Game = new ProcyonGame(Window);
            global::DallaLio.ProcyonContext.UpdateGraphicsSettings();
            // The splash screen waits for the sound effects before any menu plays one; tests that
            // skip past it wait here.
            for (int i = 0; i < 5000 && !global::DallaLio.ProcyonContext.SoundEffects.AllLoaded(); i++)
                Thread.Sleep(1);
            // As Program.RunGame wires it; a minimized window's zero size is not passed on.
            Window.OnResize += () =>
            {
                if (Window.IsMinimized) return;
                Game.OnWindowResize(Window.ClientWidth, Window.ClientHeight);
            };
        }

        public void Frame()
        {
            Window.PumpMessages();
            Game.Update(1 / 60f);
            Game.Render();
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Frame();
        }

        /// <summary>
        /// Runs frames until the condition holds; worker-thread loading gets a little real time
        /// each frame.
        /// </summary>
        public bool RunUntil(Func<bool> condition, int maxFrames = 3000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition())
                    return true;
                Frame();
                if (i % 10 == 0)
                    Thread.Sleep(1);
            }
            return condition();
        }

        public bool RunUntilTop<T>(int maxFrames = 3000) where T : Layer
        {
            return RunUntil(() => LayerManager.Top() is T, maxFrames);
        }

        void Raise(string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
                .Invoke(Window.form, new object[] { e });
        }

        public void KeyDown(Keys key) { Raise("OnKeyDown", new KeyEventArgs(key)); }
        public void KeyUp(Keys key) { Raise("OnKeyUp", new KeyEventArgs(key)); }

        /// <summary>
        /// A press held for a few frames, then released for a few.
        /// </summary>
        public void Press(Keys key, int hold = 3)
        {
            KeyDown(key);
            Frames(hold);
            KeyUp(key);
            Frames(3);
        }

        /// <summary>
        /// Mouse buttons through the form (the default bullet and beam bindings are mouse buttons).
        /// </summary>
        public void MouseDown(MouseButtons button) { Raise("OnMouseDown", new MouseEventArgs(button, 1, 0, 0, 0)); }
        public void MouseUp(MouseButtons button) { Raise("OnMouseUp", new MouseEventArgs(button, 1, 0, 0, 0)); }
        public void MouseMove(int x, int y) { Raise("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }

        public void Type(string text)
        {
            foreach (char c in text)
                Raise("OnKeyPress", new KeyPressEventArgs(c));
            Frames(2);
        }

        /// <summary>
        /// A press of pad buttons (XInput bits) through the XInput stand-in, held for a few
        /// frames, then released for a few; the pad stays connected.
        /// </summary>
        public void PadPress(int pad, ushort buttons, int hold = 3)
        {
            XInputPads.SetState(pad, new XINPUT_GAMEPAD { wButtons = buttons });
            Frames(hold);
            XInputPads.SetState(pad, new XINPUT_GAMEPAD());
            Frames(3);
        }

        /// <summary>
        /// The layer stack from the bottom, for failure messages.
        /// </summary>
        public static string Stack()
        {
            var names = new System.Collections.Generic.List<string>();
            for (Layer l = LayerManager.Top(); l != null; l = l.Prev)
                names.Insert(0, l.GetType().Name);
            return string.Join(" > ", names);
        }

        public void Dispose()
        {
            while (LayerManager.Top() != null)
                LayerManager.Pop();
            Game.Dispose();
            Window.Close();
        }

        // The steps the job tests share, through the menus as a player takes them.

        /// <summary>
        /// The top layer is a T menu whose slide-in is over, so it takes input.
        /// </summary>
        public static bool Settled<T>() where T : MenuBase
        {
            var menu = LayerManager.Top() as T;
            return menu != null && !menu.Transitioning;
        }

        /// <summary>
        /// Runs frames until the condition holds, for up to the given wall-clock time: slides,
        /// the title and loading run on real time rather than on frames.
        /// </summary>
        public bool RunUntilClock(Func<bool> condition, int milliseconds = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                if (RunUntil(condition, 20))
                    return true;
                Thread.Sleep(1);
            }
            return condition();
        }

        /// <summary>
        /// Runs until a T menu has settled on top, and returns it.
        /// </summary>
        public T Settle<T>(int milliseconds = 5000) where T : MenuBase
        {
            Assert.True(RunUntilClock(Settled<T>, milliseconds), typeof(T).Name + " not reached: " + Stack());
            return (T)LayerManager.Top();
        }

        /// <summary>
        /// Presses the key until the condition holds (screens take a press only once their
        /// real-time slide-in is over).
        /// </summary>
        public bool PressUntil(Keys key, Func<bool> condition, int tries = 100)
        {
            for (int i = 0; i < tries && !condition(); i++)
            {
                Press(key);
                RunUntil(condition, 30);
                Thread.Sleep(10);
            }
            return condition();
        }

        /// <summary>
        /// The intro skipped and the title passed with Enter, up to the settled main menu.
        /// </summary>
        public void ToMainMenu()
        {
            Assert.True(RunUntilTop<GameIntro>(), Stack());
            Assert.True(PressUntil(Keys.Enter, () => LayerManager.Top() is Main), Stack());
            Settle<Main>();
        }

        public static IList MenuItems(MenuBase menu)
        {
            return (IList)typeof(MenuBase).GetField("menuItems", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
        }

        /// <summary>
        /// The index of the button or pivot whose label is this one, or starts with it and a colon
        /// (a binding row, "Bullet: A").
        /// </summary>
        public static int MenuItemIndex(MenuBase menu, string label)
        {
            int index = MenuItems(menu).Cast<object>().ToList().FindIndex(item =>
            {
                string text = item is MenuButton ? ((MenuButton)item).text.DisplayText
                    : item is MenuPivot ? (string)typeof(MenuPivot).GetField("title", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(item)
                    : null;
                return text == label || text != null && text.StartsWith(label + ":");
            });
            Assert.True(index >= 0, label + " not in " + menu.GetType().Name);
            return index;
        }

        /// <summary>
        /// Moves the top menu's cursor down to the item with this label.
        /// </summary>
        public void MoveToMenuItem(string label)
        {
            var menu = (MenuBase)LayerManager.Top();
            Assert.True(RunUntilClock(() => !menu.Transitioning), Stack());
            int index = MenuItemIndex(menu, label);
            for (int i = 0; i < MenuItems(menu).Count && menu.Selection != index; i++)
                Press(Keys.Down);
            Assert.Equal(index, menu.Selection);
        }

        public void ChooseMenuItem(string label)
        {
            MoveToMenuItem(label);
            Press(Keys.Enter);
        }

        /// <summary>
        /// Presses pad buttons until the condition holds (menus ignore input while they slide in).
        /// </summary>
        public bool PadPressUntil(int pad, ushort buttons, Func<bool> condition, int tries = 60)
        {
            for (int i = 0; i < tries && !condition(); i++)
            {
                PadPress(pad, buttons);
                RunUntil(condition, 30);
                Thread.Sleep(10);
            }
            return condition();
        }

        /// <summary>
        /// Moves the top menu's cursor with the pad's D-pad down to the labelled item and presses A.
        /// </summary>
        public void PadChooseMenuItem(int pad, string label)
        {
            const ushort DPadDown = 0x0002, A = 0x1000;
            var menu = (MenuBase)LayerManager.Top();
            Assert.True(RunUntilClock(() => !menu.Transitioning), Stack());
            int index = MenuItemIndex(menu, label);
            Assert.True(PadPressUntil(pad, DPadDown, () => menu.Selection == index, 20), Stack());
            PadPress(pad, A);
        }

        /// <summary>
        /// The program's controller of this pad, found as the one that selects while the pad
        /// holds A; the pad stays connected.
        /// </summary>
        public static IController PadController(int pad)
        {
            XInputPads.SetState(pad, new XINPUT_GAMEPAD { wButtons = 0x1000 });
            ProcyonContext.ControlManager.Poll(0);
            IController controller = ProcyonContext.ControlManager.FindController();
            XInputPads.SetState(pad, new XINPUT_GAMEPAD());
            ProcyonContext.ControlManager.Poll(0);
            return controller;
        }

        /// <summary>
        /// Clears the layer stack and shows this layer alone, to drive one screen by itself.
        /// </summary>
        public static void ShowOnly(Layer layer)
        {
            while (LayerManager.Top() != null)
                LayerManager.Pop();
            LayerManager.Push(layer);
        }

        /// <summary>
        /// A player name no earlier run has left in the save folder (at most 16 characters).
        /// </summary>
        public static string NewPlayerName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// On a sign-in prompt: Create New Player, the name typed, Enter.
        /// </summary>
        public void CreatePlayer(string name)
        {
            Settle<PlayerNameSelect>();
            ChooseMenuItem("Create New Player");
            Settle<PlayerNameEdit>();
            Type(name);
            Press(Keys.Enter);
        }

        /// <summary>
        /// From the main menu: Start New Game, the keyboard joins as a new player; ends on the
        /// settled player selection and returns the name.
        /// </summary>
        public string JoinAsNewPlayer(string prefix)
        {
            ChooseMenuItem("Start New Game");
            Settle<PlayerSelection>();
            Press(Keys.Enter);
            string name = NewPlayerName(prefix);
            CreatePlayer(name);
            Settle<PlayerSelection>();
            return name;
        }

        /// <summary>
        /// Player 1 plays on the keyboard alone (arrows, A bullets, S beam), without the
        /// first-flight tutorial, with the stages up to unlockedLevel open; saved to the file.
        /// </summary>
        public static PlayerSettings KeyboardPlayerWithoutTutorial(int unlockedLevel = 1)
        {
            PlayerSettings settings = PlayerSettingsManager.GetSettings(PlayerManager.Player1);
            settings.MouseType = MouseType.None;
            settings.RunTutorial = false;
            settings.UnlockedLevel = unlockedLevel;
            PlayerSettingsManager.WritePlayerSettings(PlayerManager.Player1);
            return settings;
        }

        /// <summary>
        /// Begin on the player selection, then the mode by its label; ends on its settled stage
        /// or difficulty select.
        /// </summary>
        public void BeginMode(string mode)
        {
            Press(Keys.Enter);
            Settle<ModeSelect>();
            ChooseMenuItem(mode);
            Assert.True(RunUntilClock(() => Settled<LevelSelect>() || Settled<DifficultySelect>()), Stack());
        }

        public static Level CurrentLevel
        {
            get { return LayerManager.GetEntry<GameLayer>(0).Level; }
        }

        /// <summary>
        /// Runs the loading screen until the level plays with its stage card gone, skipping the
        /// briefing (Enter on its prompt) if there is one; returns the level.
        /// </summary>
        public Level SkipToPlay()
        {
            Func<bool> playing = () => LayerManager.Contains(typeof(GameLayer)) && !LayerManager.Contains(typeof(LevelStartup));
            Assert.True(RunUntilClock(() => playing() || Settled<BriefingSkipMenu>(), 20000), Stack());
            if (!playing())
            {
                Press(Keys.Enter);
                Assert.True(RunUntilClock(playing, 20000), Stack());
            }
            return CurrentLevel;
        }

        /// <summary>
        /// The start of a game: main menu, a new keyboard player without the tutorial, the mode,
        /// its first stage and difficulty as offered, the briefing skipped; returns the level.
        /// </summary>
        public Level StartNewKeyboardGame(string mode)
        {
            ToMainMenu();
            JoinAsNewPlayer("Pl");
            KeyboardPlayerWithoutTutorial();
            BeginMode(mode);
            Press(Keys.Enter);
            return SkipToPlay();
        }

        public static IEnemy[] LiveEnemies(Level level)
        {
            var live = (OrderlessList<IEnemy>)typeof(Level).GetField("liveEnemies", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(level);
            return Enumerable.Range(0, live.Length).Select(i => live[i]).ToArray();
        }

        /// <summary>
        /// Plays with the bullets (A) held until the level-end screen. Once the boss (the live
        /// enemy of type bossName) is up, the ship keeps in line with it, as invulnerable as while
        /// respawning (no points then), so the long fight can't end in a game over; in Standard
        /// mode, which has lives, from the start. eachFrame sees the boss (null before) after
        /// every frame.
        /// </summary>
        public void PlayToLevelEnd(Level level, string bossName, Action<ComponentEnemy> eachFrame = null)
        {
            Player ship = level.Players[0];
            Keys held = Keys.None;
            KeyDown(Keys.A);
            for (int f = 0; f < 40000 && !LayerManager.Contains(typeof(LevelEndScreen)); f++)
            {
                Frame();
                var boss = LiveEnemies(level).FirstOrDefault(e => e.GetType().Name == bossName) as ComponentEnemy;
                if (boss != null || level.LivesMode == LivesMode.Normal)
                    ship.Invulnerable = true;
                Keys want = Keys.None;
                if (boss != null)
                {
                    float dy = boss.GetFirstComponent<Positionable>().Position.Y - ship.Position.Y;
                    want = dy > 0.5f ? Keys.Up : dy < -0.5f ? Keys.Down : Keys.None;
                }
                if (want != held)
                {
                    if (held != Keys.None)
                        KeyUp(held);
                    if (want != Keys.None)
                        KeyDown(want);
                    held = want;
                }
                if (eachFrame != null)
                    eachFrame(boss);
            }
            KeyUp(Keys.A);
            if (held != Keys.None)
                KeyUp(held);
            Assert.True(LayerManager.Top() is LevelEndScreen, Stack());
        }

        /// <summary>
        /// A stand-in voice that is started and still has audio queued.
        /// </summary>
        public static unsafe bool VoicePlaying(XAudio2SourceVoice voice)
        {
            XAUDIO2_VOICE_STATE state;
            voice.GetState(&state);
            return voice.IsStarted && state.BuffersQueued > 0;
        }
    }
}
