using System.Collections.Generic;
using System.IO;

namespace ContentBuilder
{
	/// <summary>
	/// Levels/Tutorial and Levels/Level1..5 in LevelReader's layout. Each level runs its
	/// background, a few of its enemies, a gate that waits until they are gone, its boss (whose
	/// death ends the level) and a closing gate: LevelReader only keeps entities up to the last
	/// gate. Triggers are spawn-clock ticks and are kept in order.
	/// </summary>
	internal static class Levels
	{
		private class Entity
		{
			public string Type;
			public int Trigger;
			public float[][] Path;
			public float[] PathTriggers;
			public object[] Parameters;
		}

		private class Level : List<Entity>
		{
			/// <summary>
			/// An entity with no path (backgrounds and specials).
			/// </summary>
			public Level Put(string type, int trigger, params object[] parameters)
			{
				Add(new Entity { Type = type, Trigger = trigger, Parameters = parameters });
				return this;
			}

			/// <summary>
			/// An enemy: LevelEntity.Apply gives every enemy its path, so each one has one.
			/// </summary>
			public Level Put(string type, int trigger, float[][] path, float[] pathTriggers, params object[] parameters)
			{
				Add(new Entity { Type = type, Trigger = trigger, Path = path, PathTriggers = pathTriggers, Parameters = parameters });
				return this;
			}

			/// <summary>
			/// Followers of a path across the screen from right to left, firing at its triggers.
			/// </summary>
			public Level Across(string type, int trigger, float y)
			{
				return Put(type, trigger, new[] { new[] { 26f, y }, new[] { 0f, y * 0.5f }, new[] { -26f, y } }, new[] { 20f, 32f });
			}

			/// <summary>
			/// Point-to-point movers: fly in to the second point, fire, fly back out.
			/// </summary>
			public Level Visit(string type, int trigger, float y)
			{
				return Put(type, trigger, new[] { new[] { 26f, y }, new[] { 12f, y }, new[] { 26f, y + 4f } }, new float[0]);
			}

			/// <summary>
			/// Bosses and the tutorial move by themselves; their path is only a place holder.
			/// </summary>
			public Level Still(string type, int trigger, params object[] parameters)
			{
				return Put(type, trigger, new[] { new[] { 26f, 0f }, new[] { 12f, 0f } }, new float[0], parameters);
			}
		}

		public static void WriteAll(Output output)
		{
			// QuickTutorial comes after the LevelStartup card (about 162 ticks): the card only
			// moves on while it is on top, and the tutorial's objective layers would cover it.
			Write(output, "Levels/Tutorial", "Quick Tutorial", new Level()
				.Put("TutorialBackground", 0)
				.Still("QuickTutorial", 180, "ShouldEndLevel", 1f)
				.Put("Gate", 181));

			// QuickTutorial runs for a player whose settings still ask for the tutorial and lets
			// the level go on afterwards; the first gate waits for it.
			Write(output, "Levels/Level1", "Procyon's First Flight", new Level()
				.Put("Level1BackgroundNew", 0)
				.Still("QuickTutorial", 180)
				.Put("Gate", 181)
				.Across("PathShot", 240, 6f).Across("PathShot", 270, 0f).Across("PathShot", 300, -6f)
				.Across("Raider", 360, 8f).Across("Raider", 375, 8f).Across("Raider", 390, 8f)
				.Across("WaveShooter", 460, -4f)
				.Visit("Beamer", 520, 6f)
				.Visit("ForwardBeamer", 580, -6f)
				.Put("Gate", 660)
				.Still("Boss1", 680)
				.Put("Gate", 690));

			Write(output, "Levels/Level2", "The Skies of Empire City", new Level()
				.Put("Level2Background", 0)
				.Across("HomingShooter", 60, 6f).Across("HomingShooter", 120, -6f)
				.Across("Raider", 180, 0f).Across("Raider", 195, 0f)
				.Across("SpinShot", 240, 4f)
				.Across("TriBeamer", 320, -4f)
				.Put("Gate", 420)
				.Still("Boss2", 440)
				.Put("Gate", 450));

			Write(output, "Levels/Level3", "Hyperspace Armada", new Level()
				.Put("Level3Background", 0)
				.Across("Raider", 60, 6f).Across("Raider", 75, 6f).Across("Raider", 90, 6f)
				.Visit("FastBeamer", 150, -5f)
				.Across("SpinShot", 220, 0f)
				.Visit("FastBeamer", 300, 5f)
				.Put("Gate", 400)
				.Still("Boss3", 420)
				.Put("Gate", 430));

			Write(output, "Levels/Level4", "Fiery Homeworld", new Level()
				.Put("Level4Background", 0)
				.Across("HomingShooter", 60, 5f)
				.Across("WaveShooter", 140, -5f)
				.Across("TriBeamer", 220, 0f)
				.Visit("FastBeamer", 300, 6f)
				.Put("Gate", 400)
				.Still("Boss4", 420)
				.Put("Gate", 430));

			// Level5Background has five tile loops; each BackgroundNotifier lets the current one
			// end, and the last hides the tiles before Boss5 brings its own background and, once
			// beaten, the ending.
			Write(output, "Levels/Level5", "Invasion's Heart", new Level()
				.Put("Level5Background", 0)
				.Across("TriBeamer", 60, 6f)
				.Put("BackgroundNotifier", 150)
				.Across("HomingShooter", 200, -6f)
				.Put("BackgroundNotifier", 300)
				.Visit("FastBeamer", 350, 0f)
				.Put("BackgroundNotifier", 450)
				.Across("SpinShot", 500, 4f)
				.Put("BackgroundNotifier", 600)
				.Across("PathShot", 650, -4f)
				.Put("Gate", 750)
				.Put("BackgroundNotifier", 760)
				.Still("Boss5", 770)
				.Put("Gate", 780));
		}

		/// <summary>
		/// Level name, entity count, then per entity: type, two-player only, gatekeeper, difficulty
		/// mask (easy|medium|hard), parameters (name; 0 and a string, or a float count and the
		/// floats), trigger, and the path (points, then trigger distances).
		/// </summary>
		private static void Write(Output output, string name, string title, Level level)
		{
			output.Asset(name, w =>
			{
				w.Write(title);
				w.Write(level.Count);
				foreach (Entity entity in level)
				{
					w.Write(entity.Type);
					w.Write(false);
					w.Write(false);
					w.Write((byte)7);
					w.Write(entity.Parameters.Length / 2);
					for (int i = 0; i < entity.Parameters.Length; i += 2)
					{
						w.Write((string)entity.Parameters[i]);
						WriteValue(w, entity.Parameters[i + 1]);
					}
					w.Write(entity.Trigger);
					w.Write(entity.Path != null);
					if (entity.Path != null)
					{
						w.Write(entity.Path.Length);
						foreach (float[] point in entity.Path)
							w.WriteFloats(point);
						w.Write(entity.PathTriggers.Length);
						w.WriteFloats(entity.PathTriggers);
					}
				}
			});
		}

		private static void WriteValue(BinaryWriter w, object value)
		{
			var text = value as string;
			if (text != null)
			{
				w.Write((byte)0);
				w.Write(text);
			}
			else
			{
				var floats = value as float[] ?? new[] { (float)value };
				w.Write((byte)floats.Length);
				w.WriteFloats(floats);
			}
		}
	}
}
