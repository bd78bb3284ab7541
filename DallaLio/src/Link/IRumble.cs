namespace DallaLio.Link
{
	/// <summary>
	/// Controller rumble manager; timed effects advance through Tick with the frame delta.
	/// </summary>
	public interface IRumble
	{
		void PauseAll();
		void UnpauseAll();
		void StopAll();

		/// <summary>
		/// Adds a rumble effect that will continue until it is removed via RemoveIndefinite
		/// </summary>
		/// <param name="playerIndex">The player index to affect</param>
		/// <param name="left">Strength of left rumble effect</param>
		/// <param name="right">Strength of right rumble effect</param>
		/// <returns>Interface to control the rumble effect</returns>
		IRumbleItem AddIndefinite(int playerIndex, float left, float right);
		/// <summary>
		/// Indefinite effects last until removed; pass back the same item AddIndefinite returned.
		/// </summary>
		void RemoveIndefinite(IRumbleItem inItem);

		/// <summary>
		/// Constant holds its strength, while Exp and Linear decay from the maximum over the
		/// duration.
		/// </summary>
		void AddRumbleConstant(int playerIndex, float left, float right, int duration);
		void AddRumbleExp(int playerIndex, float leftMax, float rightMax, int duration);
		void AddRumbleLinear(int playerIndex, float leftMax, float rightMax, int duration);
		void Tick(float dt);
	}
}
