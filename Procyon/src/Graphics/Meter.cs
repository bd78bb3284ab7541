/*
 * Draws a meter shape from a fixed vertex and index list with the MeterEffect shader. The
 * constructor keeps the arrays and registers the meter as a render action, and the GPU buffers
 * exist only after the renderer runs DoRenderAction, so Draw relies on that having happened. Draw
 * turns a position and scale into a PositionScale vector normalized by the layer size and passes
 * the meter values to the shader as MeterData.
 */
namespace Procyon.Graphics
{
	using System;
	using DallaLio.Link;
	using RenmeFen.Graphics;
	using ProcyonPlatform.Math;

	internal class Meter : IMeter, IRenderAction
	{
		private const float ScaleModifier = 0.71f;
		private const float YModifier = 0.5f;
		
		private MeterVertex[]	loadVertices;
		private ushort[]		loadIndices;
		private VertexBuffer	vb;
		private IndexBuffer	ib;
		private Effect			effect;
		private int				numVertices;
		private int				numPrimitives;
		private float			length;

		public float Length
		{
			get
			{
				return length * ScaleModifier;
			}
		}
		
		public string Name
		{
			get;
			set;
		}

		public void DoRenderAction()
		{
			vb = new VertexBuffer(ProcyonGame.Renderer.device, typeof(MeterVertex), false, MeterVertex.Stride * loadVertices.Length);
			vb.SuppressWarning();
			vb.SetData<MeterVertex>(loadVertices);

			ib = new IndexBuffer(ProcyonGame.Renderer.device, false, loadIndices.Length, false);
			ib.SuppressWarning();
			ib.SetData<UInt16>(loadIndices);
		}
		
		public Meter(MeterVertex[] vertices, UInt16[] indices, float length, string name)
		{
			Name = name;
			
			this.length = length;
			
			loadVertices = vertices;
			loadIndices = indices;
			
			numVertices = vertices.Length;
			// Triangle list, so e.g. 90 indices make 30 primitives.
			numPrimitives = indices.Length / 3;

			effect = ProcyonGame.Loader.Load<Effect>("MeterEffect");

			ProcyonGame.Renderer.AddAction(this);
		}

		public void Draw(Vector2 pos, float layerWidth, float layerHeight, float scale, bool inverted, bool invertedY, float value1, float value2, float glowBrightness, float alpha)
		{
			Vector4	posScale;
			
			// Mirrors horizontally: X starts at the meter's far end and the X scale is negated,
			// e.g. pos.X 100, length 200 (Length 142) and scale 1 put X at 242 over layerWidth.
			if (inverted)
			{
				posScale = new Vector4(	(pos.X + Length * scale) / layerWidth, (pos.Y + YModifier) / layerHeight,
										-scale * ScaleModifier / layerWidth, scale * ScaleModifier / layerHeight);
			}
			else
			{
				posScale = new Vector4(	pos.X / layerWidth, (pos.Y + YModifier) / layerHeight,
										scale * ScaleModifier / layerWidth, scale * ScaleModifier / layerHeight);
			}
			
			// Flips vertically the same way, moving the origin down by scale and negating the Y
			// scale.
			if (invertedY)
			{
				posScale.Y = (pos.Y + YModifier + scale) / layerHeight;
				posScale.W = posScale.W * -1f;
			}

			ProcyonGame.Renderer.device.SetVertexBuffer(vb);
			ProcyonGame.Renderer.device.SetIndices(ib);

			Vector4 	meterData = new Vector4(value1, value2, glowBrightness, alpha);
			
			effect.Begin(0);
			effect.SetValue("PositionScale", posScale);
			effect.SetValue("MeterData", meterData);
			effect.CommitChanges();
			ProcyonGame.Renderer.device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, numVertices, 0, numPrimitives);
			effect.End();
		}
	}
}
