/*
 * Shows a modal prompt that captures the next key press as the settings shortcut and passes it to
 * the caller through the onSelected callback. The current key is only displayed here, and the
 * dialog stores nothing itself, so saving the choice is up to the callback.
 */
using System;
using RimWorld;
using UnityEngine;
using Verse;

namespace DynamicMapSize
{
    public sealed class Dialog_SetShortcutKey : Window
    {
        private readonly KeyCode currentKey;
        private readonly Action<KeyCode> onSelected;

        public override Vector2 InitialSize => new Vector2(560f, 260f);

        public Dialog_SetShortcutKey(KeyCode currentKey, Action<KeyCode> onSelected)
        {
            this.currentKey = currentKey;
            this.onSelected = onSelected;
            forcePause = true;
            doCloseX = true;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = false;
            // Turned off so that pressing the accept key is captured as a shortcut instead of
            // closing the window.
            closeOnAccept = false;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            CompactUi.Begin(listing, inRect);
            CompactUi.DrawSectionHeader(listing, "Shortcut Controls", "Press any key to assign a shortcut for opening Dynamic Map Size Snapshot settings.");
            CompactUi.DrawInfoBox(listing, DynamicMapSizeText.CurrentKey(DynamicMapSizeMod.FormatHotkey(currentKey)));
            listing.Label("Backspace/Delete clears the shortcut. Escape closes this dialog.");
            CompactUi.SectionGap(listing);
            if (CompactUi.DrawSecondaryButton(listing, "Cancel"))
            {
                Close();
            }

            listing.End();

            Event current = Event.current;
            if (current == null || current.type != EventType.KeyDown)
            {
                return;
            }

            KeyCode key = current.keyCode;
            // Consumes every key-down, including ones that assign nothing, so the key does not
            // also reach other windows or game input.
            current.Use();
            // Escape closes without calling the callback, so the existing shortcut stays as it
            // was.
            if (key == KeyCode.Escape)
            {
                Close();
            }
            else if (key == KeyCode.Backspace || key == KeyCode.Delete)
            {
                // KeyCode.None means no shortcut, and the game component's hotkey check returns
                // early on None.
                onSelected?.Invoke(KeyCode.None);
                Close();
            }
            else if (key != KeyCode.None)
            {
                onSelected?.Invoke(key);
                Close();
            }
        }
    }
}
