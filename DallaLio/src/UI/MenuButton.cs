/*
 * Implements a clickable menu button: a stretchable background, a text label and inline icon quads
 * stored with their offsets from the text. ChangeText rebuilds the label and icons, and
 * ReflowWidth sizes the background to the text. The X and Y setters keep background and text
 * aligned, and PrepareDraw pushes the transform, colors and icon positions every frame. Enabled
 * and Hilight only choose the stored text color, which PrepareDraw applies. A controller select,
 * or a mouse press over the background, plays a sound and runs the callback.
 */
using System.Collections.Generic;
using DallaLio.Layers;
using DallaLio.Link;
using DallaLio.UI.Elements;
using ProcyonPlatform.Math;

namespace DallaLio.UI
{
    public class MenuButton : MenuItem
    {
        /// <summary>
        /// The unscaled width of each end piece of the background; this times padding times
        /// back.Scale is the text inset on each side.
        /// </summary>
        const float widthMultiplier = 0.7111111f;
        const float extraBackScale = 1.2f;
        const float padding = 1.5f;
        public float Alpha = 1;

        public Text text;
        MenuItemBack back;
        Vector4 color;
        bool hilight;

        MenuButtonCallback clickCallback;

        IRenderer renderer;
        IController controller;

        bool enabled;

		/// <summary>
		/// Maps each icon quad to its offset from the text position; BuildQuadsAndSetText fills it.
		/// </summary>
		Dictionary<TexturedQuad, Vector2> quads = new Dictionary<TexturedQuad, Vector2>();

        public bool Enabled {
            get {
                return enabled;
            }
            set {
                // Acts only on a real change and also updates Selectable; disabling clears the
                // highlight.
                if (enabled != value) {
                    enabled = value;
                    Selectable = value;
                    if (!enabled) {
                        Hilight = false;
                        color = text.Color = Colors.Disabled;
                    }
                    else {
                        color = text.Color = Colors.Normal;
                    }
                }
            }
        }

        MenuBase menu;

        public MenuButton(
            IRenderer renderer, IController controller,
            IFont font, string s, MenuButtonCallback clickCallback,
            OriginX origin)
            : this(renderer, controller, font, s, clickCallback, origin, true) { }

        public MenuButton(
            IRenderer renderer, IController controller,
            IFont font, string s, MenuButtonCallback clickCallback,
            OriginX origin, bool enabled)
            : this(renderer, controller, font, s, clickCallback, origin, enabled, 1) { }
        
        public MenuButton(
            IRenderer renderer, IController controller,
            IFont font, string s, MenuButtonCallback clickCallback,
            OriginX origin, bool enabled, float scale) 
            : base(enabled) {
            this.renderer = renderer;
            this.clickCallback = clickCallback;
            this.controller = controller;
            this.back = new MenuItemBack(renderer);
            this.back.OriginX = origin;
            this.back.OriginY = OriginY.Top;
            back.Scale = MenuBase.MenuTextScale * scale * extraBackScale;

            text = new Text(renderer, font, s.Length + 1);
            text.OriginX = origin;
            text.OriginY = OriginY.Top;
            text.Scale = MenuBase.MenuTextScale * scale;
			text.ShadowOffset = new Vector2(-0.01f, 0.01f);
            // The label and icons are built before ReflowWidth, because the width depends on the
            // text.
            ChangeText(s);
            ReflowWidth();

            text.Color = color = Colors.Normal * Alpha;
            text.ShadowColor = Colors.Shadow * Alpha;
            Brightness = 1;

            // Enabled after reflow
            Enabled = enabled;

			foreach (var v in quads) {
				v.Key.Color = new Vector4(1, 1, 1, 1) * Alpha;
			}

            // The enabled field starts false, so Enabled = false above changes nothing; the
            // disabled color is set here instead.
            if (!enabled) {
                color = text.Color = Colors.Disabled * Alpha;
            }
        }

        public void ChangeText(string newText) {
			// When the button is already in a menu, the old icon quads are removed before the
			// rebuild and the resulting ones added afterwards, so the menu holds the current
			// icons.
			if (menu != null) {
				foreach (var v in quads) {
					menu.RemoveElement(v.Key);
				}
			}

            MenuMessage.BuildQuadsAndSetText(ProcyonContext.Renderer, ProcyonContext.Loader, controller, newText, text, quads);

			if (menu != null) {
				foreach (var v in quads) {
					menu.AddElement(v.Key);
				}
			}
        }

        public override void PrepareDraw(ProcyonPlatform.Math.Matrix transform) {
            PrepareDraw(transform, false);
        }

