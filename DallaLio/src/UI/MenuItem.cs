/*
 * Abstract base for one menu entry: subclasses supply drawing, input handling, mouse hit testing,
 * placement, size, brightness and highlight state, and attach themselves to or detach from a
 * MenuBase.
 */
using ProcyonPlatform.Math;
using DallaLio.Link;

namespace DallaLio.UI
{
    public abstract class MenuItem
    {
        public abstract void PrepareDraw(Matrix transform);

        public abstract bool Hilight { get; set; }

        public abstract void HandleInput(IController controller);

        public abstract void AddItem(MenuBase menu);
        public abstract void RemoveItem(MenuBase menu);

        public abstract bool TestMouse();

        public abstract float X { get; set; }
        public abstract float Y { get; set; }
        public abstract float Width { get; }
        public abstract float Height { get; }

        public bool Selectable { get; set; }

        public abstract float Brightness { get; set; }

        protected MenuItem(bool selectable)
        {
            // Hilight is abstract, so this assignment runs the subclass setter before the subclass
            // constructor body has run.
            Hilight = false;
            Selectable = selectable;
        }

        /// <summary>
        /// Does nothing by default; subclasses can override it to release their own resources.
        /// </summary>
        public virtual void Cleanup()
        {
        }
    }
}
