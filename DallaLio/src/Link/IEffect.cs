namespace DallaLio.Link
{
	/// <summary>
	/// A compiled shader effect as the game code sees it; the game only loads and holds effects,
	/// so it needs no members.
	/// </summary>
	public interface IEffect
	{
	}
}
