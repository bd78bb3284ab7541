/*
 * Tests that game settings, high scores, per-player settings and graphics defaults come back from
 * SaveLocation as they were saved, and that empty or altered files load as defaults. The
 * constructor copies the GameSettings and HighScores files into memory, then deletes the
 * high-score file and reloads it so each test starts from empty tables. Dispose writes those
 * copies back, or deletes GameSettings if none existed before, and reloads both. It also removes
 * the settings file for the test player. Tests that need other files, such as GraphicsSettings,
 * back them up and restore them themselves.
 */
using System;
using System.IO;
using System.Linq;
using DallaLio;
using DallaLio.Assets;
using DallaLio.Game;
using DallaLio.Link;
using Procyon.Tests.Procyon;
using ProcyonPlatform;
using RenmeFen.Graphics;
using Xunit;

namespace Procyon.Tests.DallaLio
{
    /// <summary>
    /// Saves go to the real save folder (SaveLocation offers no other), so the files these tests
    /// write are backed up first and put back afterwards. One class keeps the tests sequential.
    /// </summary>
    public class SavesTests : IDisposable
    {
        const string PlayerName = "SavesTests player";
        /// <summary>
        /// The save name of PlayerName's settings file, which RemovePlayer is expected to delete.
        /// </summary>
        const string PlayerFile = "PlayerSettings_SavesTests player";

        /// <summary>
        /// Null when the file did not exist before the test, which tells Dispose to delete rather
        /// than restore.
        /// </summary>
        readonly byte[] gameSettingsBackup;
        readonly byte[] highScoresBackup;

        public SavesTests()
        {
            gameSettingsBackup = ReadSave("GameSettings");
            // The high-score tests start from empty tables, whatever an earlier run saved.
            highScoresBackup = ReadSave("HighScores");
            if (highScoresBackup != null)
            {
                SaveLocation.DeleteFile("HighScores");
            }
            // Reloading after the delete keeps the in-memory tables in step with the file, so
            // scores held in memory from an earlier run are not kept.
            HighScores.Load();
        }

        public void Dispose()
        {
            if (highScoresBackup != null)
            {
                // The file is restored before the Load below so that memory reads the restored
                // tables.
                WriteSave("HighScores", highScoresBackup);
            }
            HighScores.Load();
            if (gameSettingsBackup != null)
            {
                WriteSave("GameSettings", gameSettingsBackup);
            }
            else if (SaveLocation.FileExists("GameSettings"))
            {
                // GameSettings did not exist before the test, so whatever the test wrote is
                // removed. The Read below then puts the defaults back in memory.
                SaveLocation.DeleteFile("GameSettings");
            }
            GameSettings.Read();
            // Runs after every test, including those that never created the file.
            PlayerSettingsManager.DeletePlayerSettings(PlayerName);
        }

        /// <summary>
        /// Returns the whole file as bytes, or null when it is absent; callers use the null as
        /// "nothing to restore".
        /// </summary>
        static byte[] ReadSave(string name)
        {
            if (!SaveLocation.FileExists(name))
            {
                return null;
            }
            using (FileStream file = SaveLocation.OpenFile(name, FileMode.Open))
            using (MemoryStream copy = new MemoryStream())
            {
                file.CopyTo(copy);
                return copy.ToArray();
            }
        }

        static void WriteSave(string name, byte[] data)
        {
            // FileMode.Create truncates an existing file, so the file ends up holding exactly
            // data. An empty array leaves a zero-length file.
            using (FileStream file = SaveLocation.OpenFile(name, FileMode.Create))
            {
                file.Write(data, 0, data.Length);
            }
        }

        [Fact]
        public void GameSettingsReadBackWhatWasWritten()
        {
            // With no file, Read gives the defaults asserted next: both volumes 100 and no
            // players.
            SaveLocation.DeleteFile("GameSettings");
            GameSettings.Read();
            Assert.Equal(100, GameSettings.MusicVolume);
            Assert.Equal(100, GameSettings.SoundVolume);
            Assert.Empty(GameSettings.PlayerNames);

            GameSettings.MusicVolume = 30;
            GameSettings.SoundVolume = 70;
            GameSettings.AddPlayer("Ann");
            GameSettings.AddPlayer("Bob");
            GameSettings.LastPlayer1 = "Bob";
            GameSettings.Write();

            // Values are changed in memory before Read, so the checks below can only pass if they
            // came from the file.
            GameSettings.MusicVolume = 0;
            GameSettings.LastPlayer1 = "";
            GameSettings.Read();

            Assert.Equal(30, GameSettings.MusicVolume);
            Assert.Equal(70, GameSettings.SoundVolume);
            Assert.Equal(new[] { "Ann", "Bob" }, GameSettings.PlayerNames.ToArray());
            Assert.Equal("Bob", GameSettings.LastPlayer1);
            Assert.True(GameSettings.HasPlayer("Ann"));
        }

