using DallaLio.Utility;

namespace DallaLio.Game.Components
{
    /// <summary>
    /// Picks one of the path's triggers at random when creation finishes and calls OnTriggered
    /// when the owner's PathFollowComponent passes it; the others are ignored. A path without
    /// triggers never fires. PathFollowComponent must be registered first.
    /// </summary>
    public class SingleRandomPathTrigger : Component
    {
        public ComponentTrigger OnTriggered;

        private SmallRandom rand = SmallRandom.Unique();
        private int chosen;
        private int passed;

        public override void Reset()
        {
            chosen = -1;
            passed = 0;
        }

        public SingleRandomPathTrigger(ComponentEnemy e) : base(e)
        {
            Reset();

            e.OnFinishCreation += () =>
            {
                int count = Entity.Path.TriggerCount();
                chosen = count > 0 ? rand.NextInt(count) : -1;
                passed = 0;
            };

            GetFirstOwnerComponent<PathFollowComponent>().OnTriggered += () =>
            {
                if (passed == chosen && OnTriggered != null)
                {
                    OnTriggered();
                }
                passed++;
            };
        }
    }
}
