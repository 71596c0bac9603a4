/*
 * Tracks a per-key state machine for key values 0 to 255 in one static array shared by every
 * caller. UpdateKeyState advances a key on each input event, and the query methods consume the
 * one-shot states: reading just_pressed turns it into pressed and reading released turns it into
 * not_pressed, so each edge is reported once.
 */
using System.Windows.Forms;

namespace Patcher
{
    public class KeyStates
    {
        /// <summary>
        /// Indexed by key value; a value outside 0 to 255 throws IndexOutOfRangeException.
        /// </summary>
        private static KeyState[] state = new KeyState[256];

        public static KeyState UpdateKeyState(int keyValue, bool pressed)
        {
            // A press moves not_pressed or released to just_pressed, and just_pressed or pressed
            // to pressed; a release moves a held key to released and anything else to not_pressed.
            // The events press, press, up, up give just_pressed, pressed, released, not_pressed.
            state[keyValue] = !pressed
                ? (state[keyValue] == KeyState.just_pressed ||
                    state[keyValue] == KeyState.pressed ? state[keyValue] == KeyState.released ? KeyState.not_pressed : KeyState.released : KeyState.not_pressed)
                : ((state[keyValue] == KeyState.not_pressed || state[keyValue] == KeyState.released) ? KeyState.just_pressed :
                    (state[keyValue] == KeyState.just_pressed || state[keyValue] == KeyState.pressed) ? KeyState.pressed : KeyState.released);
            return state[keyValue];
        }

        public static KeyState UpdateKeyState(Keys keyCode, bool pressed)
        {
            return UpdateKeyState((int)keyCode, pressed);
        }

        public static KeyState GetKeyState(int keyValue)
        {
            return state[keyValue];
        }

        public static KeyState GetKeyState(Keys keyCode)
        {
            int keyValue = (int)keyCode;
            return state[keyValue];
        }

        public static bool IsKeyPressed(int keyValue)
        {
            var test = state[keyValue] == KeyState.just_pressed;
            if (test)
            {
                state[keyValue] = KeyState.pressed;
            }
            return test;
        }

        public static bool IsKeyPressed(Keys keyCode)
        {
            return IsKeyPressed((int)keyCode);
        }

        /// <summary>
        /// Also consumes just_pressed, so calling it before IsKeyPressed with no update in between
        /// makes IsKeyPressed return false.
        /// </summary>
        public static bool IsKeyDown(int keyValue)
        {
            var test = state[keyValue] == KeyState.just_pressed ||
                state[keyValue] == KeyState.pressed;
            if (test)
            {
                if (state[keyValue] == KeyState.just_pressed) state[keyValue] = KeyState.pressed;
            }
            return test;
        }

        public static bool IsKeyDown(Keys keyCode)
        {
            return IsKeyDown((int)keyCode);
        }

        public static bool IsKeyReleased(int keyValue)
        {
            var test = state[keyValue] == KeyState.released;
            if (test)
            {
                state[keyValue] = KeyState.not_pressed;
            }

            return test;
        }

        public static bool IsKeyReleased(Keys keyCode)
        {
            return IsKeyReleased((int)keyCode);
        }
    }
}
