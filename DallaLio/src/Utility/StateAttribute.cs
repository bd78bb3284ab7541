namespace DallaLio.Utility
{
    using System;

    /// <summary>
    /// Marks a method void Name(StateInfo info) as a state of its class's state machine; the
    /// method name is the state name. [State] belongs to the unnamed machine, [State("Name")] to
    /// the machine built with that name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class StateAttribute : Attribute
    {
        /// <summary>
        /// Null for the unnamed machine.
        /// </summary>
        public string MachineName
        {
            get;
            private set;
        }

        public StateAttribute()
        {
        }

        public StateAttribute(string machineName)
        {
            MachineName = machineName;
        }
    }
}
