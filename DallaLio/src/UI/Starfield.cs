/*
 * Draws the title-screen backdrop: star particles streaming towards the viewer and the ship model,
 * both tilted by one fixed rotation. The constructor points the shared renderer at the starfield
 * texture and title star size, and End puts those back. Each tick resets the camera and opens a
 * background particle update. It moves the ship, drops exhaust puffs, tops up the stars through
 * SpawnParticles, then closes the update. The first tick also pre-runs the system so stars already
 * fill the screen.
 */
namespace DallaLio.UI
{
    using System;

    using DallaLio;
    using DallaLio.Layers;
    using DallaLio.Link;
    using DallaLio.Utility;

    using ProcyonPlatform.Math;

    internal class Starfield : Layer
    {
        public override bool NeedsBackbuffer => false;

        private const float XAngle = -2f;
        private const float YAngle = -20f;

        private SmallRandom rand = new SmallRandom();

        private ITexture texture;
        private IRenderable ship;
        private IRenderer renderer;

        /// <summary>
        /// Shared by stars, their velocity and the ship: a -2 degree turn about X combined with a
        /// -20 degree turn about Y, the same angles the title banner uses.
        /// </summary>
        private Matrix fontTransform = Matrix.Multiply(Matrix.CreateRotationX(MathHelper.ToRadians(XAngle)), Matrix.CreateRotationY(MathHelper.ToRadians(YAngle)));
        
        private Camera camera = new Camera();

        /// <summary>
        /// Time built up since the last star batch; SpawnParticles empties it in steps of 2.
        /// </summary>
        private float tick;
        private float shipParticleT;
        private float shipT;

        private bool firstTick = true;

        public Starfield(IRenderer renderer, ILoader content): base(LayerOptions.TitleSafe, false, true)
        {
            this.renderer = renderer;

            ship = content.Load<IRenderable>("Models/MainShip");
            texture = content.Load<ITexture>("Textures/StarfieldNew.Diffuse");

            renderer.BackgroundTexture = texture;
            renderer.MinBackgroundTex = new Vector2(0);
            renderer.MaxBackgroundTex = new Vector2(1);
            renderer.SetBackgroundParticleSize(BackgroundParticleSize.TitleStars);

            ship.Visible = true;            
        }

        /// <summary>
        /// Undoes the constructor's settings on the shared renderer, so later layers get default
        /// particle sizes and no background texture.
        /// </summary>
        public override void End()
        {
            renderer.SetBackgroundParticleSize(BackgroundParticleSize.Default);
            renderer.ResetSystems();
            renderer.BackgroundTexture = null;
            ship.Visible = false;
        }

        /// <summary>
        /// Emits one batch per 2 units of built-up dt and keeps the remainder, so with dt 0.5 a
        /// batch comes every fourth call. A single call emits at most one batch: dt 5 leaves tick
        /// at 3, so the next call emits again. offset pushes the start depth by 100/60 per unit and
        /// lowers the 300 arguments by as much; every call shown passes 0.
        /// </summary>
        private void SpawnParticles(int offset, float dt)
        {
            tick += dt;
            
            if (tick < 2)
            {
                return;
            }

            tick -= 2;
            
            const int startZ = 100;

            // Runs once, so each batch holds one large star.
            for (int i = 0; i < 1; ++i)
            {
                // Random point on a ring of radius 12 to 32 in the XY plane at depth -10, then
                // tilted.
                Vector3 pos = new Vector3(rand.NextDirection()*rand.NextFloat(12.0f, 32.0f), -10 + (startZ / 60f)*offset);
                pos = Vector3.Transform(pos, fontTransform);

                // Every particle moves 100 units per time unit along the tilted Z axis.
                Vector3 vel = Vector3.Transform(new Vector3(0, 0, startZ), fontTransform);
                
                const float largeStarHeight = 80f;

                // Width 10 to about 26.7 against a fixed height of 80.
                float size = rand.NextFloat(largeStarHeight / 8.0f, largeStarHeight / 3.0f);
                renderer.BackgroundParticleSystem.SpawnParticle(pos, vel, new Vector3(),
                                                                new Vector2(size, largeStarHeight), new Vector2(size, largeStarHeight),
                                                                rand.NextFloat(0.0f, 6.28319f),
                                                                0.0f, 1.0f, 0.0f,
                                                                rand.NextInt(68, 71), 300 - offset, 0, 10000);
            }

            for (int i = 0; i < 60; ++i)
            {
                Vector3 pos = new Vector3(rand.NextDirection() * rand.NextFloat(6.0f, 200.0f), -10 + (startZ / 60f) * offset);
                pos = Vector3.Transform(pos, fontTransform);

                Vector3 vel = Vector3.Transform(new Vector3(0, 0, startZ), fontTransform);

                const float streakLength = 5f;

                
                float bright = rand.NextFloat(.5f, .7f);
                float size;

                // Highest particle quality gets thinner streaks, 0.04 to 0.15, against 0.1 to 0.2
                // otherwise.
                if (ProcyonContext.GraphicsSettings.ParticleQuality == ParticleQuality.Highest)
                {
                    size = rand.NextFloat(.04f, .15f);
                }
                else
                {
                    size = rand.NextFloat(.1f, .2f);
                }
                renderer.BackgroundParticleSystem.SpawnParticle(pos, vel, new Vector3(),
                                                                new Vector2(streakLength, size), new Vector2(streakLength, size),
                                                                0.0f,
                                                                0.0f, bright, bright,
                                                                73, 300 - offset, 300 - offset, 1000, true);
            }
        }

        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);
            
