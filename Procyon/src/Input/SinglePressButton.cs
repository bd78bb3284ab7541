/*
 * Turns a held button into discrete presses. A fresh press reports Pressed once. When delays are
 * allowed, holding the button repeats after a wait of 30 units of accumulated dt and then every 9
 * units; otherwise a held button reports only once.
 */
namespace Procyon.Input
{
    class SinglePressButton
    {
        bool alreadyPressed = false;
        float tick = 0.0f;
        float pressTick = 0.0f;
        bool firstPress = false;

        public bool Pressed
        {
            get;
            set;
        }

        public void Update(bool pressed, bool allowDelay, float dt)
        {
            tick += dt;

            if (!pressed)
            {
                alreadyPressed = false;
                firstPress = true;
            }

            float delay = 9.0f;

            if (firstPress)
            {
                delay = 30.0f;
            }

            // Without delay, pressTick keeps pace with tick, so the repeat wait never elapses
            // while the button is held.
            if (!allowDelay)
            {
                pressTick = tick;
            }

            if (alreadyPressed && (tick - pressTick < delay))
            {
                Pressed = false;

                return;
            }
            else
            {
                if (tick - pressTick >= delay)
                {
                    firstPress = false;
                }

                pressTick = tick;

                Pressed = pressed;

                alreadyPressed = pressed;
            }
        }

    }
}
