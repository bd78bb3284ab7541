/*
 * Builds a slowly spinning enemy with three beam emitters a third of a turn apart. The beams start
 * when the path triggers and stop at the next trigger. A Timer drives the firing. On Hard all
 * three beams begin at once with a very long duration. On other levels one beam fires at a time in
 * rotation, and the timer is restarted for the next one. firstTrigger and beamIndex carry this
 * state between events, and ResetInternal restores them.
 */
namespace DallaLio.Game.Enemies
{
    using DallaLio.Game.Components;
    using DallaLio.Link;
    using DallaLio.Utility;
    using ProcyonPlatform.Math;


    [Entity(EntityType.Enemy, 8)]
    class TriBeamer : ComponentEnemy
    {
        private ComponentProperty<bool> PurpleBeam;

        public override bool IsSmallEnemy
        {
            get { return true; }
        }

        protected override void ResetInternal()
        {
            beamIndex = 0;
            firstTrigger = true;
        }

        /// <summary>
        /// These give the delay before the next rotating beam and the charge and duration passed to
        /// each beam. Because they are readonly, only the constructor can change them for a
        /// difficulty.
        /// </summary>
        private readonly int BeamTimer = 60;
        private readonly int BeamCharge = 60 * 1;
        private readonly int BeamDuration = 60 + 30;
        private readonly bool turnAllOn;

        private bool firstTrigger = true;
        private int beamIndex;

        public TriBeamer(IRenderer renderer, ILoader content)
        {
            PurpleBeam = RegisterProperty("PurpleBeam", false);

            float speed = DifficultyManager.GetSpeed(0.010f, 0.018f, 0.021f);
            int health = 1800;
            
            // Medium matches no case and keeps charge 60 and duration 90. Easy only shortens the
            // duration to 45. Hard only sets turnAllOn, since the charge it assigns equals the
            // default.
            switch(DifficultyManager.Difficulty)
            {
				case DifficultyLevel.Easy:
					BeamCharge = 60 * 1;
					BeamDuration = 45;
					break;
                
                case DifficultyLevel.Hard:
                    BeamCharge = 60 * 1;
                    turnAllOn = true;
                    break;
            }
            
            RegisterComponent(new Positionable(this));
            RegisterComponent(new PathFollowComponent(this, 0.11f));
            RegisterComponent(new PositionTranslation(this));
            RegisterComponent(new ConstantSpin2D(this, speed));

            RegisterComponent(new CollisionController(this, new EnemyCollisionLines(content, @"Collision/TriBeamer", 1.0f, this)));
            RegisterComponent(new RenderableController(this, content.Load<DallaLio.Link.IRenderable>("Models/TriBeamer")));

            RegisterComponent(new StraightBeamShot(this));
            RegisterComponent(new StraightBeamShot(this));
            RegisterComponent(new StraightBeamShot(this));
            RegisterComponent(new StandardDamageModel(this, 40, 1f, health));
            RegisterComponent(new HexExplosion(this, 0.7f, 0.35f));
            RegisterComponent(new RenderableFlasher(this));
            RegisterComponent(new Timer(this, 180));

            FinishRegistration();

            var path = GetFirstComponent<PathFollowComponent>();

            path.OnPathEnd += () => Active = false;

            var timer = GetFirstComponent<Timer>();

            // Odd triggers halve the path speed and start the timer at 0. Even triggers restore
            // the speed, stop the timer and stop all three beams. The flag flips after either
            // branch.
            path.OnTriggered += () =>
            {
                if (firstTrigger)
                {
                    path.Speed /= 2;
                    timer.Start(0);
                }
                else
                {
                    path.Speed *= 2;
                    timer.Stop();
                    for (int i = 0; i < 3; i++)
                    {
                        var lazer = GetComponent<StraightBeamShot>(i);
                        lazer.StopShot();
                    }
                }
                firstTrigger = !firstTrigger;
            };

            timer.OnTimeReached += () =>
            {
                if (turnAllOn)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        var lazer = GetComponent<StraightBeamShot>(i);

                        // Angles start at pi/2 and step by a third of 6.28319. For i = 0, 1 and 2
                        // this gives 90, 210 and 330 degrees, that is (0, 1), about (-0.87, -0.5)
                        // and about (0.87, -0.5). Each beam runs from 2.5 to 60 units along its
                        // direction.
                        float theta = MathHelper.PiOver2 + (((float)i) / 3) * 6.28319f;
                        float x = (float)System.Math.Cos(theta);
                        float y = (float)System.Math.Sin(theta);

                        var vec = new Vector2(x, y);
                        // On Hard the duration int.MaxValue / 2 keeps the beams going far past the
                        // normal 90, until StopShot runs on the next trigger.
                        lazer.BeginShot(PurpleBeam.Value ? BeamColor.Purple : BeamColor.Blue, vec * 2.5f, vec * 60, BeamCharge, int.MaxValue / 2, 2.2f);
                    }
                }

                else
                {
                    // The index advances before it is used, so after a reset to 0 the beams fire
                    // in the order 1, 2, 0.
                    beamIndex = (beamIndex + 1) % 3;
                    var lazer = GetComponent<StraightBeamShot>(beamIndex);

                    float theta = MathHelper.PiOver2 + (((float)beamIndex) / 3) * 6.28319f;
                    float x = (float)System.Math.Cos(theta);
                    float y = (float)System.Math.Sin(theta);

                    var vec = new Vector2(x, y);
                    lazer.BeginShot(PurpleBeam.Value ? BeamColor.Pink : BeamColor.Blue, vec * 2.5f, vec * 60, BeamCharge, BeamDuration, 2);

                    // Restarting with BeamTimer (60) schedules the next beam. The Hard branch
                    // never restarts the timer, so it begins its beams only once per trigger.
                    timer.Start(BeamTimer);
                }
            };
        }
    }
}
