/*
 * A rotating turret piece of the fifth boss that the parent boss drives through public calls. It
 * follows the parent's movement at a fixed offset, fires homing or wave bullets on request, and
 * swings its roll open or shut through a small string-keyed state machine. Damage it takes is
 * forwarded to the parent, and no damage model is registered here. The open flag and the two
 * collision controllers are shared between Open/Close and the state callbacks, which swap which
 * collision shape is live while the piece is open or swinging.
 */
using DallaLio.Game.Components;
using DallaLio.Link;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Enemies
{
    class Boss5Spinner : ComponentEnemy
    {
        /// <summary>
        /// Length of an open or close swing in tick units; progress is tick / 20, so at dt = 1 per
        /// frame a swing takes 20 frames.
        /// </summary>
        private const int TransitionTicks = 20;

        private Positionable positionable;
        private CollisionController collisionLines, collisionMesh;
        private StateMachine machine;
        /// <summary>
        /// True from the start of an opening swing until the start of a closing one; Open and Close
        /// check it so repeated calls do not replay the servo sound or restart the swing.
        /// </summary>
        private bool open;

        public override bool IsSmallEnemy
        {
            get { return false; }
        }

        public override bool Scored
        {
            get { return false; }
        }

        /// <summary>
        /// True only while a swing is running, since both Opening and Closing fall back to
        /// "Nothing" when they finish.
        /// </summary>
        public bool Moving
        {
            get { return machine.State != "Nothing"; }
        }

        /// <summary>
        /// Only turns off the mesh collision; the open flag, roll and state machine keep whatever
        /// values they had.
        /// </summary>
        protected override void ResetInternal()
        {
            collisionMesh.Collision.Active = false;
        }
        
        public Boss5Spinner(Boss5 parent, float homingBulletSpeed, int waveCount, float waveRotation, float waveBulletSpeed, IRenderer renderer, ILoader content, Vector3 position)
        {
            positionable = new Positionable(this);
            RegisterComponent<Positionable>(positionable);
            // The lambda reads the machine field when it runs, so it can be attached before the
            // machine is created at the end of the constructor.
            OnTick += delegate(float dt)
            {
                machine.Tick(dt);
            };

            RegisterComponent<StandardTransform>(new StandardTransform(this));
            // Places the spinner at the given position relative to the parent boss, so it moves
            // with the boss rather than on its own.
            RegisterComponent<MatchParentMovement>(new MatchParentMovement(this, parent, Matrix.CreateTranslation(position)));

            RegisterComponent<RenderableController>(new RenderableController(this, content.Load<IRenderable>("Models/Boss5-Spinner")));

            RegisterComponent<HomingBulletShot>(new HomingBulletShot(this, new Vector2(-0.6f, 0f), homingBulletSpeed, 0f));
            RegisterComponent<WaveBulletShot>(new WaveBulletShot(this, default(Vector2), 0, waveCount, waveRotation, waveBulletSpeed, 1, 0.6f));

            // Two collision shapes, one for lines and one for the mesh; the state callbacks switch
            // between them so one is live at a time.
            collisionLines = new CollisionController(this, new EnemyCollisionLines(content, "Collision/Boss5-SpinnerLine", 0f, this));
            collisionMesh = new CollisionController(this, new EnemyCollisionMesh(content, "Collision/Boss5-Spinner", 1f, this));
            RegisterComponent<CollisionController>(collisionLines);
            RegisterComponent<CollisionController>(collisionMesh);

            FinishRegistration();

            // Hits on the spinner count against the parent boss, passing the player, amount and
            // collision index through unchanged.
            OnDealDamage += delegate(int playerIndex, int amount, int collisionIndex)
            {
                return parent.DealDamage(playerIndex, amount, collisionIndex);
            };

            // State names are strings matching the [State] methods below; starting in "Nothing"
            // leaves the spinner idle with Moving false.
            machine = new StateMachine(this, "Nothing");
        }

        public void FireHoming()
        {
            GetFirstComponent<HomingBulletShot>().Fire(1, 1000);
        }

        public void FireWave()
        {
            GetFirstComponent<WaveBulletShot>().Activate();
        }

        public void Open()
        {
            if (!open)
            { // Prevent double firing
                this.Level.Play("Boss05_ServoSpinOpen");
                machine.State = "Opening";
            }
        }

        public void Close()
        {
            if (open)
            { // Prevent double firing
                this.Level.Play("Boss05_ServoSpinClose");
                machine.State = "Closing";
            }
        }

        [State]
        void Nothing(StateInfo info)
        {
            /* Nothing */
        }

        [State]
        void Opening(StateInfo info)
        {
            // Local captured by both callbacks and zeroed in OnBegin, so each swing starts from
            // zero even when the state is entered again.
            float tick = 0f;
            info.OnBegin = () =>
                {
                    tick = 0f;
                    collisionLines.Collision.Active = false;
                    collisionMesh.Collision.Active = true;
                    open = true;
                };
            info.OnTick = (dt) =>
                {
                    tick += dt;
                    // Eases roll from 0 to 1.5708 (about pi/2); at tick 10 the progress fed in is
                    // 10 / 20 = 0.5. On the last step tick may pass 20, so progress can slightly
                    // exceed 1.
                    positionable.Roll = Interpolation.SmoothBoth(0f, 1.5708f, tick / TransitionTicks);
                    if(tick >= TransitionTicks) {
                        machine.State = "Nothing";
                    }
                };
        }

        [State]
        void Closing(StateInfo info)
        {
            float tick = 0f;
            // Clears open at the start, so a further Close during the swing is ignored while an
            // Open is accepted; the mesh shape stays live for the whole swing.
            info.OnBegin = () =>
                {
                    open = false;
                    tick = 0f;
                    collisionLines.Collision.Active = false;
                    collisionMesh.Collision.Active = true;
                };
            info.OnTick = (dt) =>
                {
                    tick += dt;
                    positionable.Roll = Interpolation.SmoothBoth(-1.5708f, 0f, tick / TransitionTicks);
                    if(tick >= TransitionTicks) {
                        machine.State = "Nothing";
                    }
                };
            // Only the closing swing restores the line shape when it finishes; after opening, the
            // mesh shape remains the active one.
            info.OnEnd = () =>
                {
                    collisionLines.Collision.Active = true;
                    collisionMesh.Collision.Active = false;
                };
        }
    }
}
