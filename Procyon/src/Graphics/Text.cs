/*
 * Holds a fixed-capacity character buffer and the font geometry built from it, and draws that
 * geometry with a shadow, an optional outline and a main pass. Setting DisplayText copies a string
 * into the buffer. Setting DisplayNumber formats an integer with digit grouping into the buffer,
 * starting at DisplayNumberOffset. Both then recompute the size and rebuild vertices and indices
 * through the font. BufferSize must be large enough before text is set, since anything beyond it
 * is cut off.
 */
using System;
using System.Linq;
using System.Globalization;

using DallaLio.Game;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Math;

using ProcyonPlatform;
using M = ProcyonPlatform.Math;

using RenmeFen;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;

namespace Procyon.Graphics {
    class Text : IText {

        /// <summary>
        /// The current culture's group separator is read once, when the type initializes, so later
        /// culture changes are not picked up.
        /// </summary>
        static char NumberSeparator = NumberFormatInfo.CurrentInfo.NumberGroupSeparator[0];

        Font font;
        string displayText = "";

        Effect effect;
        int numVertices, numPrimitives;
        float width, height;

        Font.Vertex[] vertices;
        UInt16[] indices;

        int maxChars;
        int numChars;

        char[] text = new char[0];

        #region Constructors
        public Text(Font f, Effect effect, int numChars) {
            this.DisplayNumberOffset = 0; this.MinDigits = 1; this.MaxDigits = 10;

            this.font = f;
            this.effect = effect;

            this.BufferSize = numChars;
        }
        #endregion

        #region Private Methods
        private void UpdateTextData() {
            // With no characters, the previous vertex and primitive counts stay as they were, but
            // Draw skips drawing whenever numChars is 0.
            if (numChars == 0) return;

            int vertexCount, indexCount;

            font.GetData(text, numChars, vertices, indices, out width, out height, out vertexCount, out indexCount);

            this.numVertices = vertexCount;
            // indexCount counts indices, so dividing by 3 gives triangles.
            this.numPrimitives = indexCount / 3;
        }
        #endregion

        #region Properties
        public int TextLength {
            get { return numChars; }
        }

        public float Width {
            get { return width; }
        }

        public float Height {
            get { return height; }
        }

        public int BufferSize {
            get {
                return maxChars;
            }
            set {
                // The buffer only grows, and a smaller value is ignored. Growing allocates fresh
                // arrays without copying, so text must be set again afterwards. Each character
                // needs 4 vertices and 6 indices for its quad.
                if (value > maxChars) {
                    this.maxChars = value;

                    this.text = new char[this.maxChars];

                    this.vertices = new Font.Vertex[maxChars * 4];
                    this.indices = new UInt16[maxChars * 6];
                }
            }
        }

        public string DisplayText {
            get {
                return displayText;
            }
            set {
                this.displayText = value;
                // Strings longer than the buffer are truncated: with BufferSize 5, "Hello world"
                // shows "Hello", while displayText still keeps the full string.
                this.numChars = Math.Min(value.Length, text.Length);

                for (int i = 0; i < value.Length && i < text.Length; i++)
                    text[i] = value[i];

                this.font.GetDimensions(text, numChars, out width, out height);
                UpdateTextData();
            }
        }

        public int DisplayNumberOffset { get; set; }

        public void GetCharOffsets(int whichChar, out float x, out float y) {
            this.font.GetPosition(text, whichChar, out x, out y);
        }

        public long DisplayNumber {
            set {
                // Characters before DisplayNumberOffset are kept, so a prefix set through
                // DisplayText stays in front of the number. displayText itself is not updated.
                numChars = DisplayNumberOffset;

                long val = value;

                if (val < 0) val = 0;

                long temp = val;

                int digits = 0;
                int commas = 0;

                // Counts decimal digits. A value of 0 yields no digits and is then padded to
                // MinDigits, giving "0" with the default of 1.
                for (; temp != 0; temp /= 10)
                    digits++;

                // Above MaxDigits, only the lowest MaxDigits digits are written; below MinDigits,
                // leading zeros pad the number.
                if (digits > MaxDigits) digits = MaxDigits;
                if (digits < MinDigits) digits = MinDigits;

                commas = (digits - 1) / 3;

                temp = val;

                // Digits are written right to left, starting from the last slot. For example,
                // 1234567 at offset 0 has 7 digits and 2 separators, so copyChar starts at 8 and
                // the buffer reads "1,234,567" with numChars 9.
                int copyChar = digits + commas - 1 + DisplayNumberOffset;

                int len = 0;

                for (int i = 0; i < text.Length && i < digits; i++) {
                    // Slots at or past the end of the buffer are skipped, so only the leading part
                    // of a number that fits is shown.
                    if (copyChar < text.Length) text[copyChar] = (char)('0' + temp % 10);
                    temp /= 10;
                    numChars++;
                    len++;
                    copyChar--;

                    // A separator follows every third digit from the right, except after the last
                    // digit, so 6 digits give "123,456" with no leading separator.
                    if (len == 3 && i < digits - 1) {
                        len = 0;
                        if (copyChar < text.Length) text[copyChar] = NumberSeparator;
                        copyChar--;
                        numChars++;
                    }
                }

                numChars = Math.Min(numChars, text.Length);

                this.font.GetDimensions(this.text, numChars, out width, out height);
                UpdateTextData();
            }
        }
        #endregion

