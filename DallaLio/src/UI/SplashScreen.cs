/*
 * Plays an animated cube splash, loads shared assets, then hands over to the game intro. A state
 * machine runs FadeIn, GrayCube, RedCube and DeadlyCube over 140 ticks, each advancing the shared
 * tick counter that drives the cube's rotation. WaitForLoad and WaitForIntroLoad then poll the
 * renderer queue, the thread pool and sound loading. FadeOut darkens the cube and caption, pops
 * this layer and pushes GameIntro. TickInternal rebuilds the camera and the cube's transform and
 * color each tick from fields the states update.
 */
using System;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.UI
{
    class SplashScreen : Layer
    {
        const int FadeTicks = 20;
        const int GrayCubeTicks = 50;
        const int RedCubeTicks = 50;
        const int DeadlyCubeTicks = 20;
        /// <summary>
        /// 20 + 50 + 50 + 20 = 140 ticks, the span over which the cube's rotation eases to its
        /// final angles.
        /// </summary>
        const int TotalTicks = FadeTicks + GrayCubeTicks + RedCubeTicks + DeadlyCubeTicks;

        const float XSpeed = 0.03f;
        const float YSpeed = 0.06f;

        const float FinalXRotation = -0.22863795f;
        const float FinalYRotation = 0.75398165f;
        /// <summary>
        /// The rotation span equals speed × TotalTicks: X starts 0.03 × 140 = 4.2 radians before
        /// its final angle, and Y starts 8.4 radians before.
        /// </summary>
        const float InitialXRotation = FinalXRotation -  XSpeed * TotalTicks;
        const float InitialYRotation = FinalYRotation - YSpeed * TotalTicks;

        StateMachine machine;
        IRenderer renderer;
        ILoader content;
        IFont font;
        IFont drcFont;
        CommonAssetLoader commonLoader;

        Camera camera = new Camera();
        IRenderable cube;
        IRenderable deadlyCube;
        Vector3 cubeColor = new Vector3();

        Text text;

        float cubeScale = 0.5f;

        /// <summary>
        /// Advanced only by the four animation states; once DeadlyCube ends it stops growing, so
        /// the cube holds its final pose.
        /// </summary>
        float tick;

        public override bool NeedsBackbuffer
        {
            get { return false; }
        }

        public SplashScreen(IRenderer renderer, ILoader content, IFont font)
            : base(LayerOptions.LockHeight, true, true)
        {
            this.renderer = renderer;
            this.content = content;
            this.font = font;

            // Both models are loaded up front, but only the plain cube is visible until DeadlyCube
            // swaps them.
            cube = content.Load<IRenderable>("Models/BoringCube");
            cube.Visible = true;
            deadlyCube = content.Load<IRenderable>("Models/DRC");
            drcFont = content.Load<IFont>("DRCFont");
            machine = new StateMachine(this, "FadeIn");
            text = new Text(renderer, drcFont, 20, 10);
            AddElement(text);
            text.OriginX = OriginX.Center;
            text.OriginY = OriginY.Bottom;
            text.Position = new Vector2(0, -10);
            text.Color = Colors.Subtitle;
            text.DisplayText = "Cube";
        }

        public override void End()
        {
            // Hides both models when the layer ends.
            cube.Visible = false;
            deadlyCube.Visible = false;
            base.End();
        }

        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);
            // The camera sits at the origin looking down +Z with a PI/3 (60°) horizontal field of
            // view; the cube at z = 300 lies between ZNear 1 and ZFar 600.
            camera.Position = new Vector3(0, 0, 0);
            camera.Up = new Vector3(0, 1, 0);
            camera.Dir = new Vector3(0, 0, 1);

            camera.ZNear = 1;
            camera.ZFar = 600;
            camera.HorizontalFov = (float)System.Math.PI / 3;

            renderer.Camera = camera;

            if (cube != null)
            {
                float t = tick / TotalTicks;
                Matrix mat = Matrix.CreateTranslation(new Vector3(0, 0, 300));
                // Each Multiply puts the new transform first and the running matrix second,
                // layering X rotation, Y rotation and then scale onto the translation.
                mat = Matrix.Multiply(Matrix.CreateRotationX(Interpolation.SmoothEnd(InitialXRotation, FinalXRotation, t)), mat);
                mat = Matrix.Multiply(Matrix.CreateRotationY(Interpolation.SmoothEnd(InitialYRotation, FinalYRotation, t)), mat);
                mat = Matrix.Multiply(Matrix.CreateScale(cubeScale), mat);
                cube.Transform = mat;
                cube.Vector0 = new ProcyonPlatform.Math.Vector4(cubeColor, 1);
                // Both models get the same transform and color, so swapping them in DeadlyCube
                // keeps the pose and tint.
                deadlyCube.Transform = mat;
                deadlyCube.Vector0 = new ProcyonPlatform.Math.Vector4(cubeColor, 1);
            }

            machine.Tick(dt);
        }

        [State]
        void FadeIn(StateInfo info)
        {
            float t = 0;
            info.OnBegin = () =>
                {
                };
            info.OnTick = (dt) =>
                {
                    t += dt;
                    tick += dt;
                    float time = t / FadeTicks;
                    // Over 20 ticks the caption rises to 0.6 brightness and the cube to 0.5 gray;
                    // for example, alpha 0.5 gives 0.3 and 0.25.
                    float alpha = Interpolation.SmoothEnd(time);
                    text.Color = new Vector4(1, 1, 1, 1) * 0.6f * alpha;

                    cubeColor = new Vector3(1, 1, 1) * 0.5f * alpha;

                    if (t >= FadeTicks)
                    {
                        machine.State = "GrayCube";
                    }
                };
        }

        [State]
        void GrayCube(StateInfo info)
        {
            float t = 0;
            info.OnBegin = () =>
                {
                };
            info.OnTick = (dt) =>
                {
                    t += dt;
                    tick += dt;

                    // The gray cube only holds its color while the shared tick keeps turning it.
                    if (t >= GrayCubeTicks)
                    {
                        machine.State = "RedCube";
                    }
                };
        }

        [State]
        void RedCube(StateInfo info)
        {
            float t = 0;
            info.OnBegin = () =>
                {
                    // The cube turns pure red at once as the caption changes.
                    cubeColor = new Vector3(1, 0, 0);
                    text.DisplayText = "Red Cube";
                };
            info.OnTick = (dt) =>
            {
                t += dt;
                tick += dt;
                float alpha = t / RedCubeTicks;
                // Scale swings between two bounds that both ease toward 0.75: start goes 0.5→0.75
                // and end goes 0.8→0.75. Negative sine values extrapolate beyond start. At alpha 0
                // the scale is 0.5.
                float start = Interpolation.SmoothEnd(CubeBumpStart, CubeBumpEnd, alpha);
                float end = Interpolation.SmoothEnd(CubeBumpEnd2, CubeBumpEnd, alpha);

                cubeScale = MathHelper.Lerp(start, end, (float)System.Math.Sin(alpha * CubeBumpSpeed));

                if (t >= RedCubeTicks)
                {
                    machine.State = "DeadlyCube";
                }
            };
        }
        
        [State]
        void DeadlyCube(StateInfo info)
        {
            float t = 0;
            info.OnBegin = () =>
                {
                    cube.Visible = false;
                    deadlyCube.Visible = true;
                    text.DisplayText = "Deadly Red Cube";
                    text.OriginX = OriginX.Center;
                    text.OriginY = OriginY.Bottom;
                    text.Position = new Vector2(0, -10);
                    text.Color = new Vector4(1, 1, 1, 1);
                };
            info.OnTick = (dt) =>
            {
                t += dt;
                tick += dt;
                // The clamp holds alpha at 1 once t passes DeadlyCubeTicks, so both bounds reach 1
                // and the cube settles at full scale.
                float alpha = MathHelper.Clamp(t / DeadlyCubeTicks, 0, 1);
                float start = Interpolation.SmoothEnd(CubeBumpEnd, 1, alpha);
                float end = Interpolation.SmoothEnd(CubeBumpEnd3, 1, alpha);

                cubeScale = MathHelper.Lerp(start, end, (float)System.Math.Sin(alpha * 10));

                if (t > DeadlyCubeTicks)
                {
                    // Moves on to asset loading through a delayed change with a delay of 2.
                    machine.DelayedChange("WaitForLoad", 2);
                }
            };
        }

        const float CubeBumpStart = 0.5f;
        const float CubeBumpEnd = 0.75f;
        const float CubeBumpEnd2 = 0.8f;
        const float CubeBumpEnd3 = 1.1f;

        /// <summary>
        /// Equals 20, so sin(alpha * 20) makes about 3.2 full swings over the red phase.
        /// </summary>
        const float CubeBumpSpeed = 50 / 2.5f;

        [State]
        void WaitForLoad(StateInfo info)
        {
            info.OnBegin = () =>
                {
                    // The common asset loader is created only after the animation ends; the next
                    // tick checks wait for the renderer queue and thread pool to empty.
                    commonLoader = new CommonAssetLoader(renderer, content);
                };
            info.OnTick = (dt) =>
            {
                // Moves on only once both the renderer queue and the thread pool report zero
                // pending work.
                if (renderer.QueueSize == 0 && ProcyonContext.ThreadPool.Count == 0)
                {
                    machine.State = "WaitForIntroLoad";
                }
            };
        }

        [State]
        void WaitForIntroLoad(StateInfo info)
        {
            info.OnBegin = () =>
                {
                    // Intro assets are requested only after the common-asset wait has finished.
                    commonLoader.LoadIntro();
                };
            info.OnTick = (dt) =>
            {
                if (renderer.QueueSize == 0 && ProcyonContext.ThreadPool.Count == 0
                    && ProcyonContext.SoundEffects.AllLoaded())
                {
                    commonLoader.StartLoading();
                    machine.DelayedChange("FadeOut", 90);
                }
            };
        }

        [State]
        void FadeOut(StateInfo info)
        {
            float t = 0;
            info.OnBegin = () =>
                {

                };
            info.OnTick = (dt) =>
                {
                    t += dt;
                    float time = t / FadeTicks;
                    float alpha = Interpolation.SmoothEnd(time);

                    // The cube goes from red to black and the caption from white to transparent.
                    // tick is not advanced here, so the rotation stays frozen.
                    cubeColor = Vector3.Lerp(new Vector3(1, 0, 0), new Vector3(0, 0, 0), alpha);
                    text.Color = new Vector4(1, 1, 1, 1) * (1 - alpha);

                    if (t >= FadeTicks)
                    {
                        // The splash layer is popped before GameIntro is pushed, so GameIntro
                        // replaces it.
                        LayerManager.Pop();
                        LayerManager.Push(new GameIntro(renderer, content, font));
                    }
                };
        }

        protected override void DrawInternal()
        {
            // Draws the 3D scene before the layer's own elements.
            renderer.DrawScene();
            base.DrawInternal();
        }
    }
}
