/*
 * Pools 2000 particles in 20 banks of 100, where each bank is a Vector4 array with two slots per
 * particle that the Particle objects write into directly. A single buffer of 100 quads is built
 * once, and Draw uploads each bank in turn as the effect's particles array and draws those same
 * quads for it. GetParticle and ReturnParticle move particles out of and back into a free list,
 * while every slot, dead or not, stays in its bank.
 */
namespace Procyon.Graphics
{
	using System;
	using System.Collections.Generic;
	using DallaLio.Link;
	using DallaLio.Utility;
	using ProcyonPlatform;
	using ProcyonPlatform.Math;
	using RenmeFen.Graphics;

	public class ParticleSystem : ProcyonPlatform.Unfinalizeable, IParticleSystem
	{
		private const int particlesPerBank = 100;

		#region Static Fields
		/// <summary>
		/// Sprite table indexed by SpriteIndex, with 23 entries (0 to 22). Every entry has a
		/// nonzero Z, which is what makes a particle count as alive once its sprite is set.
		/// </summary>
		static Vector4[]	textureIndices = new Vector4[]
		{
			new Vector4(0.000f, 0.78f, 0.120f, 2.025f),
			new Vector4(0.000f, 0.39f, 0.120f, 3.2f),
			new Vector4(0.000f, 0.26f, 0.120f, 3.2f),
			new Vector4(0.000f, 0.13f, 0.120f, 3.2f),
			new Vector4(0.130f, 0.00f, 0.120f, 0.75f),
			new Vector4(0.390f, 0.00f, 0.120f, 0.75f),
			new Vector4(0.130f, 0.13f, 0.120f, 2.75f),
			new Vector4(0.260f, 0.00f, 0.120f, 0.5f),
			new Vector4(0.520f, 0.00f, 0.120f, 1f),
			new Vector4(0.780f, 0.00f, 0.120f, 1f),
			new Vector4(0.000f, 0.00f, 0.120f, 1f),
			new Vector4(0.000f, 0.52f, 0.120f, 1f),
			new Vector4(0.260f, 0.13f, 0.120f, 1f),
			new Vector4(0.000f, 0.65f, 0.120f, 1f),
			new Vector4(0.650f, 0.00f, 0.120f, 1f),
			new Vector4(0.390f, 0.125f, 0.120f, 1.15f),
			new Vector4(0.390f, 0.250f, 0.120f, 0.75f),
			new Vector4(0.390f, 0.250f, 0.120f, 1.15f),
			new Vector4(0.125f, 0.78f, 0.120f, 2.025f),
			new Vector4(0.625f, 0.39f, 0.120f, 3.2f),
			new Vector4(0.625f, 0.26f, 0.120f, 3.2f),
			new Vector4(0.625f, 0.13f, 0.120f, 3.2f),
			new Vector4(0.000f, 0.39f, 0.120f, 0.5f),
		};
		#endregion
		
		#region Structures
		/// <summary>
		/// Vertex of the shared quad buffer: a corner coordinate in 0..1 plus the particle's index
		/// within a bank, stored in X of a float2 whose Y stays 0, for 16 bytes in all.
		/// </summary>
		struct ParticleVertex
		{
			public Vector2	coord;
			Vector2 		_particleIndex;
			
			public float	particleIndex
			{
				get
				{
					return _particleIndex.X;
				}
				set
				{
					_particleIndex.X = value;
				}
			}
			
			public ParticleVertex(Vector2 coord, UInt16 particleIndex)
			{
				this.coord = coord;
				_particleIndex = new Vector2(particleIndex, 0f);
			}

			public static VertexElement[] Elements
			{
				get
				{
					return new VertexElement[]
					{
						new VertexElement(0, DeclType.Float2, DeclMethod.Default, DeclUsage.Position, 0),
						new VertexElement(8, DeclType.Float2, DeclMethod.Default, DeclUsage.TextureCoordinate, 0),
					};
				}
			}

			public static int Stride
			{
				get
				{
					return 16;
				}
			}
		}
		#endregion
		
		#region Member Variables
		private VertexBuffer		vb;
		private IndexBuffer			ib;
		private Effect				effect;

		private Vector4[][]			particleData;
		private Particle[]			particles;
		
		private Texture				texture;

		private OrderlessList<Particle>	unassignedParticles;

		private bool				ready = false;
		#endregion
		
		#region Member Functions
		protected override void InternalDispose ()
		{
			vb.Dispose();
			ib.Dispose();
			effect.Dispose();
		}

