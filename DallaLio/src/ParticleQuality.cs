namespace DallaLio
{
	/// <summary>
	/// The graphics menu casts its pivot index (Lowest, Low, Medium, High, Highest) to this enum,
	/// and the code compares values with >=, so the order runs from cheapest to richest.
	/// </summary>
	public enum ParticleQuality
	{
		Potato,
		Low,
		Medium,
		High,
		Nebula,

		// Names the feature checks use for their thresholds.
		Highest = Nebula,
		/// <summary>
		/// Full particle counts in multi-part explosions.
		/// </summary>
		HighQuality = High,
		/// <summary>
		/// Shockwaves are drawn from here up.
		/// </summary>
		Intensive = Medium,
		/// <summary>
		/// Explosion sparks are spawned from here up.
		/// </summary>
		VRAMIntensive = High,
	}
}