        [Fact]
        public void EmptyFilesLeftByAnInterruptedSaveLoadAsDefaults()
        {
            // The constructor does not back up GraphicsSettings, so this test saves and restores
            // it itself.
            byte[] graphicsBackup = ReadSave("GraphicsSettings");
            foreach (string name in new[] { "GameSettings", "HighScores", "GraphicsSettings" })
            {
                // Zero-length files stand in for what an interrupted save would leave behind.
                WriteSave(name, new byte[0]);
            }
            try
            {
                GameSettings.Read();
                Assert.Equal(100, GameSettings.MusicVolume);
                HighScores.Load();
                Assert.Empty(HighScores.GetScores(DifficultyLevel.Easy, LivesMode.Normal, 1, false));
                // With the empty graphics file in place, the window width is expected to equal the
                // default width.
                GraphicsSettings settings = new GraphicsSettings(new[] { new MonitorResolution { Width = 1280, Height = 720 } });
                Assert.Equal(settings.DefaultWidth, settings.WindowWidth);
            }
            finally
            {
                if (graphicsBackup != null)
                {
                    WriteSave("GraphicsSettings", graphicsBackup);
                }
                else
                {
                    SaveLocation.DeleteFile("GraphicsSettings");
                }
            }
        }

        [Fact]
        public void RemovePlayerDeletesTheirSettingsFile()
        {
            GameSettings.AddPlayer(PlayerName);
            // Creates an empty settings file so there is something for RemovePlayer to delete.
            using (SaveLocation.OpenFile(PlayerFile, FileMode.Create)) { }

            GameSettings.RemovePlayer(PlayerName);

            Assert.False(SaveLocation.FileExists(PlayerFile));
            Assert.False(GameSettings.HasPlayer(PlayerName));
            // The removal is saved, not only made in memory.
            GameSettings.Read();
            Assert.False(GameSettings.HasPlayer(PlayerName));
        }

        [Fact]
        public void HighScoresStaySortedAndReportRank()
        {
            // Stage 97 keeps this table apart from any other test's.
            Assert.Equal(1, HighScores.RegisterHighScore("a", 100, 0, DifficultyLevel.Hard, LivesMode.Normal, 97));
            // 300 beats a's 100, so it takes rank 1 and a drops to rank 2.
            Assert.Equal(1, HighScores.RegisterHighScore("b", 300, 0, DifficultyLevel.Hard, LivesMode.Normal, 97));
            // 200 fits between 300 and 100, giving rank 2.
            Assert.Equal(2, HighScores.RegisterHighScore("c", 200, 0, DifficultyLevel.Hard, LivesMode.Normal, 97));
            // An equal score ranks below the one already listed.
            Assert.Equal(3, HighScores.RegisterHighScore("d", 200, 0, DifficultyLevel.Hard, LivesMode.Normal, 97));

            HighScore[] scores = HighScores.GetScores(DifficultyLevel.Hard, LivesMode.Normal, 97, false);
            // Final order by score: 300 (b), 200 (c, listed first), 200 (d), 100 (a).
            Assert.Equal(new[] { "b", "c", "d", "a" }, scores.Select(s => s.Name).ToArray());
            Assert.Equal(300, HighScores.TopScore(DifficultyLevel.Hard, LivesMode.Normal, 97, false));
        }

        [Fact]
        public void HighScoresFullTableTakesOnlyBetterScores()
        {
            // Fills the stage-96 table with 100 entries scoring 1000 to 1099.
            for (int i = 0; i < 100; i++)
            {
                HighScores.RegisterHighScore("p", 1000 + i, 0, DifficultyLevel.Easy, LivesMode.Normal, 96);
            }

            // 1000 only equals the lowest entry, so it is not taken, and -1 is returned.
            Assert.Equal(-1, HighScores.RegisterHighScore("low", 1000, 0, DifficultyLevel.Easy, LivesMode.Normal, 96));
            // 5000 enters at rank 1 and pushes out the 1000. The table stays at 100 entries, and
            // its lowest is now 1001.
            Assert.Equal(1, HighScores.RegisterHighScore("top", 5000, 0, DifficultyLevel.Easy, LivesMode.Normal, 96));

            HighScore[] scores = HighScores.GetScores(DifficultyLevel.Easy, LivesMode.Normal, 96, false);
            Assert.Equal(100, scores.Length);
            Assert.Equal(1001, scores[99].Score);
        }

