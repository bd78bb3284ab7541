/*
 * Simulates one player's ship. Each Tick reads a PlayerInput from the controller, then advances
 * three state machines in a fixed order: movement, then weapons, then shield. After that it
 * updates the beam, the shield, the lightning, the energy meter and the energy recharge.
 * WeaponCharge (0 to 1) is drained by the shield, powered bullets and the powered beam, and
 * refills after a delay. SuperCharge is filled by AddCharge and spent by lightning. The respawn Y
 * band and the score buffer are static, so all players share them. Kill leads through Dying to
 * Dead, where the ship waits until Respawn starts the Respawning, Respawned and Flying sequence.
 */
using System;
using System.Collections.Generic;
using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.Math;
using DallaLio.Game.Level;
using DallaLio.Game.Weapons;
using DallaLio.Utility;
using static DallaLio.ProcyonContext;


namespace DallaLio.Game.Entities
{
  public class Player
  {
    /// <summary>
    /// Respawn band used while no extents are registered.
    /// </summary>
    const float DefaultMinRespawnY = -2.0f;
    const float DefaultMaxRespawnY = 2.0f;

    public const int BulletDamage = 20;
    /// <summary>
    /// Number of dt units between two bullet volleys.
    /// </summary>
    public const int BulletTickDelay = 5;
    const float SuperEnergyMultiplier = 0.6f;

    /// <summary>
    /// XExtent and YExtent clamp the ship absolutely; YScreenExtent also clamps Y to a band around
    /// Level.AveragePlayerY.
    /// </summary>
    const float XExtent = 16.0f;
    public const float YExtent = 12.0f;

    public const float YScreenExtent = 8.0f;

    /// <summary>
    /// Dying makes one explosion per tick for this many ticks, sleeping ExplosionDelay ticks
    /// between them.
    /// </summary>
    public const int ExplosionTicks = 8;
    public const int ExplosionDelay = 1;

    /// <summary>
    /// Rates are per dt unit: 1/180 recharges an empty charge in 180 units, and weapon drain at
    /// 1/390 empties a full charge in 390 units. Recharge waits EnergyRechargeDelay units after the
    /// last UseEnergy.
    /// </summary>
    const int EnergyRechargeDelay = 20;
    const float EnergyRechargeRate = 1.0f / (3.0f * 60.0f);
    const float EnergyDrainRateShield = 1.0f / (3.0f * 60.0f);
    const float EnergyDrainRateWeapon = 1.0f / (6.5f * 60.0f);
    /// <summary>
    /// Below this charge hasEnoughEnergy is false, which stops a new shield from starting and
    /// starts a new drain refusal in CanUseEnergy.
    /// </summary>
    const float EnergyDisableThreshold = 0.25f;

    public const int LightningDelay = 0;
    /// <summary>
    /// Lightning lasts 180 dt units; the ending warning covers its last 20.
    /// </summary>
    public const int LightningDuration = 3 * 60;
    public const int LightningWarn = 20;

    static float minRespawnY = DefaultMinRespawnY;
    static float maxRespawnY = DefaultMaxRespawnY;
    /// <summary>
    /// Only the first entry decides the respawn band; the other entries matter only once it is
    /// removed.
    /// </summary>
    static List<float> respawnExtent = new List<float>(10);

    public static float MinRespawnY { get { return minRespawnY; } }
    public static float MaxRespawnY { get { return maxRespawnY; } }

    /// <summary>
    /// Counted down in Tick; while it is positive the cursor stays locked to the ship.
    /// </summary>
    public float CursorLockTimer;

    public static void SetDefaultRespawnYs()
    {
      respawnExtent.Clear();
      CalculateRespawnYs();
    }

    /// <summary>
    /// Builds a 4-unit band from the first registered value: a negative y is the top, otherwise it
    /// is the bottom. For example, -3 gives -7..-3 and 5 gives 5..9. An empty list restores -2..2.
    /// </summary>
    static void CalculateRespawnYs()
    {
      if (respawnExtent.Count == 0)
      {
        minRespawnY = DefaultMinRespawnY;
        maxRespawnY = DefaultMaxRespawnY;
        return;
      }

      float y = respawnExtent[0];

      if (y < 0)
      {
        maxRespawnY = y;
        minRespawnY = y - 4;
      }
      else
      {
        minRespawnY = y;
        maxRespawnY = y + 4;
      }
    }

    /// <summary>
    /// Both Add methods append to the same list, so the sign of the first entry, not the method
    /// used, picks which bound it becomes.
    /// </summary>
    public static void AddMinRespawnY(float y)
    {
      respawnExtent.Add(y);
      CalculateRespawnYs();
    }

    public static void AddMaxRespawnY(float y)
    {
      respawnExtent.Add(y);
      CalculateRespawnYs();
    }

    /// <summary>
    /// List.Remove drops only the first equal value, and a value that is not present changes
    /// nothing.
    /// </summary>
    public static void RemoveMinRespawnY(float y)
    {
      respawnExtent.Remove(y);
      CalculateRespawnYs();
    }

    public static void RemoveMaxRespawnY(float y)
    {
      respawnExtent.Remove(y);
      CalculateRespawnYs();
    }

    public PlayerStatistics Statistics { get; set; }

