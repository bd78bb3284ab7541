/*
 * Named integer indices for player and enemy shot, hit and beam particle visuals, all kept in one
 * place.
 */
namespace DallaLio.Game
{
    /// <summary>
    /// The values are not in numeric order and leave gaps, but no two constants share a value.
    /// </summary>
    public static class ParticleIndex
    {
        public const int PlayerBulletIndex = 0;
        public const int PlayerBeamHitIndex = 1;
        public const int OrangeEnemyShotIndex = 4;
        public const int GreenEnemyShotIndex = 5;
        public const int PurpleEnemyShotIndex = 6;
        public const int PinkEnemyShotIndex = 15;
        public const int SmallBlackShotIndex = 16;
        public const int LargeBlackShotIndex = 17;
        public const int PlayerBulletHitIndex = 7;
        public const int PlayerChargeHitIndex = 8;
        public const int GreenBeamStartIndex = 9;
        /// <summary>
        /// GreenBeamStartIndex is 9 and PurpleBeamStartIndex is 12, so three index values lie
        /// between the two beam starts.
        /// </summary>
        public const int PurpleBeamStartIndex = 12;
        public const int PlayerBulletRedIndex = 18;
        public const int PlayerBeamHitBlueIndex = 19;
        public const int PlayerBulletHitRedIndex = 22;
    }
}
