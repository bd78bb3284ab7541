/*
 * Menu that shows one textured image beside its items. It adds a darkening backdrop only if none
 * is on the layer stack and removes it on exit only if it added it. Each tick places the image
 * from the camera, the menu depth and the first menu item, then fades or tints it by depth.
 */
using System;
using System.Collections.Generic;

namespace DallaLio.UI.Menus
{
    using DallaLio.Link;
    using DallaLio.Layers;
    using ProcyonPlatform.Math;

    class ImageMenuBase : MenuBase
    {
        bool removeBack;
        TexturedQuad helpImage;

        public ImageMenuBase(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller, string imagePath)
            : base(renderer, parent, font, controller, true)
        {
            SetButtonText("", null, "", null, "Back", new Action(MenuBackCallback));

            helpImage = new TexturedQuad(renderer, content, 1.9145299f, 1.0769231f, 0.002f, imagePath);
            helpImage.Position = new Vector2(0, 0);
            helpImage.UseLayerLayout = false;

            AddElement(helpImage);

            if (!LayerManager.Contains(typeof(DarkenMenuBackdrop)))
            {
                removeBack = true;
                MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Darken);
            }
        }

        protected override bool CanExit(bool forceExit)
        {
            bool exit = base.CanExit(forceExit);

            if (exit || forceExit)
                if (removeBack)
                    MenuBackdrop.Remove();

            return exit;
        }

        protected override void TickInternal(float dt)
        {
            base.TickInternal(dt);

            // The transform is rebuilt every tick from the letterbox viewport size and pushed
            // along z by depth * 10. menuItems[0] must exist, since the image is positioned from
            // its height.
            Matrix proj = camera.CreateProj(ProcyonContext.Renderer.LetterboxViewport.Width, ProcyonContext.Renderer.LetterboxViewport.Height);
            Matrix view = camera.CreateView();
            Matrix vp = view * proj;

            helpImage.Transform = Matrix.Multiply(Matrix.Multiply(Matrix.CreateTranslation(new Vector3(0, 0, depth * 10)), fontTransform), vp);
            helpImage.Position = new Vector2(-helpImage.Width * 1.2f, menuItems[0].Height * 1.2f);

            // For negative depth the image fades and all four color channels are scaled. Going
            // forward, alpha is clamp((1 - t) * 4 - 3), which is nonzero only while t < 0.25; t =
            // 0.1 gives 0.6 before SmoothStart. Going back, alpha is clamp(t * 2 - 1); t = 0.75
            // gives 0.5 before SmoothEnd.
            if (depth < 0)
            {
                float alpha;

                if (transitioningForward)
                {
                    alpha = 1 - transitionT;
                    alpha = System.Math.Min(1, System.Math.Max(0, alpha * 4 - 3));
                    alpha = Math.Interpolation.SmoothStart(alpha);
                }
                else
                {
                    alpha = transitionT;
                    alpha = System.Math.Min(1, System.Math.Max(0, alpha * 2 - 1));
                    alpha = Math.Interpolation.SmoothEnd(alpha);
                }

                helpImage.Color = new Vector4(1, 1, 1, 1) * (alpha);
            }
            else if (depth > 0)
            {
                float s = Math.Interpolation.SmoothBoth(1, .35f, depth * .5f);
                helpImage.Color = new Vector4(s, s, s, 1);
            }   
        }
    }
}
