/*
 * Holds the balance constants for scoring. Most enemy types have an integer score and a float
 * energy value, and a few constants set the score buffer and the multiplier cap.
 */
namespace DallaLio.Game
{
    internal static class ScoringManager
    {
        /// <summary>
        /// The buffer constants are integers, so any arithmetic done with them directly uses
        /// integer math.
        /// </summary>
        public const int ScoreBufferScale = 40;
        public const int ScoreBufferDecrementRate = 8;
        public const int ScoreBufferPerMultiplier = 110;
        public const int MaxMultiplier = 500;
        /// <summary>
        /// MaxMultiplierBuffer is 10 above MaxMultiplier, at 510 against 500.
        /// </summary>
        public const int MaxMultiplierBuffer = 510;
        public const int RaiderScore = 3;
        public const float RaiderEnergy = .035f;
        public const int PathshotScore = 15;
        public const float PathshotEnergy = .07f;
        public const int ArrowScore = 10;
        public const float ArrowEnergy = .045f;
        public const int BeamerScore = 150;
        public const float BeamerEnergy = .5f;
        public const int WaveShooterScore = 15;
        public const float WaveShooterEnergy = .1f;
        public const int ForwardBeamerScore = 55;
        public const float ForwardBeamerEnergy = .2f;
        public const int ArrowLauncherScore = 150;
        public const float ArrowLauncherEnergy = 1f;
        public const int HomingShooterScore = 25;
        public const float HomingShooterEnergy = .1f;
        public const int MidsizeScore = 60;
        public const float MidsizeEnergy = .2f;
        /// <summary>
        /// ArmadaSaw and ArmadaSplit have identical values: 3000 score and 4.2 energy each.
        /// </summary>
        public const int ArmadaSawScore = 3000;
        public const float ArmadaSawEnergy = 4.2f;
        public const int ArmadaSplitScore = 3000;
        public const float ArmadaSplitEnergy = 4.2f;
        public const int CircleMineScore = 2;
        public const float CircleMineEnergy = .02f;
        public const int TribeamerScore = 40;
        public const float TribeamerEnergy = 1f;
        public const int KamikaseScore = 20;
        public const float KamikaseEnergy = .035f;
        public const int SpinshotScore = 60;
        public const float SpinshotEnergy = .75f;
        public const int MinibossScore = 500;
        public const float MinibossEnergy = 1.5f;
        public const int FastBeamerScore = 30;
        public const float FastBeamerEnergy = .5f;
        /// <summary>
        /// Each boss score doubles the one before it: 10000, 20000, 40000, 80000, then 160000.
        /// </summary>
        public const int Boss1Score = 10000;
        /// <summary>
        /// Every boss body has 0 energy. Energy comes only from boss parts: the Boss1 pods give 2,
        /// and the Boss1 wings and Boss3 shield give 1 each.
        /// </summary>
        public const float Boss1Energy = 0;
        public const int Boss1PodScore = 20;
        public const float Boss1PodEnergy = 2f;
        public const int Boss1WingScore = 210;
        public const float Boss1WingEnergy = 1f;
        public const int Boss2Score = 20000;
        public const float Boss2Energy = 0;
        public const int Boss3Score = 40000;
        public const float Boss3Energy = 0;
        public const int Boss3ShieldScore = 300;
        public const float Boss3ShieldEnergy = 1f;
        public const int Boss4Score = 80000;
        public const float Boss4Energy = 0;
        public const int Boss5Score = 160000;
        public const float Boss5Energy = 0;
    }
}