    Vector3 position = new Vector3(-10, 0, 0);
    public Vector3 Position { get { return position; } set{ position = value; } }

    DallaLio.Link.IShieldMeterRenderable shieldMeter;

    ICue weaponFire;

    IRenderable ship;

    public float DisplayAngle { get { return displayAngle; } }

    public Level.Level Level { get; set; }
    public int Index { get; private set; } // 0 = player 1, 1 = player 2.

    public float RespawnTimer { get; set; }

    StateMachine weaponStateMachine;
    StateMachine shieldStateMachine;
    StateMachine movementStateMachine;

    PlayerInput input;
    
    float displayAngle = 0;

    public uint CollisionGridMask { get; set; }

    public long Score
    {
      get { return Statistics.Score; }
      set { Statistics.Score = value; }
    }

    int playerIndex = 0;

    /// <summary>
    /// When set, AddCharge passes the difficulty-scaled energy to this callback and takes both
    /// charges from it, skipping its own rules.
    /// </summary>
    public AddPlayerChargeCallback OnAddPlayerCharge;

    bool renderableVisible = false;

    /// <summary>
    /// Shared by all players. It decays only in player 0's Tick, so it decays once per step.
    /// </summary>
    static float scoreBuffer = 0;

    IRenderer renderer;
    IController controller;

    public bool IsRespawning { get; private set; }

    public float WeaponCharge { get; set; }
    public float SuperCharge { get; set; }

    public int BulletSpreadsFired { get; set; }
    public float PowerBeamTicks { get; set; }

    /// <summary>
    /// Truncates buffer/110 and clamps it to 1..500. For example, a buffer of 1000 gives 9, and the
    /// buffer cap of 56100 gives 510, which is clamped to 500.
    /// </summary>
    public static int ScoreMultiplier
    {
      get
      {
        int r = (int)scoreBuffer / 110;

        if (r < 1)
          return 1;
        else if (r > 500)
          return 500;
        else
          return r;
      }
    }

    public static void ClearMultiplier()
    {
      scoreBuffer = 0;
    }

    public static void HandleFullDeathMultiplier()
    {
      scoreBuffer /= 2;
    }

    public static void HandleHalfDeathMultiplier()
    {
      scoreBuffer /= 4;
    }

    public bool Collided { get; set; }

    public Matrix Transform { get; private set; }
    public Sphere Bounds { get; private set; }
    public Sphere[] CollisionSpheres { get; private set; }

    /// <summary>
    /// Set by Kill and by lightning. While it is set, Kill is ignored and AddCharge gives no
    /// energy; GivePoints gives no score unless lightning is active.
    /// </summary>
    public bool Invulnerable { get; set; }

    /// <summary>
    /// Forces the shield on in Shield.Tick regardless of input.
    /// </summary>
    public bool InvulnerableShield { get; private set; }

    public BendyBeam BendyBeam { get; private set; }
    public Shield Shield { get; private set; }
    public Lightning Lightning { get; private set; }

    /// <summary>
    /// Gets a value indicating if the player uses energy.
    /// </summary>
    public bool UsingEnergy { get; private set; }

    private float meterBlinkTick = 0;

    /// <summary>
    /// Set once the weapon cue is found disposed, so Tick stops asking the level for a new cue.
    /// </summary>
    bool noMoreGetWF = false;

    bool hasEnoughEnergy = true;

    /// <summary>
    /// Refuses only a fresh drain when the charge is below the threshold. Once a drain is held it
    /// continues below the threshold until the charge reaches 0. That clears energyHeld, so the
    /// next call refuses. Releasing Powerup in Tick also clears it.
    /// </summary>
    public bool CanUseEnergy(float amount)
    {
      if (!energyHeld && !hasEnoughEnergy)
        return false;

      if (energyHeld && this.WeaponCharge <= 0)
        energyHeld = false;

      return true;
    }

    public bool CanFireLightning()
    {
      return !IsRespawning && this.SuperCharge >= 1f;
    }

    /// <summary>
    /// Step length stored by Tick, so that UseEnergy called from state callbacks scales by the
    /// current step.
    /// </summary>
    float dt;
    /// <summary>
    /// Restarts the recharge delay and drains amount*dt. If less charge remains than that, it
    /// drains the rest to 0 and plays the depletion sound only if some charge was left. For
    /// example, charge 0.002 with weapon drain at dt 1 (0.00256) becomes 0, records 0.002 as used
    /// and plays the sound.
    /// </summary>
    private bool UseEnergy(float amount)
    {
      rechargeDelay = EnergyRechargeDelay;
      UsingEnergy = true;
      energyHeld = true;

      if (WeaponCharge >= amount * dt)
      {
        WeaponCharge -= amount * dt;
        Statistics.EnergyUsed += amount * dt;
      }
      else
      {
        if (WeaponCharge > 0)
        {
          Level.Play(Dict.EnergyDepleted);
        }

        Statistics.EnergyUsed += WeaponCharge;
        WeaponCharge = 0;
      }

      return true;
    }

