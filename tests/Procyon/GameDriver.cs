using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DallaLio.Layers;
using RenmeFen;
using Xunit;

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
            // ThreadPool's threads claim their queue index from statics that a process counts
            // up once; a second run's pool would index past its queues and never load anything.
            foreach (var name in new[] { "curThreadIndex", "curWorkThreadIndex" })
                typeof(global::DallaLio.Game.ThreadPool).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            Window = new Window("ProcyonWindow", "Procyon", 30, 30, 1280, 720);
            Game = new ProcyonGame(Window);
            global::DallaLio.ProcyonContext.UpdateGraphicsSettings();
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
    }
}
