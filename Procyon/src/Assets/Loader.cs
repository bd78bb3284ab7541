/*
 * Turns asset names into objects. At construction, reflection maps each asset type to a reader
 * class. Load then looks up that reader, reads Content/<name>.procyon through it and caches the
 * result per zone. There are two caches, one for common assets and one for the current level;
 * SetToLevel sends later loads to the level cache, and SetToCommon or UnloadLevel disposes and
 * drops what it holds. All cache access runs under a lock on the loader, so Enqueue can preload on
 * the asset thread pool while other threads call Load. The BinaryReader extensions let readers
 * decode vectors and packed colours from the decompressed stream.
 */
namespace Procyon.Assets
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Reflection;

	using Procyon.Graphics;
	using ProcyonPlatform.Math;

	using DallaLio.Assets;

	using ProcyonPlatform;
	using RenmeFen.Graphics;

	using DallaLio.Game;
	using DallaLio.Link;

	internal static class BinaryReaderExtensions
	{
		/// <summary>
		/// Reads two floats. Object initializers assign in written order, so the stream must hold X
		/// before Y.
		/// </summary>
		public static Vector2 ReadVector2(this BinaryReader reader)
		{
			return new Vector2
				{
					X = reader.ReadSingle(),
					Y = reader.ReadSingle()
				};
		}

		public static Vector3 ReadVector3(this BinaryReader reader)
		{
			return new Vector3
				{
					X = reader.ReadSingle(),
					Y = reader.ReadSingle(),
					Z = reader.ReadSingle(),
				};
		}

		public static Vector4 ReadVector4(this BinaryReader reader)
		{
			return new Vector4
				{
					X = reader.ReadSingle(),
					Y = reader.ReadSingle(),
					Z = reader.ReadSingle(),
					W = reader.ReadSingle(),
				};
		}

		/// <summary>
		/// Takes the four bytes as one little-endian UInt32 and stores it packed, without splitting
		/// it into components.
		/// </summary>
		public static Byte4 ReadByte4(this BinaryReader reader)
		{
			return new Byte4
				{
					PackedValue = reader.ReadUInt32(),
				};
		}
	}

	internal class Loader : DallaLio.Link.ILoader, IDisposable
	{
		/// <summary>
		/// Maps each asset type to its reader. Several types can share one wrapper, as set up in
		/// the constructor.
		/// </summary>
		private readonly Dictionary<Type, ReaderWrapper> readers = new Dictionary<Type, ReaderWrapper>();
		/// <summary>
		/// Holds one cache per zone, indexed by the zone's integer value and keyed by lower-cased
		/// file name.
		/// </summary>
		private readonly Dictionary<string, object>[] objects = new Dictionary<string, object>[2]
		{
			new Dictionary<string, object>(), new Dictionary<string, object>()
		};
		private readonly Dictionary<string, Effect>[] effects = new Dictionary<string, Effect>[2]
		{
			new Dictionary<string, Effect>(), new Dictionary<string, Effect>()
		};

		private ContentZone CurrentZone;
		private readonly IRenderer renderer;

		/// <summary>
		/// Disposes every cached disposable asset in both zones; the dictionaries themselves are
		/// not cleared.
		/// </summary>
		public void Dispose()
		{
			foreach (Dictionary<string, object> dictionary in this.objects)
			{
				foreach (KeyValuePair<string, object> keyValuePair in dictionary)
				{
					if (keyValuePair.Value is IDisposable disposable)
						disposable.Dispose();
				}
			}
		}

		/// <summary>
		/// The zone argument is not consulted: forceCommon puts every effect in the common cache,
		/// so effects survive UnloadLevel. The name gets the Techniques/ prefix, so Water reads
		/// Content/Techniques/Water.procyon.
		/// </summary>
		public Effect LoadEffect(string effectName, ContentZone zone)
		{
			return this.Load<Effect>("Techniques/" + effectName, true);
		}

		public Loader(IRenderer renderer)
		{
			this.renderer = renderer;
			AppDomain currentDomain = AppDomain.CurrentDomain;
			// For each type with a ContentReaderAttribute, the first interface whose name starts
			// with IContentReader gives the main asset type. That type and the attribute's
			// additional types all map to one shared wrapper, so for BackgroundReader both
			// IBackground and Background map to it. Dictionary.Add throws if two readers claim the
			// same type.
			Action<Assembly> registerReaders = assembly =>
				{
					foreach (Type type in assembly.GetTypes())
					{
						if (type.GetCustomAttributes(typeof(ContentReaderAttribute), true) is ContentReaderAttribute[] customAttributes && customAttributes.Length != 0)
						{
							ContentReaderAttribute readerAttrib = customAttributes[0];
							HashSet<Type> additionalTypes = new HashSet<Type>(readerAttrib.AdditionalTypes);
							foreach (Type interfaceType in type.GetInterfaces())
							{
								if (interfaceType.Name.StartsWith("IContentReader"))
								{
									Type[] genericArguments = interfaceType.GetGenericArguments();
									additionalTypes.Add(genericArguments[0]);
									Loader.ReaderWrapper wrapper = new Loader.ReaderWrapper(type, readerAttrib.ReaderFlags);
									foreach (Type key in additionalTypes)
										this.readers.Add(key, wrapper);
									break;
								}
							}
						}
					}
				};
			// Only assemblies already loaded when the loader is built are scanned; names starting
			// with Microsoft. or System. are skipped.
			foreach (Assembly assembly in currentDomain.GetAssemblies())
			{
				if (!assembly.FullName.StartsWith("Microsoft.") && !assembly.FullName.StartsWith("System."))
					registerReaders(assembly);
			}
		}

		public void SetToCommon()
		{
			lock (this)
			{
				// Leaving the level zone unloads level assets first, so nothing in the level cache
				// outlives the switch.
				if (this.CurrentZone == ContentZone.Level)
					this.UnloadLevel();
				this.CurrentZone = ContentZone.Common;
			}
		}

		public void SetToLevel()
		{
			// Only redirects later loads into the level cache; nothing is unloaded.
			lock (this)
				this.CurrentZone = ContentZone.Level;
		}

		public void UnloadLevel()
		{
			lock (this)
			{
				// Disposes before Clear, because once the entries are cleared the loader holds no
				// reference left to dispose them.
				foreach (KeyValuePair<string, object> keyValuePair in this.objects[(int)ContentZone.Level])
				{
					if (keyValuePair.Value is IDisposable disposable)
						disposable.Dispose();
				}
				this.objects[(int)ContentZone.Level].Clear();
				this.effects[(int)ContentZone.Level].Clear();
			}
		}

		private bool TryGetValue(string filename, out object value)
		{
			// Searches both zone caches, so an asset cached in either one is found whatever the
			// current zone is.
			foreach (Dictionary<string, object> dictionary in this.objects)
			{
				if (dictionary.TryGetValue(filename, out value))
					return true;
			}
			value = null;
			return false;
		}

		private bool TryGetEffect(string filename, out Effect value)
		{
			foreach (Dictionary<string, Effect> dictionary in this.effects)
			{
				if (dictionary.TryGetValue(filename, out value))
					return true;
			}
			value = null;
			return false;
		}

		public void Enqueue<T>(string filename)
			where T : class
		{
			// The queued work calls Load on the pool thread and drops the result; the asset stays
			// cached for a later Load to find.
			DallaLio.ProcyonContext.ThreadPool.EnqueueAsset(new Loader.PreloadWork<T>(this, filename));
		}

		public T Load<T>(string filename)
			where T : class
		{
			return this.Load<T>(filename, false);
		}

		public T Load<T>(string filename, bool forceCommon)
			where T : class
		{
			lock (this)
			{
				// forceCommon overrides the current zone. Readers pass zone == Common here so that
				// dependencies of common assets never land in the level cache.
				ContentZone zone = forceCommon ? ContentZone.Common : this.CurrentZone;
				// The indexer throws KeyNotFoundException when no reader was registered for T.
				Loader.ReaderWrapper reader = this.readers[typeof(T)];
				// The key is lower-cased but the reader gets the name as passed, so Tree and tree
				// share one entry and one read.
				string cacheKey = filename.ToLowerInvariant();
				// Readers flagged to always reload bypass the cache both ways: every call runs the
				// reader and the result is never stored.
				if (reader.AlwaysReload || !this.TryGetValue(cacheKey, out object asset))
				{
					// Readers that call back into Load on this thread re-enter this lock, which a
					// C# lock allows.
					asset = reader.Read(filename, zone);
					if (!reader.AlwaysReload)
						this.objects[(int)zone].Add(cacheKey, asset);
				}

				// The cast throws InvalidCastException if the object cached under this name was
				// read for a different type.
				return (T)asset;
			}
		}

		private class PreloadWork<T> : IAssetThreadItem
			where T : class
		{
			private readonly string filename;
			private readonly Loader loader;

			public PreloadWork(Loader loader, string filename)
			{
				this.loader = loader;
				this.filename = filename;
			}

			/// <summary>
			/// Uses the zone that is current when the work runs, not the one current when it was
			/// enqueued.
			/// </summary>
			public void Run()
			{
				this.loader.Load<T>(this.filename);
			}
		}

		private class ReaderWrapper
		{
			private readonly Type readerType;
			private readonly MethodInfo readerMethod;
			public readonly bool AlwaysReload;
			public readonly bool NoFile;

			public ReaderWrapper(Type type, DallaLio.Assets.ContentReaderFlags flags)
			{
				this.readerType = type;
				// GraphicsRead readers build on assets already loaded and open no file; GraphicsReady
				// results are made anew on every call, so each caller gets its own instance.
				if ((flags & (DallaLio.Assets.ContentReaderFlags.AlwaysReload | DallaLio.Assets.ContentReaderFlags.GraphicsReady)) != DallaLio.Assets.ContentReaderFlags.None)
					this.AlwaysReload = true;
				if ((flags & (DallaLio.Assets.ContentReaderFlags.NoFile | DallaLio.Assets.ContentReaderFlags.GraphicsRead)) != DallaLio.Assets.ContentReaderFlags.None)
					this.NoFile = true;
				this.readerMethod = type.GetMethod("Read");
			}

			public object Read(string filename, ContentZone zone)
			{
				// Makes a new reader instance per call, built through its first constructor with
				// no arguments.
				object readerInstance = this.readerType.GetConstructors()[0].Invoke(new object[0]);
				if (NoFile)
					return this.readerMethod.Invoke(readerInstance, new object[3] { filename, null, zone });
				// Paths are relative to the process working directory, under Content with the
				// .procyon extension appended.
				using (FileStream fileStream = new FileStream(System.IO.Path.Combine("Content", filename) + ".procyon", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
				{
					using (BinaryReader inputReader = new BinaryReader(fileStream))
					{
						// The header is eight characters, which are skipped, then an Int32
						// absolute offset of the compressed data. If those characters are
						// single-byte, an offset of 12 starts the data right after the header.
						inputReader.ReadChars(8);
						int dataOffset = inputReader.ReadInt32();
						fileStream.Seek(dataOffset, System.IO.SeekOrigin.Begin);
						// Everything from the offset onward is one gzip stream. All streams close
						// when Read returns, so readers must finish reading before they return.
						using (BufferedStream bufferedStream = new BufferedStream(fileStream, 65536))
						{
							using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(bufferedStream, System.IO.Compression.CompressionMode.Decompress))
							{
								using (BinaryReader reader = new BinaryReader(gzipStream))
								{
									try
									{
										return this.readerMethod.Invoke(readerInstance, new object[3] { filename, reader, zone });
									}
									catch (TargetInvocationException ex)
									{
										// Unwraps the reflection wrapper so callers see the
										// reader's own exception type; rethrowing this way resets
										// its stack trace.
										throw ex.InnerException;
									}
								}
							}
						}
					}
				}
			}
		}
	}
}
