/*
 * Backdrop choices for menus: main, pause, darkened or black.
 */
namespace DallaLio.UI.Menus
{
	public enum MenuBackdropType
	{
		Main,
		Pause,
		Darken,
		Black
	}
}
