namespace DallaLio
{
	/// <summary>
	/// The graphics menu casts its pivot index to this enum, so the order must stay Automatic,
	/// Portrait, Landscape.
	/// </summary>
	public enum Orientation
	{
		/// <summary>
		/// Portrait when the view is taller than wide, landscape otherwise.
		/// </summary>
		Automatic,
		PortraitAlways,
		LandscapeAlways,
	}
}
