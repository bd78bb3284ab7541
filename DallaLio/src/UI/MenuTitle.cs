/*
 * Draws a heading that cannot be selected: one Text element plus extra textured quads that
 * MenuMessage.BuildQuadsAndSetText builds from the string, each stored with its offset from the
 * text. The constructor and ChangeText fill the quads. AddItem records the owning menu and
 * registers the text and quads with it, and from then on ChangeText also swaps the quads inside
 * that menu. Each frame, PrepareDraw passes transform and brightness to the text, then
 * PrepareQuads lines the quads up against the text's current position.
 */
using System.Collections.Generic;
using ProcyonPlatform.Math;
using DallaLio.Layers;
using DallaLio.Math;
using DallaLio.Link;

namespace DallaLio.UI
{
    public class MenuTitle : MenuItem
    {
        private Text text;
        private IController controller;
        public MenuTitle(IRenderer renderer, IController controller, IFont font, string s, OriginX origin, float heightMultiplier)
            : this(renderer, controller, font, s, origin, heightMultiplier, 1.0f)
        {
        }

        /// <summary>
        /// Keys are the quads registered with the menu; values are each quad's offset from
        /// text.Position, filled by BuildQuadsAndSetText.
        /// </summary>
        private Dictionary<TexturedQuad, Vector2> quads = new Dictionary<TexturedQuad, Vector2>();
        private float heightMultiplier;
        /// <summary>
        /// Null until AddItem runs, so the ChangeText call in the constructor only builds quads and
        /// touches no menu.
        /// </summary>
        private MenuBase menu;


        public MenuTitle(IRenderer renderer, IController controller, IFont font, string s, OriginX origin, float heightMultiplier, float scale)
            : base(false)
        {
            this.controller = controller;
            this.heightMultiplier = heightMultiplier;
            text = new Text(renderer, font, s.Length, 1.0f);
            text.DisplayText = s;
            text.OriginX = origin;
            text.OriginY = OriginY.Top;
            text.UseLayerLayout = false;
            text.Scale = MenuBase.MenuTextScale * scale;
            text.ShadowOffset = new Vector2(-0.01f, 0.01f);
            text.Color = Colors.Header;
            Brightness = 1.0f;
            ChangeText(s);

            // No menu exists yet, so ChangeText has not recolored the new quads; they are made
            // opaque white here.
            foreach (var kv in quads)
            {
                kv.Key.Color = new Vector4(1, 1, 1, 1);
            }
        }

        public void ChangeText(string newText)
        {
            // Old quads leave the owning menu before the dictionary is rebuilt; otherwise the menu
            // would keep drawing quads this item no longer tracks.
            if (menu != null)
            {
                foreach (var kv in quads)
                    menu.RemoveElement(kv.Key);
            }

            MenuMessage.BuildQuadsAndSetText(ProcyonContext.Renderer, ProcyonContext.Loader, controller, newText, text, quads);

            if (menu != null)
            {
                foreach (var kv in quads)
                {
                    // New quads start fully transparent and stay hidden until the next
                    // PrepareQuads sets them to white.
                    kv.Key.Color = new Vector4(0, 0, 0, 0);
                    menu.AddElement(kv.Key);
                }
            }
        }

        public override void HandleInput(IController controller)
        {
        }

        public override bool TestMouse()
        {
            return false;
        }

        public override bool Hilight { get; set; }

        public void PrepareQuads()
        {
            foreach (var kv in quads)
            {
                kv.Key.Color = new Vector4(1, 1, 1, 1);
                // The offset marks the quad's horizontal center because half its width is
                // subtracted: an offset of (0.3, 0) with a 0.1-wide quad lands at text.Position.X
                // + 0.25.
                kv.Key.Position = kv.Value + text.Position - new Vector2(kv.Key.Width * 0.5f, 0);
                kv.Key.Transform = text.Transform;
                kv.Key.Brightness = Brightness;
                kv.Key.UseLayerLayout = text.UseLayerLayout;
            }
        }

        public override void PrepareDraw(Matrix transform)
        {
            text.Transform = transform;
            // Only RGB is scaled by Brightness and alpha stays 1, so a dimmed title stays opaque.
            // PrepareQuads then runs after the text has its new transform.
            text.Color = Colors.Header * new Vector4(Brightness, Brightness, Brightness, 1.0f);
            PrepareQuads();
        }

        public override float Width
        {
            get { return text.Width; }
        }

        public override float Height
        {
            // Reserves extra layout space: with heightMultiplier 1.5, a title 0.2 high takes 0.3.
            get { return text.Height * heightMultiplier; }
        }

        public override float Brightness { get; set; }

        public override float X
        {
            get
            {
                return text.Position.X;
            }
            set
            {
                text.Position = new Vector2(value, text.Position.Y);
            }
        }

        public override float Y
        {
            get
            {
                return text.Position.Y;
            }
            set
            {
                text.Position = new Vector2(text.Position.X, value);
            }
        }

        public override void AddItem(MenuBase menu)
        {
            this.menu = menu;
            menu.AddElement(text);
            foreach (var kv in quads)
            {
                menu.AddElement(kv.Key);
            }
        }

        public override void RemoveItem(MenuBase menu)
        {
            menu.RemoveElement(text);
            foreach (var kv in quads)
            {
                menu.RemoveElement(kv.Key);
            }
        }
    }
}
