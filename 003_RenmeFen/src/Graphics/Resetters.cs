namespace RenmeFen.Graphics
{
	/// <summary>
	/// Passes a device reset on to a texture (or render target).
	/// </summary>
	internal class TextureResetter : Resettable
	{
		Texture texture;

		public TextureResetter(Texture texture)
		{
			this.texture = texture;
		}

		public override void PreReset(bool fullRebuild)
		{
			texture.PreReset(fullRebuild);
		}

		public override void PostReset()
		{
			texture.PostReset();
		}
	}

	internal class VertexBufferResetter : Resettable
	{
		VertexBuffer buffer;

		public VertexBufferResetter(VertexBuffer buffer)
		{
			this.buffer = buffer;
		}

		public override void PreReset(bool fullRebuild)
		{
			buffer.PreReset(fullRebuild);
		}

		public override void PostReset()
		{
			buffer.PostReset();
		}
	}

	internal class IndexBufferResetter : Resettable
	{
		IndexBuffer buffer;

		public IndexBufferResetter(IndexBuffer buffer)
		{
			this.buffer = buffer;
		}

		public override void PreReset(bool fullRebuild)
		{
			buffer.PreReset(fullRebuild);
		}

		public override void PostReset()
		{
			buffer.PostReset();
		}
	}

	internal class VertexShaderResetter : Resettable
	{
		VertexShader shader;

		public VertexShaderResetter(VertexShader shader)
		{
			this.shader = shader;
		}

		public override void PreReset(bool fullRebuild)
		{
			shader.PreReset(fullRebuild);
		}

		public override void PostReset()
		{
			shader.PostReset();
		}
	}

	internal class PixelShaderResetter : Resettable
	{
		PixelShader shader;

		public PixelShaderResetter(PixelShader shader)
		{
			this.shader = shader;
		}

		public override void PreReset(bool fullRebuild)
		{
			shader.PreReset(fullRebuild);
		}

		public override void PostReset()
		{
			shader.PostReset();
		}
	}
}
