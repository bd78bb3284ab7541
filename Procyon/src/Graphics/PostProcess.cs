/*
 * Runs full-screen post-processing with multi-pass shader effects. Each pass renders into an
 * intermediate target, and the final pass renders into an output texture or the screen. The
 * constructor gathers every sampler name used by any pass of the loaded effects and gives each one
 * a render target. For every pass it also records which samplers to bind and which target to draw
 * into. Draw replays one effect's recorded passes, feeding them the flare values, a per-target
 * pixel offset and textures looked up by sampler name.
 */
using System;
using System.Collections.Generic;
using RenmeFen.Graphics;
using ProcyonPlatform.Math;

namespace Procyon.Graphics {
    internal class PostProcess : IDisposable {
        private enum PostParameterType {
            Texture = 0,
            Screen = 1,
            Bloom = 2
        }
        /// <summary>
        /// Pairs a sampler name with the render target that backs it; the array index of this
        /// object is what passes refer to as their output target.
        /// </summary>
        private class PostParameter {
			public string name;
            public RenderTarget renderTarget;
        }
        /// <summary>
        /// One step of an effect: the effect pass index to begin, the sampler names it actually
        /// binds, and an index into parameters for its output, or -1 for the final output.
        /// </summary>
        private class PostPass {
            public int pass;
            public List<string> samplers = new List<string>();
            public int renderTarget;
        }

        /// <summary>
        /// The order of adding fixes the index that Draw takes as which: 0 BloomHigh, 1
        /// BloomMedium, 2 BloomLow, 3 SimpleBlur.
        /// </summary>
        private List<Effect> effects = new List<Effect>();

        private PostParameter[] parameters;
        /// <summary>
        /// Maps sampler names to the textures that Draw binds; created targets are added once here,
        /// and the three screen/bloom entries are refreshed on every Draw.
        /// </summary>
        private Dictionary<String, RenderTarget> targets = new Dictionary<String, RenderTarget>();
        // Passes for each effect, eg. High Quality Bloom
        private PostPass[][] passes;

        public Vector2 FlareCenter { get; set; }
        public Vector2 FlareSize { get; set; }
        public Vector3 FlareColor { get; set; }
        public Vector3 OuterColor { get; set; }
        private Vector2 pixelOffsetVector;
        private PostParameter screenParameter, screenSmallParameter, bloomSmallParameter;
        private int mainBufferWidth, mainBufferHeight;

        public PostProcess(RenderTarget screen, RenderTarget screenSmall, RenderTarget bloomSmall, int width, int height, bool allowHdr) {
            effects.Add(ProcyonGame.Loader.Load<Effect>("PostProcess/BloomHigh"));
            effects.Add(ProcyonGame.Loader.Load<Effect>("PostProcess/BloomMedium"));
            effects.Add(ProcyonGame.Loader.Load<Effect>("PostProcess/BloomLow"));
            effects.Add(ProcyonGame.Loader.Load<Effect>("PostProcess/SimpleBlur"));

            // Samplers marked HDR get a half-float target only when HDR is allowed; otherwise they
            // fall back to the ordinary color format.
            TextureFormat format = allowHdr ? TextureFormat.Rgba16F : TextureFormat.Color;

            mainBufferWidth = width;
            mainBufferHeight = height;

			FlareCenter = Vector2.Zero;
			FlareSize = new Vector2(1, 1);
            FlareColor = new Vector3(0x00, 0x00, 0x00);
			OuterColor = Vector3.Zero;

            // Only a starting value; Draw overwrites it for every pass from the size of that
            // pass's target.
            pixelOffsetVector = new Vector2(1f / width, 1f / height);
            var samplerToIndex = new Dictionary<string, int>();
            var effectParams = new Dictionary<string, Tuple<float, bool>>(); // Scale and HDR
            foreach (var effect in effects) {
                foreach (var pass in effect.Passes) {
                    foreach (var kv in pass.samplersByName) {
                        var name = kv.Key;
                        var sampler = kv.Value;

                        // Keyed by name, so a sampler shared by several passes or effects gets a
                        // single entry, and the scale and HDR flag last seen for it win.
                        effectParams[name] = new Tuple<float, bool>(sampler.Scale, sampler.Hdr);
                    }
                }
            }
            parameters = new PostParameter[effectParams.Count];
            
            int i = 0;
            foreach (var kv in effectParams) {
                var name = kv.Key;
                var scale = kv.Value.Item1;
                bool hdr = kv.Value.Item2;
                // samplerToIndex records each name's slot in parameters, so the pass setup below
                // can turn a Target name into an index.
                samplerToIndex.Add(name, i);
                parameters[i] = new PostParameter();
                parameters[i].name = name;
                switch (name) {
                    case "screenSampler":
                        parameters[i].renderTarget = screen;
                        screenParameter = parameters[i];
                        break;
                    case "screenSmallSampler":
                        parameters[i].renderTarget = screenSmall;
                        screenSmallParameter = parameters[i];
                        break;
                    case "bloomSmallSampler":
                        parameters[i].renderTarget = bloomSmall;
                        bloomSmallParameter = parameters[i];
                        break;
                }
                if (parameters[i].renderTarget == null) {
                    // Sizes are truncated, e.g. width 1280 at scale 0.25 gives 320, and 1001 at
                    // 0.3 gives 300.
                    int w = (int)(width * scale);
                    int h = (int)(height * scale);
                    // A full-scale, non-HDR sampler that is not one of the three supplied ones
                    // gets no target and no entry in targets.
                    if (scale != 1f || hdr) {
                        parameters[i].renderTarget = new RenderTarget(ProcyonGame.Renderer.device, w, h, 1, hdr ? format : TextureFormat.Color, false);
                        targets[name] = parameters[i].renderTarget;
                    }
                }
                ++i;
            }

            // Initialize passes
            passes = new PostPass[effects.Count][];
            {
                for (int whichEffect = 0; whichEffect < effects.Count; ++whichEffect) {
                    int p = 0;
                    var effect = effects[whichEffect];
                    passes[whichEffect] = new PostPass[effect.Passes.Length];
                    for (int passIndex = 0; passIndex < effect.Passes.Length; ++passIndex) {
                        // p always equals passIndex, because every pass gets an entry.
                        passes[whichEffect][p] = new PostPass();
                        passes[whichEffect][p].pass = passIndex;
                        passes[whichEffect][p].renderTarget = -1; // Final output to primary render target
                        foreach (var kv in effect.Passes[passIndex].samplersByName) {
                            // Only samplers with a non-negative register are recorded, so Draw
                            // binds and unbinds just those.
                            if (kv.Value.Register >= 0) {
                                passes[whichEffect][p].samplers.Add(kv.Key);
                            }
                        }
                        if (!String.IsNullOrWhiteSpace(effect.Passes[passIndex].Target)) {
                            // The Target name must be one of the collected sampler names, because
                            // the dictionary lookup throws on an unknown key.
                            passes[whichEffect][p].renderTarget = samplerToIndex[effect.Passes[passIndex].Target];
                        }
                        ++p;
                    }
                }
            }
		}

