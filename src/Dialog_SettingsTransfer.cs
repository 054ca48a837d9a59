/*
 * Shows a modal text area that starts with the current settings serialized as a JSON snapshot.
 * Buttons copy the text to the system clipboard, replace it from the clipboard, or apply it back
 * onto the same settings object. The text can be edited, so an import can come from pasted or
 * hand-edited text. The settings stay unchanged until Apply import succeeds.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace DynamicMapSize
{
    public sealed class Dialog_SettingsTransfer : Window
    {
        private readonly DynamicMapSizeSettings settings;
        private string transferText;

        public override Vector2 InitialSize => new Vector2(720f, 560f);

        public Dialog_SettingsTransfer(DynamicMapSizeSettings settings, DynamicMapSizeMod mod)
        {
            this.settings = settings;
            // With no settings object, the text area starts empty.
            transferText = settings == null ? string.Empty : DynamicMapSizeSettingsSnapshot.FromSettings(settings).ToJson();
            doCloseX = true;
            forcePause = true;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = false;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            CompactUi.Begin(listing, inRect);
            CompactUi.DrawSectionHeader(listing, "Import / Export", "Copy or paste a portable settings profile as plain JSON text.");
            Rect textRect = listing.GetRect(330f);
            // TextArea returns the edited text every frame, so transferText holds exactly what the
            // user sees and what Apply will parse.
            transferText = Widgets.TextArea(textRect, transferText ?? string.Empty);
            CompactUi.SectionGap(listing);
            Rect clipboardRowRect = listing.GetRect(36f);
            // The button callbacks only set flags, and the actions run after listing.End(), so the
            // layout is finished before the text changes or the window closes.
            bool copyClicked = false;
            bool pasteClicked = false;
            CompactUi.DrawTwoButtons(clipboardRowRect, "Copy export text", "Paste clipboard",
                () => copyClicked = true,
                () => pasteClicked = true);

            Rect applyRowRect = listing.GetRect(36f);
            bool applyClicked = false;
            bool closeClicked = false;
            CompactUi.DrawTwoButtons(applyRowRect, "Apply import", "Close",
                () => applyClicked = true,
                () => closeClicked = true);

            listing.End();

            if (copyClicked)
            {
                GUIUtility.systemCopyBuffer = transferText ?? string.Empty;
            }

            if (pasteClicked)
            {
                // A pasted value is shown on the next frame, and nothing is applied until Apply
                // import is pressed.
                transferText = GUIUtility.systemCopyBuffer ?? string.Empty;
            }

            if (applyClicked)
            {
                // On failure the window stays open with the text intact, so the user can correct
                // it and retry. Only a successful import notifies listeners and closes the window.
                if (DynamicMapSizeSettingsSnapshot.TryApplyJson(transferText, settings, out string error))
                {
                    DynamicMapSizeSettingsProvider.NotifyActiveSettingsChanged();
                    Messages.Message("Settings import succeeded.", MessageTypeDefOf.PositiveEvent, historical: false);
                    Close();
                }
                else
                {
                    Messages.Message(DynamicMapSizeText.ImportFailed(error), MessageTypeDefOf.RejectInput, historical: false);
                }
            }

            if (closeClicked)
            {
                Close();
            }
        }
    }
}
