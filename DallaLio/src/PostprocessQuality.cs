namespace DallaLio
{
	/// <summary>
	/// The graphics menu casts its pivot index to this enum, and the renderer uses 2 minus the
	/// value, so Low, Medium, High must stay 0, 1, 2.
	/// </summary>
	public enum PostprocessQuality
	{
		Low,
		Medium,
		High,
	}
}
