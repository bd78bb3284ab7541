/*
 * Tests StateMachine, which builds its states from an owner's methods marked [State] and runs them
 * on Tick. Each state method receives a StateInfo and fills in OnBegin, OnTick and OnEnd callbacks
 * and conditional transitions. The owner classes write every callback into Log, so tests check the
 * exact order in which the machine calls them. The tests cover transitions, setting the state
 * directly, Sleep, DelayedChange, Reset and machines restricted to one named group of states.
 */
using System;
using System.Collections.Generic;
using DallaLio.Utility;
using Xunit;

namespace Procyon.Tests.DallaLio
{
    /// <summary>
    /// The state machine built from [State] methods.
    /// </summary>
    public class StateMachineTests
    {
        class OwnerBase
        {
            public List<string> Log = new List<string>();
            /// <summary>
            /// Counts calls to Idle's builder. It is 1 right after construction and still 1 after
            /// Idle is entered, so state methods run once when the machine is built.
            /// </summary>
            public int Builds;

            // Private on the base type: the machine must search base types as well.
            [State]
            void Idle(StateInfo info)
            {
                Builds++;
                info.OnBegin = () => Log.Add("begin Idle");
                info.OnTick = dt => Log.Add("tick Idle");
                info.OnEnd = () => Log.Add("end Idle");
            }
        }

        class Owner : OwnerBase
        {
            public bool GoA, GoB;
            public StateMachine Machine;

            public Owner()
            {
                // "Start" is the initial state, but its OnBegin only runs on the first Tick.
                Machine = new StateMachine(this, "Start");
            }

            [State]
            void Start(StateInfo info)
            {
                // Transitions are checked in the order added, so A wins over Idle when both
                // conditions hold.
                info.AddTransition("A", () => GoA);
                info.AddTransition("Idle", () => GoB);
                info.OnBegin = () => Log.Add("begin Start");
                info.OnTick = dt => Log.Add("tick Start");
                info.OnEnd = () => Log.Add("end Start");
            }

            [State]
            void A(StateInfo info)
            {
                info.OnBegin = () => Log.Add("begin A");
                info.OnTick = dt => Log.Add("tick A");
                info.OnEnd = () => Log.Add("end A");
            }

            /// <summary>
            /// Tagged for the machine named "Other" and reached by its method name OtherState. The
            /// default machine cannot enter it.
            /// </summary>
            [State("Other")]
            void OtherState(StateInfo info)
            {
                info.OnBegin = () => Log.Add("begin Other");
            }
        }

        [Fact]
        public void TransitionsRunInOrderAndStateChangesEndThenBegin()
        {
            var o = new Owner();
            Assert.Equal(1, o.Builds);
            o.Machine.Tick(1);
            Assert.Equal(new[] { "begin Start", "tick Start" }, o.Log);

            // Both conditions hold: the first one added wins.
            o.Log.Clear();
            o.GoA = o.GoB = true;
            o.Machine.Tick(1);
            Assert.Equal("A", o.Machine.State);
            // A change during Tick ends the old state, begins the new one and ticks the new state
            // in that same Tick.
            Assert.Equal(new[] { "end Start", "begin A", "tick A" }, o.Log);

            // Setting the current state again re-runs OnEnd and OnBegin; a base-type state is found.
            o.Log.Clear();
            o.Machine.State = "A";
            o.Machine.State = "Idle";
            Assert.Equal(new[] { "end A", "begin A", "end A", "begin Idle" }, o.Log);
            Assert.Equal(1, o.Builds);
            Assert.Throws<ArgumentException>(() => o.Machine.State = "OtherState");
        }

        [Fact]
        public void SleepSkipsTicksAndSettingStateWakes()
        {
            var o = new Owner();
            o.Machine.Tick(1);
            o.Log.Clear();
            // Sleep(2) skips the next two ticks, and the third runs normally.
            o.Machine.Sleep(2);
            o.Machine.Tick(1);
            o.Machine.Tick(1);
            Assert.Empty(o.Log);
            o.Machine.Tick(1);
            Assert.Equal(new[] { "tick Start" }, o.Log);

            o.Machine.Sleep(5);
            // Setting the state cancels the sleep, so the next Tick runs A's OnTick. Log is
            // cleared after the set, which hides "begin A".
            o.Machine.State = "A";
            o.Log.Clear();
            o.Machine.Tick(1);
            Assert.Equal(new[] { "tick A" }, o.Log);
        }

        [Fact]
        public void DelayedChangeKeepsFirstRequestPausesAndCanBeOverridden()
        {
            var o = new Owner();
            o.Machine.Tick(1);
            o.Log.Clear();
            o.Machine.DelayedChange("A", 3);
            // Ignored: while a change is pending, the first request is kept.
            o.Machine.DelayedChange("Idle", 1);
            o.Machine.Tick(1);
            o.Machine.Tick(1);
            Assert.Equal("Start", o.Machine.State);
            // The ticks spent waiting run no callbacks, not even Start's OnTick.
            Assert.Empty(o.Log);
            o.Machine.Tick(1);
            Assert.Equal("A", o.Machine.State);

            // A transition taking over drops the pending change.
            o.Machine.State = "Start";
            o.Machine.DelayedChange("A", 2);
            o.GoB = true;
            // GoB moves the machine to Idle on this tick, which drops the pending change to A.
            // Idle has no transitions, so it stays.
            o.Machine.Tick(1);
            o.GoB = false;
            for (int i = 0; i < 4; i++)
                o.Machine.Tick(1);
            Assert.Equal("Idle", o.Machine.State);
        }

        [Fact]
        public void ResetReturnsToInitialStateAndBeginsAgain()
        {
            var o = new Owner();
            o.Machine.State = "A";
            o.Machine.DelayedChange("Idle", 1);
            o.Machine.Sleep(4);
            o.Log.Clear();
            // Reset clears the pending change and the sleep and returns to Start without calling
            // A's OnEnd. Start's OnBegin waits for the next Tick.
            o.Machine.Reset();
            Assert.Equal("Start", o.Machine.State);
            o.Machine.Tick(1);
            o.Machine.Tick(1);
            Assert.Equal(new[] { "begin Start", "tick Start", "tick Start" }, o.Log);
        }

        [Fact]
        public void NamedMachineUsesOnlyItsStates()
        {
            var o = new Owner();
            // The third argument is the initial state; only states tagged "Other" are allowed, so
            // "Start" throws.
            var other = new StateMachine(o, "Other", "OtherState");
            other.Tick(1);
            Assert.Contains("begin Other", o.Log);
            Assert.Throws<ArgumentException>(() => other.State = "A");
            Assert.Throws<ArgumentException>(() => new StateMachine(o, "Other", "Start"));
        }
    }
}