		public void PrepareQuads() {
			foreach (var v in this.quads) {
                // Icons follow Alpha and fade to 20% when the button is disabled.
                v.Key.Color = new Vector4(1, 1, 1, 1) * Alpha * (enabled? 1 : 0.2f);
				// Stored offsets are relative to the text position and give the icon's horizontal
				// center.
				v.Key.Position = v.Value + text.Position - new Vector2(v.Key.Width * 0.5f, 0);
				v.Key.Transform = text.Transform;
				v.Key.Brightness = Brightness;
				v.Key.UseLayerLayout = text.UseLayerLayout;
			}
		}

        public void PrepareDraw(ProcyonPlatform.Math.Matrix transform, bool useLayerLayout) {
            back.Transform = transform;
            back.UseLayerLayout = useLayerLayout;
            text.Transform = transform;
            text.UseLayerLayout = useLayerLayout;

            Vector4 bcolor =
                new Vector4(Brightness, Brightness, Brightness, 1);
            // Text RGB is scaled by Brightness while its alpha stays at color.W * Alpha.
            Vector4 textColor = color * Alpha;
            textColor.X *= Brightness;
            textColor.Y *= Brightness;
            textColor.Z *= Brightness;

            back.Color0 = Colors.ItemBack * Alpha;
            // Color1 depends on the enabled and highlight state; Color0 is always ItemBack.
            back.Color1 = (Enabled ?
                        (Hilight ? Colors.BackSelected
                                 : Colors.BackNormal)
                        : Colors.BackDisabled) *
                                 bcolor * Alpha;
            text.Color = textColor;
            text.ShadowColor = Colors.Shadow * Alpha;

            PrepareQuads();
        }

        public override bool Hilight {
            get {
                return hilight;
            }
            set {
                hilight = value;
                // Only the stored color changes here; it reaches the text on the next PrepareDraw.
                if (!enabled) {
                    color = Colors.Disabled;
                } else {
                    if (hilight) {
                        color = Colors.Selected;                        
                    } else {
                        color = Colors.Normal;
                    }
                }
            }
        }

        public override void HandleInput(IController controller) {
            if (controller.MenuSelect) {
                ProcyonContext.SoundEffects.Play("UI_MenuForward");
                this.clickCallback();
            }
        }

        public override bool TestMouse() {
            // Returns true while the pointer is over an enabled, selectable background, even
            // without a press; the callback runs only on a press.
            if (!Selectable || !Enabled)
                return false;
            if (!back.TestMouse())
                return false;

            if (ProcyonContext.ControlManager.MousePressed) {
                ProcyonContext.SoundEffects.Play("UI_MenuForward");
                this.clickCallback();
            }

            return true;
        }

        static Vector4[] cornerScratch = new Vector4[4];
        public void ReflowWidth() {
            // Adds one inset on each side. With back.Scale 1 and text width 3, the width is 3 + 2
            // × 0.711 × 1.5 ≈ 5.13.
            SetWidth(text.Width + widthMultiplier * padding * back.Scale * 2);
        }

        public void SetWidth(float width) {
            // The width is converted to unscaled units, then laid out as a left piece from 0 to
            // 0.711, a stretched middle, and a right piece ending at width; for 5.13 the middle
            // spans 0.711 to 4.42.
            width /= back.Scale;
            back.ClearQuads();
            back.AddQuad(0, widthMultiplier, 0, 18 / 144.0f);
            back.AddQuad(widthMultiplier, width - widthMultiplier, 18 / 144.0f, 18 / 144.0f);
            back.AddQuad(width - widthMultiplier, width, 18 / 144.0f, 36 / 144.0f);
        }


        public override float Width {
            get {
                return back.Width;
            }
        }

        public override float Height {
            get {
                return back.Height;
            }
        }

        public override float Brightness { get; set; }

        public override float X {
            get {
                return text.Position.X;
            }
            set {
                // The background starts one inset left of the text, matching the padding
                // ReflowWidth adds.
                back.Position = new Vector2(value - widthMultiplier * padding * back.Scale, back.Position.Y);
                text.Position = new Vector2(value, text.Position.Y);
            }
        }

        public override float Y {
            get {
                return back.Position.Y;
            }
            set {
                back.Position = new Vector2(back.Position.X, value);
                // The text sits 70% of the spare vertical space down: a back height of 1 and a
                // text height of 0.6 put it 0.28 below the top.
                text.Position = new Vector2(text.Position.X, back.Position.Y + (back.Height - text.Height) * 0.7f);
            }
        }

        public override void AddItem(MenuBase menu) {
            // Stored so ChangeText can swap icon quads while the button is in the menu.
            this.menu = menu;
            menu.AddElement(back);
            menu.AddElement(text);
			foreach (var v in quads) {
				menu.AddElement(v.Key);
			}
        }

        public override void RemoveItem(MenuBase menu) {
            menu.RemoveElement(back);
            menu.RemoveElement(text);
			foreach (var v in quads) {
				menu.RemoveElement(v.Key);
			}
        }
    }
}
