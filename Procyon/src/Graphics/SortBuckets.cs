namespace Procyon.Graphics
{
	/// <summary>
	/// The draw group an effect belongs to; effect files name it. The renderer draws the buckets
	/// in this order, and the background right after Planet, so later buckets sit in front of it.
	/// </summary>
	internal enum SortBuckets
	{
		Visible1,
		Planet,
		VisibleAlphaPrePass,
		VisibleAlpha,
	}
}
