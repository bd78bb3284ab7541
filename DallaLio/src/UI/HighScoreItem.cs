/*
 * Displays one row of a high-score table as a menu item: a rank, score, name, lives/stage result
 * and date, each a separate Text, plus an optional tinted backing quad. ChangeData fills the texts
 * from one score entry and then reapplies X and Y, because the X setter lays out the columns from
 * the current text widths. Score and rank go to the left of the name, lives and date to its right,
 * and the backing starts at the rank's left edge. PrepareDraw copies the transform to every
 * element and recolors all texts from Hilight and Brightness each frame. The row ignores the mouse
 * and the controller.
 */
using System;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.UI;

namespace DallaLio.UI {
    public class HighScoreItem : MenuItem {
        /// <summary>
        /// Shifts the layout origin left of X; the name column is placed from X + Offset.
        /// </summary>
        const float Offset = -0.4f;

        public Text placeText;
        public Text scoreText;
        public Text nameText;
        public Text livesText;
        public Text dateText;
        SoftQuad back;

        IFont font;
        bool hilight;

        /// <summary>
        /// These hold unscaled font widths of fixed measuring strings; the X setter multiplies them
        /// by FullScale to space the lives and date columns.
        /// </summary>
        float dateOffset;
        float placeOffset;
        /// <summary>
        /// Holds the already scaled width of the lives prefix in the Attrition win case and is zero
        /// otherwise. The X setter subtracts it from the lives column and adds it back for the date
        /// column, so only the lives text moves.
        /// </summary>
        float negOffset;

        float x;

        MenuBase menu;

        public HighScoreItem(
            IRenderer renderer, ILoader content,
            IFont font, float scale, bool backing)
            : base(false) {
            this.font = font;

            nameText = new Text(renderer, font, 64);
            nameText.OriginX = OriginX.Left;
            nameText.OriginY = OriginY.Top;
            nameText.Scale = MenuBase.MenuTextScale * scale;
            nameText.ShadowOffset = new ProcyonPlatform.Math.Vector2(-0.01f, 0.01f);
            nameText.Color = Colors.Normal;
            // The X and Y setters set positions directly, so layer layout is off for every
            // element.
            nameText.UseLayerLayout = false;

            scoreText = new Text(renderer, font, 32);
            scoreText.Scale = nameText.Scale;
            scoreText.ShadowOffset = nameText.ShadowOffset;
            scoreText.Color = nameText.Color;
            scoreText.UseLayerLayout = false;
			scoreText.MinDigits = 9;

            placeText = new Text(renderer, font, 32);
            placeText.Scale = nameText.Scale;
            placeText.ShadowOffset = nameText.ShadowOffset;
            placeText.Color = nameText.Color;
            placeText.UseLayerLayout = false;

            dateText = new Text(renderer, font, 16);
            dateText.Scale = nameText.Scale;
            dateText.ShadowOffset = nameText.ShadowOffset;
            dateText.Color = nameText. Color;
            dateText.UseLayerLayout = false;

            livesText = new Text(renderer, font, 16);
            livesText.Scale = nameText.Scale;
            livesText.ShadowOffset = nameText.ShadowOffset;
            livesText.Color = nameText.Color;
            livesText.UseLayerLayout = false;

            // Both widths are measured once, without scale, because the strings never change.
            placeOffset = font.GetWidth("\u007F-00");
            dateOffset = font.GetWidth("0000000000000000 + 0000000000000000");
            negOffset = 0;

            back = new SoftQuad(renderer, content,
                                3.0f, nameText.Scale, 0.9f);
            back.UseLayerLayout = false;
            // Without backing, the quad gets a zero vector color.
            back.Color = backing ? Colors.BackNormal * 0.2f
                                 : new ProcyonPlatform.Math.Vector4();

            Brightness = 1;
        }

        public void ClearText() {
            // Empty strings blank the row without removing its elements from the menu.
            scoreText.DisplayText = "";
            nameText.DisplayText = "";
            placeText.DisplayText = "";
            dateText.DisplayText = "";
            livesText.DisplayText = "";
        }

        public void ChangeData(int place, long score, string name, DateTime dateTime, int lives, int stage, Game.LivesMode livesMode) {
            scoreText.DisplayNumber = score;

            // The name buffer is resized to the exact name length before the text is set; the rank
            // gets the same treatment below.
            nameText.BufferSize = name.Length;
            nameText.DisplayText = name;

            // Reset so that only the Attrition win case shifts the lives column.
            negOffset = 0;
            // In Survival, 0 lives shows WIN and any other count shows the stage reached, e.g.
            // stage 3 gives "S: 3".
            if (livesMode == Game.LivesMode.Survival) {
                if (lives == 0) {
                    livesText.DisplayText = "WIN";
                } else {
                    livesText.DisplayText = "S: " + stage.ToString();
                }
            }
            else if (livesMode == Game.LivesMode.Attrition) {
                // In Attrition, stage 5 with fewer than 9 lives shows the prefix, the count,
                // spaces, then WIN. negOffset is the scaled width of everything before WIN, so the
                // lives text slides left by that amount and WIN starts where other rows start
                // their lives text.
                if (stage == 5 && lives < 9) {
                    var s = string.Format("\u007F-{0}     ", lives);
                    negOffset = font.GetWidth(s) * livesText.FullScale;
                    livesText.DisplayText = s + "WIN";
                }
                else {
                    livesText.DisplayText = string.Format("S: {0}", stage);
                }
            } else {
                // In any other mode, fewer than 20 lives shows the fixed prefix followed by the
                // count; 20 or more shows a fixed string instead.
                if (lives < 20) {
                    livesText.DisplayText = "\u007F-" + lives.ToString();
                } else {
                    livesText.DisplayText = "\u007F=:(";
                }
            }

            // The year is padded to four digits and the month and day to two, joined by dots.
            dateText.DisplayText =
                string.Format(
                    "{0:0000}.{1:00}.{2:00}", dateTime.Year,
                    dateTime.Month, dateTime.Day);
            

            string rank = Game.HighScores.NumberToRank(place);
            placeText.BufferSize = rank.Length;
            placeText.DisplayText = rank;

            // Self-assignment reruns the setters, so the columns are repositioned for the new
            // score and rank widths and the new negOffset.
            X = X;
            Y = Y;
        }

