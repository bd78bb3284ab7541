/*
 * Reads a level file into LevelLoadData, keeping only the entities and parameters that apply to
 * the current difficulty and player count. Each entity record holds a type, a two-player flag, a
 * gatekeeper flag, a difficulty bitfield, named parameters, a trigger and an optional path. Read
 * groups kept entities into runs that end at a Gate. When a gate itself is skipped, the pending
 * entities stay pending and later triggers are shifted down by the gap that gate spanned.
 */
using System.IO;
using System.Collections.Generic;

using DallaLio.Game;
using DallaLio.Utility;
using ProcyonPlatform.Math;

namespace DallaLio.Assets.Readers
{
	[ContentReader()]
    class LevelReader : IContentReader<LevelLoadData>
    {
        [System.Flags]
        enum DifficultyLevelFlags
        {
            None = 0,
            Easy = 1,
            Medium = 2,
            Hard = 4,
        }

        /// <summary>
        /// With no '-' in the name, the parameter applies to all levels and the name is unchanged.
        /// Otherwise only the first character is checked: e, h or m picks one level and b picks
        /// Medium and Hard. Any other first character applies to all levels and replaces s with the
        /// text after the first '-'. So "x-speed" becomes "speed" for all levels, while "e-speed"
        /// returns Easy with the name still "e-speed".
        /// </summary>
        private DifficultyLevelFlags ParseDifficulty(ref string s)
        {
            string[] parts = s.Split('-');
            if (parts.Length == 1)
            {
                return DifficultyLevelFlags.Easy | DifficultyLevelFlags.Medium | DifficultyLevelFlags.Hard;
            }

            if (s[0] == 'e' || s[0] == 'E')
            {
                return DifficultyLevelFlags.Easy;
            }
            else if (s[0] == 'h' || s[0] == 'H')
            {
                return DifficultyLevelFlags.Hard;
            }
            else if (s[0] == 'm' || s[0] == 'M')
            {
                return DifficultyLevelFlags.Medium;
            }
            else if (s[0] == 'b' || s[0] == 'B')
            {
                return DifficultyLevelFlags.Medium | DifficultyLevelFlags.Hard;
            }
            else
            {
                s = parts[1];
                return DifficultyLevelFlags.Easy | DifficultyLevelFlags.Medium | DifficultyLevelFlags.Hard;
            }
        }

        /// <summary>
        /// True when flags contain the bit for the current level; any level other than Hard or
        /// Medium counts as Easy, and None never matches.
        /// </summary>
        private bool ShouldUse(DifficultyLevelFlags flags, DifficultyLevel curDifficulty)
        {
            DifficultyLevelFlags searchFlags;
            switch (curDifficulty)
            {
                case DifficultyLevel.Hard: searchFlags = DifficultyLevelFlags.Hard; break;
                case DifficultyLevel.Medium: searchFlags = DifficultyLevelFlags.Medium; break;
                default: searchFlags = DifficultyLevelFlags.Easy; break;
            }

            return (flags & searchFlags) == searchFlags;
        }

        private class ParamData
        {
            public byte count;
            public object value;
        }

