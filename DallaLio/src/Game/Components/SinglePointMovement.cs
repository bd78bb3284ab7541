/*
 * Control runs through a two-state machine: it idles in Nothing, switches to MoveTo when creation
 * finishes, and returns to Nothing when the end is reached or the owner is killed, so a kill
 * mid-move leaves the owner where it stopped and OnPointReached is never called.
 */
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Once creation is finished, moves the owner from the start of its path straight to the end
    /// over the given ticks, easing out, then calls OnPointReached.
    /// </summary>
    public class SinglePointMovement : Component
    {
        public ComponentTrigger OnPointReached;
        readonly int Ticks;
        StateMachine machine;

        public override void Reset()
        {
            machine.Reset();
        }

        public SinglePointMovement(ComponentEnemy e, int ticks) : base(e)
        {
            Ticks = ticks;
            machine = new StateMachine(this, "Nothing");

            e.OnFinishCreation += () =>
            {
                machine.State = "MoveTo";
            };
            e.OnTick += (dt) =>
            {
                machine.Tick(dt);
            };
            e.OnKill += () =>
            {
                machine.State = "Nothing";
            };
        }

        [State]
        void Nothing(StateInfo info) { }

        [State]
        void MoveTo(StateInfo info)
        {
            // The counter lives in this state's closures; OnBegin zeroes it, so each entry into
            // MoveTo times the move from the start.
            float tick = 0;
            info.OnBegin = () =>
            {
                tick = 0;
                GetFirstOwnerComponent<Positionable>().Position = Entity.Path.Start;
            };
            info.OnTick = (dt) =>
            {
                tick += dt;
                // With Ticks 30, tick 15 gives a fraction of 0.5 before easing; when dt does not
                // divide Ticks evenly, the last fraction passes 1.
                GetFirstOwnerComponent<Positionable>().Position = Vector2.Lerp(Entity.Path.Start, Entity.Path.End, DallaLio.Math.Interpolation.SmoothEnd(tick / Ticks));
                if (tick >= Ticks)
                {
                    // The state changes before the callback, so a handler that sets a new state is
                    // not overwritten.
                    machine.State = "Nothing";
                    if (OnPointReached != null)
                    {
                        OnPointReached();
                    }
                }
            };
        }
    }
}