        #region Fields
        public int MaxDigits { get; set; }
        public int MinDigits { get; set; }
        #endregion

        public void Draw(Vector2 screenPos, Vector2 position, float layerAdjustedWidth, float layerAdjustedHeight,
            float sizeScale, float scaleModifier, Vector4 color, Vector2 shadowOffset, Vector4 shadowColor, float alpha,
            Matrix transform, bool outline, float outlineSize, Vector4 outlineColor, bool useLayerLayout) {
            // In layer layout this shifts Y by screenOffset × sizeScale to centre scaled text; for
            // example, scaleModifier 0.8 shifts it by 0.1 × sizeScale before dividing.
            float screenOffset = (1 - scaleModifier) / 2;

            if (numVertices == 0 || numPrimitives == 0 || numChars == 0 || effect == null) {
                return;
            }

            Vector2 renderPos = screenPos;

            Vector4 posScaleNormal;
            Vector4 posScaleShadow;

            // Layer layout divides screenPos and the sizes by the layer dimensions. Otherwise,
            // position is used as given and screenPos is ignored.
            if (useLayerLayout) {
                posScaleNormal = new Vector4(renderPos.X / layerAdjustedWidth, (renderPos.Y + screenOffset * sizeScale) / layerAdjustedHeight,
                    sizeScale * scaleModifier / layerAdjustedWidth, sizeScale * scaleModifier / layerAdjustedHeight);
                posScaleShadow = posScaleNormal;

                posScaleShadow.X += shadowOffset.X / layerAdjustedWidth;
                posScaleShadow.Y += shadowOffset.Y / layerAdjustedHeight;
            } else {
                posScaleNormal = new Vector4(position, sizeScale * scaleModifier, sizeScale * scaleModifier);
                posScaleShadow = posScaleNormal;

                posScaleShadow.X += shadowOffset.X;
                posScaleShadow.Y += shadowOffset.Y;
            }
            // The draw order is shadow, then outline, then main text, so each later pass lands on
            // top. Every draw needs CommitChanges after SetValue for the new parameters to take
            // effect.
            effect.Begin(0);

            effect.SetValue("samp", font.Texture.InternalTexture);
            effect.SetValue("PositionScale", posScaleShadow);
            effect.SetValue("Transform", transform);
            effect.SetValue("Color", shadowColor * alpha);

            effect.CommitChanges();

            ProcyonGame.Renderer.device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, 0, numVertices, numPrimitives, vertices, indices);

            // Outline draw

            if (outline) {
                Vector2 outlineOffset = new Vector2(outlineSize);

                if (useLayerLayout) {
                    outlineOffset.X /= layerAdjustedWidth;
                    outlineOffset.Y /= layerAdjustedHeight;
                }

                // Draws nine copies on a 3×3 grid of offsets, including the centre.
                foreach (Vector2 dir in outlineDirs) {
                    Vector4 posScaleOutline = posScaleNormal;
                    posScaleOutline.X += dir.X * outlineOffset.X;
                    posScaleOutline.Y += dir.Y * outlineOffset.Y;

                    effect.SetValue("PositionScale", posScaleOutline);
                    effect.SetValue("Transform", transform);
                    effect.SetValue("Color", outlineColor * alpha);

                    effect.CommitChanges();

                    ProcyonGame.Renderer.device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, 0, numVertices, numPrimitives, vertices, indices);
                }
            }

            // Primary draw

            effect.SetValue("PositionScale", posScaleNormal);
            effect.SetValue("Transform", transform);
            effect.SetValue("Color", color * alpha);

            effect.CommitChanges();
            ProcyonGame.Renderer.device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, 0, numVertices, numPrimitives, vertices, indices);

            effect.End();
        }

        static Vector2[] outlineDirs = new Vector2[] { new Vector2(-1, 0), new Vector2(-1, -1), new Vector2(-1, 1), new Vector2(0, 0), new Vector2(0, -1), new Vector2(0, 1), new Vector2(1, 0), new Vector2(1, -1), new Vector2(1, 1) };
    }
}