        void ReadEntity(BinaryReader input, DifficultyLevel difficulty, int playerCount, SmallRandom randomGen, out LevelEntity levelEntity, out bool isGate, out int trigger)
        {
            levelEntity = new LevelEntity();
            levelEntity.entityType = input.ReadString();
            isGate = levelEntity.entityType == "Gate";
            trigger = 0;

            bool twoPlayerOnly = input.ReadBoolean();
            levelEntity.gatekeeper = input.ReadBoolean();

            //Loaded Bitfield
            byte loadFlags = input.ReadByte();
            // Bits 1, 2 and 4 of the byte map to Easy, Medium and Hard; any other bits are
            // ignored.
            DifficultyLevelFlags loadFor = DifficultyLevelFlags.None;
            if ((loadFlags & 1) != 0) loadFor |= DifficultyLevelFlags.Easy;
            if ((loadFlags & 2) != 0) loadFor |= DifficultyLevelFlags.Medium;
            if ((loadFlags & 4) != 0) loadFor |= DifficultyLevelFlags.Hard;

            //Can this entity possibly be created?
            bool load = (ShouldUse(loadFor, difficulty) && (playerCount == 2 || !twoPlayerOnly));

            ParamData pd;
            float[] floats;
            // The rest of the record is read even when load is false, so the stream stays aligned
            // on the next entity.
            int paramCount = input.ReadInt32();

            for (int p = 0; p < paramCount; p++)
            {
                string param = input.ReadString();
                bool used = ShouldUse(ParseDifficulty(ref param), difficulty);

                pd = new ParamData();
                pd.count = input.ReadByte();

                // A count of zero means a string value. A count of 1 to 4 means that many floats,
                // stored as a float, Vector2, Vector3 or Vector4, and any larger count throws.
                if (pd.count == 0)
                {
                    pd.value = input.ReadString();
                }
                else
                {
                    floats = new float[pd.count];
                    for (int i = 0; i < pd.count; i++)
                    {
                        floats[i] = input.ReadSingle();
                    }

                    switch (pd.count)
                    {
                        case 1:
                            pd.value = floats[0]; break;
                        case 2:
                            pd.value = new Vector2(floats[0], floats[1]); break;
                        case 3:
                            pd.value = new Vector3(floats[0], floats[1], floats[2]); break;
                        case 4:
                            pd.value = new Vector4(floats[0], floats[1], floats[2], floats[3]); break;
                        default:
                            throw new System.Exception("FAILBOAT - INVALID FLOAT COUNT");
                    }
                }

                // Parameters for other difficulties are read but dropped. A name repeated among
                // the kept ones makes Dictionary.Add throw.
                if (used)
                    levelEntity.parameters.Add(param, pd.value);
            }

            //Triggers
            levelEntity.trigger = input.ReadInt32();
            trigger = levelEntity.trigger;

            // Positions and speeds carry separate counts, so their lengths can differ.
            bool hasPath = input.ReadBoolean();
            if (hasPath)
            {
                int pathCount = input.ReadInt32();
                List<Vector2> pathPositions = new List<Vector2>();
                List<float> pathSpeeds = new List<float>();
                for (int i = 0; i < pathCount; i++)
                {
                    pathPositions.Add(input.ReadVector2());
                }

                int speedCount = input.ReadInt32();
                for (int i = 0; i < speedCount; i++)
                {
                    pathSpeeds.Add(input.ReadSingle());
                }

                levelEntity.path = new DallaLio.Game.Path(pathPositions.ToArray(), pathSpeeds.ToArray());
            }

            // Skipped entities come back as null, but isGate and trigger are still set, so Read
            // can adjust trigger offsets for skipped gates.
            if (!load)
            {
                levelEntity = null;
            }
            else
            {
                levelEntity.CompleteCreation();
            }
        }

		public LevelLoadData Read(string filename, BinaryReader input, ContentZone zone)
        {
            LevelLoadData toLoad = new LevelLoadData();
            DifficultyLevel difficulty = DifficultyManager.Difficulty;
            int players = DifficultyManager.PlayerCount;

            SmallRandom random = new SmallRandom(ProcyonContext.RandomNumberSeed);

            toLoad.levelName = input.ReadString();

            List<object> lastSet = new List<object>();
            List<int> lastTriggers = new List<int>();

            int entityCount = input.ReadInt32();
            List<LevelEntity> loadOn = new List<LevelEntity>();
            LevelEntity entity;

            int triggerOffset = 0;
            int lastTrigger = 0;
            bool gated;
            for (int i = 0; i < entityCount; i++)
            {
                int trigger;
                ReadEntity(input, difficulty, players, random, out entity, out gated, out trigger);

                if (entity != null)
                {
                    // Shift the trigger down by the total span of every gate skipped so far.
                    entity.trigger -= triggerOffset;
                    loadOn.Add(entity);
                }

                //Once we hit the next gate, throw out everything we saw unless we need
                //something from higher up the list.
                if (gated)
                {
                    // A kept gate moves every pending entity, itself included, into the result.
                    // Entities after the last kept gate are never flushed, so they are not
                    // returned.
                    if (entity != null)
                    {
                        //flush the entities, starting a new list.
                        foreach (LevelEntity ent in loadOn)
                        {
                            toLoad.entities.Add(ent);
                        }
                        loadOn.Clear();
                    }
                    else
                    {
                        // A skipped gate adds its distance from the previous gate. With gates at
                        // 10, 20 and 30 and the one at 20 skipped, the offset grows by 10, so a
                        // later trigger of 25 becomes 15 and the gate at 30 becomes 20.
                        triggerOffset += (trigger - lastTrigger);
                    }

                    // Holds the unshifted trigger, so each gap is measured in file values.
                    lastTrigger = trigger;
                }
            }

            return toLoad;
        }
    }
}
