/*
 * Plain data holder for one player's name, picture and running totals of score, kills, energy, and
 * each weapon's use and damage; every field is public and starts at its default of zero or null.
 */
using DallaLio.Link;

namespace DallaLio.Game
{
    public class PlayerStatistics
    {
        public string PlayerName;
        public ITexture GamerPicture;
        public int LivesLost;
        public float EnergyAccumulated;
        public float EnergyUsed;
        public long Score;
        public int Kills;
        public int BulletTicks;
        public int BulletDamage;
        public int BulletsFired;
        public int BeamDamage;
        public int LightningDamage;
        public int LightningsUsed;
        public int ShieldDamage;
        public int ShieldsUsed;
        public int BulletsDestroyed;
        public int LevelEnemiesKilled;
        public int LevelEnemiesLost;
    }
}
