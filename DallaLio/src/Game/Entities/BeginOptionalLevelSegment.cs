/*
 * Four empty Special entity types; only their type names tell them apart, and none holds data.
 */
namespace DallaLio.Game.Entities
{
    [Entity(EntityType.Special)]
    public class BeginOptionalHasLivingGatekeepers
    {
    }

    [Entity(EntityType.Special)]
    public class BeginOptionalLiving
    {
    }

    [Entity(EntityType.Special)]
    public class BeginOptionalNoLiving
    {
    }

    [Entity(EntityType.Special)]
    public class BeginOptionalNoLivingGatekeepers
    {
    }
}
