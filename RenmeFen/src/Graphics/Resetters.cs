/*
 * Turns the PreReset and PostReset methods of a texture, a vertex or index buffer or a shader into
 * one Resettable type, so the reset code can hold all of them alike. Each subclass only binds the
 * two methods of its resource kind, and the base class passes calls on unchanged.
 */
using System;

namespace RenmeFen.Graphics
{
	/// <summary>
	/// Passes a device reset on to the object that registered it (a texture or render target, a
	/// buffer or a shader).
	/// </summary>
	internal class Resetter : Resettable
	{
		Action<bool> preReset;
		Action postReset;

		protected Resetter(Action<bool> preReset, Action postReset)
		{
			this.preReset = preReset;
			this.postReset = postReset;
		}

		public override void PreReset(bool fullRebuild)
		{
			preReset(fullRebuild);
		}

		public override void PostReset()
		{
			postReset();
		}
	}

	internal class TextureResetter : Resetter
	{
		/// <summary>
		/// Texture.PreReset is virtual, so the delegate runs the override of the texture's actual
		/// class.
		/// </summary>
		public TextureResetter(Texture texture)
			: base(texture.PreReset, texture.PostReset)
		{
		}
	}

	internal class VertexBufferResetter : Resetter
	{
		public VertexBufferResetter(VertexBuffer buffer)
			: base(buffer.PreReset, buffer.PostReset)
		{
		}
	}

	internal class IndexBufferResetter : Resetter
	{
		public IndexBufferResetter(IndexBuffer buffer)
			: base(buffer.PreReset, buffer.PostReset)
		{
		}
	}

	internal class VertexShaderResetter : Resetter
	{
		public VertexShaderResetter(VertexShader shader)
			: base(shader.PreReset, shader.PostReset)
		{
		}
	}

	internal class PixelShaderResetter : Resetter
	{
		public PixelShaderResetter(PixelShader shader)
			: base(shader.PreReset, shader.PostReset)
		{
		}
	}
}
