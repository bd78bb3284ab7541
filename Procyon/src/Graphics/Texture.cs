/*
 * Wraps a RenmeFen texture and starts each new instance on a shared 1×1 default, so Width and
 * Height work until InternalTexture is replaced. InitializeDefaultTexture must run before any
 * instance is created, and DisposeDefaultTexture releases that shared default.
 */
using System;
using DallaLio.Link;
using DallaLio.Utility;
using ProcyonPlatform;

using M = ProcyonPlatform.Math.Matrix;
using V2 = ProcyonPlatform.Math.Vector2;
using V3 = ProcyonPlatform.Math.Vector3;
using V4 = ProcyonPlatform.Math.Vector4;

using RenmeFen;
using RenmeFen.Graphics;
using IntPtr = System.IntPtr; // HACK this is because the RenmeFen.IntPtr isn't correct, apparently, and I don't have time
// to figure out why it isn't

namespace Procyon.Graphics {
    class Texture : ITexture, IDisposable {
        private static RenmeFen.Graphics.Texture DefaultTexture;

        public RenmeFen.Graphics.Texture InternalTexture;

        public static void InitializeDefaultTexture(Renderer r) {
            DefaultTexture = RenmeFen.Graphics.Texture.Create2D(r.device, 1, 1, 1, TextureFormat.A8R8G8B8);
            DefaultTexture.SetLevelData(0, 0, 4, 1, new byte[4]);
        }

        public static void DisposeDefaultTexture() {
            DefaultTexture.Dispose();
        }

        public Texture() {
            InternalTexture = DefaultTexture;
            Name = "(unspecified)";
        }

        public int Width {
            get { return InternalTexture.Width; }
        }

        public int Height {
            get { return InternalTexture.Height; }
        }

        public String Name;

        public void Dispose() {
            // The shared default is skipped here because other instances may still point to it;
            // only DisposeDefaultTexture frees it.
            if (InternalTexture != null && InternalTexture != DefaultTexture) {
                InternalTexture.Dispose();
            }
        }
    }
}
