using ProcyonPlatform.Math;

namespace DallaLio.UI
{
	/// <summary>
	/// Shared interface colours. Text takes Normal, Selected, Disabled, Header, Shadow or Subtitle;
	/// a menu item back blends its outline colour ItemBack with one of the Back fills.
	/// </summary>
	public static class Colors
	{
		public static readonly Vector4 Normal = new Vector4(0.8f, 0.85f, 0.9f, 1);
		public static readonly Vector4 Selected = new Vector4(1, 0.85f, 0.35f, 1);
		public static readonly Vector4 Disabled = new Vector4(0.4f, 0.42f, 0.45f, 1);
		public static readonly Vector4 Header = new Vector4(0.55f, 0.8f, 1, 1);
		public static readonly Vector4 Shadow = new Vector4(0, 0, 0, 0.75f);
		public static readonly Vector4 Subtitle = new Vector4(1, 1, 0.85f, 1);

		public static readonly Vector4 ItemBack = new Vector4(0.6f, 0.75f, 1, 0.9f);
		public static readonly Vector4 BackNormal = new Vector4(0.1f, 0.15f, 0.25f, 0.8f);
		public static readonly Vector4 BackSelected = new Vector4(0.25f, 0.4f, 0.65f, 0.9f);
		public static readonly Vector4 BackDisabled = new Vector4(0.08f, 0.08f, 0.1f, 0.6f);
	}
}
