/*
 * Renderable holds a model, a transform and three shader vectors. Setting Visible adds it to the
 * renderer's visible list or removes it. Apply writes six Vector4 constants starting at offset.
 * BeamRenderable also converts six curve control points into polynomial coefficients and binds its
 * textures and beam parameters directly on the renderer's current effect.
 */
using DallaLio;
using DallaLio.Link;
using DallaLio.Utility;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;

namespace Procyon.Graphics
{
	internal class Renderable : ListItem<Renderable>, IRenderable
	{
		private bool visible;

		public Renderable()
		{
			Transform = Matrix.Identity;
			Vector0 = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
			Vector1 = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
			Vector2 = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
		}

		public Model Model;

		public bool Visible
		{
			get
			{
				return visible;
			}
			set
			{
				// Only a real change touches the renderer, so setting true twice does not add the
				// item twice.
				if (value != visible)
				{
					visible = value;
					if (visible)
					{
						ProcyonGame.Renderer.AddVisibleItem(this);
					}
					else
					{
						ProcyonGame.Renderer.RemoveVisibleItem(this);
					}
				}
			}
		}

		/// <summary>
		/// Visibility is not copied, so the copy is not registered with the renderer until its
		/// Visible is set.
		/// </summary>
		public IRenderable Copy()
		{
			return new Renderable()
			{
				Model = this.Model,
				Transform = this.Transform,
				Vector0 = this.Vector0,
				Vector1 = this.Vector1,
				Vector2 = this.Vector2
			};
		}

		/// <summary>
		/// Writes the first three columns of Transform as rows, with translation M41–M43 in their
		/// W, then Vector0 to Vector2. This fills six slots from offset, and the base version
		/// always returns true.
		/// </summary>
		public virtual bool Apply(Vector4[] vectors, int offset)
		{
			Matrix mat = Transform;
			vectors[offset] = new Vector4(mat.M11, mat.M21, mat.M31, mat.M41);
			vectors[offset + 1] = new Vector4(mat.M12, mat.M22, mat.M32, mat.M42);
			vectors[offset + 2] = new Vector4(mat.M13, mat.M23, mat.M33, mat.M43);
			vectors[offset + 3] = Vector0;
			vectors[offset + 4] = Vector1;
			vectors[offset + 5] = Vector2;
			return true;
		}

		public Matrix Transform
		{
			get;
			set;
		}

		public Vector4 Vector0
		{
			get;
			set;
		}

		public Vector4 Vector1
		{
			get;
			set;
		}

		public Vector4 Vector2
		{
			get;
			set;
		}
	}

	internal class BeamRenderable : Renderable, IBeamRenderable
	{
		private Vector3 p0;
		private Vector3 p1;
		private Vector3 p2;
		private Vector3 p3;
		private Vector3 p4;
		private Vector3 p5;
		private float thickness;
		private float frontWidth;
		private float nearestT;
		private float textureLerp;
		private Texture texture;
		private Texture texture2;
		private Vector4 glowColor;

		/// <summary>
		/// Sets the textures and beam parameters on the current effect after filling the base
		/// constants. A missing texture is bound as null, and this override returns false.
		/// </summary>
		public override bool Apply(Vector4[] dat, int offset)
		{
			Effect ef = ProcyonGame.Renderer.CurrentEffect;

			base.Apply(dat, offset);

			if (texture != null)
			{
				ef.SetValue("texture0", texture.InternalTexture);
			}
			else
			{
				ef.SetValue("texture0", null as RenmeFen.Graphics.Texture);
			}

			if (texture2 != null)
			{
				ef.SetValue("texture1", texture2.InternalTexture);
			}
			else
			{
				ef.SetValue("texture1", null as RenmeFen.Graphics.Texture);
			}

			ef.SetValue("beamP0", p0);
			ef.SetValue("beamP1", p1);
			ef.SetValue("beamP2", p2);
			ef.SetValue("beamP3", p3);
			ef.SetValue("beamP4", p4);
			ef.SetValue("beamP5", p5);
			ef.SetValue("beamParams", new Vector4(thickness, frontWidth, 0.0f, nearestT));
			ef.SetValue("beamTextureLerp", textureLerp);
			ef.SetValue("beamGlowColor", glowColor);

			return false;
		}

		public void SetData(Vector3[] p, float thickness, float frontWidth, float nearestT, ITexture texture, ITexture texture2, float textureLerp, Vector4 glowColor)
		{
			// Rewrites the quintic Bernstein control points p[0..5] as power-basis coefficients:
			// p0 multiplies t^5 and so on down to the constant p5. If all six points equal q, then
			// p0 to p4 come out as zero and p5 = q. The array needs at least six entries.
			p0 = p[5] - 5.0f * p[4] + 10.0f * p[3] - 10.0f * p[2] + 5.0f * p[1] - p[0];
			p1 = 5.0f * p[4] - 20.0f * p[3] + 30.0f * p[2] - 20.0f * p[1] + 5.0f * p[0];
			p2 = 10.0f * p[3] - 30.0f * p[2] + 30.0f * p[1] - 10.0f * p[0];
			p3 = 10.0f * p[2] - 20.0f * p[1] + 10.0f * p[0];
			p4 = 5.0f * p[1] - 5.0f * p[0];
			p5 = p[0];

			this.thickness = thickness;
			this.frontWidth = frontWidth;
			this.nearestT = nearestT;
			// A texture that is not a Texture becomes null here and is then bound as null in
			// Apply.
			this.texture = texture as Texture;
			this.texture2 = texture2 as Texture;
			this.textureLerp = textureLerp;
			this.glowColor = glowColor;
		}
	}
}
