/*
 * Draws the in-game heads-up display for one player: score, lives, score multiplier, player
 * picture, a charge meter with a glow and a lightning prompt, an optional high score and, in
 * two-player games, a respawn meter with "Survive" text. The constructor builds every element,
 * adds it to the layer and then calls InitLayout. InitLayout anchors the elements to the left or
 * right edge, and to the top in landscape or the bottom in portrait. TickInternal runs each frame:
 * it pulls values from the Player and Level objects, eases meters and fades by dt, and calls
 * InitLayout again when the portrait flag flips. Setting Layout also calls InitLayout.
 */
using System;
using System.Collections.Generic;
using ProcyonPlatform;
using ProcyonPlatform.Math;
using DallaLio.Link;
using DallaLio.Layers;
using DallaLio.Game.Entities;
using DallaLio.Math;
using DallaLio.Game;
using DallaLio.Game.Level;

namespace DallaLio.UI
{
    public class MainHud : Layer
    {
        private const float TextScaleDefault = 5.5f;
        private const float TextScaleClassic = 5.5f;

        public enum LayoutType { Player1, Player2 };

        private Player player;
        private Player player2;
        private PlayerInfo playerInfo;
        private PlayerSettings playerSettings;
        private Level level;

        private LayoutType layout;

        private Text score;
        private Text lives;
        private Text multiplier;
        private Text highScore;
        private Text respawnText;

        private TexturedQuad cursor;

        private TexturedQuad image;
        private TexturedQuad imageBorder;
        private Meter meter;
        private Meter respawnMeter;

        private IFont font;

        private TexturedQuad lightningButton;
        private Text lightningText;

        private IController controller;

        private XboxButton currentLightningButton;
        private KeyMouseButton currentLightningKey;

        private Dictionary<XboxButton, ITexture> lightningButtonMap = new Dictionary<XboxButton, ITexture>();

        private IRenderer renderer;

        private long highScoreVal;

        private float glowAmount, glowAngle;

        private const float PortraitScaleMultiplier = 1.2f;
        /// <summary>
        /// Portrait enlarges all text by 1.2, so the scale of 5.5 becomes 6.6.
        /// </summary>
        private float TextScale { get { return ProcyonContext.Portrait ? TextScaleDefault * PortraitScaleMultiplier : TextScaleDefault; } }

        public LayoutType Layout
        {
            get { return layout; }
            // Setting Layout repositions every element at once through InitLayout.
            set { layout = value; InitLayout(); }
        }

        /// <summary>
        /// highScore and the respawn pair are null-checked because they exist only when the HUD
        /// starts in the Player1 layout or a second player is present.
        /// </summary>
        public void HideAll()
        {
            if (highScore != null) RemoveElement(highScore);
            RemoveElement(meter);
            if (respawnMeter != null)
            {
                RemoveElement(respawnMeter);
                RemoveElement(respawnText);
            }
            RemoveElement(score);
            RemoveElement(lives);
            RemoveElement(multiplier);
            RemoveElement(image);
            RemoveElement(imageBorder);
            RemoveElement(lightningButton);
            RemoveElement(lightningText);
        }

