/*
 * Moves the owner's Positionable along a figure-eight weave around a fixed offset, driven by a
 * state machine that the owner ticks. MoveIn eases from OffscreenPos onto the weave over
 * moveInTicks, Movement then follows the weave, and Nothing holds still. Arrival sets Arrived and
 * raises OnArrived; Stop and the owner's kill switch to Nothing.
 */
using System;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    public class WeaveMovement : Component
    {
        private StateMachine machine;
        public ComponentTrigger OnArrived;

        private float movementT;
        public float Speed { get; set; }
        public Vector2 OffscreenPos { get; set; }
        private Vector2 offset;
        public float XScale, YScale;
        public bool Arrived { get; private set; }

        private int moveInTicks;

        private Positionable pos;

        public override void Reset()
        {
        }
        public void Stop()
        {
            machine.State = "Nothing";
        }
        public void Start(Vector2 offscreenPos)
        {
            OffscreenPos = offscreenPos;
            machine.State = "MoveIn";
            // Resetting the phase starts the weave from the same point on each move-in.
            movementT = 0f;
        }
        private Vector2 StandardPosition(float dt)
        {
            // The weave phase runs from 0 to 1 and wraps; x makes two sine cycles per y cycle, so
            // at phase 0.125 the point is offset + (XScale, about 0.71 YScale) and at 0.25 it is
            // offset + (0, YScale).
            movementT += Speed * dt;

            if (movementT > 1f)
                movementT -= 1f;

            return offset + new Vector2((float)System.Math.Sin((movementT * 4) * System.Math.PI) * XScale, (float)System.Math.Sin((movementT * 2) * System.Math.PI) * YScale);
        }

        public WeaveMovement(ComponentEnemy e, float initialSpeed, Vector2 offscreenPos, float xScale, float yScale, Vector2 offset, int moveInTicks) : base(e)
        {
            machine = new StateMachine(this, "MoveIn");

            Speed = initialSpeed;
            OffscreenPos = offscreenPos;
            pos = GetFirstOwnerComponent<Positionable>();
            this.offset = offset;
            XScale = xScale;
            YScale = yScale;
            this.moveInTicks = moveInTicks;

            e.OnTick += machine.Tick;
            e.OnKill += () =>
            {
                machine.State = "Nothing";
            };
        }

        [State]
        void Nothing(StateInfo info)
        {
        }
        [State]
        void MoveIn(StateInfo info)
        {
            float t = 0f;
            info.AddTransition("Movement", () =>
            {
                return t >= 1f;
            });
            info.OnBegin = () =>
            {
                t = 0f;
            };
            info.OnTick = (dt) =>
            {
                // The lerp target also advances the weave phase every tick, so the enemy eases
                // onto a moving point and joins the path without a jump when t reaches 1.
                t += (1f / moveInTicks) * dt;
                if (t > 1f)
                    t = 1f;
                pos.Position = Vector2.Lerp(OffscreenPos, StandardPosition(dt), DallaLio.Math.Interpolation.SmoothEnd(t));
            };
            info.OnEnd = () =>
            {
                Arrived = true;
                if (OnArrived != null)
                    OnArrived.Invoke();
            };
        }
        [State]
        void Movement(StateInfo info)
        {
            info.OnTick = (dt) =>
            {
                pos.Position = StandardPosition(dt);
            };
        }

    }
}
