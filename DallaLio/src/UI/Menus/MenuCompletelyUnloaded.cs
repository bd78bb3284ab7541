/*
 * Parameterless callback signature for when a menu is fully unloaded.
 */
namespace DallaLio.UI.Menus
{
	public delegate void MenuCompletelyUnloaded();
}