        public MainHud(IRenderer renderer, ILoader loader, LayoutType initialLayout, Player player, Player player2, Level level, ITexture playerIcon,
                        long initialHighScore)
            : base(LayerOptions.TitleSafe, false, false)
        {
            // Player index 0 takes the first player's controller and any other index takes the
            // second player's; the same rule picks playerInfo below.
            controller = player.Index == 0 ? PlayerManager.Player1.Controller : PlayerManager.Player2.Controller;

            font = loader.Load<IFont>("MainFont");
            this.renderer = renderer;

            this.level = level;

            highScoreVal = initialHighScore;

            // The meter is created before the lightning button and text because their sizes below
            // are derived from meter.Height.
            meter = new Meter(loader, "Meter");
            // The respawn meter and its text exist only in two-player games, so every later use
            // checks respawnMeter for null.
            if (player2 != null)
            {
                respawnMeter = new Meter(loader, "RespawnMeter");
                respawnText = new Text(renderer, font, 9, 1.0f);
                respawnText.DisplayText = "Survive";
            }

            layout = initialLayout;
            this.player = player;
            this.player2 = player2;

            // Set on the loaded font before the Text elements below are created with it.
            font.SubScale = 0.85f;
            score = new Text(renderer, font, 15, 1.0f);
            lives = new Text(renderer, font, 5, 1.0f);
            multiplier = new Text(renderer, font, 4, 1.0f);

            cursor = new TexturedQuad(renderer, loader, 3.5f, 3.5f, 0.001f, "GameCursor");
            cursor.OriginX = OriginX.Left;
            cursor.OriginY = OriginY.Top;

            image = new TexturedQuad(renderer, loader, 9, 9, 0.001f);
            image.Texture = playerIcon;

            imageBorder = new TexturedQuad(renderer, loader, 9, 9, 0.001f, "EmptyGamerPicture");

            playerInfo = player.Index == 0 ? PlayerManager.Player1 : PlayerManager.Player2;
            playerSettings = PlayerSettingsManager.GetSettings(playerInfo);

            // The configured lightning button must be one of these eight, because the lookups here
            // and in TickInternal use the dictionary indexer, which throws KeyNotFoundException
            // for a missing key.
            lightningButtonMap[XboxButton.A] = loader.Load<ITexture>("AButton");
            lightningButtonMap[XboxButton.B] = loader.Load<ITexture>("BButton");
            lightningButtonMap[XboxButton.X] = loader.Load<ITexture>("XButton");
            lightningButtonMap[XboxButton.Y] = loader.Load<ITexture>("YButton");
            lightningButtonMap[XboxButton.LeftShoulder] = loader.Load<ITexture>("LeftShoulder");
            lightningButtonMap[XboxButton.RightShoulder] = loader.Load<ITexture>("RightShoulder");
            lightningButtonMap[XboxButton.LeftTrigger] = loader.Load<ITexture>("LeftTrigger");
            lightningButtonMap[XboxButton.RightTrigger] = loader.Load<ITexture>("RightTrigger");

            // Cached so TickInternal can see when the player changes the binding in settings and
            // swap the icon or the prompt text.
            currentLightningButton = playerSettings.XboxLightningButton;
            currentLightningKey = playerSettings.LightningKey;

            lightningButton = new TexturedQuad(renderer, loader, meter.Height * 2.0f, meter.Height * 2.0f, 0.001f, lightningButtonMap[playerSettings.XboxLightningButton]);

            lightningText = new Text(renderer, font, 40, meter.Height * 2.5f);
            lightningText.Color = Colors.Header;
            lightningText.ShadowOffset *= 0.5f;
            lightningText.DisplayText = "PRESS " + KeyMouseButtonDesc.Get(currentLightningKey).ToUpper();

            // Min and max digits of 9 keep the score at a fixed width, and InitLayout places the
            // multiplier relative to that width.
            score.MinDigits = 9;
            score.MaxDigits = 9;
            score.DisplayNumber = 0;
            

            multiplier.MinDigits = 2;
            multiplier.MaxDigits = 3;
            // Each DisplayNumberOffset equals the length of its prefix text: 1 for "x" here, 2 for
            // lives and 4 for "HI: ".
            multiplier.DisplayNumberOffset = 1;
            multiplier.DisplayText = "x";
            multiplier.DisplayNumber = 1;

            lives.MinDigits = 1;
            lives.MaxDigits = 2;
            lives.DisplayText = "\u007Fx";
            lives.DisplayNumberOffset = 2;
            lives.DisplayNumber = 3;

            highScore = null;
            // The high score is created only when the HUD starts in the Player1 layout; changing
            // Layout later neither creates nor removes it.
            if (initialLayout == LayoutType.Player1)
            {
                highScore = new Text(renderer, font, 20, 1.0f);
                highScore.MinDigits = highScore.MaxDigits = 9;
                highScore.DisplayNumberOffset = 4;
                highScore.DisplayText = "HI: ";
                highScore.DisplayNumber = highScoreVal;
                AddElement(highScore);
            }

            AddElement(meter);
            if (respawnMeter != null)
            {
                AddElement(respawnMeter);
                AddElement(respawnText);
            }

            AddElement(score);
            AddElement(lives);
            AddElement(multiplier);

            AddElement(image);
            AddElement(imageBorder);

            AddElement(lightningButton);
            AddElement(lightningText);

            AddElement(cursor);

            // Runs last because it sets scale, origin and position on the elements created above.
            InitLayout();
        }