		private void Validate()
		{
			vb = new VertexBuffer(ProcyonGame.Renderer.device, typeof(ParticleVertex), false, 4 * particlesPerBank * ParticleVertex.Stride);
			ParticleVertex[]	vertexData = new ParticleVertex[4 * particlesPerBank];
			
			int		i;
			// Four corners per particle, each tagged with that particle's bank index 0..99.
			for (i = 0; i < particlesPerBank; i++)
			{
				vertexData[i * 4 + 0] = new ParticleVertex(new Vector2(0f, 0f), (UInt16)i);
				vertexData[i * 4 + 1] = new ParticleVertex(new Vector2(1.0f, 0f), (UInt16)i);
				vertexData[i * 4 + 2] = new ParticleVertex(new Vector2(1f, 1.0f), (UInt16)i);
				vertexData[i * 4 + 3] = new ParticleVertex(new Vector2(0f, 1.0f), (UInt16)i);
			}
			vb.SetData<ParticleVertex>(vertexData);
			
			ib = new IndexBuffer(ProcyonGame.Renderer.device, false, particlesPerBank * 6, false);
			UInt16[] 	indexData = new UInt16[particlesPerBank * 6];
			for (int j = 0; j < particlesPerBank; j++)
			{
				// Two triangles per quad, (1,0,2) and (2,0,3), e.g. particle 1 uses vertices 4 to
				// 7.
				indexData[j * 6 + 0] = (UInt16)(1 + j * 4);
				indexData[j * 6 + 1] = (UInt16)(0 + j * 4);
				indexData[j * 6 + 2] = (UInt16)(2 + j * 4);
				indexData[j * 6 + 3] = (UInt16)(2 + j * 4);
				indexData[j * 6 + 4] = (UInt16)(0 + j * 4);
				indexData[j * 6 + 5] = (UInt16)(3 + j * 4);
			}
			ib.SetData<UInt16>(indexData);
		}
		#endregion
		
		#region Interface
		public float						ZLayer { get; set; }
		#endregion
		
		#region Public
		public ParticleSystem()
		{
			int		batches = 20;
			particleData = new Vector4[batches][];
			particles = new Particle[particlesPerBank * batches];
			
			for (int i = 0; i < particleData.Length; i++)
				particleData[i] = new Vector4[2 * particlesPerBank];
			
			unassignedParticles = new OrderlessList<Particle>(particles.Length);
			
			// The arrays and the free list must exist before Reset fills them, and ready is set
			// last so Draw and Update do nothing before the buffers are built.
			Reset();
			texture = ProcyonGame.Loader.Load<Texture>("Textures/Particle");
			effect = ProcyonGame.Loader.Load<Effect>("Particles");
			Validate();
			ready = true;
		}
		
		public void Reset()
		{
			// Clear out all particle data
			for (int b = 0; b < particleData.Length; b++)
			{
				for (int i = 0; i < particleData[b].Length; i++)
				{
					particleData[b][i] = new Vector4(0, 0, 0, 0);
				}
			}
			
			// Fresh Particle objects replace the previous ones, and the free list is refilled so
			// all 2000 are available again.
			for (int i = 0; i < particles.Length; i++)
			{
				// Particle i sits at index i % 100 in bank i / 100, e.g. particle 257 uses slots
				// 114 and 115 of bank 2.
				particles[i] = new Particle(i % particlesPerBank, particleData[i / particlesPerBank], textureIndices);
				particles[i].Dead = true;
			}
			
			unassignedParticles.Clear();
			for (int i = 0; i < particles.Length; i++)
				unassignedParticles.Add(particles[i]);
		}
		
		public void Update()
		{
			if (!ready)
				return;
		}
		#endregion
		
		#region IParticleSystem implementation
		public IParticle GetParticle()
		{
			// Takes the first free entry and resets scale, rotation and alpha; the particle stays
			// dead until the caller sets SpriteIndex.
			Particle	particle = unassignedParticles[0];
			unassignedParticles.Remove(0);

			particle.Scale = 1f;
			particle.Rotation = 0f;
			particle.Alpha = 1f;
			return particle;
		}
		
		public void ReturnParticle(IParticle p)
		{
			// The cast throws InvalidCastException for any other IParticle implementation; marking
			// the particle dead zeroes its sprite slot's Z and W before it rejoins the free list.
			Particle	particle = (Particle)p;
			particle.Dead = true;
			unassignedParticles.Add(particle);
		}

		public void Draw()
		{
			if (!ready)
				return;

			Camera			camera = ProcyonGame.Renderer.Camera;
			Vector3			cameraRt = camera.Right;
			Vector3			cameraUp = camera.Up;
			
			ProcyonGame.Renderer.device.SetVertexBuffer(vb);
			ProcyonGame.Renderer.device.SetIndices(ib);
			
			effect.Begin(0);
			effect.SetValue("ViewProjection", ProcyonGame.Renderer.ViewProj);
			effect.SetValue("cameraUp", cameraUp);
			effect.SetValue("cameraRt", cameraRt);
			effect.SetValue("zLayer", ZLayer);
			effect.SetValue("texSamp", texture.InternalTexture);
			
			// Each bank is uploaded and then drawn as 400 vertices and 200 triangles, one draw per
			// bank and 20 in all.
			for (int i = 0; i < particleData.Length; i++)
			{
				effect.SetValue("particles", particleData[i]);
				effect.CommitChanges();
				ProcyonGame.Renderer.device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 4 * particlesPerBank, 0, 2 * particlesPerBank);
			}
			
			effect.End();
		}
		#endregion
	}
}
