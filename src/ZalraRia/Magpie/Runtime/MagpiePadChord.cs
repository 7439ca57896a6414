/*
 * Parses "+"-joined gamepad button chords and detects a chord press. A press fires when every
 * button is held and at least one reports down, and only then are the buttons consumed.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Magpie.Runtime;

internal static class MagpiePadChord
{
    internal static PadButton[] Parse(string text)
    {
        // Blank text or text over 256 characters yields an empty chord, which never fires.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 256) return Array.Empty<PadButton>();
        string[] tokens = text.Split('+');
        // More than 16 tokens also yields an empty chord.
        if (tokens.Length > 16) return Array.Empty<PadButton>();
        var result = new List<PadButton>(tokens.Length);
        // One unparseable or repeated token rejects the whole chord; repeating a button yields an
        // empty array.
        foreach (string token in tokens)
            if (!GamepadMap.TryParse(token, out PadButton button) || result.Contains(button))
                return Array.Empty<PadButton>();
            else result.Add(button);
        return result.ToArray();
    }

    internal static bool Pressed(IReadOnlyList<PadButton> chord, bool active, bool allowed,
        Func<PadButton, bool> held, Func<PadButton, bool> down, Action<PadButton> consume)
    {
        if (!active || !allowed || chord.Count == 0) return false;
        bool edge = false;
        foreach (PadButton button in chord)
        {
            // Any button not held cancels the chord at once.
            if (!held(button)) return false;
            // Holding the whole chord does not fire; at least one button must report down.
            edge |= down(button);
        }
        if (!edge) return false;
        // Buttons are consumed only when the chord fires, and every one of them is.
        foreach (PadButton button in chord) consume(button);
        return true;
    }
}