    /// <summary>
    /// Without a callback, SuperCharge grows by energy*0.2*0.6, clamped to 1, and WeaponCharge is
    /// left alone. For example, SuperCharge 0.95 plus scaled energy 0.5 gives +0.06, which is
    /// clamped to 1. The ready sound plays only when crossing up from below 1.
    /// </summary>
    public void AddCharge(float energy, out float weaponEnergy, out float superEnergy)
    {
      energy *= DifficultyManager.PlayerEnergyMultiplier;

      if (OnAddPlayerCharge != null)
      {
        OnAddPlayerCharge(energy, out weaponEnergy, out superEnergy);
        WeaponCharge = weaponEnergy;
        SuperCharge = superEnergy;

        return;
      }

      if (Lightning.Active || Invulnerable)
        energy = 0;

      Statistics.EnergyAccumulated += energy;
      float superChargeScale = 0.2f;

      float chargeAmount = energy * superChargeScale;
      bool playSound = SuperCharge < 1.0f;
      SuperCharge += chargeAmount * SuperEnergyMultiplier;

      if (SuperCharge >= 1.0f)
      {
        SuperCharge = 1;

        if (playSound)
        {
          Level.Play(Dict.LightningReady);
        }
      }

      weaponEnergy = WeaponCharge;
      superEnergy = SuperCharge;
    }

    /// <summary>
    /// Score uses the multiplier from before this award raises the buffer. For example, 100 points
    /// with an empty buffer adds 100 and sets the buffer to 4000, so the next multiplier is 36.
    /// </summary>
    public void GivePoints(int score, float energy)
    {
      if (Invulnerable && !Lightning.Active)
        score = 0;

      Score += (long) score * ScoreMultiplier;
      scoreBuffer += score * 40.0f;

      if (scoreBuffer > 56100.0f) // max 500X multi
        scoreBuffer = 56100.0f;

      float s, t;
      AddCharge(energy, out s, out t);
    }

    #region Movement
    [State(Dict.StateMachineMovement)]
    void Flying(StateInfo info)
    {
      info.OnTick = dt => MoveShip(dt);
    }

