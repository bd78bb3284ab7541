using System;

namespace DallaLio.Game
{
    /// <summary>
    /// One row of a high score table. A two-player entry holds both names joined by " + ".
    /// </summary>
    public class HighScore
    {
        public string Name;
        public long Score;
        /// <summary>
        /// The stage the score was made on; for Attrition and Survival, the stage reached.
        /// </summary>
        public int LevelIndex;
        public int LivesLost;
        public DateTime ScoreTime;
    }
}
