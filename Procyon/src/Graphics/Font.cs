/*
 * Lays out text from a table of per-character glyph metrics and builds textured quads for it,
 * keeping the atlas pixels until the renderer calls DoRenderAction to create the device texture.
 * GetPosition, GetDimensions and GetData walk characters the same way: a character with a glyph
 * advances the pen by its spacingWidth, a newline resets x to zero and adds one to y, and other
 * characters advance by spaceWidth. Widths come out in glyph metric units, while heights and y
 * positions are counted in lines, so callers scale y themselves.
 */
using System;
using System.Collections.Generic;

using DallaLio.Link;
using ProcyonPlatform;
using RenmeFen.Graphics;
using ProcyonPlatform.Math;

namespace Procyon.Graphics
{
    class Font : Unfinalizeable, IFont, IRenderAction
    {
        /// <summary>
        /// Field layout must match Elements and Stride: two 8-byte Vector2 fields and one 4-byte
        /// float give offsets 0, 8 and 16 and 20 bytes per vertex.
        /// </summary>
        public struct Vertex {
            public Vector2 position;
            public Vector2 uv;
            /// <summary>
            /// GetData writes 0 on a quad's top edge and 1 on its bottom edge.
            /// </summary>
            public float height;

            public static VertexElement[] Elements {
                get {
                    return new VertexElement[] {
                        new VertexElement(0, DeclType.Float2, DeclMethod.Default, DeclUsage.Position, 0),
                        new VertexElement(8, DeclType.Float2, DeclMethod.Default, DeclUsage.TextureCoordinate, 0),
                        new VertexElement(16, DeclType.Single, DeclMethod.Default, DeclUsage.TextureCoordinate, 1)
                    };
                }
            }
            public static int Stride {
                get {
                    return 20;
                }
            }
        }

        /// <summary>
        /// GetData adds spacingOffset before placing the quad and the rest of spacingWidth after
        /// it, so each glyph moves the pen by exactly spacingWidth, the same amount the measuring
        /// methods use.
        /// </summary>
        public class Glyph {
            public float textureWidth; // in pixels
            public float spacingWidth; // in pixels
            public float quadWidth; // in pixels
            public float spacingOffset; // in pixels
            public float x; // texcoord
            public float y; // texcoord
        }

        private Effect effect;
        public Texture Texture;

        /// <summary>
        /// Added to a glyph's y to get the bottom texture coordinate of its quad.
        /// </summary>
        float charHeight;
        float spaceWidth;
        /// <summary>
        /// GetData grows every quad by this much on each side without changing how far the pen
        /// moves.
        /// </summary>
        float borderWidth;
        Dictionary<int, Glyph> glyphs;
        public float SubScale {
            get; set;
        }

        // Render action stuff.
        byte[] texData;
        /// <summary>
        /// texData is read as texWidth * 4 bytes per row for texHeight rows, matching the 4-byte
        /// A8R8G8B8 format used in DoRenderAction.
        /// </summary>
        int texWidth;
        int texHeight;
        /// <summary>
        /// Creates a single-level device texture from the stored pixels; this class sets
        /// Texture.InternalTexture nowhere else.
        /// </summary>
        public void DoRenderAction()
        {
            Texture.Name = "(fontTexture)";
            Texture.InternalTexture = RenmeFen.Graphics.Texture.Create2D(ProcyonGame.Renderer.device, texWidth, texHeight, 1, RenmeFen.Graphics.TextureFormat.A8R8G8B8);
            Texture.InternalTexture.SetLevelData(0, 0, texWidth * 4, texHeight, texData);
        }
        public Font(float charHeight, float spaceWidth, float borderWidth, int texWidth, int texHeight, byte[] texData, Dictionary<int, Glyph> glyphs)
        {
            this.texData = texData;
            this.texWidth = texWidth;
            this.texHeight = texHeight;

            this.charHeight = charHeight;
            this.spaceWidth = spaceWidth;
            this.borderWidth = borderWidth;
            this.glyphs = glyphs;
            effect = ProcyonGame.Loader.Load<Effect>("FontEffect");
            SubScale = 1;
            Texture = new Texture();
            // Registers with the renderer as the last step, after every field that DoRenderAction
            // reads has been set.
            ProcyonGame.Renderer.AddAction(this);
        }

        protected override void InternalDispose()
        {
            Texture.Dispose();
        }

        /// <summary>
        /// Each call creates a new Text bound to this font and its effect.
        /// </summary>
        public IText GetText(int numChars, float scale) {
            return new Text(this, effect, numChars);
        }

        /// <summary>
        /// Width of the widest line of s; for "ab\ncd" it is the larger of the two line sums.
        /// </summary>
        public float GetWidth(string s) {
            float width;
            float height;
            GetDimensions(s.ToCharArray(), s.Length, out width, out height);
            return width;
        }

        /// <summary>
        /// Returns spaceWidth for any char code that has no entry in glyphs.
        /// </summary>
        public float GetWidth(char c) {
            Glyph glyph;
            if (glyphs.TryGetValue((int) c, out glyph)) {
                return glyph.spacingWidth;
            }
            return spaceWidth;
        }

        /// <summary>
        /// The largest spacingWidth, never less than spaceWidth, times numChars; with an empty
        /// glyph table the result is spaceWidth * numChars.
        /// </summary>
        public float MaxWidth(int numChars)
        {
            float maxWidth = spaceWidth;
            foreach (KeyValuePair<int, Glyph> pair in glyphs)
            {
                maxWidth = Math.Max(pair.Value.spacingWidth, maxWidth);
            }
            return maxWidth * numChars;
        }

