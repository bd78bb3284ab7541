using System.Collections.Generic;

using DallaLio.Link;

namespace DallaLio.Game
{
    public static class PlayerManager
    {
        private static Dictionary<IController, PlayerInfo> players =
            new Dictionary<IController, PlayerInfo>();

        // Must be called on game start
        public static void Initialize(IRenderer renderer)
        {
            
        }

        // Attempts to assign a player to a controller. Adds a new player if
        // the player was not previously registered.
        public static void AssignPlayer(IController controller, string name)
        {
            PlayerInfo info;
            // A controller signed in under a different tag gets a fresh record and a forced
            // settings reload.
            if (!players.TryGetValue(controller, out info) || info.Gamertag != name)
            {
                info = new PlayerInfo(controller, name);
                players[controller] = info;
                // Force means any cached settings for this tag are discarded and reread from disk.
                PlayerSettingsManager.LoadPlayerSettings(info, true);
            }
        }

        // Returns the player if they are registered, and null otherwise.
        public static PlayerInfo GetPlayer(IController controller)
        {
            PlayerInfo pi = null;
            players.TryGetValue(controller, out pi);
            return pi;
        }

        // Gets or sets the player 1 and 2 (right now a and b) objects
        public static PlayerInfo Player1 { get; set; }
        public static PlayerInfo Player2 { get; set; }

    }
}
