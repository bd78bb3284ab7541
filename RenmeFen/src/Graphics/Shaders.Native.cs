using System;

namespace RenmeFen.Graphics
{
	public partial class VertexShader
	{
		/// <summary>
		/// Shaders are not pool resources; only a full rebuild (a new device) drops them.
		/// </summary>
		internal unsafe void PreReset(bool fullRebuild)
		{
			if (fullRebuild && shader != null)
			{
				d3d.AddReleaser(new Releaser((IUnknown *) shader));
				shader = null;
			}
		}

		/// <summary>
		/// Creates the shader from the kept bytecode if it does not exist yet.
		/// </summary>
		internal unsafe void PostReset()
		{
			if (shader == null)
			{
				IDirect3DVertexShader9 * created = null;
				fixed (byte * code = data)
				{
					if (d3d.Device->CreateVertexShader((uint *) code, &created) < 0)
						throw new InvalidOperationException("Could not create vertex shader");
				}
				shader = created;
			}
		}
	}

	public partial class PixelShader
	{
		internal unsafe void PreReset(bool fullRebuild)
		{
			if (fullRebuild && shader != null)
			{
				d3d.AddReleaser(new Releaser((IUnknown *) shader));
				shader = null;
			}
		}

		internal unsafe void PostReset()
		{
			if (shader == null)
			{
				IDirect3DPixelShader9 * created = null;
				fixed (byte * code = data)
				{
					if (d3d.Device->CreatePixelShader((uint *) code, &created) < 0)
						throw new InvalidOperationException("Could not create pixel shader");
				}
				shader = created;
			}
		}
	}
}