    /// <summary>
    /// Emits sparks only after 0.25 dt units have accumulated. A long step emits ceil(dt/0.25)
    /// pairs, each smaller and further back. For example, dt 0.6 gives 3 pairs of size about 0.117
    /// at z offsets -0.25, -0.5 and -0.75. Player index 1 gets red sparks and others blue.
    /// </summary>
    public static void GenerateTrail(int playerIndex, Vector3 position, Vector3 prevPosition, Level.Level level, ref float accumulator, float dt)
    {
      accumulator += dt;

      if (accumulator < 0.25f)
        return;

      // Keeps only the remainder. This stops a long frame from piling up debt, because sparkCount already
      // covers it.
      accumulator = accumulator % 0.25f;

      int sparkCount = System.Math.Max(1, (int) System.Math.Ceiling(dt / 0.25f));

      float size = 0.25f / sparkCount * 1.4f;

      for (int i = 0; i < sparkCount; ++i)
      {
        float zPos = -0.25f * sparkCount * (((float) (i + 1)) / sparkCount);

        if (playerIndex == 1)
        {
          level.MakeRedSpark(position + new Vector3(-0.5f, 0.145f, -0.3f), zPos, size);
          level.MakeRedSpark(position + new Vector3(-0.5f, -0.145f, -0.3f), zPos, size);
        }
        else
        {
          level.MakeBlueSpark(position + new Vector3(-0.5f, 0.145f, -0.3f), zPos, size);
          level.MakeBlueSpark(position + new Vector3(-0.5f, -0.145f, -0.3f), zPos, size);
        }
        
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to allow input, and whether the player is
    /// allowed to fire weapons.
    /// </summary>
    public bool AllowInput { get; set; }

    /// <summary>
    /// The bank angle moves toward its target by at most 0.04 rad per call, independent of dt. The
    /// position moves by (0.2*mov.X, 0.25*mov.Y). The screen band around centerY is applied after
    /// the absolute clamp, so it wins. For example, centerY -6 and Y 5 is clamped to 2.
    /// </summary>
    public static void MoveShip(PlayerInput input, ref Vector3 position, ref float displayAngle, bool testExtents, float centerY, float dt)
    {
      Vector2 mov = new Vector2(input.MovementX, input.MovementY) * dt;
      float targetAngle = mov.Y * 30.0f / 180.0f * MathHelper.Pi; // 30 degree bank.

      float zMotion = targetAngle - displayAngle;
      float zMotionSign = System.Math.Sign(zMotion);

      if (System.Math.Abs(zMotion) > 0.04f)
      {
        displayAngle = displayAngle + zMotionSign * 0.04f;
      }
      else
      {
        displayAngle = targetAngle;
      }

      position += new Vector3(mov.X * 0.8f, mov.Y, 0) * 0.25f;

      if (testExtents == true)
      {
        if (position.X < -XExtent)
          position.X = -XExtent;

        if (position.Y < -YExtent)
          position.Y = -YExtent;

        if (position.X > XExtent)
          position.X = XExtent;

        if (position.Y > YExtent)
          position.Y = YExtent;

        if (position.Y > centerY + YScreenExtent)
          position.Y = centerY + YScreenExtent;

        if (position.Y < centerY - YScreenExtent)
          position.Y = centerY - YScreenExtent;
      }
    }


    /// <summary>
    /// Moves the ship using the current input.
    /// </summary>
    private void MoveShip(float dt)
    {
      // Clamps around the level's average player Y, so each ship is bounded relative to where the
      // players are on average.
      MoveShip(input, ref position, ref displayAngle, TestExtents, this.Level.AveragePlayerY, dt);
      SetTransform();
    }

    /// <summary>
    /// Must run after any change to position or displayAngle, or Transform, and with it the
    /// rendered ship, stays stale.
    /// </summary>
    private void SetTransform()
    {
      Transform =
        Matrix.CreateFromAxisAngle(new Vector3(0, 1, 0), -MathHelper.Pi / 2) *
        Matrix.CreateFromAxisAngle(new Vector3(1, 0, 0), displayAngle - MathHelper.Pi / 2) *
        Matrix.CreateTranslation(position);
    }

    #region Dying State
    /// <summary>
    /// Offsets each explosion randomly by up to 0.6 in X and Y.
    /// </summary>
    public static void GenerateDeathExplosion(Vector3 position, SmallRandom offsetRand, Level.Level level)
    {
      float x = offsetRand.NextFloat(-0.6f, 0.6f);
      float y = offsetRand.NextFloat(-0.6f, 0.6f);

      level.MakeExplosion(position + new Vector3(x, y, 0), 1.5f, 2.5f, true);
    }

    /// <summary>
    /// The captured locals belong to this state's closures and are reset in OnBegin. Dying refills
    /// WeaponCharge so the ship respawns with full energy.
    /// </summary>
    [State(Dict.StateMachineMovement)]
    void Dying(StateInfo info)
    {
      int tickCount = 0;
      SmallRandom offsetRand = new SmallRandom();

      info.OnBegin = () =>
      {
        tickCount = Player.ExplosionTicks;
        WeaponCharge = 1;

        Statistics.LivesLost++;
      };

      info.OnTick = dt =>
      {
        tickCount--;

        Player.GenerateDeathExplosion(position, offsetRand, Level);

        if (tickCount <= 0)
        {
          movementStateMachine.State = Dict.StateNameMovementDead;
        }
        else
        {
          movementStateMachine.Sleep(Player.ExplosionDelay);
        }
      };
    }
    #endregion

    #region Dead State
    
    /// <summary>
    /// Parks the ship at X -23 and eases Y toward the respawn band over 40 dt units. Player index 1
    /// targets the lower bound, others the upper. There is no transition out; only Respawn leaves
    /// this state.
    /// </summary>
    [State(Dict.StateMachineMovement)]
    void Dead(StateInfo info)
    {
      float initialY = 0f;
      float targetY = 0f;
      float ticks = 0f;

      info.OnBegin = () =>
      {
        ticks = 0f;

        InvulnerableShield = true;
        IsRespawning = true;
        position.X = -23f;

        initialY = position.Y;
        // Reads the static band at death time, so extents registered later do not move this
        // target.
        targetY = playerIndex == 1 ? MinRespawnY : MaxRespawnY;
        position.Z = 0;
        displayAngle = 0;
        bulletId = 0;
        SetTransform();
      };

      info.OnTick = dt =>
      {
        ticks += dt;
        float t = ticks / 40.0f;

        position.Y = Interpolation.SmoothBoth(initialY, targetY, t);

        controller.LockCursor(renderer.ViewProj, position);
      };
    }
    #endregion

    #region Respawning State
    public int RespawnFlyInTicks = 40;
    public float RespawnTargetX = -10f;

    /// <summary>
    /// The only way out of Dead in this class.
    /// </summary>
    public void Respawn()
    {
      movementStateMachine.State = Dict.StateNameMovementRespawning;
    }

    /// <summary>
    /// MoveShip lets the player steer Y, but X is overwritten by easing from -23 to RespawnTargetX
    /// over RespawnFlyInTicks. The tick is clamped so the fraction never exceeds 1.
    /// </summary>
    [State(Dict.StateMachineMovement)]
    void Respawning(StateInfo info)
    {
      float tick = 0;

      info.OnBegin = () =>
      {
        tick = 0;
        Shield.IsRespawning = true;
        Shield.Active = true;
      };

      info.OnTick = dt =>
      {
        #region Nicely Move to Default X
        tick += dt;

        if (tick > RespawnFlyInTicks)
          tick = RespawnFlyInTicks;

        MoveShip(dt);
        position.X = Interpolation.SmoothEnd(-23, RespawnTargetX, (float) tick / (float) RespawnFlyInTicks);
        SetTransform();

        if (tick >= RespawnFlyInTicks)
        {
          position.X = RespawnTargetX;
          movementStateMachine.State = Dict.StateNameMovementRespawned;
        }

        controller.LockCursor(renderer.ViewProj, position);
        #endregion
      };
    }

    /// <summary>
    /// Grace period: weapons and shield are reset to their idle states, the shield blinks from 30
    /// units, and at 60 units invulnerability ends and the ship returns to Flying.
    /// </summary>
    [State(Dict.StateMachineMovement)]
    void Respawned(StateInfo info)
    {
      float tick = 0;

      info.OnBegin = () =>
      {
        tick = 0;

        Shield.Active = true;
        Shield.IsRespawning = true;

        weaponStateMachine.State = Dict.StateNameWeaponsNotFiring;
        shieldStateMachine.State = Dict.StateNameShieldNotShielding;
      };

      info.OnTick = dt =>
      {
        tick += dt;

        if (tick >= 30f)
          Shield.RespawnBlink = true;

        if (tick >= 60f)
        {
          if (input.FireBeam || input.FireBullets || (input.FireLightning && SuperCharge >= 1f))
          {
            tick = 60f;
          }
        }

        MoveShip(dt);
        SetTransform();

        if (tick >= 60f)
        {
          Invulnerable = false;
          InvulnerableShield = false;
          Shield.InstantCooldown = true;
          Shield.IsRespawning = false;
          Shield.RespawnBlink = false;
          IsRespawning = false;
          movementStateMachine.State = Dict.StateNameMovementFlying;
        }
      };
    }
    #endregion
    #endregion

    #region Weapons

    /// <summary>
    /// Setting Invulnerable first makes any further hits in the same frame no-ops until respawn
    /// clears it.
    /// </summary>
    public void Kill()
    {
      if (Invulnerable)
        return;

      Invulnerable = true;
      Rumble.AddRumbleExp(playerIndex, 1f, 1f, 40);

      movementStateMachine.State = Dict.StateNameMovementDying;
      weaponStateMachine.State = Dict.StateNameWeaponsCannotFire;
      shieldStateMachine.State = Dict.StateNameShieldCannotShield;
    }

    /// <summary>
    /// Has no transitions, so only an outside assignment such as the one in Respawned leaves it.
    /// </summary>
    [State(Dict.StateMachineWeapons)]
    void CannotFire(StateInfo info)
    {
      info.OnBegin = () =>
      {
        if (weaponFire != null)
        {
          weaponFire.SetState("Off");
        }
      };
    }

    [State(Dict.StateMachineWeapons)]
    void NotFiring(StateInfo info)
    {
      info.OnBegin = () =>
      {
        if (weaponFire != null)
        {
          weaponFire.SetState("Off");
        }
      };

      info.AddTransition(Dict.StateNameWeaponsFiringLightning, () => input.FireLightning && CanFireLightning());
      info.AddTransition(Dict.StateNameWeaponsFiringBullets, () => input.FireBullets);
      info.AddTransition(Dict.StateNameWeaponsFiringBeam, () => input.FireBeam);
    }

    // these are to prevent identical bullets coming from multiple machines.
    int bulletId = 0;
    /// <summary>
    /// Reads bit 8 of an id built by SpawnBullet. For example, player 1's fifth bullet is 261,
    /// which gives 1.
    /// </summary>
    public static int GetPlayerId(int bulletId) // public for player collision.
    {
      return (bulletId >> 8) & 0x0001;
    }

    /// <summary>
    /// Only the low 8 bits of the counter are kept in the id, so ids repeat every 256 bullets. The
    /// player index goes in bit 8.
    /// </summary>
    private void SpawnBullet(int damage, float radius, float y, float degrees)
    {
      bulletId++;

      uint myId = (uint)(((playerIndex << 8) | (bulletId & 0xff)));
      this.Level.SpawnPlayerBullet(playerIndex, (int)myId, damage, radius, position, new Vector3(0.55f, y, 0), degrees / 180f * MathHelper.Pi);
    }

    /// <summary>
    /// delayer starts at 0, so the first volley fires on the first tick. The next volley waits
    /// BulletTickDelay units. A powered volley is ten bullets fanned between ±14° and ±38°,
    /// otherwise three nearly straight bullets. Energy drains on every tick while Powerup is held,
    /// not just on volley ticks.
    /// </summary>
    [State(Dict.StateMachineWeapons)]
    void FiringBullets(StateInfo info)
    {
      float delayer = 0;
      int fireCount = 0;

      info.AddTransition(Dict.StateNameWeaponsNotFiring, () => !input.FireBullets || (input.FireLightning && CanFireLightning()));

      info.OnBegin = () =>
      {
        delayer = 0;
      };

      info.OnTick += dt =>
      {
        delayer -= dt;

        if (delayer <= 0)
        {
          fireCount++;

          if (input.Powerup && CanUseEnergy(EnergyDrainRateWeapon))
          {
            if (weaponFire != null)
            {
              weaponFire.SetState(Dict.StateNameBulletHi);
            }

            BulletSpreadsFired++;
            
            SpawnBullet(BulletDamage, 0.45f, -0.600f, -38);
            SpawnBullet(BulletDamage, 0.45f, -0.575f, -32);
            SpawnBullet(BulletDamage, 0.45f, -0.550f, -26);
            SpawnBullet(BulletDamage, 0.45f, -0.525f, -20);
            SpawnBullet(BulletDamage, 0.45f, -0.500f, -14);
            
            SpawnBullet(BulletDamage, 0.45f,  0.500f, 14);
            SpawnBullet(BulletDamage, 0.45f,  0.525f, 20);
            SpawnBullet(BulletDamage, 0.45f,  0.550f, 26);
            SpawnBullet(BulletDamage, 0.45f,  0.575f, 32);
            SpawnBullet(BulletDamage, 0.45f,  0.600f, 38);

            Statistics.BulletsFired += 10;
          }
          else
          {
            SpawnBullet(BulletDamage, 0.45f, -0.500f, -3.5f);
            SpawnBullet(BulletDamage, 0.45f, 0.000f, 0);
            SpawnBullet(BulletDamage, 0.45f, 0.500f, 3.5f);

            Statistics.BulletsFired += 3;

            if (weaponFire != null)
            {
              weaponFire.SetState(Dict.StateNameBulletLo);
            }
          }

          delayer = Player.BulletTickDelay;
        }

        if (input.Powerup && CanUseEnergy(EnergyDrainRateWeapon))
        {
          UseEnergy(EnergyDrainRateWeapon);
        }
       
      };

      info.OnEnd = () => 
      {
      
      };
    }

    /// <summary>
    /// Only toggles the beam; its energy drain and sound state are handled in Tick from the value
    /// BendyBeam.Tick returns.
    /// </summary>
    [State(Dict.StateMachineWeapons)]
    void FiringBeam(StateInfo info)
    {
      info.AddTransition(Dict.StateNameWeaponsNotFiring, () => !input.FireBeam || (input.FireLightning && CanFireLightning()));

      info.OnBegin = () =>
      {
        BendyBeam.Active = true;
      };

      info.OnEnd = () =>
      {
        BendyBeam.Active = false;
      };
    }


    #endregion

    /// <summary>
    /// Blink phase sent to the shield meter: 0 during the off part of a blink.
    /// </summary>
    float shieldBlink = 1;

    #region Shield
    /// <summary>
    /// prevPress starts true, so a Powerup press carried over into this state does not play the
    /// fail sound. The sound plays only on a fresh press while energy is below the threshold.
    /// </summary>
    [State(Dict.StateMachineShield)]
    void NotShielding(StateInfo info)
    {
      info.AddTransition(Dict.StateNameShieldFiringShield, () => input.Powerup && !IsRespawning && hasEnoughEnergy);
      bool prevPress = true;

      info.OnBegin = () =>
      {
        prevPress = true;
      };

      info.OnTick = dt =>
      {
        if (input.Powerup && !prevPress && !IsRespawning && !hasEnoughEnergy)
        {
          Level.Play(Dict.ShieldFail);
        }

        prevPress = input.Powerup;
        shieldBlink = 1;
      };
    }

    [State(Dict.StateMachineShield)]
    void CannotShield(StateInfo info)
    {
      info.OnBegin = () =>
      {
        shieldBlink = 1;
      };
    }

    bool isShieldHeld = false;

    /// <summary>
    /// When false, the shield state persists but isShieldHeld stays false, so nothing drains and
    /// the shield is not forced on.
    /// </summary>
    public bool CanHoldShield = true;

    /// <summary>
    /// The rumble fires once when the charge measured before this tick's drain is first at or below
    /// 1/6. Because prevAboveDanger starts true, opening the shield already below 1/6 rumbles on
    /// the first tick.
    /// </summary>
    [State(Dict.StateMachineShield)]
    void FiringShield(StateInfo info)
    {
      info.AddTransition(Dict.StateNameShieldNotShielding, () => !Shield.Active || !input.Powerup);

      float tick = 0;
      bool prevAboveDanger = true;

      info.OnBegin = () =>
      {
        isShieldHeld = true;
        Shield.Active = true;
        Shield.EndingWarn = false;

        Statistics.ShieldsUsed++;

        tick = 0;
        prevAboveDanger = true;
      };

      info.OnTick = dt =>
      {
        isShieldHeld = input.Powerup && CanHoldShield && CanUseEnergy(EnergyDrainRateShield);
        if (isShieldHeld)
        {
          tick += dt;

          if (!Shield.LightningActive && !Shield.IsRespawning && WeaponCharge <= EnergyDisableThreshold)
          {
            // 5 ticks, 3 visible
            Shield.EndingWarn = (((int)tick) % 5) < 3;
          }

          bool aboveDanger = WeaponCharge > (1 / 6f);
          UseEnergy(EnergyDrainRateShield);

          if (prevAboveDanger && !aboveDanger)
          {
            Rumble.AddRumbleExp(playerIndex, 1f, 0f, 12);
          }

          prevAboveDanger = aboveDanger;
        }
      };

      info.OnEnd = () =>
      {
        isShieldHeld = false;
        Shield.Active = false;
        Shield.EndingWarn = false;
        shieldBlink = 1;
      };
    }

    #endregion

    /// <summary>
    /// Runs for 180 dt units, draining SuperCharge at the weapon rate, which is about 0.46 in
    /// total. OnEnd zeroes the rest. The transition needs activated, so it cannot fire before
    /// OnBegin. It also ends early if Lightning.Active is cleared elsewhere.
    /// </summary>
    [State(Dict.StateMachineWeapons)]
    void FiringLightning(StateInfo info)
    {
      float lightningTick = 0;

      bool activated = false; // start lightning officially

      info.AddTransition(Dict.StateNameWeaponsNotFiring, () => activated && !Lightning.Active);

      bool warned = false;

      info.OnBegin = () =>
      {
        if (weaponFire != null)
        {
          weaponFire.SetState(Dict.StateNameLightning);
          Level.Play(Dict.LightningStart);
        }

        shieldStateMachine.State = Dict.StateNameShieldCannotShield;
        lightningTick = LightningDelay + LightningDuration;
        Statistics.LightningsUsed++;

        Invulnerable = true;
        InvulnerableShield = true;

        Shield.LightningActive = true;
        Shield.Active = true;
        Lightning.Active = true;

        Shield.EndingWarn = false;

        activated = true;
        warned = false;
      };

      info.OnTick = dt =>
      {
        if (lightningTick <= LightningDelay + LightningDuration)
        {
          SuperCharge -= EnergyDrainRateWeapon * dt;
          Statistics.EnergyUsed += (1f / 108f) * dt;
        }

        lightningTick -= dt;

        // Fires once, 20 units after the start (lightningTick at or below 160).
        if (lightningTick <= LightningDelay + LightningDuration - LightningWarn && !warned)
        {
          warned = true;
          Rumble.AddRumbleExp(playerIndex, 1f, 0, 12);
        }

        // In the last 20 units the warning is on for 2 out of every 5 units.
        if (lightningTick <= LightningWarn && (lightningTick % 5f) < 2f)
        {
          Shield.EndingWarn = true;
        }
        else
        {
          Shield.EndingWarn = false;
        }

        if (lightningTick <= 0)
        {
          Lightning.Active = false;
        }
      };

      info.OnEnd = () =>
      {
        Lightning.Active = false;
        Shield.EndingWarn = false;
        SuperCharge = 0;
        Shield.LightningActive = false;
        Shield.InstantCooldown = true;
        Invulnerable = false;
        InvulnerableShield = false;

        shieldStateMachine.State = Dict.StateNameShieldNotShielding;

        if (weaponFire != null)
        {
          weaponFire.SetState(Dict.StateNameWeaponsOff);
        }

        Level.Play(Dict.LightningEnd);
      };
    }

    #region Update and Test

    /// <summary>
    /// Gets or sets a value indicating whether to test the ship's
    /// extents.
    /// </summary>
    public bool TestExtents { get; set; }

    private float trailAccumulator = 0;
    private bool energyHeld = false;
    private float rechargeDelay = 0f;
    private Vector3 prevTrailPosition = new Vector3(-10, 0, 0);

    /// <summary>
    /// The initial Y comes from the current respawn band. Each collision sphere is raised by half
    /// its radius and mirrored in Z. For example, the first becomes (0, 0.0406, -1.013).
    /// </summary>
    public Player(int playerIndex, IRenderer renderer, ILoader content,
      Level.Level level, LightningTester tester, IController controller)
    {
      this.renderer = renderer;
      this.controller = controller;
      AllowInput = true;
      TestExtents = true;
      WeaponCharge = 1;
      shieldMeter = renderer.CreateShieldMeter();

      Statistics = new PlayerStatistics();

      // Index 0 uses Player1's info; any other index uses Player2's.
      PlayerInfo info = playerIndex == 0 ? PlayerManager.Player1 : PlayerManager.Player2;

      Statistics.GamerPicture = playerIndex == 0 ? content.Load<ITexture>("Player1Thumb", true) : content.Load<ITexture>("Player2Thumb", true);
      Statistics.PlayerName = info.Gamertag;

      this.Level = level;
      this.Index = playerIndex;

      position.Y = playerIndex == 1 ? MinRespawnY : MaxRespawnY;

      CollisionSpheres = new Sphere[]
      {        
        new Sphere(new Vector3(0, 0, 1.013040f), 0.0812415f),
        new Sphere(new Vector3(0, 0, 0.873607f), 0.122215f),
        new Sphere(new Vector3(0, 0, 0.682950f), 0.161960f),
        new Sphere(new Vector3(0, 0, 0.500830f), 0.1992105f),
        new Sphere(new Vector3(0, 0, 0.256106f), 0.214477f),
        new Sphere(new Vector3(0, 0, 0.0170738f), 0.243724f),
        new Sphere(new Vector3(0, 0, -0.253261f), 0.2680965f)
      };

      for (int i = 0; i < CollisionSpheres.Length; ++i)
      {
        CollisionSpheres[i].Center += new Vector3(0, CollisionSpheres[i].Radius * 0.5f, 0);
        CollisionSpheres[i].Center = Vector3.Multiply(CollisionSpheres[i].Center, new Vector3(1, 1, -1));
      }

      input = new PlayerInput();
      BendyBeam = new BendyBeam(renderer, content, level, true, playerIndex);
      Shield = new Shield(level, content);
      Lightning = new Lightning(this, tester);
      this.playerIndex = playerIndex;

      weaponStateMachine = new StateMachine(this, Dict.StateMachineWeapons, Dict.StateNameWeaponsNotFiring);
      shieldStateMachine = new StateMachine(this, Dict.StateMachineShield, Dict.StateNameShieldNotShielding);
      movementStateMachine = new StateMachine(this, Dict.StateMachineMovement, Dict.StateNameMovementFlying);

      ship = content.Load<IRenderable>(playerIndex == 0 ? Dict.ModelsMainShip : Dict.ModelsMainShip2);
      Bounds = new Sphere(new Vector3(-0.0520086f, 0.1934951f, -0.2595541f), 0.8490685f);
    }

    /// <summary>
    /// Updates and checks for Weapon Inputs, moving as well.
    /// </summary>
    public void Tick(float dt)
    {
      // The tick's dt is stored first because UseEnergy, which runs inside the state machine
      // ticks, reads it.
      this.dt = dt;

      if (weaponFire == null && (!noMoreGetWF))
      {
        weaponFire = this.Level.PlayAsCue(Dict.CueNamePlayerMainWeapons);
        weaponFire.SetState(Dict.StateNameWeaponsOff);
      }

      if (CursorLockTimer > 0)
      {
        CursorLockTimer -= dt;
        controller.LockCursor(renderer.ViewProj, position);
      }

      // Reapplied on every tick while input is off. Turning input back on does not restore the
      // weapon or shield states by itself.
      if (!AllowInput)
      {
        input.ClearMovement();
        weaponStateMachine.State = Dict.StateNameWeaponsCannotFire;
        shieldStateMachine.State = Dict.StateNameShieldCannotShield;
      }

      controller.SetPlayerData(renderer.Camera, renderer.ViewProj, position);
      input.Update(controller);

      UsingEnergy = false;

      if (Index == 0)
      {
        scoreBuffer -= 8f * dt;
        if (scoreBuffer < 0)
          scoreBuffer = 0;
      }

      // Computed before the state machines run, so they all see this tick's value.
      hasEnoughEnergy = WeaponCharge >= EnergyDisableThreshold;

      if (!Hidden)
      {
        GenerateTrail(playerIndex, position, prevTrailPosition, Level, ref trailAccumulator, dt);
        prevTrailPosition = position;
      }

      if (weaponFire != null && weaponFire.IsDisposed) // Lost handle somehow
      {
        noMoreGetWF = true;
        weaponFire = null;
      }

      movementStateMachine.Tick(dt);
      weaponStateMachine.Tick(dt);
      shieldStateMachine.Tick(dt);

      if (weaponFire != null && BendyBeam.Active && input.Powerup && CanUseEnergy(EnergyDrainRateWeapon))
      {
        weaponFire.SetState(Dict.StateNameBeamHi);

        PowerBeamTicks += dt;
      }
      else if (weaponFire != null && BendyBeam.Active)
      {
        weaponFire.SetState(Dict.StateNameBeamLo);
      }

      // BendyBeam.Tick is asked for full power only when Powerup is held and energy may be used.
      // Its true result drains weapon energy.
      if (BendyBeam.Tick(position, input.Powerup && CanUseEnergy(EnergyDrainRateWeapon) ? 1.0f : 0.0f, input.MovementY, dt))
      {
        UseEnergy(EnergyDrainRateWeapon);
      }

      Shield.Tick(position, InvulnerableShield || isShieldHeld, dt);

      if (Lightning.JustFired)
      {
        Level.Play(Dict.Lightning);
        Rumble.AddRumbleExp(playerIndex, 0.2f, 1, 20);
      }

      Lightning.Tick();

      // While a drain is recent and Powerup is held, the meter hides for the first 2 units of each
      // cycle. The cycle is 6 units when energy is low and 12 units (YExtent) otherwise.
      if (rechargeDelay > 0 && input.Powerup)
      {
        if (!hasEnoughEnergy)
        {
          meterBlinkTick = (meterBlinkTick + dt) % 6; // fast blink
        }
        else
        {
          meterBlinkTick = (meterBlinkTick + dt) % YExtent; // slow blink
        }

        if (meterBlinkTick < 2)
        {
          shieldBlink = 0;
        }
        else
        {
          shieldBlink = 1;
        }
      }
      else
      {
        shieldBlink = 1;
      }

      // Shows the charge from before this tick's recharge.
      shieldMeter.SetData(position, WeaponCharge, shieldBlink, Index);

      // Recharge starts only after the 20-unit delay set by the last UseEnergy has run out.
      if (rechargeDelay <= 0)
      {
        WeaponCharge += EnergyRechargeRate * dt;

        if (WeaponCharge > 1)
        {
          WeaponCharge = 1;
        }
      }
      else
      {
        rechargeDelay -= dt;
      }

      // Releasing Powerup re-arms the threshold check in CanUseEnergy and restarts the blink
      // cycle.
      if (!input.Powerup)
      {
        energyHeld = false;
        meterBlinkTick = 0;
      }
    }

    /// <summary>
    /// Should be called once per frame regardless of possible Tick()'s
    /// </summary>
    public void EndTick()
    {
      BendyBeam.EndTick();
    }

    /// <summary>
    /// Gets or sets a value indicating whether the player is hidden.
    /// </summary>
    public bool Hidden { get; set; }

    /// <summary>
    /// Performs rendering updates.
    /// </summary>
    public void UpdateRenderables()
    {
      // Visibility is switched on only when it changes from hidden, while Hidden switches
      // everything off on every call. The transform is copied each time.
      if (!renderableVisible && !Hidden)
      {
        renderableVisible = true;
        ship.Visible = true;
        shieldMeter.Visible = true;
      }

      if (Hidden)
      {
        renderableVisible = false;
        ship.Visible = false;
        shieldMeter.Visible = false;
      }

      ship.Transform = Transform;
      BendyBeam.UpdateRenderable();
      Shield.UpdateRenderable();
    }
    #endregion
  }
}
