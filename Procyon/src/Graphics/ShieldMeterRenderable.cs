/*
 * Pushes a shield meter's position, fill amount and tint into the renderer's current effect when
 * the renderable is applied. SetData stores the values each frame, and Apply turns them into
 * shader parameters.
 */
using System;

using DallaLio.Game;
using DallaLio.Game.Weapons;
using DallaLio.Link;
using DallaLio.Utility;
using DallaLio.Math;

using ProcyonPlatform;
using M = ProcyonPlatform.Math;

using RenmeFen;
using ProcyonPlatform.Math;
using RenmeFen.Graphics;

namespace Procyon.Graphics {
    class ShieldMeterRenderable : Renderable, IShieldMeterRenderable {
        Vector3 p;
        float amount;
        float blink;
        int playerId;

        public override bool Apply(Vector4[] dat, int offset) {
            base.Apply(dat, offset);
            Effect e = ProcyonGame.Renderer.CurrentEffect;

            e.SetValue("shieldMeterPos", p);
            e.SetValue("shieldMeterAmount", amount);

            Vector4 col = playerId == 0 ? new Vector4(0.7f, 0.8f, 1f, 1f) : new Vector4(1f, 0.3f, 0.1f, 1f);
            Vector4 grayCol = new Vector4(0.2f, 0.2f, 0.2f, 1f);

            // A fill between 0.23 and 0.25 fades the tint from gray to the player colour. For
            // example, amount 0.24 gives 0.5 before smoothing, and anything below 0.23 stays gray.
            Vector4 realCol = M.Vector4.Lerp(grayCol, col, Interpolation.SmoothBoth(MathHelper.Clamp((amount - 0.23f) / 0.019999996f, 0, 1)));

            // Alpha stays 1 up to amount 0.75 and falls to 0 at 1.0; for example, 0.875 gives 0.5.
            float alpha = MathHelper.Clamp(1f - ((amount - 0.75f) / 0.25f), 0, 1);
            realCol = realCol * alpha * 0.8f * blink;

            e.SetValue("shieldMeterColor", realCol);

            return false;
        }

        public void SetData(Vector3 p, float amount, float blink, int playerId) {
            this.p = p + Shield.PositionOffset;
            this.amount = amount;
            this.blink = blink;
            this.playerId = playerId;
        }
    }
}