        /// <summary>
        /// respawnMeterT is the 0..1 fade of the respawn elements, and textTick is the blink clock
        /// for the "Survive" text.
        /// </summary>
        float respawnMeterT;
        float textTick;
        const float RespawnMeterDelta = 0.05f;
        protected override void TickInternal(float dt)
        {
            // Maps the platform cursor position from screen pixels into this layer's coordinates.
            // It subtracts the letterbox viewport origin, divides by the viewport size to get
            // 0..1, scales by the layer's adjusted size and subtracts the adjusted origin. For
            // example, with a viewport at X 80 and width 1760, a cursor at X 960 gives (960 - 80)
            // / 1760 = 0.5, which is half of AdjustedWidth before the origin shift.
            if (controller.HasInGameCursor)
            {
                cursor.Color = new Vector4(controller.InGameCursorAlpha);

                Vector2 relativePos = ProcyonContext.ControlManager.CursorPosition;
                relativePos -= new Vector2(ProcyonContext.Renderer.LetterboxViewport.X, ProcyonContext.Renderer.LetterboxViewport.Y);
                relativePos.X /= ProcyonContext.Renderer.LetterboxViewport.Width;
                relativePos.Y /= ProcyonContext.Renderer.LetterboxViewport.Height;

                relativePos.X *= AdjustedWidth;
                relativePos.Y *= AdjustedHeight;

                relativePos.X -= AdjustedOriginX;
                relativePos.Y -= AdjustedOriginY;

                // The cursor's origin is left/top, so half its size is subtracted to centre the
                // image on the pointer.
                cursor.Position = relativePos - new Vector2(cursor.Width * 0.5f, cursor.Height * 0.5f);
            }
            else
            {
                // The cursor is hidden with a zero colour rather than removed, so it stays in the
                // element list.
                cursor.Color = new Vector4(0.0f);
            }

            // wasPortrait starts false, so the first tick in portrait mode also triggers a
            // relayout.
            if (ProcyonContext.Portrait != wasPortrait)
            {
                wasPortrait = ProcyonContext.Portrait;
                InitLayout();
            }

            bool respawnMode = false;
            float respawnMeterEnd = 0.0f;
            // A zero RespawnTimerCount means no respawn countdown is running, and checking it
            // first keeps the division below from dividing by zero.
            if (level.RespawnTimerCount != 0)
            {
                respawnMeterEnd = level.RespawnTimerTick / level.RespawnTimerCount;
                respawnMode = true;
            }


            if (respawnMeter != null)
            {
                // The fade moves 0.05 per unit of dt, so a full fade in or out takes 20 units; the
                // result is then clamped to 0..1.
                if (respawnMode) respawnMeterT += RespawnMeterDelta * dt;
                else respawnMeterT -= RespawnMeterDelta * dt;

                respawnMeterT = System.Math.Min(1.0f, System.Math.Max(0.0f, respawnMeterT));

                float alpha = Interpolation.SmoothEnd(respawnMeterT);
                respawnMeter.Alpha = alpha;
                respawnText.Alpha = alpha;
                // The meter shows what remains: it is full when no countdown runs (respawnMeterEnd
                // is 0) and empties as the tick approaches the count.
                respawnMeter.WeaponCharge = 1.0f - respawnMeterEnd;

                // The blink cycle lasts 24 units: for the first 8 units of each cycle the text is
                // drawn at half of its faded alpha.
                textTick += dt;
                if (textTick >= 24.0f)
                {
                    textTick = 0.0f;
                }
                else if (textTick < 8.0f)
                {
                    respawnText.Alpha *= 0.5f;
                }
            }

            // glowAngle only grows, but it is used through Math.Sin, so its size does not bound
            // the pulse.
            glowAngle += 0.2f * dt;

            base.TickInternal(dt);

            // Lives come from the level's per-player counters, chosen by the same player index
            // that picked the controller.
            if (player.Index == 0) lives.DisplayNumber = level.Lives1;
            else lives.DisplayNumber = level.Lives2;

            score.DisplayNumber = player.Score;

            // The high score takes the larger of both players' scores and only ever rises during
            // play.
            if (highScore != null)
            {
                long p1 = player.Score;
                long p2 = player2 != null ? player2.Score : 0;
                long max = System.Math.Max(p1, p2);
                if (max > highScoreVal)
                {
                    highScoreVal = max;
                    highScore.DisplayNumber = highScoreVal;
                }
            }

            // ScoreMultiplier is read from the Player type rather than from this player, so both
            // HUDs show the same value.
            multiplier.DisplayNumber = Player.ScoreMultiplier;

            // Weapon charge eases toward the player's value by 0.01 per unit of dt in both
            // directions. The step is not clamped, so it can pass the target by up to one step and
            // come back on the next tick.
            if (player.WeaponCharge > meter.WeaponCharge) meter.WeaponCharge += 0.01f * dt;
            if (player.WeaponCharge < meter.WeaponCharge) meter.WeaponCharge -= 0.01f * dt;

            // Super charge rises at the same slow rate but snaps down at once when the player's
            // value drops.
            if (player.SuperCharge > meter.SuperCharge) meter.SuperCharge += 0.01f * dt;
            if (player.SuperCharge < meter.SuperCharge) meter.SuperCharge = player.SuperCharge;

            // The pulse runs between 0.4 and 0.8, because sin gives -1..1, times 0.2, plus 0.6.
            float lightningAlpha = (float)System.Math.Sin(glowAngle);
            lightningAlpha = lightningAlpha * 0.2f + 0.6f;

            // glowAmount ramps toward 1 while super charge is full and back toward 0 otherwise, at
            // 0.1 per unit of dt, so a full ramp takes 10 units.
            if (player.SuperCharge >= 1.0f)
            {
                glowAmount += 0.1f * dt;
                if (glowAmount > 1.0f) glowAmount = 1.0f;
            }
            else
            {
                glowAmount -= 0.1f * dt;
                if (glowAmount < 0.0f) glowAmount = 0.0f;
            }

            // At full glow the meter brightness pulses between 0.4 and 0.8.
            meter.GlowBrightness = glowAmount * lightningAlpha;

            // Left-anchored (Player1) layouts get +1 and right-anchored ones get -1, which mirrors
            // the horizontal offsets below.
            float inv = lightningButton.OriginX == OriginX.Left ? 1.0f : -1.0f;
            // Gamepad players see the button icon and keyboard/mouse players see the "PRESS" text;
            // the other element is hidden by zero alpha.
            if (playerInfo.Controller.IsGamepad)
            {
                if (playerSettings.XboxLightningButton != currentLightningButton)
                {
                    currentLightningButton = playerSettings.XboxLightningButton;
                    lightningButton.Texture = lightningButtonMap[currentLightningButton];
                }

                // Centres the icon within the meter's width, measured from the anchored edge, and
                // raises it by 20% of its own height.
                lightningButton.Position = new Vector2(inv * (meter.Width - lightningButton.Width) * 0.5f,
                                                        -lightningButton.Height * 0.2f);

                // Portrait layouts anchor at the bottom, so the vertical offset is flipped.
                if (ProcyonContext.Portrait) lightningButton.Position *= new Vector2(1.0f, -1.0f);

                // Scaling the whole Vector4 by glowAmount fades colour and alpha together. At full
                // glow the alpha runs 0.2..0.6, opposite in phase to the meter glow.
                lightningButton.Color = new Vector4(1.0f, 1.0f, 1.0f, 1.0f - lightningAlpha) * glowAmount;

                lightningText.Alpha = 0.0f;
            }
            else
            {
                // Equals is used to compare the stored key binding with the cached one.
                if (!playerSettings.LightningKey.Equals(currentLightningKey))
                {
                    currentLightningKey = playerSettings.LightningKey;
                    lightningText.DisplayText = "PRESS " + KeyMouseButtonDesc.Get(currentLightningKey).ToUpper();
                }

                lightningButton.Color = new Vector4(0.0f);

                // Centres the text within the meter box, horizontally from the anchored edge and
                // also vertically.
                lightningText.Position = new Vector2(inv * (meter.Width - lightningText.Width) * 0.5f,
                                                        (meter.Height - lightningText.Height) * 0.5f);

                if (ProcyonContext.Portrait) lightningText.Position *= new Vector2(1.0f, -1.0f);

                // At full glow the text alpha runs 0.6..0.8, and it fades to 0 along with
                // glowAmount.
                lightningText.Alpha = (1.0f - lightningAlpha * 0.5f) * glowAmount;
            }
        }

