/*
 * An abstract pager that shows ten rows of score data supplied by a subclass through AddTitles,
 * GetItemCount, GetItemData and GetMode. Refresh keeps scrollOffset within range, then fills each
 * row with its 1-based rank and data, or clears the row if it has no item. It also enables the
 * four page buttons to match the offset. The page callbacks and controller shortcuts move the
 * offset by a full page and rely on Refresh to correct any value that goes past either end.
 */
using System;
using System.Collections.Generic;
using DallaLio.Link;
using ProcyonPlatform.Math;
using DallaLio.UI.Menus;
using DallaLio.Layers;
using DallaLio.Game;
using ProcyonPlatform;
using DallaLio.Game.Level;

namespace DallaLio.UI
{
    internal abstract class Multimenu : MenuBase
    {
        public delegate void TriggerItem(int which);
        public TriggerItem OnItemTriggered;

        protected abstract void AddTitles();

        protected abstract void GetItemData(int whichItem, out long score, out string name, out DateTime dateTime, out int livesLost, out int stage);

        protected abstract int GetItemCount();

        protected abstract LivesMode GetMode();

        List<HighScoreItem> itemButtons = new List<HighScoreItem>();

        MenuButton[] navButtons;

        /// <summary>
        /// The number of rows shown at once, which is also the page step.
        /// </summary>
        const int ItemCount = 10;

        int scrollOffset = 0;

        int firstItemIndex;

        protected virtual void Refresh()
        {
            int itemCount = GetItemCount();

            // Clamping example: with 23 items and 10 rows, an offset of 20 becomes 13, so rows
            // show ranks 14 to 23. With fewer than 10 items the computed offset is negative and is
            // reset to 0.
            if (scrollOffset < 0) scrollOffset = 0;
            if (scrollOffset + itemButtons.Count > itemCount)
            {
                scrollOffset = itemCount - itemButtons.Count;
                if (scrollOffset < 0) scrollOffset = 0;
            }
            for (int i = 0; i < itemButtons.Count; i++)
            {
                if (i + scrollOffset < itemCount)
                {
                    long cScore;
                    string cName;
                    DateTime cTime;
                    int cLives, cStage;
                    GetItemData(i + scrollOffset, out cScore, out cName, out cTime, out cLives, out cStage);
                    // The rank shown is the absolute item index plus one.
                    itemButtons[i].ChangeData(i + scrollOffset + 1, cScore, cName, cTime, cLives, cStage, GetMode());
                }
                else
                {
                    itemButtons[i].ClearText();
                }
            }

            // First and Previous are enabled only when the list is not at the top. Next and Last
            // are enabled only while items remain below; with 23 items at offset 13, they are
            // disabled.
            navButtons[0].Enabled = scrollOffset != 0;
            navButtons[1].Enabled = scrollOffset != 0;
            navButtons[2].Enabled = scrollOffset < itemCount - itemButtons.Count;
            navButtons[3].Enabled = scrollOffset < itemCount - itemButtons.Count;
        }

        public Multimenu(IRenderer renderer, ILoader content, MenuBase parent, IFont font, IController controller)
            : base(renderer, parent, font, controller, true)
        {
            MenuBackdrop.Add(renderer, content, font, MenuBackdropType.Darken);

            
            scrollOffset = 0;

            AddTitles();

            firstItemIndex = menuItems.Count;

            for (int i = 0; i < ItemCount; i++)
            {
                // Rows alternate the boolean argument by index parity, starting with true for the
                // first row.
                itemButtons.Add(new HighScoreItem(renderer, content, font, 0.65f, ((i & 1) == 0)));
                itemButtons[i].X = -3f;
                AddMenuItem(itemButtons[i]);
            }

            AddTitle("", 0.25f, MenuTextScale);

            navButtons = AddSmallButtons(new SmallButtonData[]{
                new SmallButtonData ("%LS% First Page", OnFirstPage),
                new SmallButtonData ("%LT% Previous Page", OnPrevPage),
                new SmallButtonData ("%RT% Next Page", OnNextPage),
                new SmallButtonData ("%RS% Last Page", OnLastPage)});

            // The list starts at offset 0, so the backward buttons begin disabled; a subclass's
            // first Refresh sets all four.
            navButtons[0].Enabled = false;
            navButtons[1].Enabled = false;
        }

        private void OnNextPage()
        {
            scrollOffset += itemButtons.Count;
            Refresh();
        }

        private void OnPrevPage()
        {
            scrollOffset -= itemButtons.Count;
            Refresh();
        }

        private void OnFirstPage()
        {
            scrollOffset = 0;
            Refresh();
        }

        private void OnLastPage()
        {

            // With fewer items than rows this gives a negative offset, which Refresh clamps to 0.
            scrollOffset = GetItemCount() - itemButtons.Count;
            Refresh();
        }


        protected override void TickInternal(float dt)
        {
            // Several shortcuts in the same tick are applied in this order, each followed by its
            // own Refresh.
            if (controller.MenuPageDown)
                OnNextPage();
            if (controller.MenuPageUp)
                OnPrevPage();
            if (controller.MenuHome)
                OnFirstPage();
            if (controller.MenuEnd)
                OnLastPage();

            base.TickInternal(dt);
        }

        protected void ResetScroll()
        {
            scrollOffset = 0;
            Refresh();
        }

        protected override bool CanExit(bool forceExit)
        {
            bool result = base.CanExit(forceExit);

            // The backdrop is removed whenever the exit is allowed or forced.
            if (result || forceExit)
            {
                MenuBackdrop.Remove();
            }

            return result;
        }
    }
}
