/*
 * Drives the owner along a fixed straight heading through a state machine that idles in Nothing
 * until Begin switches it to Move. Entering Move fixes the heading toward the nearest target
 * player from the owner's position at that moment. Each tick then eases speed up from zero and
 * advances the Positionable. Kill returns the machine to Nothing, and the owner deactivates once
 * it leaves the play area.
 */
using System;
using System.Collections.Generic;
using DallaLio.Math;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Moves the owner in a straight line toward the nearest player at creation time, easing up to
    /// full speed over FullSpeedTicks.
    /// </summary>
    public class AimedLinearMovement : Component
    {
        readonly int FullSpeedTicks;
        readonly float Speed;

        private StateMachine machine;
        private Positionable pos;

        private List<Vector2> positions = new List<Vector2>();

        public override void Reset()
        {
            machine.Reset();
        }

        public void Begin()
        {
            machine.State = "Move";
        }

        public AimedLinearMovement(ComponentEnemy e, int fullSpeedTicks, float speed) : base(e)
        {
            this.FullSpeedTicks = fullSpeedTicks;
            this.Speed = speed;

            machine = new StateMachine(this, "Nothing");

            pos = GetFirstOwnerComponent<Positionable>();

            Reset();

            // Entity.Path must already be set when FinishCreation runs, because its control points
            // are copied here.
            e.OnFinishCreation += () => { positions = new List<Vector2>(Entity.Path.ControlPoints); };
            e.OnTick += dt => machine.Tick(dt);
            // Stops movement where the owner is without deactivating it.
            e.OnKill += () =>
            {
                machine.State = "Nothing";
            };
        }

        [State]
        void Nothing(StateInfo info)
        {
            //nothing!
        }

        [State]
        void Move(StateInfo info)
        {
            float tick = 0f;
            Positionable positionable = null;
            Vector2 targetDirection = new Vector2();

            // The heading is chosen once, on entering Move, and is not re-aimed on later ticks.
            info.OnBegin = () =>
            {
                tick = 0f;
                positionable = GetFirstOwnerComponent<Positionable>();
                Vector3 ownPosition = positionable.Position3;
                int targetPlayer = Entity.Level.GetNearestTargetPlayer(ownPosition);
                Vector3 targetPlayerPos = Entity.Level.Players[targetPlayer].Position;
                // Normalizing makes the step length depend only on speed and dt, not on how far
                // away the player is.
                targetDirection = Vector2.Normalize(Vector2.FromVector3(targetPlayerPos - ownPosition));
            };

            info.OnTick = (dt) =>
            {
                tick += dt;
                // Past FullSpeedTicks the ratio exceeds 1; for example, 30 ticks into a 60-tick
                // ramp gives 0.5.
                float timescale = tick / FullSpeedTicks;
                float curSpeed = Interpolation.SmoothBoth(0f, Speed, timescale);
                // For example, at a current speed of 0.5 and a dt of 1, the owner moves 0.5 units
                // along the heading.
                positionable.Position += targetDirection * curSpeed * dt;
                
                // Deactivates once the owner leaves the play bounds of 20 by 18 units from the
                // origin.
                if (System.Math.Abs(positionable.Position.X) > 20f || System.Math.Abs(positionable.Position.Y) > 18f)
                {
                    Entity.Active = false;
                }
            };
        }
    }
}
