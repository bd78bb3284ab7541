/*
 * Draws one player slot on a join screen: a three-part back plate, a picture with a border, a
 * player number, and text whose inline quads come from MenuMessage.BuildQuadsAndSetText. SetGamer
 * picks the text, color and picture depending on whether a player is assigned and whether the slot
 * is Available; both the Player and Available setters route through it. TestMouse reports a click
 * only on an empty slot and leaves mouseOver set for PrepareDraw. PrepareDraw picks colors, lays
 * out every element from X and Y, and then clears mouseOver.
 */
using System.Collections.Generic;
using ProcyonPlatform.Math;
using DallaLio.Game;
using DallaLio.Layers;
using DallaLio.UI.Elements;
using DallaLio.Link;

namespace DallaLio.UI
{
    public class PlayerSelectButton : MenuItem
    {
        /// <summary>
        /// 640/900 is about 0.711, and the same value is reused as padding for the back plate
        /// segments.
        /// </summary>
        private const float widthMultiplier = 640.0f / 900.0f;
        private const float extraBackScale = 1.2f;

        private MenuItemBack back;
        private Text text;
        private Text playerNumber;
        private TexturedQuad picture;
        private TexturedQuad pictureBorder;
        private bool available;
        private PlayerInfo player;
        private ITexture defaultPic;
        private MenuBase menu;
        private bool mouseOver;
        private const float padding = widthMultiplier;
        /// <summary>
        /// Inline quads for the text, each with its offset from text.Position; SetText rebuilds
        /// them.
        /// </summary>
        private Dictionary<TexturedQuad, Vector2> quads = new Dictionary<TexturedQuad, Vector2>();

        public bool Available
        {
            get
            {
                return available;
            }
            set
            {
                // Rebuilding only on a real change avoids redoing the text quads when the same
                // value is assigned again.
                if (available != value)
                {
                    available = value;
                    SetGamer(player);
                }
            }
        }

        public PlayerInfo Player
        {
            get
            {
                return player;
            }
            set
            {
                SetGamer(value);
            }
        }

        public PlayerSelectButton(IRenderer renderer, ILoader content, IFont font, PlayerInfo player, int pNumber, string defaultPic)
            : base(false)
        {
            // The default picture is loaded once here and shown for every assigned player.
            this.defaultPic = content.Load<ITexture>(defaultPic);
            this.back = new MenuItemBack(renderer);
            playerNumber = new Text(renderer, font, 1, 1.0f);
            playerNumber.Scale = MenuBase.MenuTextScale * 0.6f;
            playerNumber.DisplayNumber = pNumber;
            playerNumber.OriginX = OriginX.Left;
            playerNumber.OriginY = OriginY.Top;
            playerNumber.ShadowOffset = new Vector2(0.01f, 0.01f);
            playerNumber.UseLayerLayout = false;
            playerNumber.Color = Colors.Selected;

            text = new Text(renderer, font, 16, 1.0f);
            text.OriginX = OriginX.Left;
            text.OriginY = OriginY.Top;
            text.Scale = MenuBase.MenuTextScale * 1.6f;
            text.ShadowOffset = new Vector2(0.01f, 0.01f);
            text.UseLayerLayout = false;
            picture = new TexturedQuad(renderer, content, MenuBase.MenuTextScale * 2.0f, MenuBase.MenuTextScale * 2.0f, 0.04f);
            picture.OriginX = OriginX.Left;
            picture.OriginY = OriginY.Top;
            picture.UseLayerLayout = false;
            // Runs before pictureBorder exists and while menu is still null, so SetText only
            // builds quads and adds nothing to a menu.
            SetGamer(player);
            pictureBorder = new TexturedQuad(renderer, content, MenuBase.MenuTextScale * 2.0f, MenuBase.MenuTextScale * 2.0f, 0.02f, "EmptyGamerPicture");
            pictureBorder.OriginX = OriginX.Left;
            pictureBorder.OriginY = OriginY.Top;
            pictureBorder.UseLayerLayout = false;
            float backSlotWidth = 5;

            back.Scale = picture.Height * 1.6f;
            back.UseLayerLayout = false;
            // The three calls chain their first two arguments: -0.711 to 0, 0 to 4.289, and 4.289
            // to 5 with backSlotWidth 5, so the pieces meet edge to edge.
            back.AddQuad(-padding, 0, 0.5f, 5.0f / 8.0f);
            back.AddQuad(0, backSlotWidth - padding, 5.0f / 8.0f, 5.0f / 8.0f);
            back.AddQuad(backSlotWidth - padding, backSlotWidth, 5.0f / 8.0f, 6.0f / 8.0f);
        }

        private void SetText(string str)
        {
            // Old quads leave the menu before the dictionary is rebuilt and new ones join
            // afterwards, once AddItem has supplied a menu.
            if (menu != null)
            {
                foreach (var kv in quads)
                    menu.RemoveElement(kv.Key);
            }

            // An empty slot passes a null controller.
            MenuMessage.BuildQuadsAndSetText(ProcyonContext.Renderer, ProcyonContext.Loader, player != null ? player.Controller : null, str, text, quads);
            
            if (menu != null)
            {
                foreach (var kv in quads)
                    menu.AddElement(kv.Key);
            }
        }

