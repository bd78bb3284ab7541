/*
 * Shared UI types: delegates for loading screens, menu creation, buttons, pivots, message boxes
 * and level-end choices, plus enums for message box kinds and title placement.
 */
using DallaLio.Link;
using DallaLio.UI.Menus;
using DallaLio.Utility;

namespace DallaLio.UI
{
	public delegate void LoadingScreenCallback();
	public delegate MenuBase CreateMenuCallback();
	public delegate void MenuButtonCallback();
	/// <summary>
	/// Receives the index of the entry chosen in the pivot.
	/// </summary>
	public delegate void MenuPivotCallback(int selectionIndex);
	public delegate void MessageBoxSelection();
	/// <summary>
	/// The four level-end delegates share one signature that takes an IFont.
	/// </summary>
	public delegate void OnLevelEndCancel(IFont font);
	public delegate void OnLevelEndNext(IFont font);
	public delegate void OnLevelEndRetry(IFont font);
	public delegate void OnLevelEndRetryPractice(IFont font);

	public enum MessageType
	{
		NoMessage,
		Okay,
		YesNo,
		OkayCancel,
		GoToMenu,
		ChooseNewDeviceOrRestoreDefaults,
		Continue

	};

	public enum TitlePosition
	{
		Top,
		OffTop,
		Center,
		OffCenter,
		FarCenter,
		FarOffCenter,
		FarOffTop,
	};
}