        private bool wasPortrait = false;
        /// <summary>
        /// Called from the constructor, from the Layout setter and from TickInternal on an
        /// orientation change. It only assigns values, so it can run again at any time after
        /// construction.
        /// </summary>
        private void InitLayout()
        {
            if (respawnMeter != null)
            {
                // TickInternal overwrites this charge on every tick.
                respawnMeter.WeaponCharge = 0.9f;
                respawnMeter.Scale = TextScale;
                respawnText.Scale = TextScale;
                respawnText.Color = Colors.Disabled;
            }

            // The meter scales with the text: 5.5 * 14 / 36 ≈ 2.14 in landscape and 6.6 * 14 / 36
            // ≈ 2.57 in portrait. The lightning icon and text share this scale.
            meter.Scale = TextScale * 14.0f / 36.0f;
            lightningButton.Scale = meter.Scale;
            lightningText.Scale = meter.Scale;

            score.Scale = TextScale;
            lives.Scale = TextScale;
            multiplier.Scale = TextScale;

            if (highScore != null)
            {
                highScore.Scale = TextScale;
                highScore.Color = Colors.Disabled;
            }

            // Reset here for Player1; the Player2 branches set it back to true.
            meter.Inverted = false;

            // Elements below the meter start this far from the anchored edge, which is 1.1 meter
            // heights.
            float verticalOffset = meter.Height * 1.1f;

            // Portrait anchors the row to the bottom, with negative Y offsets stacking upward;
            // landscape anchors it to the top, with positive offsets.
            if (ProcyonContext.Portrait)
            {
                switch (layout)
                {
                    case LayoutType.Player1:
                        image.OriginX = OriginX.Left;
                        image.OriginY = OriginY.Bottom;
                        image.Scale = PortraitScaleMultiplier;
                        image.Position = new Vector2(0, -verticalOffset);

                        imageBorder.OriginX = OriginX.Left;
                        imageBorder.OriginY = OriginY.Bottom;
                        imageBorder.Position = new Vector2(0, -verticalOffset);
                        imageBorder.Scale = PortraitScaleMultiplier;

                        score.OriginX = OriginX.Left;
                        score.OriginY = OriginY.Bottom;
                        score.Position = new Vector2(image.Width * PortraitScaleMultiplier, -verticalOffset);

                        lives.OriginX = OriginX.Left;
                        lives.OriginY = OriginY.Bottom;
                        lives.Position = new Vector2(image.Width * PortraitScaleMultiplier, -verticalOffset - 5.4f);

                        meter.OriginX = OriginX.Left;
                        meter.OriginY = OriginY.Bottom;
                        meter.Position = new Vector2(0.0f);
                        meter.InvertedY = true;

                        lightningButton.OriginX = OriginX.Left;
                        lightningButton.OriginY = OriginY.Bottom;

                        lightningText.OriginX = OriginX.Left;
                        lightningText.OriginY = OriginY.Bottom;

                        multiplier.OriginX = OriginX.Left;
                        multiplier.OriginY = OriginY.Bottom;
                        // The multiplier sits after the picture and the score; with MaxDigits 9
                        // the score width is multiplied by 11 / 9, adding two ninths of it as a
                        // gap.
                        multiplier.Position = new Vector2(image.Width * PortraitScaleMultiplier + score.Width * (score.MaxDigits + 2) / score.MaxDigits, -verticalOffset);

                        if (highScore != null)
                        {
                            highScore.OriginX = OriginX.Center;
                            highScore.OriginY = OriginY.Bottom;
                            highScore.Position = new Vector2(0.0f, -verticalOffset);
                        }

                        // Only the Player1 layouts position the respawn elements, centred at the
                        // top of the layer even in portrait. Their alpha is reset to 0 so that
                        // they fade in through TickInternal.
                        if (respawnMeter != null)
                        {
                            respawnText.OriginX = OriginX.Center;
                            respawnText.OriginY = OriginY.Top;
                            respawnText.Position = new Vector2(0.0f, verticalOffset + 5.4f);
                            respawnText.Alpha = 0.0f;

                            // Replaces the TextScale set at the top: 6.6 * 18 / 36 = 3.3 in
                            // portrait.
                            respawnMeter.Scale = TextScale * 18.0f / 36.0f;
                            respawnMeter.Inverted = false;
                            respawnMeter.OriginX = OriginX.Center;
                            respawnMeter.OriginY = OriginY.Top;
                            respawnMeter.Position = new Vector2(0.0f, respawnText.Position.Y + 5.4f);
                            respawnMeter.Alpha = 0.0f;
                        }
                        break;
                    case LayoutType.Player2:
                        image.OriginX = OriginX.Right;
                        image.OriginY = OriginY.Bottom;
                        image.Position = new Vector2(0, -verticalOffset);
                        image.Scale = PortraitScaleMultiplier;

                        imageBorder.OriginX = OriginX.Right;
                        imageBorder.OriginY = OriginY.Bottom;
                        imageBorder.Position = new Vector2(0, -verticalOffset);
                        imageBorder.Scale = PortraitScaleMultiplier;

                        score.OriginX = OriginX.Right;
                        score.OriginY = OriginY.Bottom;
                        // Player2 mirrors Player1 from the right edge. The score is therefore
                        // pushed left past the picture and the multiplier, whose width is widened
                        // by (BufferSize + 2) / BufferSize.
                        score.Position = new Vector2(-image.Width * PortraitScaleMultiplier - multiplier.Width * (multiplier.BufferSize + 2) / multiplier.BufferSize, -verticalOffset);

                        lives.OriginX = OriginX.Right;
                        lives.OriginY = OriginY.Bottom;
                        lives.Position = new Vector2(-image.Width * PortraitScaleMultiplier, -verticalOffset - 5.4f);

                        meter.OriginX = OriginX.Right;
                        meter.OriginY = OriginY.Bottom;
                        meter.Position = new Vector2(0.0f);
                        meter.Inverted = true;
                        meter.InvertedY = true;
                        
                        lightningButton.OriginX = OriginX.Right;
                        lightningButton.OriginY = OriginY.Bottom;

                        lightningText.OriginX = OriginX.Right;
                        lightningText.OriginY = OriginY.Bottom;

                        multiplier.OriginX = OriginX.Right;
                        multiplier.OriginY = OriginY.Bottom;
                        multiplier.Position = new Vector2(-image.Width * PortraitScaleMultiplier, -verticalOffset);
                        break;
                }
            }
            else
            {
                // Landscape uses the same arrangement with top anchors, and lives sit 4.5 below
                // the score instead of 5.4.
                switch (layout)
                {
                    case LayoutType.Player1:
                        image.OriginX = OriginX.Left;
                        image.OriginY = OriginY.Top;
                        image.Position = new Vector2(0, verticalOffset);
                        image.Scale = 1.0f;

                        imageBorder.OriginX = OriginX.Left;
                        imageBorder.OriginY = OriginY.Top;
                        imageBorder.Position = new Vector2(0, verticalOffset);
                        imageBorder.Scale = 1.0f;

                        score.OriginX = OriginX.Left;
                        score.OriginY = OriginY.Top;
                        score.Position = new Vector2(image.Width * PortraitScaleMultiplier, verticalOffset);

                        lives.OriginX = OriginX.Left;
                        lives.OriginY = OriginY.Top;
                        lives.Position = new Vector2(image.Width * PortraitScaleMultiplier, verticalOffset + 4.5f);

                        meter.OriginX = OriginX.Left;
                        meter.OriginY = OriginY.Top;
                        meter.InvertedY = false;
                        meter.Position = new Vector2(0.0f);

                        lightningButton.OriginX = OriginX.Left;
                        lightningButton.OriginY = OriginY.Top;

                        lightningText.OriginX = OriginX.Left;
                        lightningText.OriginY = OriginY.Top;

                        multiplier.OriginX = OriginX.Left;
                        multiplier.OriginY = OriginY.Top;
                        multiplier.Position = new Vector2(image.Width * PortraitScaleMultiplier + score.Width * (score.MaxDigits + 2) / score.MaxDigits, verticalOffset);

                        if (highScore != null)
                        {
                            highScore.OriginX = OriginX.Center;
                            highScore.OriginY = OriginY.Top;
                            highScore.Position = new Vector2(0.0f, verticalOffset);
                        }

                        if (respawnMeter != null)
                        {
                            respawnText.OriginX = OriginX.Center;
                            respawnText.OriginY = OriginY.Top;
                            respawnText.Position = new Vector2(0.0f, verticalOffset + 4.5f);
                            respawnText.Alpha = 0.0f;

                            // 5.5 * 18 / 36 = 2.75 in landscape.
                            respawnMeter.Scale = TextScale * 18.0f / 36.0f;
                            respawnMeter.Inverted = false;
                            respawnMeter.OriginX = OriginX.Center;
                            respawnMeter.OriginY = OriginY.Top;
                            respawnMeter.Position = new Vector2(0.0f, respawnText.Position.Y + 4.5f);
                            respawnMeter.Alpha = 0.0f;
                        }
                        break;
                    case LayoutType.Player2:
                        image.OriginX = OriginX.Right;
                        image.OriginY = OriginY.Top;
                        image.Position = new Vector2(0, verticalOffset);
                        image.Scale = 1.0f;

                        imageBorder.OriginX = OriginX.Right;
                        imageBorder.OriginY = OriginY.Top;
                        imageBorder.Position = new Vector2(0, verticalOffset);
                        imageBorder.Scale = 1.0f;

                        score.OriginX = OriginX.Right;
                        score.OriginY = OriginY.Top;
                        score.Position = new Vector2(-image.Width * PortraitScaleMultiplier - multiplier.Width * (multiplier.BufferSize + 2) / multiplier.BufferSize, verticalOffset);

                        lives.OriginX = OriginX.Right;
                        lives.OriginY = OriginY.Top;
                        lives.Position = new Vector2(-image.Width * PortraitScaleMultiplier, verticalOffset + 4.5f);

                        meter.OriginX = OriginX.Right;
                        meter.OriginY = OriginY.Top;
                        meter.Position = new Vector2(0.0f);
                        meter.Inverted = true;
                        meter.InvertedY = false;

                        lightningButton.OriginX = OriginX.Right;
                        lightningButton.OriginY = OriginY.Top;

                        lightningText.OriginX = OriginX.Right;
                        lightningText.OriginY = OriginY.Top;

                        multiplier.OriginX = OriginX.Right;
                        multiplier.OriginY = OriginY.Top;
                        multiplier.Position = new Vector2(-image.Width * PortraitScaleMultiplier, verticalOffset);
                        break;
                }
            }
        }
    }
}