        private void SetGamer(PlayerInfo player)
        {
            this.player = player;
            if (player != null)
            {
                text.Scale = MenuBase.MenuTextScale;
                // Requires a non-null Controller on the player. IsGamepad picks the input label,
                // and the string keeps its %...% markers for BuildQuadsAndSetText.
                SetText(string.Format("{0}\n{1} - %MB% to exit, %MS% to start",
                    player.Gamertag, player.Controller.IsGamepad ? "Xbox Gamepad" : "Key/Mouse"));
                picture.Texture = defaultPic;
                text.Color = Colors.Normal;
            }
            else
            {
                text.Scale = MenuBase.MenuTextScale;
                // available defaults to false, so a new empty slot shows the waiting message until
                // Available is set to true.
                if (available)
                    SetText("No Player\nPress %XA% or %KA% to join");
                else
                    SetText("Waiting for Player 1 to join");
                text.Color = Colors.Disabled;
                picture.Texture = null;
            }
        }

        public override void HandleInput(IController controller)
        {
        }

        public override float Width
        {
            get { return 1.3091921f + picture.Width; }
        }

        public override float Height
        {
            get { return back.Height; }
        }

        public override bool Hilight { get;
            set; }

        public override float Brightness { get;
            set; }

        public override float X { get;
            set; }

        public override float Y { get;
            set; }

        public override void AddItem(MenuBase menu)
        {
            this.menu = menu;
            menu.AddElement(back);
            menu.AddElement(text);
            menu.AddElement(picture);
            menu.AddElement(pictureBorder);
            menu.AddElement(playerNumber);
            
            foreach (var kv in quads)
                menu.AddElement(kv.Key);
        }

        public override void RemoveItem(MenuBase menu)
        {
            this.menu = menu;
            menu.RemoveElement(back);
            menu.RemoveElement(text);
            menu.RemoveElement(picture);
            menu.RemoveElement(pictureBorder);
            menu.RemoveElement(playerNumber);
            
            foreach (var kv in quads)
                menu.RemoveElement(kv.Key);
        }

        public override bool TestMouse()
        {
            mouseOver = false;
            if (player != null)
                return false;
            // Returns true only for an empty slot under the cursor while the mouse is pressed;
            // hovering without a press still leaves mouseOver true.
            if (!back.TestMouse())
                return false;
            mouseOver = true;
            if (ProcyonContext.ControlManager.MousePressed)
                return true;
            return false;
        }

        public override void PrepareDraw(Matrix transform)
        {
            // Colors follow a fixed priority: hover first, then unavailable, then occupied, then
            // empty and available.
            if (mouseOver)
            {
                text.Color = Colors.Selected;
                back.Color1 = Colors.BackSelected;
            }
            else if (!Available)
            {
                back.Color1 = Colors.Disabled;
                text.Color = Colors.Disabled;
            }
            else if (player != null)
            {
                back.Color1 = Colors.Disabled;
                text.Color = Colors.Normal;
            }
            else
            {
                back.Color1 = Colors.BackNormal;
                text.Color = Colors.Disabled;
            }

            text.Transform = transform;
            playerNumber.Transform = transform;
            picture.Transform = transform;
            pictureBorder.Transform = transform;
            back.Transform = transform;

            // Centers the picture vertically in the taller back plate: a back 0.32 high with a
            // picture 0.2 high gives a backOffset of 0.06.
            float backOffset = (back.Height - picture.Height) * 0.5f;
            // Every element sits 1.0 left of X. The text starts 1.1 picture widths to the right
            // and is centered vertically against the picture; the player number sits just left of
            // the picture.
            back.Position = new Vector2(X - 1.0f, Y);
            text.Position = new Vector2(X + picture.Width * 1.1f - 1.0f, Y + backOffset + (picture.Height - text.Height) * 0.5f);
            picture.Position = new Vector2(X - 1.0f, Y + backOffset);
            pictureBorder.Position = new Vector2(X - 1.0f, Y + backOffset);
            playerNumber.Position = new Vector2(X - playerNumber.Width * 1.1f - 1.0f, Y + backOffset);

            // Scales RGB only and leaves alpha at 1. It is applied after the state colors are
            // chosen, so every state dims alike.
            var brightness = new Vector4(Brightness, Brightness, Brightness, 1.0f);
            text.Color *= brightness;
            back.Color1 *= brightness;
            playerNumber.Color = Colors.Selected * brightness;

            picture.Brightness = Brightness;
            pictureBorder.Brightness = Brightness;

            foreach (var kv in quads)
            {
                kv.Key.Brightness = Brightness;
                // The offset is the quad's horizontal center, because half the quad width is
                // subtracted from offset plus text position.
                kv.Key.Position = kv.Value + text.Position - new Vector2(kv.Key.Width * 0.5f, 0);
                kv.Key.Transform = transform;
            }

            // Cleared after each draw, so hover shows only on frames where TestMouse has just
            // found the cursor over the slot.
            mouseOver = false;
        }
    }
}
