namespace DallaLio.Link
{
	/// <summary>
	/// Enumerates the buttons on an Xbox 360 controller.
	/// </summary>
	public enum XboxButton
	{
		/// <summary>
		/// The 'A' (bottom) face button.
		/// </summary>
		A,

		/// <summary>
		/// The 'B' (right) face button.
		/// </summary>
		B,

		/// <summary>
		/// The 'X' (left) face button.
		/// </summary>
		X,

		/// <summary>
		/// The 'Y' (top) face button.
		/// </summary>
		Y,

		/// <summary>
		/// The left trigger.
		/// </summary>
		LeftTrigger,

		/// <summary>
		/// The right trigger.
		/// </summary>
		RightTrigger,

		/// <summary>
		/// The left bumper.
		/// </summary>
		LeftShoulder,

		/// <summary>
		/// The right bumper.
		/// </summary>
		RightShoulder,

		/// <summary>
		/// The back button.
		/// </summary>
		Back,

		/// <summary>
		/// The start button.
		/// </summary>
		Start,

		/// <summary>
		/// The left stick button.
		/// </summary>
		LeftThumbstick,

		/// <summary>
		/// The right stick button.
		/// </summary>
		RightThumbstick,

		/// <summary>
		/// The direction pad up button.
		/// </summary>
		DPadUp,

		/// <summary>
		/// The direction pad down button.
		/// </summary>
		DPadDown,

		/// <summary>
		/// The direction pad left button.
		/// </summary>
		DPadLeft,
			
		/// <summary>
		/// The direction pad right button.
		/// </summary>
		DPadRight,	
	}
}
