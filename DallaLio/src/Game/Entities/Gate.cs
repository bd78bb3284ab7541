/*
 * Special entity whose only state is a settable Timeout, starting at zero.
 */
namespace DallaLio.Game.Entities
{
    [Entity(EntityType.Special)]
    public class Gate
    {
        public int Timeout { get; set; }

        public Gate()
        {
            this.Timeout = 0;
        }
    }
}
