// Stand-in for Crucible's input: the world input context, keys and pad buttons held and newly down this frame, pad button names.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    public enum InputContext
    {
        World,
    }

    public enum PadButton
    {
        A, B, X, Y, LB, RB, LT, RT, LS, RS, Back, Start, DPadUp, DPadDown, DPadLeft, DPadRight,
    }

    public static class GamepadMap
    {
        public static bool TryParse(string text, out PadButton button)
        {
            button = default;
            string name = text?.Trim() ?? "";
            return name.Length > 0 && name.All(char.IsLetter) && System.Enum.TryParse(name, true, out button);
        }
    }

    // The game feeds SetKey/SetPad as devices report and calls EndFrame after each frame.
    public static class CyribexInput
    {
        private static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>(), keysDown = new HashSet<KeyCode>();
        private static readonly HashSet<PadButton> padHeld = new HashSet<PadButton>(), padDown = new HashSet<PadButton>();

        // Whether the last input came from a gamepad.
        public static bool GamepadActive { get; set; }

        // No menu or text field takes the focus here: the world has the input while Crucible is ready.
        public static bool Allows(InputContext context) => Plugin.IsReady;

        public static bool Pressed(KeyboardShortcut shortcut, InputContext context) =>
            Allows(context) && shortcut.MainKey != KeyCode.None && keysDown.Contains(shortcut.MainKey) && shortcut.Modifiers.All(keysHeld.Contains);

        public static bool PadHeld(PadButton button) => padHeld.Contains(button);

        public static bool PadDown(PadButton button) => padDown.Contains(button);

        // A consumed press is not seen again this frame.
        public static void PadConsume(PadButton button) => padDown.Remove(button);

        public static void SetKey(KeyCode key, bool held)
        {
            if (!held) keysHeld.Remove(key);
            else if (keysHeld.Add(key)) keysDown.Add(key);
            GamepadActive &= !held;
        }

        public static void SetPad(PadButton button, bool held)
        {
            if (!held) padHeld.Remove(button);
            else if (padHeld.Add(button)) padDown.Add(button);
            GamepadActive |= held;
        }

        public static void EndFrame()
        {
            keysDown.Clear();
            padDown.Clear();
        }
    }
}
