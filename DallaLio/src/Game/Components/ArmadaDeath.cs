/*
 * Plays a two-stage death sequence when its enemy is killed. In Dying, the enemy sinks, tilts and
 * moves away over 90 ticks while a screen flare is driven and explosions are scattered around it.
 * In Dying2, the enemy's renderables are hidden and a final flash fades over 10 ticks before the
 * enemy is deactivated. A looping explosion sound runs during the first stage; the deactivation
 * handler stops it and clears the flare if the enemy is switched off partway through.
 */
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    class ArmadaDeath : Component
    {
        readonly float maxRotationDegrees;

        bool flashing;
        StateMachine machine;
        IRenderer renderer;
        SmallRandom rand;
        ICue expLoop;

        public override void Reset()
        {
            flashing = false;
            machine.State = "Nothing";
        }

        public ArmadaDeath(ComponentEnemy enemy, IRenderer renderer, float maxRotationDegrees) : base(enemy)
        {
            this.renderer = renderer;
            this.maxRotationDegrees = maxRotationDegrees;

            rand = SmallRandom.Unique();

            machine = new StateMachine(this, "Nothing");

            Entity.OnTick += dt => machine.Tick(dt);
            // Kill hands control to Dying instead of deactivating at once, so the enemy stays
            // active until Dying2 finishes.
            Entity.OnKill += () =>
            {
                machine.State = "Dying";
            };

            // This also runs when Dying2 sets Active to false itself; by then expLoop is null and
            // flashing is false, so only an early deactivation does any cleanup here.
            Entity.OnDeactivate += () =>
            {
                if (expLoop != null)
                {
                    Entity.Level.StopCue(expLoop);
                    expLoop = null;
                }
                if (flashing)
                {
                    machine.State = "Nothing";
                    renderer.FlareColor = new Vector3();
                    renderer.OuterColor = new Vector3();
                    flashing = false;
                }
            };
        }

        [State]
        void Nothing(StateInfo info)
        {
            //do nothing!
        }

        [State]
        void Dying(StateInfo info)
        {
            // The handlers capture these locals, which keep their values across visits to the
            // state; OnBegin resets them for that reason.
            float tick = 0f;
            float maxTilt = MathHelper.ToRadians(maxRotationDegrees);
            float targetY = 25f, initialY = 0f, targetZ = 25f;
            bool shockwaved = false;
            int prevIntRound = 0;
            info.OnBegin += () =>
            {
                initialY = GetFirstOwnerComponent<ConstantLineMovement>().TargetY;
                tick = 0f;
                prevIntRound = 0;
                targetY = 25f;
                // The enemy sinks away from the centre line: a negative starting Y heads to -25,
                // otherwise to +25.
                if (initialY < 0)
                {
                    targetY = -targetY;
                }
                expLoop = Entity.Level.PlayAsCue("ExplosionLoop");
                shockwaved = false;
            };
            info.OnTick += (dt) =>
            {
                tick += dt;
                // t runs from 0 to 1 over 90 ticks; at tick 45, for example, t is 0.5, and height,
                // tilt and depth are each SmoothStart-eased toward their targets.
                float t = tick / 90;
                Positionable pos = GetFirstOwnerComponent<Positionable>();
                pos.Position = new Vector2(pos.Position.X, Interpolation.SmoothStart(initialY, targetY, t));
                float angle = Interpolation.SmoothStart(0f, maxTilt, t);
                float distance = Interpolation.SmoothStart(0f, targetZ, t);

                pos.Transform = Matrix.CreateRotationY(angle) * Matrix.CreateTranslation(new Vector3(pos.Position, distance));
                Vector3 flarePos = Vector3.Transform(new Vector3(), pos.Transform);
                // Projects the flare point through the view and projection matrices; dividing by W
                // and flipping Y gives the flare's screen position.
                Vector4 flarePos4 = Vector4.Transform(new Vector4(flarePos, 1.0f),
                    renderer.Camera.CreateView() * renderer.Camera.CreateProjNoPortrait(ProcyonContext.Renderer.LetterboxViewport.Width, ProcyonContext.Renderer.LetterboxViewport.Height));
                flashing = true;
                renderer.FlareCenter = new Vector2(flarePos4.X, -flarePos4.Y) / flarePos4.W;
                renderer.FlareColor = Vector3.Lerp(new Vector3(), new Vector3(3f, 2f, 1f), t);
                renderer.FlareSize = Vector2.Lerp(new Vector2(1.6f, 0.8f), new Vector2(1.6f, 0.8f), t) * new Vector2(0.5625f, 1f) * 1f;

                // The shockwave is emitted once, at tick 85; from tick 88 the flare holds its
                // brightest look, and at tick 90 the second stage begins.
                if (!shockwaved && tick >= 85f)
                {
                    shockwaved = true;
                    Entity.Level.GenerateShockwave(flarePos, new Vector3(0f, 0f, 1f), 6f, 5f, 50f, 45f / 2f * 2f, 45);
                }
                if (tick >= 88f)
                {
                    renderer.FlareSize = new Vector2(1.6f, 0.8f) * new Vector2(0.5625f, 1f) * (1f * 1.8f);
                    renderer.FlareColor = new Vector3(6f, 6f, 6f);
                    renderer.OuterColor = new Vector3(3f, 2f, 1f) * 0.2f;
                }
                if (tick >= 90f)
                {
                    renderer.OuterColor = new Vector3();
                    machine.State = "Dying2";
                }

                // Explosions fire when tick enters a new whole number divisible by 4. For example,
                // going from 3.6 to 4.1 spawns two explosions. Because prevIntRound starts at 0,
                // tick 0 does not trigger.
                int intRound = (int)tick;
                if (intRound != prevIntRound && intRound % 4 == 0)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        float x = rand.NextFloat(-16f, 5f) + pos.Position.X, y = rand.NextFloat(-5f, 5f) + pos.Position.Y;
                        Entity.Level.MakeExplosion(new Vector3(x, y, distance), 3.0f, 5.0f, false, rand.NextBool(10) ? 10 : 0);
                    }
                }
                prevIntRound = intRound;
            };
        }

        [State]
        void Dying2(StateInfo info)
        {
            float tick = 0f;
            Vector3 exploPos = new Vector3();
            info.OnBegin += () =>
            {
                tick = 0f;
                Positionable pos = GetFirstOwnerComponent<Positionable>();
                exploPos = Vector3.Transform(new Vector3(), pos.Transform);
                Entity.Level.Play("LargeExplosion");
                Entity.Level.StopCue(expLoop);
                expLoop = null;
                // Hides each RenderableController in turn by index, stopping when
                // GetOwnerComponent returns null past the end.
                for (int i = 0; ; i++)
                {
                    RenderableController renderable = GetOwnerComponent<RenderableController>(i);
                    if (renderable == null)
                    {
                        break;
                    }
                    renderable.Renderable.Visible = false;
                }
            };
            info.OnTick += (dt) =>
            {
                tick += dt;
                // t falls from 1 to 0 over 10 ticks, fading the flash toward black.
                float t = 1f - Interpolation.SmoothStart(tick / 10f);
                Vector4 exploPos4 = Vector4.Transform(new Vector4(exploPos, 1.0f),
                    renderer.Camera.CreateView() * renderer.Camera.CreateProjNoPortrait(ProcyonContext.Renderer.LetterboxViewport.Width, ProcyonContext.Renderer.LetterboxViewport.Height)
                );
                renderer.FlareCenter = new Vector2(exploPos4.X, -exploPos4.Y) / exploPos4.W;
                renderer.FlareColor = Vector3.Lerp(new Vector3(), new Vector3(4f, 3f, 2f), t);
                renderer.FlareSize = Vector2.Lerp(new Vector2(1.6f, 0.8f), new Vector2(1.6f, 0.8f), t) * new Vector2(0.5625f, 1f) * (1f * 1.8f);

                if (tick >= 10f)
                {
                    renderer.FlareColor = new Vector3();
                    renderer.OuterColor = new Vector3();
                    flashing = false;
                    // Ends the sequence by switching the enemy off.
                    Entity.Active = false;
                }
            };
        }
    }
}
