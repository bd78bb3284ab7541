/*
 * Caches each player's settings in a static dictionary keyed by tag and saves them to HMAC-signed
 * binary files. LoadPlayerSettings fills the cache from the player's file, or from defaults if the
 * file is missing, unreadable, of another revision or fails its signature. WritePlayerSettings
 * writes the cached entry back in one fixed field order, and the reader must consume the fields in
 * exactly that order. A player's settings must be loaded before they are written;
 * ShouldWritePlayerSettings checks for that entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Assets;
using ProcyonPlatform;

namespace DallaLio.Game
{
	public static class PlayerSettingsManager
	{

        /// <summary>
        /// Written first in every file, but the reader compares against the literal 5, not this
        /// constant.
        /// </summary>
        private const int SaveRevision = 5;
        private const string FilenameBase = "PlayerSettings_";

        /// <summary>
        /// Keyed by tag string, so two PlayerInfo objects with the same tag share one entry.
        /// </summary>
        private static Dictionary<string, PlayerSettings> settings = new Dictionary<string, PlayerSettings>();

        // Safely returns the player settings of a player, as long as one is registered 
        // with the specified controller
        public static PlayerSettings GetSettings(IController controller)
        {
            // Returns null when no player is registered for the controller.
            return PlayerSettingsManager.GetSettings(PlayerManager.GetPlayer(controller));
        }
        public static PlayerSettings GetSettings(PlayerInfo player)
        {
            PlayerSettings ps;
            // Returns null for a null player or one whose settings have not been loaded.
            if (player == null || !settings.TryGetValue(player.Gamertag, out ps))
            {
				return null;
            }
			return ps;
        }

		/// <summary>
		/// True exactly when WritePlayerSettings can find a cached entry for this player.
		/// </summary>
		public static bool ShouldWritePlayerSettings(PlayerInfo gamer)
		{
			if (gamer == null) { return false; }
			if (!settings.ContainsKey(gamer.Gamertag)) { return false; }
			return true;
		}

		/// <summary>
		/// XORs each character with the next byte from a SmallRandom seeded with two fixed
		/// constants, and the cast keeps the low 8 bits. Writing and reading both call this, so a
		/// file verifies only if both produce the same bytes.
		/// </summary>
		private static byte[] MakeKey()
		{
			string key = "SETTINGS_HMAC_KEY_PLACEHOLDER";
			byte[] bkey = new byte[key.Length];
			SmallRandom rand = new SmallRandom(0x76543210, 0x32547698);
			for (int i = 0; i < key.Length; ++i)
			{
				bkey[i] = (byte)(key[i] ^ rand.NextByte());
			}
			return bkey;
		}
        /// <summary>
        /// Replaces each invalid path or file-name character with an underscore and its character
        /// code. For example, a tag of a/b becomes PlayerSettings_a_47b.
        /// </summary>
        private static string BuildFilename(string gamertag)
        {
            // Make sure the file name doesn't kill it
            var invalids = System.IO.Path.GetInvalidPathChars().Concat(System.IO.Path.GetInvalidFileNameChars());
			foreach (char ch in invalids)
			{
				gamertag = gamertag.Replace(ch.ToString(), string.Format("_{0}", (int)ch));
			}
            return FilenameBase + gamertag;
        }
        private static string BuildFilename(PlayerInfo gamer) { return BuildFilename(gamer.Gamertag); }


		// Removes a signed-in player's save data
		public static void DeletePlayerSettings(string name)
		{
            // Only the file is removed; the cached entry stays, so a later write would recreate
            // it.
            string filename = BuildFilename(name);

			if (SaveLocation.FileExists(filename))
			{
				SaveLocation.DeleteFile(filename);
			}
		}
        
        #region Serialization
                        
        // Writes the settings associated with a player
        public static void WritePlayerSettings(PlayerInfo gamer)
        {
            string filename = BuildFilename(gamer);

            // Write the file
            FileStream stream = null;
            // If the file cannot be opened, nothing is written and no error reaches the caller.
            try { stream = SaveLocation.OpenFile(filename, FileMode.Create); }
            catch (Exception) {}
            if (stream != null)
            {
                // Throws if the tag has no cached entry.
                PlayerSettings ps = settings[gamer.Gamertag];
				// Everything written goes through the signing stream, so the revision number is
				// covered by the signature too.
				using (BinaryWriter writer = new BinaryWriter(new HMACStream(stream, MakeKey(), FileAccess.Write)))
                {
                    // LastSPPlayedLevel and LastMPPlayedLevel are never written; they are rebuilt
                    // when the file is loaded.
                    writer.Write(SaveRevision);

                    writer.Write(ps.ScreenSize);
                    writer.Write(ps.Rumble);
                    writer.Write((int)ps.MouseType);
                    writer.Write(ps.MouseSensitivity);
                    writer.Write((int)ps.XboxBulletButton);
                    writer.Write((int)ps.XboxBeamButton);
                    writer.Write((int)ps.XboxShieldButton);
                    writer.Write((int)ps.XboxLightningButton);
                    writer.Write((int)ps.XboxSlowButton);
                    writer.Write((int)ps.UpKey);
                    writer.Write((int)ps.DownKey);
                    writer.Write((int)ps.LeftKey);
                    writer.Write((int)ps.RightKey);
                    writer.Write((int)ps.SlowKey);
                    writer.Write((int)ps.BulletKeyOnly);
                    writer.Write((int)ps.BeamKeyOnly);
                    writer.Write((int)ps.ShieldKeyOnly);
                    writer.Write((int)ps.LightningKeyOnly);
					writer.Write((int)ps.BulletKeyMouse);
					writer.Write((int)ps.BeamKeyMouse);
					writer.Write((int)ps.ShieldKeyMouse);
					writer.Write((int)ps.LightningKeyMouse);

					writer.Write(ps.RunTutorial);

					writer.Write(ps.UnlockedLevel);
					writer.Write((int)ps.LastSPDifficulty);
                    writer.Write((int)ps.LastMPDifficulty);
				}
            }
        }

        // Loads the settings associated with a player. If a player's settings
        // have already been loaded, keeps the cached settings
        public static void LoadPlayerSettings(PlayerInfo gamer, bool force)
        {
            // gamer and its Controller are dereferenced, so neither may be null.
            string name = gamer.Gamertag;

            // If forcing a reload, get rid of what was there
            if (force == true && settings.ContainsKey(name))
            {
                // Without force, a player already in the cache keeps those settings and the file
                // is not read.
                settings.Remove(name);
            }

            // Don't bother if they were already loaded
            if (settings.ContainsKey(name)) { return; }

            // Build the file path
            string filename = BuildFilename(gamer);

            // Read the settings off disk
            FileStream stream = null;
            // A missing file or a failed open leaves stream null, so the settings stay at their
            // defaults.
            try
            {
                if (SaveLocation.FileExists(filename))
                {
                    stream = SaveLocation.OpenFile(filename, FileMode.Open);
                }
            } catch {}
            PlayerSettings ps = new PlayerSettings();
            if (stream != null)
            {
                // The signature is checked on the first read; a changed file throws there, before
                // any field is set, so it too leaves the defaults.
                try {
                using (BinaryReader reader = new BinaryReader(new HMACStream(stream, MakeKey(), FileAccess.Read)))
                {
                    int version = reader.ReadInt32();
                    // Any other revision keeps the defaults for every field.
                    if (version == 5)
                    {
                        ps.ScreenSize = reader.ReadInt32();
                        ps.Rumble = reader.ReadBoolean();
                        ps.MouseType = (MouseType)reader.ReadInt32();
                        ps.MouseSensitivity = reader.ReadInt32();
                        ps.XboxBulletButton = (XboxButton)reader.ReadInt32();
                        ps.XboxBeamButton = (XboxButton)reader.ReadInt32(); 
                        ps.XboxShieldButton = (XboxButton)reader.ReadInt32(); 
                        ps.XboxLightningButton = (XboxButton)reader.ReadInt32(); 
                        ps.XboxSlowButton = (XboxButton)reader.ReadInt32(); 
                        ps.UpKey = (KeyMouseButton)reader.ReadInt32();
                        ps.DownKey = (KeyMouseButton)reader.ReadInt32();
                        ps.LeftKey = (KeyMouseButton)reader.ReadInt32();
                        ps.RightKey = (KeyMouseButton)reader.ReadInt32();
                        ps.SlowKey = (KeyMouseButton)reader.ReadInt32();
                        ps.BulletKeyOnly = (KeyMouseButton)reader.ReadInt32();
                        ps.BeamKeyOnly = (KeyMouseButton)reader.ReadInt32();
                        ps.ShieldKeyOnly = (KeyMouseButton)reader.ReadInt32();
                        ps.LightningKeyOnly = (KeyMouseButton)reader.ReadInt32();
                        ps.BulletKeyMouse = (KeyMouseButton)reader.ReadInt32();
						ps.BeamKeyMouse = (KeyMouseButton)reader.ReadInt32();
						ps.ShieldKeyMouse = (KeyMouseButton)reader.ReadInt32();
						ps.LightningKeyMouse = (KeyMouseButton)reader.ReadInt32();

                        ps.RunTutorial = reader.ReadBoolean();

						ps.UnlockedLevel = reader.ReadInt32();
						ps.LastSPDifficulty = (DifficultyLevel)reader.ReadInt32();
                        ps.LastMPDifficulty = (DifficultyLevel)reader.ReadInt32();
                        // For example, UnlockedLevel 3 gives LastSPPlayedLevel 3, while
                        // UnlockedLevel 6 is above MaxAllowedLevel and gives 1.
                        ps.LastSPPlayedLevel = ps.UnlockedLevel;
                        if (ps.LastSPPlayedLevel > PlayerSettings.MaxAllowedLevel) { ps.LastSPPlayedLevel = 1; }
                        ps.LastMPPlayedLevel = 1;
                    }
                }
                } catch (InvalidDataException) {}
            }

            if (settings.ContainsKey(name))
            {
                settings[name] = ps;
            }
            else
            {
                // Even default settings are cached, so later loads without force return early and
                // skip the file.
                settings.Add(name, ps);
            }

            // Update the controller
            gamer.Controller.ShouldRumble = ps.Rumble;
        }

        #endregion

	}
}