        public override void PrepareDraw(ProcyonPlatform.Math.Matrix transform) {
            placeText.Transform = transform;
            scoreText.Transform = transform;
            nameText.Transform = transform;
            back.Transform = transform;
            dateText.Transform = transform;
            livesText.Transform = transform;

            ProcyonPlatform.Math.Vector4 bcolor =
                new ProcyonPlatform.Math.Vector4(Brightness, Brightness, Brightness, 1);

            // Colors are recomputed every frame, overriding the constructor's: Selected when
            // highlighted, otherwise Disabled, with RGB scaled by Brightness and alpha kept.
            nameText.Color = (Hilight ? Colors.Selected
                                     : Colors.Disabled) * bcolor;
            scoreText.Color = nameText.Color;
            placeText.Color = nameText.Color;
            dateText.Color = nameText.Color;
            livesText.Color = nameText.Color;
        }

        public override bool Hilight {
            get {
                return hilight;
            }
            set {
                hilight = value;
            }
        }

        public override float Width {
            // The width is fixed at 2 regardless of content.
            get { return 2; }
        }

        public override float Height {
            get { return nameText.Height * 0.9f; }
        }

        public override float Brightness {
            get;
            set;
        }

        public override float X {
            get {
                return x;
            }
            set {
                // xmod, which is 90% of the name text height, is the gap unit between columns.
                float xmod = Height;
                x = value;
                float sX = x + Offset;
                // The name starts scoreText.Width right of sX minus five gaps, and the score ends
                // one gap left of the name. So the score's left edge always sits at sX - 6 gaps,
                // whatever its width; rank and backing then follow leftward.
                nameText.Position = new ProcyonPlatform.Math.Vector2(sX + scoreText.Width - xmod * 5, nameText.Position.Y);
                scoreText.Position = new ProcyonPlatform.Math.Vector2(nameText.Position.X - scoreText.Width - xmod, scoreText.Position.Y);

                placeText.Position = new ProcyonPlatform.Math.Vector2(scoreText.Position.X - placeText.Width - xmod, placeText.Position.Y);

                // Lives starts one gap plus the scaled date measuring width right of the name. The
                // date starts the scaled lives-prefix width plus one gap after that, and the two
                // negOffset terms cancel, so the date never moves.
                livesText.Position = new ProcyonPlatform.Math.Vector2(nameText.Position.X + dateOffset * dateText.FullScale + xmod - negOffset,livesText.Position.Y);
                dateText.Position = new ProcyonPlatform.Math.Vector2(livesText.Position.X + placeOffset * livesText.FullScale + negOffset + xmod, dateText.Position.Y);

                // The backing begins one gap left of the rank.
                back.Position = new ProcyonPlatform.Math.Vector2(placeText.Position.X - xmod, back.Position.Y);
            }
        }

        public override float Y {
            get {
                // Y is read from the score text; the setter gives every element the same Y.
                return scoreText.Position.Y;
            }
            set {
                scoreText.Position = 
                    new ProcyonPlatform.Math.Vector2(scoreText.Position.X, value);
                nameText.Position =
                    new ProcyonPlatform.Math.Vector2(nameText.Position.X, value);
                placeText.Position =
                    new ProcyonPlatform.Math.Vector2(placeText.Position.X, value);
                back.Position =
                    new ProcyonPlatform.Math.Vector2(back.Position.X, value);
                livesText.Position =
                    new ProcyonPlatform.Math.Vector2(livesText.Position.X, value);
                dateText.Position =
                    new ProcyonPlatform.Math.Vector2(dateText.Position.X, value);
            }
        }

        public override bool TestMouse() {
            return false;
        }

        public override void HandleInput(IController controller) {
        }

        public override void AddItem(MenuBase menu) {
            // The menu is stored here, but RemoveItem uses the menu passed to it.
            this.menu = menu;
            menu.AddElement(back);
            menu.AddElement(placeText);
            menu.AddElement(livesText);
            menu.AddElement(scoreText);
            menu.AddElement(nameText);
            menu.AddElement(dateText);
        }

        public override void RemoveItem(MenuBase menu) {
            menu.RemoveElement(back);
            menu.RemoveElement(placeText);
            menu.RemoveElement(livesText);
            menu.RemoveElement(scoreText);
            menu.RemoveElement(nameText);
            menu.RemoveElement(dateText);
        }
    }
}