        [Fact]
        public void HighScoresAreKeptPerDifficultyModeStageAndPlayerCount()
        {
            HighScores.RegisterHighScore("solo", 10, 0, DifficultyLevel.Easy, LivesMode.Normal, 95);
            // The two-player overload stores the names joined as "p1 + p2" in the table selected
            // by the final true flag.
            HighScores.RegisterHighScore("p1", "p2", 20, 1, DifficultyLevel.Easy, LivesMode.Normal, 95);

            Assert.Equal("solo", HighScores.GetScores(DifficultyLevel.Easy, LivesMode.Normal, 95, false).Single().Name);
            Assert.Equal("p1 + p2", HighScores.GetScores(DifficultyLevel.Easy, LivesMode.Normal, 95, true).Single().Name);
            // Changing any one of difficulty, lives mode or stage reaches an empty table.
            Assert.Empty(HighScores.GetScores(DifficultyLevel.Medium, LivesMode.Normal, 95, false));
            Assert.Empty(HighScores.GetScores(DifficultyLevel.Easy, LivesMode.Practice, 95, false));
            Assert.Empty(HighScores.GetScores(DifficultyLevel.Easy, LivesMode.Normal, 94, false));
            // An empty table reports a top score of 0.
            Assert.Equal(0, HighScores.TopScore(DifficultyLevel.Easy, LivesMode.Normal, 94, false));

            // Attrition and Survival keep one table for the whole run; the entry records the stage.
            HighScores.RegisterHighScore("run", 30, 2, DifficultyLevel.Hard, LivesMode.Survival, 3);
            // The score was registered at stage 3 but is read back through stage 1, since these
            // modes have one table per run.
            HighScore run = HighScores.GetScores(DifficultyLevel.Hard, LivesMode.Survival, 1, false).Single(s => s.Name == "run");
            Assert.Equal(3, run.LevelIndex);
        }

        [Fact]
        public void NumberToRankUsesEnglishOrdinals()
        {
            // 11 to 13 take "th" whatever their last digit; beyond that the last digit decides, as
            // 103 gives "rd".
            Assert.Equal(new[] { "1st", "2nd", "3rd", "4th", "11th", "12th", "13th", "21st", "22nd", "103rd" },
                new[] { 1, 2, 3, 4, 11, 12, 13, 21, 22, 103 }.Select(HighScores.NumberToRank).ToArray());
            // -1 is the rank returned for a score that was not taken, and it shows as "-".
            Assert.Equal("-", HighScores.NumberToRank(-1));
        }

        [Fact]
        public void PlayerSettingsLoadWhatWasSavedAndTamperedFilesGiveDefaults()
        {
            // Starts with no file, so the first load gives default settings.
            PlayerSettingsManager.DeletePlayerSettings(PlayerName);
            // The program's keyboard controller, whose rumble flag loading sets.
            using (new GameDriver())
            {
                IController controller = ProcyonContext.ControlManager.KeyboardController;
                PlayerInfo player = new PlayerInfo(controller, PlayerName);
                PlayerSettingsManager.LoadPlayerSettings(player, true);

                PlayerSettings settings = PlayerSettingsManager.GetSettings(player);
                settings.Rumble = false;
                settings.UpKey = KeyMouseButton.W;
                settings.UnlockedLevel = 4;
                settings.LastMPDifficulty = DifficultyLevel.Hard;
                // Saves the changed settings, which the load below must bring back.
                PlayerSettingsManager.WritePlayerSettings(player);

                PlayerSettingsManager.LoadPlayerSettings(player, true);
                settings = PlayerSettingsManager.GetSettings(player);
                Assert.False(settings.Rumble);
                // Loading also sets the controller's rumble flag from the saved setting.
                Assert.False(controller.ShouldRumble);
                Assert.Equal(KeyMouseButton.W, settings.UpKey);
                Assert.Equal(4, settings.UnlockedLevel);
                Assert.Equal(DifficultyLevel.Hard, settings.LastMPDifficulty);

                byte[] data = ReadSave(PlayerFile);
                // Flips bits in one byte in the middle of the saved file.
                data[data.Length / 2] ^= 0x55;
                WriteSave(PlayerFile, data);

                PlayerSettingsManager.LoadPlayerSettings(player, true);
                settings = PlayerSettingsManager.GetSettings(player);
                PlayerSettings defaults = new PlayerSettings();
                // The altered file loads as a fresh PlayerSettings would, not as the values saved
                // above.
                Assert.Equal(defaults.Rumble, settings.Rumble);
                Assert.Equal(defaults.UpKey, settings.UpKey);
                Assert.Equal(defaults.UnlockedLevel, settings.UnlockedLevel);
            }
        }

        [Fact]
        public void GraphicsDefaultsPickTheResolutionNearest720pInEitherOrientation()
        {
            // Of these, 1366x768 is nearest 1280x720, so both the fullscreen and window sizes take
            // it, and fullscreen starts on.
            GraphicsSettings settings = new GraphicsSettings(new[]
            {
                new MonitorResolution { Width = 800, Height = 600 },
                new MonitorResolution { Width = 1366, Height = 768 },
                new MonitorResolution { Width = 1920, Height = 1080 },
            });
            settings.SetDefaults();
            Assert.Equal(1366, settings.FullscreenWidth);
            Assert.Equal(768, settings.WindowHeight);
            Assert.True(settings.Fullscreen);

            // Portrait modes only: 720x1280 is 1280x720 turned on its side, so it is picked even
            // though 1080x1920 is also listed.
            settings = new GraphicsSettings(new[]
            {
                new MonitorResolution { Width = 1080, Height = 1920 },
                new MonitorResolution { Width = 720, Height = 1280 },
            });
            settings.SetDefaults();
            Assert.Equal(720, settings.DefaultWidth);
            Assert.Equal(1280, settings.DefaultHeight);
        }
    }
}
