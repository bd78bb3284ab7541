/*
 * Empty entity type tagged Special; it holds no data or behavior.
 */
namespace DallaLio.Game.Entities
{
    [Entity(EntityType.Special)]
    public class BackgroundNotifier
    {
    }
}
