/*
 * Moves a large enemy along a chain of points and, at each stop, fires a forward beam that a timer
 * cuts off before moving on. MultiPointMovement calls OnPointReached, which starts the beam and
 * the Timer. When the Timer ends, its handler stops the beam and resumes movement, so the enemy
 * never moves while firing. The roll is cleared every tick and HoverRoll applies its sway on top.
 */
using DallaLio.Game.Components;
using DallaLio.Link;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Enemies
{
    /// <summary>
    /// Stops at each point and holds a beam aimed forward until a timer ends it, then moves on.
    /// </summary>
    [Entity(EntityType.DemoEnemy, 8)]
    public class ForwardBeamer : ComponentEnemy
    {
        private ComponentProperty<bool> PurpleBeam;
        public override bool IsSmallEnemy { get { return false; } }
        SmallRandom rand = new SmallRandom();

        protected override void ResetInternal()
        {
        }

        public ForwardBeamer(IRenderer renderer, ILoader content)
        {
            const int HP = 1600;
            // Read at each point reached, not at construction, so the beam colour follows whatever
            // value the spawner set.
            this.PurpleBeam = this.RegisterProperty<bool>("PurpleBeam", false);

            this.RegisterComponent<Positionable>(new Positionable(this));
            // The three speeds are in the same order FastBeamer passes them: fly in, spacing, then
            // fly out.
            this.RegisterComponent<MultiPointMovement>(new MultiPointMovement(this, 90, 30, 60));

            this.OnTick += delegate(float dt)
            {
                // Clears the roll every tick, so the roll that HoverRoll applies is based on zero
                // each frame.
                this.GetFirstComponent<Positionable>().Roll = 0f;
            };

            this.RegisterComponent<HoverRoll>(new HoverRoll(this, 0.15f, 2.1f, true));

            this.RegisterComponent<StandardTransform>(new StandardTransform(this));

            this.RegisterComponent<CollisionController>(new CollisionController(this, new EnemyCollisionLines(content, "Collision/ForwardBeamer", 1f, this)));

            this.RegisterComponent<RenderableController>(new RenderableController(this, content.Load<IRenderable>("Models/ForwardBeamer")));
            this.RegisterComponent<StandardDamageModel>(new StandardDamageModel(this, 55, 0.2f, HP));
            this.RegisterComponent<LargeExplosionDeath>(new LargeExplosionDeath(this, default(Vector2), 1.5f, 4f, 5, 7f, 5.5f, 15, 0.2f));
            this.RegisterComponent<RenderableFlasher>(new RenderableFlasher(this));
            this.RegisterComponent<StraightBeamShot>(new StraightBeamShot(this));

            this.RegisterComponent<Timer>(new Timer(this, 1000));

            MultiPointMovement move = this.GetFirstComponent<MultiPointMovement>();
            move.OnPointReached += delegate()
            {
                // The beam length passed here is far longer than the timer, so the beam never ends
                // by itself. It lasts until StopShot runs in the timer handler below.
                this.GetFirstComponent<StraightBeamShot>().BeginShot(
                    this.PurpleBeam.Value ? BeamColor.Purple : BeamColor.Red,
                    new Vector2(-2f, 0f),
                    new Vector2(-50f, 0f),
                    60, 10000000, 2.5f);
                // 120 ticks of timer, of which the first 60 are charging, which leaves about 60 of
                // live beam.
                this.GetFirstComponent<Timer>().Start(120);
            };
            this.GetFirstComponent<Timer>().OnTimeReached += delegate()
            {
                // The beam is stopped first, so it is already off when movement resumes and the
                // enemy heads for its next point.
                this.GetFirstComponent<StraightBeamShot>().StopShot();
                this.GetFirstComponent<MultiPointMovement>().Continue();
            };

            this.FinishRegistration();
        }
    }
}