        /// <summary>
        /// Performs postprocessing.
        /// </summary>
        public void Draw(int which, RenderTarget inputScreenTexture, RenderTarget outputScreenTexture) {
            var effect = effects[which];
            var flareCenter = FlareCenter;
            var flareSize = FlareSize;
            
            // Rotates counter-clockwise as (x, y) to (y, -x), e.g. a center of (0.2, 0.5) becomes
            // (0.5, -0.2).
            if (ProcyonGame.Renderer.Camera.IsPortrait) {
                // 90 degrees counter-clockwise
                flareCenter = new Vector2(flareCenter.Y, -flareCenter.X);
                flareSize = new Vector2(flareSize.Y, -flareSize.X);
            }
            // A null input falls back to the screen target that the constructor was given. These
            // three lines require that each of the three named samplers appeared in some loaded
            // effect, because their parameter fields are otherwise null.
            targets[screenParameter.name] = inputScreenTexture ?? screenParameter.renderTarget;
            targets[screenSmallParameter.name] = screenSmallParameter.renderTarget;
            targets[bloomSmallParameter.name] = bloomSmallParameter.renderTarget;

            for (int p = 0; p < passes[which].Length; ++p) {
                var pass = passes[which][p];
                
                effect.Begin(pass.pass);

                effect.SetValue("FlareCenter", flareCenter);
                effect.SetValue("FlareSize", flareSize);
                effect.SetValue("FlareColor", FlareColor);
                effect.SetValue("OuterColor", OuterColor);

                if(pass.renderTarget >= 0) {
                    // The pixel offset is one texel of the current output, e.g. a 320x180 target
                    // gives (1/320, 1/180).
                    pixelOffsetVector.X = 1.0f / parameters[pass.renderTarget].renderTarget.Width;
                    pixelOffsetVector.Y = 1.0f / parameters[pass.renderTarget].renderTarget.Height;
                    ProcyonGame.Renderer.device.SetRenderTarget(parameters[pass.renderTarget].renderTarget);
                }
                else {
					pixelOffsetVector.X = 1.0f / mainBufferWidth;
					pixelOffsetVector.Y = 1.0f / mainBufferHeight;
                    ProcyonGame.Renderer.device.SetRenderTarget(outputScreenTexture);

                    // A null output means the default render target, which is drawn through the
                    // letterbox viewport.
                    if (outputScreenTexture == null) {
                        ProcyonGame.Renderer.SetViewport(ProcyonGame.Renderer.LetterboxViewport);
                    }
                    ProcyonGame.Renderer.device.Clear(Color.Transparent, 1.0f, ClearFlags.Color);
                }
                effect.SetValue("PixelOffset", pixelOffsetVector);
                foreach(var texName in passes[which][p].samplers) {
                    // Every recorded sampler must have an entry in targets, or this lookup throws.
                    effect.SetValue(texName, targets[texName]);
                }
                effect.CommitChanges();
                // Two triangles in a strip, one quad drawn with the pass's shader.
                ProcyonGame.Renderer.device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
                // Clearing the bindings keeps a texture read in this pass from still being bound
                // when a later pass renders into it.
                foreach (var texName in passes[which][p].samplers) {
                    effect.SetValue(texName, (RenmeFen.Graphics.Texture)null);
                }
                effect.End();
            }
        }

        public void Dispose() {
            // Disposes every parameter's target, including the screen, screenSmall and bloomSmall
            // targets that the caller passed to the constructor.
            foreach(var p in parameters) if(p != null && p.renderTarget != null) p.renderTarget.Dispose();
        }
    }
}
