using System;
using System.Collections.Generic;
using System.IO;
using DallaLio.Assets;

namespace DallaLio.Game
{
    /// <summary>
    /// High score tables, one per difficulty, lives mode, stage and player count, each sorted from
    /// the highest score down. Attrition and Survival run through every stage, so their tables
    /// ignore the stage.
    /// </summary>
    public static class HighScores
    {
        private const int Version = 1;
        private const string Filename = "HighScores";

        /// <summary>
        /// Ten pages of the high score menu's ten rows.
        /// </summary>
        private const int MaxScores = 100;

        private class Table
        {
            public DifficultyLevel Difficulty;
            public LivesMode LivesMode;
            public int Level;
            public bool Multi;
            public List<HighScore> Scores = new List<HighScore>();
        }

        private static List<Table> tables = new List<Table>();

        public static bool Loaded { get; private set; }

        private static Table GetTable(DifficultyLevel difficulty, LivesMode livesMode, int level, bool multi, bool create)
        {
            if (livesMode == LivesMode.Attrition || livesMode == LivesMode.Survival)
            {
                level = 0;
            }

            foreach (Table table in tables)
            {
                if (table.Difficulty == difficulty && table.LivesMode == livesMode && table.Level == level && table.Multi == multi)
                {
                    return table;
                }
            }

            if (!create)
            {
                return null;
            }

            Table newTable = new Table { Difficulty = difficulty, LivesMode = livesMode, Level = level, Multi = multi };
            tables.Add(newTable);
            return newTable;
        }

        public static HighScore[] GetScores(DifficultyLevel difficulty, LivesMode livesMode, int level, bool multi)
        {
            Table table = GetTable(difficulty, livesMode, level, multi, false);
            if (table == null)
            {
                return new HighScore[0];
            }
            return table.Scores.ToArray();
        }

        /// <summary>
        /// 0 while the table is empty.
        /// </summary>
        public static long TopScore(DifficultyLevel difficulty, LivesMode livesMode, int level, bool multi)
        {
            Table table = GetTable(difficulty, livesMode, level, multi, false);
            if (table == null || table.Scores.Count == 0)
            {
                return 0;
            }
            return table.Scores[0].Score;
        }

        /// <summary>
        /// Enters a single-player score; returns its 1-based rank, or -1 when it did not place.
        /// </summary>
        public static int RegisterHighScore(string name, long score, int livesLost, DifficultyLevel difficulty, LivesMode livesMode, int level)
        {
            return Register(name, score, livesLost, difficulty, livesMode, level, false);
        }

        /// <summary>
        /// Enters a two-player team score in the multiplayer table.
        /// </summary>
        public static int RegisterHighScore(string name1, string name2, long score, int livesLost, DifficultyLevel difficulty, LivesMode livesMode, int level)
        {
            return Register(name1 + " + " + name2, score, livesLost, difficulty, livesMode, level, true);
        }

        /// <summary>
        /// A new score goes below any equal score already listed, so an earlier entry keeps its
        /// rank.
        /// </summary>
        private static int Register(string name, long score, int livesLost, DifficultyLevel difficulty, LivesMode livesMode, int level, bool multi)
        {
            Table table = GetTable(difficulty, livesMode, level, multi, true);

            int index = 0;
            while (index < table.Scores.Count && table.Scores[index].Score >= score)
            {
                ++index;
            }

            if (index >= MaxScores)
            {
                return -1;
            }

            table.Scores.Insert(index, new HighScore { Name = name, Score = score, LivesLost = livesLost, LevelIndex = level, ScoreTime = DateTime.Now });
            if (table.Scores.Count > MaxScores)
            {
                table.Scores.RemoveAt(MaxScores);
            }

            return index + 1;
        }

        /// <summary>
        /// 1 gives "1st", 12 gives "12th", 23 gives "23rd"; a rank below 1 (not placed) gives "-".
        /// </summary>
        public static string NumberToRank(int number)
        {
            if (number < 1)
            {
                return "-";
            }

            string suffix = "th";
            if (number % 100 < 11 || number % 100 > 13)
            {
                switch (number % 10)
                {
                    case 1:
                        suffix = "st";
                        break;
                    case 2:
                        suffix = "nd";
                        break;
                    case 3:
                        suffix = "rd";
                        break;
                }
            }
            return number.ToString() + suffix;
        }

        /// <summary>
        /// Replaces the tables in memory; a missing, unopenable or unknown-version file leaves
        /// them empty, and a file cut short keeps only the tables read whole.
        /// </summary>
        public static void Load()
        {
            tables.Clear();
            Loaded = true;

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
                        int tableCount = reader.ReadInt32();
                        for (int i = 0; i < tableCount; ++i)
                        {
                            Table table = new Table();
                            table.Difficulty = (DifficultyLevel)reader.ReadInt32();
                            table.LivesMode = (LivesMode)reader.ReadInt32();
                            table.Level = reader.ReadInt32();
                            table.Multi = reader.ReadBoolean();
                            int scoreCount = reader.ReadInt32();
                            for (int j = 0; j < scoreCount; ++j)
                            {
                                HighScore score = new HighScore();
                                score.Name = reader.ReadString();
                                score.Score = reader.ReadInt64();
                                score.LevelIndex = reader.ReadInt32();
                                score.LivesLost = reader.ReadInt32();
                                score.ScoreTime = DateTime.FromBinary(reader.ReadInt64());
                                table.Scores.Add(score);
                            }
                            tables.Add(table);
                        }
                    }
                    } catch (EndOfStreamException) {}
                }
            }
        }

        /// <summary>
        /// A failure to open the file is swallowed and the scores are simply not saved.
        /// </summary>
        public static void Save()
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
                    // The write order must match Load; change Version if the layout changes.
                    writer.Write(Version);
                    writer.Write(tables.Count);
                    foreach (Table table in tables)
                    {
                        writer.Write((int)table.Difficulty);
                        writer.Write((int)table.LivesMode);
                        writer.Write(table.Level);
                        writer.Write(table.Multi);
                        writer.Write(table.Scores.Count);
                        foreach (HighScore score in table.Scores)
                        {
                            writer.Write(score.Name);
                            writer.Write(score.Score);
                            writer.Write(score.LevelIndex);
                            writer.Write(score.LivesLost);
                            writer.Write(score.ScoreTime.ToBinary());
                        }
                    }
                }
            }
        }
    }
}
