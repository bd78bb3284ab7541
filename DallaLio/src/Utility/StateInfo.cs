namespace DallaLio.Utility
{
    using System.Collections.Generic;

    /// <summary>
    /// What a state does, filled in once by its [State] method when the machine is built. The
    /// callbacks are plain delegate fields, so a state may assign them or add to them.
    /// </summary>
    public class StateInfo
    {
        /// <summary>
        /// Runs each time the state is entered, also when it is set again while current.
        /// </summary>
        public StateDelegate OnBegin;

        /// <summary>
        /// Runs on every machine tick while the state is current and the machine is awake.
        /// </summary>
        public StateTickDelegate OnTick;

        /// <summary>
        /// Runs when the state is left.
        /// </summary>
        public StateDelegate OnEnd;

        internal string Name;

        internal List<KeyValuePair<string, StateTransitionDelegate>> Transitions = new List<KeyValuePair<string, StateTransitionDelegate>>();

        internal StateInfo(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Transitions are tested on each tick in the order they were added; the first whose
        /// condition is true moves the machine to its target state.
        /// </summary>
        public void AddTransition(string targetState, StateTransitionDelegate condition)
        {
            Transitions.Add(new KeyValuePair<string, StateTransitionDelegate>(targetState, condition));
        }
    }
}
