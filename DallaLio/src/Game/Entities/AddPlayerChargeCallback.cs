/*
 * Signature for a callback that takes an energy amount and returns two results, finalWeapon and
 * finalSuper, through out parameters.
 */
namespace DallaLio.Game.Entities
{
    /// <summary>
    /// As with any C# out parameter, every implementation must assign both finalWeapon and
    /// finalSuper before it returns.
    /// </summary>
    public delegate void AddPlayerChargeCallback(float energy, out float finalWeapon, out float finalSuper);
}
