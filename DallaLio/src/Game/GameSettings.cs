using System;
using System.Collections.Generic;
using System.IO;
using DallaLio.Assets;

namespace DallaLio.Game
{
    /// <summary>
    /// Settings shared by every player on this machine: the audio volumes and the list of local
    /// players. Each player's own settings live in PlayerSettingsManager's files.
    /// </summary>
    public static class GameSettings
    {
        private const int Version = 1;
        private const string Filename = "GameSettings";

        /// <summary>
        /// Volumes run 0 to 100 in steps of 10; the audio code scales them by 0.01.
        /// </summary>
        public static int MusicVolume = 100;
        public static int SoundVolume = 100;

        /// <summary>
        /// The player who last began a game as player 1; the player select preselects this name.
        /// </summary>
        public static string LastPlayer1 = "";

        private static List<string> players = new List<string>();

        public static IEnumerable<string> PlayerNames
        {
            get { return players; }
        }

        public static bool HasPlayer(string name)
        {
            return players.Contains(name);
        }

        /// <summary>
        /// The list is saved at once, as the player select writes nothing else after adding.
        /// </summary>
        public static void AddPlayer(string name)
        {
            players.Add(name);
            Write();
        }

        /// <summary>
        /// Deletes the player's settings file too, and saves the list at once.
        /// </summary>
        public static void RemovePlayer(string name)
        {
            players.Remove(name);
            PlayerSettingsManager.DeletePlayerSettings(name);
            Write();
        }

        /// <summary>
        /// Defaults go first, so a missing, unopenable or unknown-version file leaves them in
        /// place; a file cut short keeps the values read before its end.
        /// </summary>
        public static void Read()
        {
            MusicVolume = 100;
            SoundVolume = 100;
            LastPlayer1 = "";
            players.Clear();

            FileStream file = null;
            if (SaveLocation.FileExists(Filename))
            {
                try
                {
                    file = SaveLocation.OpenFile(Filename, FileMode.Open);
                }
                catch (Exception)
                {
                }
            }

            if (file != null)
            {
                using (BinaryReader reader = new BinaryReader(file))
                {
                    try {
                    int version = reader.ReadInt32();
                    if (version == Version)
                    {
                        MusicVolume = reader.ReadInt32();
                        SoundVolume = reader.ReadInt32();
                        LastPlayer1 = reader.ReadString();
                        int count = reader.ReadInt32();
                        for (int i = 0; i < count; ++i)
                        {
                            players.Add(reader.ReadString());
                        }
                    }
                    } catch (EndOfStreamException) {}
                }
            }
        }

        /// <summary>
        /// A failure to open the file is swallowed and the settings are simply not saved.
        /// </summary>
        public static void Write()
        {
            FileStream file = null;
            try
            {
                file = SaveLocation.OpenFile(Filename, FileMode.Create);
            }
            catch (Exception)
            {
            }

            if (file != null)
            {
                using (BinaryWriter writer = new BinaryWriter(file))
                {
                    // The write order must match Read; change Version if the layout changes.
                    writer.Write(Version);
                    writer.Write(MusicVolume);
                    writer.Write(SoundVolume);
                    writer.Write(LastPlayer1);
                    writer.Write(players.Count);
                    foreach (string name in players)
                    {
                        writer.Write(name);
                    }
                }
            }
        }
    }
}
