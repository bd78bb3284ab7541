using System.Collections.Generic;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Utility;

namespace DallaLio.UI.Briefings
{
    /// <summary>
    /// Base of the briefings shown while a level loads. A subclass sets Machine for its scene and
    /// lists its subtitles (AddSub, by start tick) and voice cues (AddSound). The loading screen
    /// calls PreloadMusic, waits for the music, then reads Done or calls Skip, and calls Complete
    /// once it has faded to black.
    /// </summary>
    public abstract class BriefingBase : Layer
    {
        /// <summary>
        /// The song under every briefing.
        /// </summary>
        private const string MusicName = "Briefing";
        /// <summary>
        /// Ticks the last subtitle stays up; the briefing is done after that.
        /// </summary>
        private const int LastSubtitleTicks = 180;

        private struct Subtitle
        {
            public int Tick;
            public string Text;
        }

        private List<Subtitle> subs = new List<Subtitle>();
        private List<string> sounds = new List<string>();
        private List<ICue> cues = new List<ICue>();
        private Text text;

        private bool musicRequested;
        private bool started;
        private bool musicStarted;
        private float tick;
        private int shownSub = -1;

        /// <summary>
        /// The subclass's scene machine; ticked here every tick, from the moment the briefing is
        /// pushed.
        /// </summary>
        protected StateMachine Machine { get; set; }

        /// <summary>
        /// True once the last subtitle has run out, or at once after Skip.
        /// </summary>
        public bool Done { get; private set; }

        public override bool NeedsBackbuffer { get { return false; } }

        protected BriefingBase(IRenderer renderer, ILoader content, IFont font)
            : base(LayerOptions.TitleSafe, true, true)
        {
            text = new Text(renderer, font, 200, 5.5f);
            text.OriginX = OriginX.Center;
            text.OriginY = OriginY.Bottom;
            text.Color = Colors.Subtitle;
            text.DisplayText = "";
            AddElement(text);
        }

        /// <summary>
        /// Shows text from the given tick of the briefing until the next subtitle; subtitles are
        /// added in tick order.
        /// </summary>
        protected void AddSub(int tick, string text)
        {
            subs.Add(new Subtitle { Tick = tick, Text = text });
        }

        /// <summary>
        /// A voice cue started with the first subtitle.
        /// </summary>
        protected void AddSound(string cue)
        {
            sounds.Add(cue);
        }

        /// <summary>
        /// Prepares the briefing song; the briefing starts on the first tick the song is ready.
        /// </summary>
        public void PreloadMusic()
        {
            if (Done) return;
            ProcyonContext.Music.Prepare(MusicName);
            musicRequested = true;
        }

        /// <summary>
        /// Ends the briefing at once: the subtitle goes and the voice and song stop.
        /// </summary>
        public void Skip()
        {
            Done = true;
            text.DisplayText = "";
            StopAudio();
        }

        /// <summary>
        /// Called after the screen has gone black; stops what is still playing and lets the
        /// subclass hide its scene.
        /// </summary>
        public void Complete()
        {
            StopAudio();
            CompleteInternal();
        }

        public virtual void CompleteInternal()
        {
        }

        private void StopAudio()
        {
            foreach (ICue c in cues)
            {
                ProcyonContext.SoundEffects.StopCue(c);
            }
            cues.Clear();
            if (musicStarted)
            {
                ProcyonContext.Music.FadeOut();
                musicStarted = false;
            }
        }

        protected override void TickInternal(float dt)
        {
            if (Machine != null)
            {
                Machine.Tick(dt);
            }

            if (!started)
            {
                if (musicRequested && !Done && ProcyonContext.Music.IsPrepared)
                {
                    // Voice and subtitles start together, on the tick the song is ready.
                    started = true;
                    tick = 0;
                    foreach (string sound in sounds)
                    {
                        cues.Add(ProcyonContext.SoundEffects.PlayAsCue(sound));
                    }
                }
            }
            else if (!Done)
            {
                // The loading screen fades out the menu music on the tick after the song is
                // ready, so the song is played from then on. Play ignores a running song and
                // starts it again if that fade caught it.
                ProcyonContext.Music.Play(MusicName);
                musicStarted = true;
                tick += dt;
            }

            if (started && !Done)
            {
                int sub = shownSub;
                while (sub + 1 < subs.Count && subs[sub + 1].Tick <= tick)
                {
                    sub++;
                }
                if (sub != shownSub)
                {
                    shownSub = sub;
                    text.DisplayText = subs[sub].Text;
                }

                int end = subs.Count > 0 ? subs[subs.Count - 1].Tick + LastSubtitleTicks : 0;
                if (tick >= end)
                {
                    Done = true;
                    text.DisplayText = "";
                }
            }

            base.TickInternal(dt);
        }
    }
}
