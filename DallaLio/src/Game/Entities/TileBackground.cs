/*
 * Scrolls a row of tiles laid edge to edge along x, keeping only the run that the camera sees.
 * SetupTiles, called from Initialize, fills the tile list through Tile, BeginLoop, LoopBreakpoint
 * and EndLoop. TickBackground stores dt. UpdateRenderables then scrolls the tiles, culls on the
 * left, appends on the right in the order GetNext picks, and positions them. Notify releases loops
 * in the order they were declared, so the sequence can continue past them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.Game.Level;

namespace DallaLio.Game.Entities
{
    abstract class TileBackground : IBackgroundElement
    {
        /// <summary>
        /// World x of the first visible tile; it moves with each scroll pass and is set to the next
        /// tile's x when the first tile is culled.
        /// </summary>
        private float x;
        private float z = 200.0f;
        private float scrollSpeed = 0.5f;
        /// <summary>
        /// NaN means the first tile is aligned to the screen's left edge.
        /// </summary>
        private float wantedLeftX = float.NaN;
        
        /// <summary>
        /// Only element 0 steers GetNext; it is removed once a tile past its loopLast is appended.
        /// </summary>
        private List<Loop> activeLoops = new List<Loop>();
        private Queue<Loop> unsignalledLoops = new Queue<Loop>();

        private Queue<IBackground> visibleBackgrounds = new Queue<IBackground>();

        private List<BackgroundTile> tiles = new List<BackgroundTile>();

        private BackgroundTile firstVisible;
        private BackgroundTile lastVisible;

        private bool firstTick = true;
        private bool active = true;

        /// <summary>
        /// Later tiles with a cached filename get a Copy of the loaded background.
        /// </summary>
        private Dictionary<string, IBackground> backgroundMap = new Dictionary<string, IBackground>();

        protected abstract void SetupTiles();

        public TileBackground(IRenderer renderer, ILoader content)
        {
            this.renderer = renderer;
            this.content = content;
        }

        /// <summary>
        /// Takes the index after the rightmost visible tile, or 0 if none. An unsignalled loop
        /// wraps past loopLast back to loopFirst; a signalled loop jumps to loopLast+1 at a
        /// breakpoint. For example, with body 1-4, breakpoints 5, 9 and 13 and loopLast 12:
        /// unsignalled, 13 becomes 1; signalled after tile 4, 5 becomes 13.
        /// </summary>
        private BackgroundTile GetNext()
        {
            var next = lastVisible != null ? lastVisible.index + 1 : 0;

            if (activeLoops.Count > 0)
            {
                var loop = activeLoops[0];

                if (loop != null && loop.signalled)
                {
                    if (loop.breakpoints.ContainsKey(next) || next == loop.loopLast + 1)
                        next = loop.loopLast + 1;
                }
                else
                {
                    if (next > loop.loopLast)
                        next = loop.loopFirst;
                }
            }

            if (next >= tiles.Count)
                return null;

            return tiles[next];
        }

        private bool IsOnscreen(BackgroundTile t, ScreenSide side, Matrix viewProj)
        {
            return IsOnscreen(t, t.x, side, viewProj);
        }

        /// <summary>
        /// Left tests x+MaxVisExtentX and negates the clip x, while Right tests x-MaxVisExtentX;
        /// either way the tile counts as on screen until that point lies more than 0.01 past the
        /// screen edge in normalized device x.
        /// </summary>
        private bool IsOnscreen(BackgroundTile t, float inx, ScreenSide side, Matrix viewProj)
        {
            var screenPos = new Vector4(side == ScreenSide.Left ? t.background.MaxVisExtentX : -t.background.MaxVisExtentX, 0, t.background.MaxZ + z, 1);
            screenPos.X += inx;

            var projected = Vector4.Transform(screenPos, viewProj);
            var screenX = (projected.X / projected.W) * (side == ScreenSide.Left ? -1.0f : 1.0f);

            return screenX <= 1.01f;
        }

        public virtual void TickBackground(float dt)
        {
            // dt is kept for UpdateRenderables to scroll by, and totalTime is passed to
            // SetPosition.
            totalTime += dt / 60.0f;
            this.dt = dt;

            if (firstTick)
            {
                firstTick = false;

                if (music != null)
                    ProcyonContext.Music.Play(music);
            }
        }

        /// <summary>
        /// Signals the oldest unsignalled loop. When none remain, the stage is final and later
        /// calls do nothing; with RemoveAllAtEnd, all tiles are also hidden and updates stop. If
        /// BeginLoop was never called, the queue is empty and Notify never acts.
        /// </summary>
        public void Notify()
        {
            if (IsFinalStage)
                return;

            if (unsignalledLoops.Count > 0)
            {
                var loop0 = unsignalledLoops.Dequeue();
                loop0.signalled = true;

                if (unsignalledLoops.Count == 0)
                {
                    IsFinalStage = true;

                    if (removeAllAtEnd)
                    {
                        for (var t = firstVisible; t != null; t = t.next)
                        {
                            t.background.Visible = false;
                        }

                        firstVisible = lastVisible = null;
                        active = false;
                    }
                }
            }
        }

        public bool IsFinalStage { get; private set; }

        public void UpdateRenderables()
        {
            if (!active)
                return;

            var proj = renderer.Camera.CreateProjNoPortrait(ProcyonContext.Renderer.LetterboxViewport.Width, ProcyonContext.Renderer.LetterboxViewport.Height);
            var view = renderer.Camera.CreateView();
            var viewProj = view * proj;

            if (!anyVisible)
            {
                anyVisible = true;

                firstVisible = lastVisible = tiles[0];
                firstVisible.background.Visible = true;

                if (float.IsNaN(wantedLeftX))
                {
                    // Unprojects the tile-depth point with its clip x forced to -1, giving the
                    // world x of the screen's left edge at that depth.
                    var bgStartTile = new Vector4(0, 0, firstVisible.background.MaxZ + z, 1);
                    var clipStartTile = Vector4.Transform(bgStartTile, viewProj);

                    clipStartTile /= clipStartTile.W;
                    clipStartTile.X = -1;

                    var worldLeft = Vector4.Transform(clipStartTile, Matrix.Invert(viewProj));

                    wantedLeftX = worldLeft.X / worldLeft.W;
                }

                // Places the tile's MinX edge at wantedLeftX.
                x = wantedLeftX - firstVisible.background.MinX;
            }

            x -= scrollSpeed * dt;

            var tx = x;

            for (var t = firstVisible; t != null; t = t.next)
            {
                t.x = tx;
                Process(t.background);

                var next = t.next;

                // Tiles meet edge to edge: x 0, MaxX 100 and a next MinX of -50 put the next tile
                // at 150. After the loop, tx is the chain's right edge.
                tx += t.background.MaxX;

                if (next != null)
                    tx -= next.background.MinX;
            }

            // Culls tiles whose right extent has left the screen.
            while (firstVisible != null && !IsOnscreen(firstVisible, ScreenSide.Left, viewProj))
            {
                firstVisible.background.Visible = false;

                var firstVis0 = firstVisible;
                firstVisible = firstVisible.next;

                if (firstVisible != null)
                {
                    x = firstVisible.x;
                    firstVisible.prev = null;
                }

                firstVis0.next = null;
            }

            // An empty chain makes GetNext restart from index 0.
            if (firstVisible == null)
                lastVisible = null;

            while (true)
            {
                var nextTile = GetNext();

                if (nextTile == null)
                    break;

                float nx = tx - nextTile.background.MinX;
                bool inner = IsOnscreen(nextTile, nx, ScreenSide.Right, viewProj);

                if (!inner)
                    break;

                // Passing loopLast finishes this loop, so the next declared loop takes over.
                var loopz = activeLoops.Count > 0 ? activeLoops[0] : null;
                if (loopz != null && nextTile.index > loopz.loopLast)
                {
                    activeLoops.RemoveAt(0);
                }

                nextTile.x = nx;
                nextTile.background.Visible = true;

                tx -= nextTile.background.MinX;
                tx += nextTile.background.MaxX;

                if (lastVisible != null)
                    lastVisible.next = nextTile;
                else
                {
                    firstVisible = nextTile;
                    x = firstVisible.x;
                }

                nextTile.prev = lastVisible;
                lastVisible = nextTile;
            }

            for (var t = firstVisible; t != null; t = t.next)
            {
                t.background.SetPosition(t.x, z, totalTime);
            }
        }

        public virtual void Initialize(Level.Level level)
        {
            SetupTiles();

            // With no loop declared, the whole list becomes one tripled loop from index 0; it is
            // never queued for Notify, so it repeats forever.
            if (activeLoops.Count == 0)
            {
                var lfinal = new Loop();
                lfinal.loopFirst = 0;
                activeLoops.Add(lfinal);

                EndLoop();
            }

            if (music != null)
                ProcyonContext.Music.Prepare(music);
        }

        public virtual void Complete(Level.Level level)
        {
        }

        private bool anyVisible = false;
        private string music = null;

        private IRenderer renderer;
        private ILoader content;

        private float totalTime = 0.0f;
        private float dt = 0.0f;

        private bool removeAllAtEnd = false;

        protected void SetStartX(float wx)
        {
            wantedLeftX = wx;
        }

        protected void SetCameraDistance(float distance)
        {
            z = distance;
        }

        protected void SetScrollSpeed(float speed)
        {
            scrollSpeed = speed;
        }

        protected void SetMusic(string track)
        {
            music = track;
        }

        protected virtual void Process(IBackground tile)
        {
        }

        /// <summary>
        /// Each call adds one tile, indexed by its position in tiles.
        /// </summary>
        protected void Tile(string filename)
        {
            var t = new BackgroundTile();

            t.filename = filename;
            t.index = tiles.Count;

            IBackground cached;

            if (backgroundMap.TryGetValue(filename, out cached))
            {
                t.background = cached.Copy();
            }
            else
            {
                t.background = content.Load<IBackground>(filename);
                t.background.Visible = false;

                backgroundMap.Add(filename, t.background);
            }

            tiles.Add(t);
        }

        /// <summary>
        /// Adds an exit point to the last declared loop at the current end of the list.
        /// </summary>
        protected void LoopBreakpoint()
        {
            var loopz = activeLoops[activeLoops.Count - 1];
            loopz.breakpoints.Add(tiles.Count, 0);
        }

        protected void BeginLoop()
        {
            var l = new Loop();

            l.loopFirst = tiles.Count;
            l.loopLast = tiles.Count;
            l.signalled = false;

            activeLoops.Add(l);
            unsignalledLoops.Enqueue(l);
        }

        /// <summary>
        /// Marks the end of the body, then appends two more copies of it, shifting each breakpoint
        /// by the body length. For example, loopFirst 1 with tiles 0-4 gives breakpoints 5, 9 and
        /// 13, copies at 5-8 and 9-12, and loopLast 12.
        /// </summary>
        protected void EndLoop()
        {
            var loopz = activeLoops[activeLoops.Count - 1];
            var numTiles = tiles.Count;

            LoopBreakpoint();

            var keys = loopz.breakpoints.Keys.ToArray();

            for (int repeat = 0; repeat < 2; repeat++)
            {
                foreach (var key in keys)
                    loopz.breakpoints.Add((key - loopz.loopFirst) + tiles.Count, 0);

                for (int j = loopz.loopFirst; j < numTiles; j++)
                    Tile(tiles[j].filename);
            }

            loopz.loopLast = tiles.Count - 1;
        }

        protected void RemoveAllAtEnd()
        {
            removeAllAtEnd = true;
        }

        class Loop
        {
            public int loopFirst;
            public int loopLast;

            public bool signalled;

            /// <summary>
            /// Only the keys are read, as a set of indices.
            /// </summary>
            public Dictionary<int, int> breakpoints = new Dictionary<int, int>();
        }

        class BackgroundTile
        {
            public IBackground background;
            public string filename;

            /// <summary>
            /// Links within the visible chain; they are cut when a tile is culled from the left.
            /// </summary>
            public BackgroundTile next;
            public BackgroundTile prev;

            public int index;

            public float x;
        }

        enum ScreenSide
        {
            Left,
            Right
        }
    }
}