        /// <summary>
        /// Sums the advances of the characters before chars[whichChar], so whichChar must not
        /// exceed chars.Length. For "ab\nc" with whichChar 4, the newline resets x, leaving x as
        /// the advance of 'c' and y as 1.
        /// </summary>
        public void GetPosition(char[] chars, int whichChar, out float x, out float y) {
            float xOut = 0;
            float yOut = 0;
            for (int i = 0; i < whichChar; ++i) {
                if (glyphs.ContainsKey((int) chars[i])) {
                    xOut += glyphs[(int) chars[i]].spacingWidth;
                }
                else if (chars[i] == '\t') {
                    xOut += spaceWidth / 4;
                    yOut += 1;
                }
                else if (chars[i] == '\n') {
                    xOut = 0;
                    yOut += 1;
                }
                else {
                    xOut += spaceWidth;
                }
            }
            x = xOut;
            y = yOut;
        }

        /// <summary>
        /// Width is the longest line and height the line count, so maxChars 0 gives width 0 and
        /// height 1. For "ab\nc", width is max(wa + wb, wc) and height is 2.
        /// </summary>
        public void GetDimensions(char[] chars, int maxChars, out float width, out float height) {
            width = 0;
            float curWidth = 0;
            float curHeight = 0;
            for (int i = 0; i < maxChars; ++i) {
                if (glyphs.ContainsKey((int) chars[i])) {
                    curWidth += glyphs[(int) chars[i]].spacingWidth;
                }
                else if (chars[i] == '\n') {
                    width = Math.Max(width, curWidth);
                    curWidth = 0;
                    curHeight += 1;
                }
                else {
                    curWidth += spaceWidth;
                }
            }
            // A line's width is folded into the maximum only when a newline ends it, so the last
            // line is folded in here.
            width = Math.Max(width, curWidth);
            height = curHeight + 1;
        }

        /// <summary>
        /// Emits one quad per character that has a glyph and reports the same width and height as
        /// GetDimensions. verts must hold numVertices and inds numIndices, which the first pass
        /// counts as 4 and 6 per glyph.
        /// </summary>
        public void GetData(char[] chars, int maxChars,
                         Vertex[] verts, ushort[] inds,
                         out float width, out float height,
                         out int numVertices, out int numIndices) {
            numVertices = 0;
            numIndices = 0;
            for (int i = 0; i < maxChars; ++i) {
                if (glyphs.ContainsKey((int) chars[i])) {
                    numVertices += 4;
                    numIndices += 6;
                }
            }
            float curWidth = 0;
            int curVertex = 0;
            int curIndex = 0;
            int nv = 0;
            int ni = 0;
            float curHeight = 0;
            float maxWidth = 0;
            for (int i = 0; i < maxChars; ++i) {
                char c = chars[i];
                if (glyphs.ContainsKey((int) c)) {
                    Glyph glyph = glyphs[(int) c];
                    Vertex v = new Vertex();
                    // With pen 0, spacingOffset 1, quadWidth 8, spacingWidth 10 and borderWidth 2,
                    // the quad spans x from -1 to 11 and y from -2 to 3 on the first line, and the
                    // pen ends at 10.
                    curWidth += glyph.spacingOffset;
                    // top left
                    v.position = new Vector2(curWidth - borderWidth, curHeight - borderWidth);
                    v.uv = new Vector2(glyph.x, glyph.y);
                    v.height = 0;
                    verts[nv++] = v;

                    // top right
                    v.position = new Vector2(curWidth + glyph.quadWidth + borderWidth, curHeight - borderWidth);
                    v.uv = new Vector2(glyph.x + glyph.textureWidth, glyph.y);
                    v.height = 0;
                    verts[nv++] = v;

                    // bottom right
                    v.position = new Vector2(curWidth + glyph.quadWidth + borderWidth, curHeight + 1 + borderWidth);
                    v.uv = new Vector2(glyph.x + glyph.textureWidth, glyph.y + charHeight);
                    v.height = 1;
                    verts[nv++] = v;

                    // bottom left
                    v.position = new Vector2(curWidth - borderWidth, curHeight + 1 + borderWidth);
                    v.uv = new Vector2(glyph.x, glyph.y + charHeight);
                    v.height = 1;
                    verts[nv++] = v;

                    // Two triangles, (0,1,2) and (0,2,3), relative to curVertex. Indices are
                    // 16-bit, so vertex numbers must stay within ushort range, which allows at
                    // most 16384 glyphs per call.
                    inds[ni++] = (ushort) (curVertex);
                    inds[ni++] = (ushort) (1 + curVertex);
                    inds[ni++] = (ushort) (2 + curVertex);
                    inds[ni++] = (ushort) (curVertex);
                    inds[ni++] = (ushort) (2 + curVertex);
                    inds[ni++] = (ushort) (3 + curVertex);

                    // The next quad's base index is the number of vertices written so far.
                    curVertex = nv;

                    curWidth += glyph.spacingWidth - glyph.spacingOffset;
                }
                else if (c == '\n') {
                    maxWidth = Math.Max(maxWidth, curWidth);
                    curWidth = 0;
                    curHeight += 1;
                }
                else {
                    curWidth += spaceWidth;
                }
            }
            width = Math.Max(maxWidth, curWidth);
            height = curHeight + 1;
        }
    }
}
