namespace DallaLio.Assets
{
	/// <summary>
	/// The loader casts the zone to int to index its caches: Common is kept for the whole run,
	/// Level is dropped when the level unloads.
	/// </summary>
	public enum ContentZone
	{
		Common,
		Level,
	}
}