            if(ship == null)
            {
                return;
            }

            // These are the whole parts of shipParticleT before and after adding dt, so puffs
            // spawn only when an integer is crossed: 0.9 plus 0.3 gives 1.2 and spawns, 1.2 plus
            // 0.3 does not, and even dt 3 spawns just one pair.
            int prevTick = (int)shipParticleT;

            shipParticleT += dt;

            int curTick = (int)shipParticleT;

            camera.Position = new Vector3(0,0,0);
            camera.Up = new Vector3(0,1,0);
            camera.Dir = new Vector3(0,0,1);
            camera.ZNear = 1f;
            camera.ZFar = 6000f;
            camera.HorizontalFov = (float)(60 * (Math.PI / 180.0));

            renderer.Camera = camera;

            // All spawning, including the first-tick pre-run, happens between BeginUpdate and
            // EndUpdate.
            renderer.BackgroundParticleSystem.BeginUpdate(dt);

            if (ship != null)
            {
                // Base placement (1.5, -1.5, 6) times 0.75 gives (1.125, -1.125, 4.5).
                Matrix shipTransform = Matrix.CreateTranslation(new Vector3((6f / 4f), -(6f / 4f), 6) * (3f / 4f));
                // Sways along X by up to 0.2 with sin(shipT); the next steps roll about Z with
                // cos(shipT) around a fixed π/10 lean and pitch by π/30.
                shipTransform = Matrix.Multiply(Matrix.CreateTranslation(new Vector3(((float)Math.Sin(shipT) * 0.2f), 0, 0)), shipTransform);
                shipTransform = Matrix.Multiply(Matrix.CreateRotationZ(-((float)Math.Cos(shipT) * 0.0654498f)  + 3.14159f / 10), shipTransform);
                shipTransform = Matrix.Multiply(Matrix.CreateRotationX(-3.14159f / 30), shipTransform);
                shipT += 0.02f * dt;
                shipTransform = Matrix.Multiply(shipTransform, fontTransform);
                ship.Transform = shipTransform;

                if (curTick != prevTick)
                {
                    // Exhaust points mirrored at x = ±0.145 in model space, carried into the world
                    // by the full ship transform.
                    Vector3 right = Vector3.Transform(new Vector3(0.145f, 0.2f, 0.5f), shipTransform);
                    Vector3 left = Vector3.Transform(new Vector3(-0.145f, 0.2f, 0.5f), shipTransform);
                    // Mostly along the ship's +Z with up to 0.1 of random jitter on X and Y;
                    // TransformNormal drops the translation, and both puffs share this direction.
                    Vector3 dir = Vector3.TransformNormal(new Vector3(rand.NextFloat(0.4f, -0.4f) * 0.25f, rand.NextFloat(0.4f, -0.4f) * 0.25f, 5), shipTransform);
                    renderer.BackgroundParticleSystem.SpawnParticle(right, dir, new Vector3(), new Vector2(.2f, 0.2f), new Vector2(0.1f, 0.1f), 0.0f, 0.0f, 0.35f, 0.0f, 74, 20, 0, 1000);

                    renderer.BackgroundParticleSystem.SpawnParticle(left, dir, new Vector3(), new Vector2(.2f, 0.2f), new Vector2(0.1f, 0.1f), 0.0f, 0.0f, 0.35f, 0.0f, 74, 20, 0, 1000);
                }
            }

            // Pre-run of 300 steps of 1 unit, spawning on every second step (150 batches), so
            // stars fill the screen on the first frame.
            if ( firstTick )
            {
                firstTick = false;
                for ( int i = 0; i < 300; i++ )
                {
                    this.SpawnParticles(0, 1.0f);
                    renderer.BackgroundParticleSystem.ManualTick(1.0f);
                }
            }

            SpawnParticles(0, dt);

            renderer.BackgroundParticleSystem.EndUpdate();
        }



        protected override void DrawInternal()
        {
            renderer.DrawScene();
        }
    }
}
