using ProcyonPlatform.Math;

namespace DallaLio.Game
{
    public static class DifficultyManager
    {
        /// <summary>
        /// Gets the current difficulty level.
        /// </summary>
        public static DifficultyLevel Difficulty { get; private set; }
        /// <summary>
        /// Gets the number of players in the match.
        /// </summary>
        public static int PlayerCount { get; private set; }

        /// <summary>
        /// Multiplier for damage taken from enemies.
        /// </summary>
        public static float PlayerDamageMultiplier;
        /// <summary>
        /// Multiplier for energy decay and refilling.
        /// </summary>
        public static float PlayerEnergyMultiplier;
        private static float EnemySpeedLerp;
        /// <summary>
        /// Speed of aimed bullets.
        /// </summary>
        public static float AimedBulletSpeed;
        /// <summary>
        /// Speed of burst bullets.
        /// </summary>
        public static float BurstBulletSpeed;

        /// <summary>
        /// Gets a speed value, which is lerped between the low and high speeds
        /// depending on the difficulty.
        /// </summary>
        /// <param name="low">Value to use for low difficulty.</param>
        /// <param name="med">Value to use for medium difficulty.</param>
        /// <param name="high">Value to use for high difficulty.</param>
        /// <returns>Lerped value.</returns>
        public static float GetSpeed(float low, float med, float high)
        {
            // A negative lerp value moves from the medium value towards the low one; Easy uses -1,
            // so it returns low exactly.
            if (EnemySpeedLerp < 0)
            {
                return MathHelper.Lerp(med, low, -EnemySpeedLerp);
            }
            else
            {
                // Normal leaves the value at 0 and so returns med; Hard uses 1 and returns high.
                return MathHelper.Lerp(med, high, EnemySpeedLerp);
            }
        }

        /// <summary>
        /// Must be called before GetSpeed or any multiplier is read, because every value is reset
        /// here from the chosen level and player count.
        /// </summary>
        public static void SetDifficulty(DifficultyLevel diff, int playerCount)
        {
            Difficulty = diff;
            PlayerCount = playerCount;

            // Defaults are the Normal settings; the switch below overrides them only for Easy and
            // Hard.
            PlayerDamageMultiplier = 1;
            PlayerEnergyMultiplier = 1.2f;
            EnemySpeedLerp = 0;
            AimedBulletSpeed = 0.24f;
            BurstBulletSpeed = 0.28f;

            switch (Difficulty)
            {
                case DifficultyLevel.Easy:
                    EnemySpeedLerp = -1;
                    PlayerDamageMultiplier = 1.3f;
                    PlayerEnergyMultiplier = 2;
                    AimedBulletSpeed = 0.2f;
                    BurstBulletSpeed = 0.22f;
                    break;
                case DifficultyLevel.Hard:
                    PlayerDamageMultiplier = 0.9f;
                    PlayerEnergyMultiplier = 1.1f;
                    EnemySpeedLerp = 1;
                    AimedBulletSpeed = 0.42f;
                    BurstBulletSpeed = 0.34f;
                    break;
            }
            // With more than one player, damage taken is cut by a further 10%, e.g. Hard becomes
            // 0.9 * 0.9 = 0.81.
            if (playerCount > 1)
            {
                PlayerDamageMultiplier *= 0.9f;
            }
        }
    }
}
