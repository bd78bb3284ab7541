using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ContentBuilder
{
	/// <summary>
	/// Every asset name the code loads, and one writer per reader format. The layouts follow the
	/// readers in Procyon/src/Assets/Readers and DallaLio/src/Assets/Readers.
	/// </summary>
	internal static class Assets
	{
		#region Names

		/// <summary>
		/// Techniques/* (CommonAssetLoader, LoadEffect) with their sort bucket; unlisted ones are
		/// Visible1.
		/// </summary>
		static readonly string[] Techniques =
		{
			"BackBoss5Glow", "BackBoss5Metal", "BackColor", "BackColoredMetal", "BackColoredMetalFog", "BackColorFog",
			"BackLava", "BackLavaTerrain", "BackGlow", "BackGlowNormFog", "BackLerpTex", "BackZPulse", "City", "CityLight",
			"PulseGlow", "TriPlanarBlend", "XYPlanar", "XZPlanar", "AsteroidBelt", "BackLightmapColor",
			"BackLightmapCubeColor", "BackLightmapTexColor", "BackRiver", "Beam", "BlueGlow", "Cube", "CubeMap", "GreenGlow",
			"Grid", "OrangeGlow", "Orbit", "Planet", "PlayerCockpit", "PurpleGlow", "Quad3", "Shield", "ShieldMeter",
			"TriPlanarCookTorrance", "TriPlanarReflect", "TriPlanarReflectColor", "Tutorial", "WireframeShip", "ZoomFrame",
		};

		static readonly Dictionary<string, string> Buckets = new Dictionary<string, string>
		{
			{ "Planet", "Planet" },
			{ "Orbit", "VisibleAlpha" }, { "AsteroidBelt", "VisibleAlpha" }, { "Beam", "VisibleAlpha" },
			{ "Shield", "VisibleAlpha" }, { "ShieldMeter", "VisibleAlpha" }, { "WireframeShip", "VisibleAlpha" },
			{ "ZoomFrame", "VisibleAlpha" }, { "Grid", "VisibleAlpha" },
		};

		/// <summary>
		/// Effects loaded by their own name, with the sampler names the code sets on them (a name
		/// missing from a pass throws in Effect.SetValue).
		/// </summary>
		static readonly Dictionary<string, string[]> RootEffects = new Dictionary<string, string[]>
		{
			{ "Background", new[] { "samp" } }, { "ColorQuadShader", new string[0] }, { "EnemyBeams", new[] { "samp" } },
			{ "FontEffect", new[] { "samp" } }, { "GamerPictureShader", new[] { "samp" } }, { "GpuParticles", new[] { "texSamp" } },
			{ "LerpTexture", new[] { "samp" } }, { "Lightning", new string[0] }, { "MeterEffect", new string[0] },
			{ "Particles", new[] { "texSamp" } }, { "Pause", new[] { "mainSamp", "blurSamp" } }, { "Shockwave", new string[0] },
			{ "SoftQuadShader", new string[0] },
		};

		/// <summary>
		/// PostProcess needs the three shared buffers by these sampler names.
		/// </summary>
		static readonly string[] PostEffects = { "BloomLow", "BloomMedium", "BloomHigh", "SimpleBlur" };

		static readonly string[] Textures =
		{
			"Textures/MilkyWay", "Textures/EvilSpace", "Textures/StarfieldNew.Diffuse", "Textures/StarfieldNewLarge.Diffuse",
			"Textures/EnemyHull-2D.Normal", "Textures/MenuBack", "Textures/GpuParticle", "Textures/Particle",
			"Textures/BeamTexture.Diffuse", "Textures/SmallLaser.Diffuse", "Textures/BigLaser.Diffuse", "Textures/Earth",
			"Textures/EvilPlanet", "Textures/White", "Textures/Upsell",
			"Spinner", "Player1Thumb", "Player2Thumb", "AButton", "BButton", "XButton", "YButton", "StartButton",
			"LeftShoulder", "RightShoulder", "LeftTrigger", "RightTrigger", "LeftThumbstick", "EmptyGamerPicture", "GameCursor",
		};
		/// <summary>
		/// Level{n}Screenshot (LevelScreenshotDisplay) and HelpBackground{n} (HelpBackgroundDisplay,
		/// one per Instructions page).
		/// </summary>
		const int LevelCount = 5;
		const int HelpPages = 11;

		/// <summary>
		/// Models/* and the mesh material of those that do not use the enemy hull ("Default").
		/// </summary>
		static readonly string[] Models =
		{
			"MainShip", "MainShip2", "BoringCube", "DRC", "SkyCube", "SkyCubeEvil", "Shield", "Tutorial", "ArmadaSplit",
			"Arrow", "ArrowLauncher", "Beamer", "Beamer-Spinning", "FastBeamer", "ForwardBeamer", "GeneralTurret",
			"HomingShooter", "Kamikase", "Midsize", "Mine", "Miniboss", "PathShot", "Raider", "SpinShot-Body",
			"SpinShot-FrontRing", "SpinShot-BackRing", "TriBeamer", "WaveShooter",
			"Boss1-Core", "Boss1-Shield", "Boss1-LeftWingInner", "Boss1-LeftWingOuter", "Boss1-RightWingInner",
			"Boss1-RightWingOuter", "Boss2New-Front", "Boss2New-Mid", "Boss2New-Back", "Boss2New-Claw", "Boss3-Center",
			"Boss3-Claw", "Boss3-Shield", "ArmadaBoss-Entryway", "ArmadaBoss-Exit", "ArmadaBoss-BaseBackdropLeft",
			"ArmadaBoss-BaseBackdropRight", "ArmadaBoss-Hex", "Boss4-Core", "Boss4-Back", "Boss4-LeftWing",
			"Boss4-RightWing", "Boss5-Main", "Boss5-PodDoor", "Boss5-Spinner", "Boss5-Drone",
		};
		static readonly Dictionary<string, string> ModelMaterials = new Dictionary<string, string>
		{
			{ "Shield", "Shield" }, { "Tutorial", "Tutorial" }, { "SkyCube", "SkyCube" }, { "SkyCubeEvil", "SkyCubeEvil" },
		};

		/// <summary>
		/// Materials/*: effect (a Techniques name) and the textures in slots 0.. .
		/// </summary>
		static readonly Dictionary<string, string[]> Materials = new Dictionary<string, string[]>
		{
			{ "EnemyHull", new[] { "TriPlanarCookTorrance" } }, { "EnemyHullDark", new[] { "TriPlanarCookTorrance" } },
			{ "EnemyHullBright", new[] { "TriPlanarCookTorrance" } }, { "PurpleGlow", new[] { "PurpleGlow" } },
			{ "EarthQuad", new[] { "Quad3", "Textures/Earth" } }, { "EvilPlanetQuad", new[] { "Quad3", "Textures/EvilPlanet" } },
			{ "Planet", new[] { "Planet" } }, { "Orbit", new[] { "Orbit" } }, { "WireframeShip", new[] { "WireframeShip" } },
			{ "ShieldMeter", new[] { "ShieldMeter" } }, { "BeamAttack", new[] { "Beam" } }, { "AsteroidBelt", new[] { "AsteroidBelt" } },
			{ "Shield", new[] { "Shield" } }, { "Tutorial", new[] { "Tutorial" } },
			{ "SkyCube", new[] { "CubeMap", "Textures/MilkyWay" } }, { "SkyCubeEvil", new[] { "CubeMap", "Textures/EvilSpace" } },
			{ "Canyon", new[] { "BackColorFog" } }, { "City", new[] { "City" } },
		};

		/// <summary>
		/// Collision/*: 3D trees (EnemyCollisionMesh) and 2D line trees (EnemyCollisionLines).
		/// </summary>
		static readonly string[] Collision3D =
		{
			"Arrow", "Beamer", "Beamer-Spinning", "FastBeamer", "HomingShooter", "Kamikase", "Mine", "PathShot",
			"SpinShot-Body", "SpinShot-FrontRing", "SpinShot-BackRing", "Boss1-Core-Weak", "Boss1-Core-Invuln", "Boss1-Shield",
			"Boss5-Main", "Boss5-MainWeak1", "Boss5-MainWeak2", "Boss5-PodDoor", "Boss5-Spinner",
		};
		static readonly string[] Collision2D =
		{
			"ArrowLauncher", "ForwardBeamer", "Midsize", "Miniboss", "Raider", "TriBeamer", "WaveShooter",
			"Boss1-LeftWingInner", "Boss1-LeftWingOuter", "Boss1-RightWingInner", "Boss1-RightWingOuter", "Boss2New-Back",
			"Boss2New-Claw", "Boss2New-FrontInvuln", "Boss2New-FrontWeak", "Boss2New-Mid", "Boss3-Center-Invuln",
			"Boss3-Center-Vuln1", "Boss3-Center-Vuln2", "Boss3-Center-Vuln3", "Boss3-Claw", "Boss3-Shield", "Boss4-Back",
			"Boss4-Core", "Boss4-LeftWing", "Boss4-RightWing", "Boss5-SpinnerLine",
		};

		/// <summary>
		/// IBackground tiles (TileBackground subclasses, Boss5Background, briefings) and the
		/// effect of their one material.
		/// </summary>
		static readonly string[][] Backgrounds =
		{
			new[] { "BackColorFog", "Backgrounds/Level1-Main1", "Backgrounds/Level1-Main2", "Backgrounds/Level1-Main3",
				"Backgrounds/Level1-Main4", "Backgrounds/Level1-Main5", "Backgrounds/Level1-MainTile", "Backgrounds/Level1-SandTile" },
			new[] { "BackLavaTerrain", "Backgrounds/LavaTerrain1", "Backgrounds/LavaTerrain2", "Backgrounds/LavaTerrain3",
				"Backgrounds/LavaTerrain4", "Backgrounds/LavaTerrain5", "Backgrounds/LavaTerrain6", "Backgrounds/LavaTerrain7",
				"Backgrounds/LavaTerrainLoop" },
			new[] { "BackColoredMetal", "Backgrounds/Level5Back-Base", "Backgrounds/Level5Back-ColumnStart",
				"Backgrounds/Level5Back-ColumnTest", "Backgrounds/Level5Back-HallEnd", "Backgrounds/Level5Back-HallStart",
				"Backgrounds/Level5Back-Tunnel", "Backgrounds/Level5Back-Variant1", "Backgrounds/Level5Back-Variant2",
				"Backgrounds/Level5Back-Variant3", "Backgrounds/Level5Back-Variant4" },
			new[] { "BackBoss5Metal", "Backgrounds/Level5Back-BossBase", "Backgrounds/Level5Back-BossStart",
				"Backgrounds/Level5Back-BossVariant" },
			new[] { "BackColor", "Briefings/B1-Canyon", "Briefings/B2-City", "Briefings/B4-Terrain" },
		};

		/// <summary>
		/// Generated data (Level1Background needs at least 16 pieces, Level2Background about 10)
		/// and the material of its pieces.
		/// </summary>
		static readonly string[][] GenData =
		{
			new[] { "Level1Canyon", "Materials/Canyon" },
			new[] { "Level2City", "Materials/City" },
		};
		const int GenDataPieces = 16;

		static readonly string[] Fonts = { "MainFont", "TitleFont", "DRCFont" };

		/// <summary>
		/// IMeter name and its length.
		/// </summary>
		static readonly Dictionary<string, float> Meters = new Dictionary<string, float>
		{
			{ "Meter", 10f }, { "BossMeter", 30f }, { "RespawnMeter", 10f },
		};

		/// <summary>
		/// Sound cues (Play, PlayAsCue, Dict) and whether they loop. The weapon state cue is
		/// written separately.
		/// </summary>
		static readonly string[] Cues =
		{
			"AimedShot", "ArrowLauncher_Launch", "BeamOn", "Boss02_ClawsClose", "Boss02_ClawsOpen", "Boss03_SpinDown",
			"Boss03_SpinUp", "Boss04_ChargeSpinDown", "Boss04_ChargeSpinUp", "Boss05_DoorOpen", "Boss05_FiresplosionHuge",
			"Boss05_PowerDown", "Boss05_PowerUp", "Boss05_ServoSpinClose", "Boss05_ServoSpinOpen", "BossExplosion",
			"Explosion", "HitDamage", "HitNoDamage", "HomingShot", "LargeExplosion", "PlayerShield", "ShieldFail",
			"UI_GameStart", "UI_MenuBackward", "UI_MenuForward", "UI_MenuScroll", "WaveShot",
			"EnergyDepleted", "LightningReady", "LightningStart", "LightningEnd", "Lightning",
			// Narration: intro (GameIntro), briefings (F-1..F-5, -2 for two players), ending.
			"F-0-01", "F-0-02", "F-0-03", "F-0-04", "F-0-05", "F-0-06", "F-0-07", "F-0-11", "F-0-12", "F-0-13", "F-0-14",
			"F-0-15", "F-0-16", "F-0-17", "F-1", "F-1-2", "F-2", "F-3", "F-4", "F-5", "F-6", "F-6-2",
		};
		static readonly string[] LoopedCues = { "BeamLoop", "ExplosionLoop", "PlayerShieldHold", "Boss05_FiresplosionLoop" };

		/// <summary>
		/// Player's weapon cue: "Off" is silent; the firing states loop while held.
		/// </summary>
		const string WeaponCue = "PlayerMainWeapons";
		static readonly string[] WeaponStates = { "BulletLo", "BulletHi", "BeamLo", "BeamHi" };

		/// <summary>
		/// Songs (Music.Prepare/Play, TileBackground.SetMusic, the briefings); all loop but the
		/// intro and ending.
		/// </summary>
		static readonly string[] Songs =
		{
			"Theme", "Intro", "Tutorial", "Briefing", "Level1", "Level2", "Level3", "Level4", "Level5", "Boss", "FinalBoss",
			"FinalBoss2", "Ending",
		};
		static readonly string[] UnloopedSongs = { "Intro", "Ending" };

		#endregion

		/// <summary>
		/// PCM frames in silence.ogg (0.1 s at 44100 Hz, stereo), the loop end of every song.
		/// </summary>
		const int SilenceFrames = 4410;

		public static void WriteAll(Output output, byte[] silence)
		{
			foreach (string name in Techniques)
				WriteEffect(output, "Techniques/" + name, Buckets.ContainsKey(name) ? Buckets[name] : "Visible1", new string[0]);
			foreach (var effect in RootEffects)
				WriteEffect(output, effect.Key, "Visible1", effect.Value);
			foreach (string name in PostEffects)
				WritePostEffect(output, "PostProcess/" + name);

			var textures = Textures.ToList();
			for (int i = 1; i <= LevelCount; i++)
				textures.Add("Level" + i + "Screenshot");
			for (int i = 1; i <= HelpPages; i++)
				textures.Add("HelpBackground" + i);
			foreach (string name in textures)
				WriteTexture(output, name);

			foreach (var material in Materials)
				WriteMaterial(output, "Materials/" + material.Key, material.Value[0], material.Value.Skip(1).ToArray());

			foreach (string name in Models)
			{
				// The mesh gets its own name: the loader caches by name alone.
				WriteMesh(output, "Meshes/" + name, ModelMaterials.ContainsKey(name) ? ModelMaterials[name] : "Default", SizeOf(name));
				WriteModel(output, "Models/" + name, "Meshes/" + name);
			}

			foreach (string name in Collision3D)
				WriteCollision3D(output, "Collision/" + name, SizeOf(name));
			foreach (string name in Collision2D)
				WriteCollision2D(output, "Collision/" + name, SizeOf(name));

			foreach (string[] group in Backgrounds)
			{
				foreach (string name in group.Skip(1))
					WriteBackground(output, name, group[0]);
			}
			foreach (string[] data in GenData)
				WriteGenData(output, data[0], data[1]);

			foreach (string name in Fonts)
				WriteFont(output, name);
			foreach (var meter in Meters)
				WriteMeter(output, meter.Key, meter.Value);

			WriteSounds(output, silence);
			WriteMusic(output, silence);
		}

		/// <summary>
		/// Half size of the box standing in for a model or collision shape: bosses are large,
		/// everything else about the player's size.
		/// </summary>
		static Box SizeOf(string name)
		{
			if (name.StartsWith("Boss") || name.StartsWith("ArmadaBoss"))
				return new Box(4f, 4f, 4f);
			if (name == "Miniboss" || name == "ArmadaSplit")
				return new Box(2f, 2f, 2f);
			return new Box(1f, 1f, 1f);
		}

		#region Graphics

		/// <summary>
		/// EffectReader: sort bucket name, then passes. Two passes each (pass 0 visible, pass 1
		/// bloom or no colour write), default states, no constants and no shader bytecode.
		/// </summary>
		static void WriteEffect(Output output, string name, string bucket, string[] samplers)
		{
			output.Asset(name, w =>
			{
				w.Write(bucket);
				w.Write(2);
				for (int pass = 0; pass < 2; pass++)
					WritePass(w, "P" + pass, "", samplers.Select(s => Tuple.Create(s, Array.IndexOf(samplers, s), 1f)).ToArray());
			});
		}

		/// <summary>
		/// One pass drawing to the screen, sampling the screen and the two small shared buffers.
		/// </summary>
		static void WritePostEffect(Output output, string name)
		{
			output.Asset(name, w =>
			{
				w.Write("Visible1");
				w.Write(1);
				WritePass(w, "P0", "", new[]
				{
					Tuple.Create("screenSampler", 0, 1f), Tuple.Create("screenSmallSampler", 1, 0.25f),
					Tuple.Create("bloomSmallSampler", 2, 0.25f),
				});
			});
		}

		static void WritePass(BinaryWriter w, string passName, string target, Tuple<string, int, float>[] samplers)
		{
			w.Write(passName);
			w.Write(0);     // AlphaMode.None
			w.Write(2);     // CullMode.CW (D3DCULL_CW)
			w.Write(true);  // Z
			w.Write(true);  // Z write
			w.Write(true);  // colour write
			w.Write(target);
			w.Write(0);     // vertex shader constants
			w.Write(0);     // vertex shader bytecode length
			w.Write(samplers.Length);
			foreach (var sampler in samplers)
			{
				w.Write(sampler.Item1);
				w.Write(1);     // address: wrap
				w.Write(2);     // filter: linear
				w.Write(sampler.Item2);
				w.Write(sampler.Item3);
				w.Write(false); // no HDR
			}
			w.Write(0);     // pixel shader constants
			w.Write(0);     // pixel shader bytecode length
		}

		/// <summary>
		/// TextureReader: one 1x1 A8R8G8B8 (D3DFMT 21) 2D level, blank.
		/// </summary>
		static void WriteTexture(Output output, string name)
		{
			output.Asset(name, w =>
			{
				w.Write(1);     // width
				w.Write(1);     // height
				w.Write(1);     // depth
				w.Write(21);    // format
				w.Write(0);     // 2D
				w.Write(1);     // levels
				w.Write(4);     // pitch in bytes
				w.Write(1);     // rows
				w.Write(4);
				w.Write(new byte[4]);
			});
		}

		/// <summary>
		/// MaterialReader: effect name, no constants, textures by slot.
		/// </summary>
		static void WriteMaterial(Output output, string name, string effect, string[] textures)
		{
			output.Asset(name, w =>
			{
				w.Write(effect);
				w.Write(0);
				w.Write(textures.Length);
				for (int slot = 0; slot < textures.Length; slot++)
				{
					w.Write(slot);
					w.Write(textures[slot]);
					w.Write(false);
					w.Write(false);
				}
			});
		}

		/// <summary>
		/// MeshReader: 20-byte vertices (float4 position, ubyte4 normal), 16-bit indices, one
		/// subset whose material name ModelReader turns into Materials/*.
		/// </summary>
		static void WriteMesh(Output output, string name, string material, Box box)
		{
			output.Asset(name, w =>
			{
				w.Write(box.Positions.Count);
				for (int i = 0; i < box.Positions.Count; i++)
				{
					w.WriteFloats(box.Positions[i]);
					w.Write(1f);
					w.WriteNormal(box.Normals[i]);
				}
				WriteIndices(w, box);
				w.Write(1);
				w.Write(material);
				WriteSubset(w, box);
			});
		}

		static void WriteIndices(BinaryWriter w, Box box)
		{
			w.Write(box.Indices.Count);
			foreach (ushort index in box.Indices)
				w.Write(index);
		}

		/// <summary>
		/// BaseIndex, MinVertexIndex, NumVertices, StartIndex, PrimitiveCount of the whole box.
		/// </summary>
		static void WriteSubset(BinaryWriter w, Box box)
		{
			w.Write(0);
			w.Write(0);
			w.Write(box.Positions.Count);
			w.Write(0);
			w.Write(box.PrimitiveCount);
		}

		/// <summary>
		/// ModelReader: mesh name and no material remaps.
		/// </summary>
		static void WriteModel(Output output, string name, string mesh)
		{
			output.Asset(name, w =>
			{
				w.Write(mesh);
				w.Write(0);
			});
		}

		/// <summary>
		/// CollisionTreeNodeReader: one leaf holding the box as a triangle list; Indices are the
		/// three corners of each triangle, Vertices and Normals one entry per corner.
		/// </summary>
		static void WriteCollision3D(Output output, string name, Box box)
		{
			output.Asset(name, w =>
			{
				w.Write("3D");
				w.Write(box.Indices.Count);
				foreach (ushort index in box.Indices)
					w.WriteFloats(box.Positions[index]);
				foreach (ushort index in box.Indices)
					w.WriteFloats(box.Normals[index]);
				w.WriteFloats(0f, 0f, 0f, box.Radius);   // sphere
				w.WriteFloats(0f, 0f, 0f);               // box centre
				w.WriteFloats(box.HalfSize);             // box extent
				w.Write(box.Indices.Count);
				for (int i = 0; i < box.Indices.Count; i++)
					w.Write(i);
				w.Write(false);
				w.Write(false);
			});
		}

		/// <summary>
		/// LineTreeNodeReader: one leaf; the outline of the box in XY as segment end point pairs.
		/// </summary>
		static void WriteCollision2D(Output output, string name, Box box)
		{
			float x = box.HalfSize[0], y = box.HalfSize[1];
			var corners = new[] { new[] { -x, -y }, new[] { x, -y }, new[] { x, y }, new[] { -x, y } };
			output.Asset(name, w =>
			{
				w.Write("2D");
				w.WriteFloats(0f, 0f, x, y);   // box centre, extent
				w.Write(8);
				for (int i = 0; i < 4; i++)
				{
					w.WriteFloats(corners[i]);
					w.WriteFloats(corners[(i + 1) % 4]);
				}
				w.Write(false);
				w.Write(false);
			});
		}

		/// <summary>
		/// BackgroundReader: one material (effect, no textures or constants), "ao" vertices
		/// (float3 position, byte4 normal, colour), one box mesh 400 wide, then MinX, MaxX,
		/// MaxVisExtentX and MaxZ for TileBackground to lay tiles edge to edge.
		/// </summary>
		static void WriteBackground(Output output, string name, string effect)
		{
			var box = new Box(200f, 10f, 10f);
			output.Asset(name, w =>
			{
				w.Write(1);
				w.Write(effect);
				w.Write(0);
				w.Write(0);
				w.Write("ao");
				w.Write(1);
				w.Write(box.Positions.Count);
				for (int i = 0; i < box.Positions.Count; i++)
				{
					w.WriteFloats(box.Positions[i]);
					w.WriteNormal(box.Normals[i]);
					w.Write(uint.MaxValue);
				}
				WriteIndices(w, box);
				w.Write(1);
				w.Write(0);     // material index
				WriteSubset(w, box);
				w.WriteFloats(-200f, 200f, 200f, 10f);
			});
		}

		/// <summary>
		/// GenDataReader: pieces with 24-byte vertices (float3, float2, ubyte4 colour); each
		/// subset's five ints come before its material name.
		/// </summary>
		static void WriteGenData(Output output, string name, string material)
		{
			var box = new Box(20f, 10f, 10f);
			output.Asset(name, w =>
			{
				w.Write(GenDataPieces);
				for (int piece = 0; piece < GenDataPieces; piece++)
				{
					w.Write(box.Positions.Count);
					for (int i = 0; i < box.Positions.Count; i++)
					{
						w.WriteFloats(box.Positions[i]);
						w.WriteFloats(0f, 0f);
						w.Write(uint.MaxValue);
					}
					WriteIndices(w, box);
					w.Write(1);
					WriteSubset(w, box);
					w.Write(material);
				}
			});
		}

		/// <summary>
		/// FontReader: a blank gray atlas of 16 x 6 cells, then space width, border and the glyph
		/// height in texture units, then one glyph per printable ASCII character and the lives
		/// icon '\u007F'. Widths are in line heights, as Font lays out lines of height 1.
		/// </summary>
		static void WriteFont(Output output, string name)
		{
			const int cell = 16, columns = 16, rows = 6;
			const int width = cell * columns, height = cell * rows;
			output.Asset(name, w =>
			{
				w.Write(width);
				w.Write(height);
				w.Write(new byte[width * height]);
				w.Write(GlyphWidth(' '));
				w.Write(0f);
				w.Write(1f / rows);
				w.Write(0x7F - 0x20 + 1);
				for (int code = 0x20; code <= 0x7F; code++)
				{
					int index = code - 0x20;
					float glyph = GlyphWidth((char)code);
					w.Write(code);
					w.Write((float)(index % columns) / columns);  // x
					w.Write((float)(index / columns) / rows);     // y
					w.Write(glyph);                               // spacing width
					w.Write(glyph / columns);                     // texture width
					w.Write(glyph);                               // quad width
					w.Write(0f);                                  // spacing offset
				}
			});
		}

		/// <summary>
		/// Proportional advance widths of a plain sans face, in line heights.
		/// </summary>
		static float GlyphWidth(char c)
		{
			if (c == ' ') return 0.28f;
			if (c == '\u007F') return 0.8f;
			if ("!'.,:;|`ijl".IndexOf(c) >= 0) return 0.24f;
			if ("\"()[]{}frtI1".IndexOf(c) >= 0) return 0.33f;
			if ("mwMW@%".IndexOf(c) >= 0) return 0.8f;
			if (char.IsDigit(c)) return 0.55f;
			if (char.IsUpper(c)) return 0.64f;
			if (char.IsLower(c)) return 0.52f;
			return 0.5f;
		}

		/// <summary>
		/// MeterReader: length, then a quad of MeterVertex (pos1, pos2, blend, colour, glow data)
		/// from (0, 0) to (length, 1), then its indices.
		/// </summary>
		static void WriteMeter(Output output, string name, float length)
		{
			output.Asset(name, w =>
			{
				w.Write(length);
				var corners = new[] { new[] { 0f, 0f }, new[] { length, 0f }, new[] { length, 1f }, new[] { 0f, 1f } };
				w.Write(corners.Length);
				foreach (float[] corner in corners)
				{
					w.WriteFloats(corner);
					w.WriteFloats(corner);
					w.WriteFloats(corner[0] / length, corner[1], 0f, 0f);
					w.WriteFloats(1f, 1f, 1f, 1f);
					w.WriteFloats(0f, 0f, 0f, 0f);
				}
				w.Write(6);
				foreach (ushort index in new ushort[] { 0, 1, 2, 0, 2, 3 })
					w.Write(index);
			});
		}

		#endregion

		#region Audio

		/// <summary>
		/// SoundEffectDataReader: cues, then state cues. Every cue plays one sound named after it,
		/// which the reader opens as Content/Audio/&lt;sound&gt;.aud; each is a copy of the silent Ogg
		/// file.
		/// </summary>
		static void WriteSounds(Output output, byte[] silence)
		{
			var sounds = new List<string>();
			output.Asset("Audio/SoundEffects", w =>
			{
				w.Write(Cues.Length + LoopedCues.Length);
				foreach (string cue in Cues)
					WriteCue(w, cue, new[] { cue }, false, sounds);
				foreach (string cue in LoopedCues)
					WriteCue(w, cue, new[] { cue }, true, sounds);

				w.Write(1);
				w.Write(WeaponCue);
				w.Write(WeaponStates.Length + 2);
				WriteCue(w, "Off", new string[0], false, sounds);
				foreach (string state in WeaponStates)
					WriteCue(w, state, new[] { WeaponCue + "-" + state }, true, sounds);
				WriteCue(w, "Lightning", new[] { WeaponCue + "-Lightning" }, false, sounds);
			});
			foreach (string sound in sounds)
				output.Copy("Audio/" + sound + ".aud", silence);
		}

		/// <summary>
		/// Name, sounds, loop, max instances, volume (dB), pitch range (semitones), fade in, fade
		/// out.
		/// </summary>
		static void WriteCue(BinaryWriter w, string name, string[] cueSounds, bool looped, List<string> sounds)
		{
			w.Write(name);
			w.Write(cueSounds.Length);
			foreach (string sound in cueSounds)
			{
				w.Write(sound);
				sounds.Add(sound);
			}
			w.Write(looped);
			w.Write(4);
			w.WriteFloats(0f, 0f, 0f, 0f, 0f);
		}

		/// <summary>
		/// MusicDataReader: songs opened as Content/Audio/&lt;name&gt;.mus, each a copy of the silent
		/// Ogg file, looping over all of it.
		/// </summary>
		static void WriteMusic(Output output, byte[] silence)
		{
			output.Asset("Audio/Music", w =>
			{
				w.Write(Songs.Length);
				foreach (string song in Songs)
				{
					w.Write(song);
					w.Write(!UnloopedSongs.Contains(song));
					w.Write(0);
					w.Write(SilenceFrames);
					w.Write(0f);    // volume (dB)
					w.Write(1f);    // fade out
				}
			});
			foreach (string song in Songs)
				output.Copy("Audio/" + song + ".mus", silence);
		}

		#endregion
	}
}
