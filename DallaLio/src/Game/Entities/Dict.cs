namespace DallaLio.Game.Entities
{
  /// <summary>
  /// Names the Player uses: its state machines, its states (each equal to the name of its [State]
  /// method), its sound cues with the states of the weapon cue, and its ship models.
  /// </summary>
  public static class Dict
  {
    // State machines
    public const string StateMachineMovement = "Movement";
    public const string StateMachineWeapons = "Weapons";
    public const string StateMachineShield = "Shield";

    // Movement states
    public const string StateNameMovementFlying = "Flying";
    public const string StateNameMovementDying = "Dying";
    public const string StateNameMovementDead = "Dead";
    public const string StateNameMovementRespawning = "Respawning";
    public const string StateNameMovementRespawned = "Respawned";

    // Weapon states
    public const string StateNameWeaponsCannotFire = "CannotFire";
    public const string StateNameWeaponsNotFiring = "NotFiring";
    public const string StateNameWeaponsFiringBullets = "FiringBullets";
    public const string StateNameWeaponsFiringBeam = "FiringBeam";
    public const string StateNameWeaponsFiringLightning = "FiringLightning";

    // Shield states
    public const string StateNameShieldNotShielding = "NotShielding";
    public const string StateNameShieldCannotShield = "CannotShield";
    public const string StateNameShieldFiringShield = "FiringShield";

    // Sound cues
    public const string CueNamePlayerMainWeapons = "PlayerMainWeapons";
    public const string EnergyDepleted = "EnergyDepleted";
    public const string Lightning = "Lightning";
    public const string LightningStart = "LightningStart";
    public const string LightningEnd = "LightningEnd";
    public const string LightningReady = "LightningReady";
    public const string ShieldFail = "ShieldFail";

    // States of the main weapons cue
    public const string StateNameWeaponsOff = "Off";
    public const string StateNameBulletHi = "BulletHi";
    public const string StateNameBulletLo = "BulletLo";
    public const string StateNameBeamHi = "BeamHi";
    public const string StateNameBeamLo = "BeamLo";
    public const string StateNameLightning = "Lightning";

    // Models
    public const string ModelsMainShip = "Models/MainShip";
    public const string ModelsMainShip2 = "Models/MainShip2";
  }
}
