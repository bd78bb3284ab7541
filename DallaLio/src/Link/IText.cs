using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IText
    {
		/// <summary> Text length of the displayed text</summary>
		int TextLength { get; }
        
		/// <summary> Width of the text elements</summary>
		float Width { get; }
		
		/// <summary> Height of the text elements</summary>
		float Height { get; }
		
		/// <summary>
		/// BufferSize is the glyph capacity and limits how much of DisplayText can be shown.
		/// </summary>
		int BufferSize { get; set; }

		string DisplayText { get; set; }
		
		/// <summary>
		/// Reports where the given character sits within the laid-out text.
		/// </summary>
		void GetCharOffsets(int whichChar, out float x, out float y);
		int DisplayNumberOffset { get; set; }
		
		/// <summary> DisplayNumber takes a signed 64-bit integer</summary>
		long DisplayNumber { set; }
		
		/// <summary>
		/// Limits the digit count when DisplayNumber is shown; MinDigits is the padded width.
		/// </summary>
		int MaxDigits { get; set; }
		int MinDigits { get; set; }

        //methods
        void Draw(
			Vector2 screenPos,
			Vector2 position, 
			float layerAdjustedWidth, float layerAdjustedHeight,
            float sizeScale, float scaleModifier, Vector4 color, 
			Vector2 shadowOffset,
			Vector4 shadowColor,
			float alpha, 
			Matrix transform,
			bool outline,
			float outlineSize, 
			Vector4 outlineColor,
			bool useLayerLayout);
    }
}
