/*
 * Two modal windows that collect a map width and height with sliders from 30 to 1000.
 * Dialog_CurrentMapResizePrompt draws its content in a scroll view above a fixed footer. On
 * confirm it calls TryResizeCurrentMap, and only on success reports the size through its callback
 * and closes. Dialog_NextMapSizePrompt starts from the active settings, stores the chosen size
 * with NextMapOnlyPending set, then runs its confirm callback and closes. In an orbit context it
 * only offers to continue without storing a size.
 */
using System;
using RimWorld;
using Verse;
using UnityEngine;

namespace DynamicMapSize
{
    public sealed class Dialog_CurrentMapResizePrompt : Window
    {
        /// <summary>
        /// Slider values, kept within 30..1000 from the constructor on.
        /// </summary>
        private int chosenWidth;
        private int chosenHeight;
        private readonly Action<int, int> onApplied;
        private Vector2 scrollPosition;
        /// <summary>
        /// Content height measured on the previous frame; 440 is the starting estimate until the
        /// first frame measures the real height.
        /// </summary>
        private float contentHeight = 440f;

        public override Vector2 InitialSize => new Vector2(650f, 400f);

        public Dialog_CurrentMapResizePrompt(int initialWidth, int initialHeight, Action<int, int> onApplied)
        {
            this.onApplied = onApplied;
            this.chosenWidth = Mathf.Clamp(
                initialWidth,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension);
            this.chosenHeight = Mathf.Clamp(
                initialHeight,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension);
            // Pauses the game while open. Enter does not close it and clicks outside are absorbed,
            // so only the footer buttons or the close X end it.
            this.forcePause = true;
            this.doCloseX = true;
            this.absorbInputAroundWindow = true;
            this.closeOnClickedOutside = false;
            this.closeOnAccept = false;
        }

        public override void DoWindowContents(Rect inRect)
        {
            const float footerHeight = 36f;
            const float footerTopGap = 10f;

            // The scroll area takes everything above the footer; e.g. an inRect 364 high leaves
            // 364 - 36 - 10 = 318.
            Rect scrollRect = new Rect(
                inRect.x,
                inRect.y,
                inRect.width,
                inRect.height - footerHeight - footerTopGap
            );

            // The view is 16 pixels narrower than the area and always at least one pixel taller
            // than it.
            Rect viewRect = new Rect(
                0f,
                0f,
                scrollRect.width - 16f,
                Mathf.Max(contentHeight, scrollRect.height + 1f)
            );

            Widgets.BeginScrollView(scrollRect, ref scrollPosition, viewRect);

            var listing = new Listing_Standard();
            CompactUi.Begin(listing, viewRect);

            CompactUi.DrawSectionHeader(
                listing,
                "Current Map Reroll",
                "Recreate the currently loaded ground map tile using a new target size.",
                true
            );

            CompactUi.DrawWarning(
                listing,
                "Create a backup save first. Rerolls rebuild game state and can increase load times or reduce performance."
            );

            listing.Label("This recreates the current map tile at the selected size.");
            listing.Label("Buildings, items, terrain, and filth are regenerated.");
            listing.Label("Save before using this option.");

            CompactUi.SectionGap(listing);

            // The label text is built from the value before the slider is drawn, so during a drag
            // it shows the previous frame's value.
            CompactUi.DrawSliderWithLabel(
                listing,
                DynamicMapSizeText.WidthValue(chosenWidth),
                ref chosenWidth,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString()
            );

            CompactUi.DrawSliderWithLabel(
                listing,
                DynamicMapSizeText.HeightValue(chosenHeight),
                ref chosenHeight,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString()
            );

            listing.Label(DynamicMapSizeText.TargetMapRerollSize(chosenWidth, chosenHeight));
            listing.Label(DynamicMapSizeText.RecommendedSize(
                DynamicMapSizeSettings.RecommendedMinDimension,
                DynamicMapSizeSettings.RecommendedMaxDimension));

            // The measured height plus 12 pixels of padding is read before End, and it sizes the
            // view on the next frame.
            float usedHeight = listing.CurHeight + 12f;
            listing.End();

            Widgets.EndScrollView();

            contentHeight = Mathf.Max(scrollRect.height + 1f, usedHeight);

            Rect footerRect = new Rect(
                inRect.x,
                scrollRect.yMax + footerTopGap,
                inRect.width,
                footerHeight
            );

            // The footer callbacks only set flags, so the resize and Close run after
            // DrawTwoButtons has ended both of its listings.
            bool confirmClicked = false;
            bool cancelClicked = false;

            CompactUi.DrawTwoButtons(
                footerRect,
                "Reroll current map",
                "Cancel",
                () => confirmClicked = true,
                () => cancelClicked = true
            );

            if (confirmClicked)
            {
                // On failure the dialog stays open and shows the reason, so the player can pick
                // another size or cancel.
                if (CurrentMapResizeUtility.TryResizeCurrentMap(chosenWidth, chosenHeight, out var failureReason))
                {
                    onApplied?.Invoke(chosenWidth, chosenHeight);
                    Close();
                }
                else
                {
                    Messages.Message(
                        DynamicMapSizeText.MapRerollFailed(failureReason),
                        MessageTypeDefOf.RejectInput,
                        false
                    );
                }
            }

            if (cancelClicked)
            {
                Close();
            }
        }
    }

    public sealed class Dialog_NextMapSizePrompt : Window
    {
        private int chosenWidth;
        private int chosenHeight;
        private readonly Action onConfirm;
        private readonly object[] context;

        public override Vector2 InitialSize => new Vector2(620f, 380f);

        /// <summary>
        /// onConfirm may be null; it runs after Apply, or after Continue in orbit. context holds
        /// the settle call's arguments for the orbit check.
        /// </summary>
        public Dialog_NextMapSizePrompt(Action onConfirm = null, object[] context = null)
        {
            this.doCloseX = true;
            this.forcePause = true;
            this.absorbInputAroundWindow = true;
            this.closeOnClickedOutside = false;
            this.closeOnAccept = false;
            this.onConfirm = onConfirm;
            this.context = context;

            var settings = DynamicMapSizeSettingsProvider.ActiveSettings;
            // Falls back to 250x250 when there are no active settings.
            chosenWidth = settings?.MapWidth ?? DynamicMapSizeSettings.DefaultMapDimension;
            chosenHeight = settings?.MapHeight ?? DynamicMapSizeSettings.DefaultMapDimension;
        }

        public override void DoWindowContents(Rect inRect)
        {
            var listing = new Listing_Standard();
            CompactUi.Begin(listing, inRect);

            CompactUi.DrawSectionHeader(
                listing,
                "Map Size Controls",
                "Set width and height for the next generated map.",
                true
            );

            // In orbit the sliders are not drawn and no size is stored; continuing runs the
            // callback with the settings unchanged.
            if (OdysseyOrbitUtility.IsOrbitContextForArguments(context))
            {
                CompactUi.DrawInfoBox(
                    listing,
                    "Odyssey orbit detected: Dynamic Map Size Snapshot override is disabled in orbit.",
                    CompactUi.InfoTone.Warning
                );
                listing.Label("Leave orbit to use map-size override again.");
                CompactUi.SectionGap(listing);

                if (CompactUi.DrawPrimaryButton(listing, "Continue without override"))
                {
                    // Exceptions from the callback are logged and swallowed so the window still
                    // closes.
                    try { onConfirm?.Invoke(); }
                    catch (Exception ex)
                    {
                        Log.Error($"[DynamicMapSize] Failed to continue settle flow while orbit-locked: {ex}");
                    }

                    Close();
                }

                if (CompactUi.DrawSecondaryButton(listing, "Close"))
                {
                    Close();
                }

                listing.End();
                return;
            }

            CompactUi.DrawSliderWithLabel(
                listing,
                DynamicMapSizeText.WidthValue(chosenWidth),
                ref chosenWidth,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString()
            );

            CompactUi.DrawSliderWithLabel(
                listing,
                DynamicMapSizeText.HeightValue(chosenHeight),
                ref chosenHeight,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString()
            );

            listing.Label(DynamicMapSizeText.NextMapSize(chosenWidth, chosenHeight));
            listing.Label("Performance note: Very large maps can heavily impact TPS/FPS.");
            listing.Label(DynamicMapSizeText.RecommendedSize(
                DynamicMapSizeSettings.RecommendedMinDimension,
                DynamicMapSizeSettings.RecommendedMaxDimension));
            CompactUi.SectionGap(listing);

            if (CompactUi.DrawPrimaryButton(listing, "Apply and continue"))
            {
                // Settings are written before onConfirm runs, so the continued flow already sees
                // the new size and the pending flag.
                var settings = DynamicMapSizeSettingsProvider.ActiveSettings;
                if (settings != null)
                {
                    settings.MapWidth = chosenWidth;
                    settings.MapHeight = chosenHeight;
                    settings.Clamp();
                    settings.NextMapOnlyPending = true;
                    DynamicMapSizeSettingsProvider.NotifyActiveSettingsChanged();
                }

                try { onConfirm?.Invoke(); }
                catch (Exception ex)
                {
                    Log.Error($"[DynamicMapSize] Failed to continue settle flow after confirmation: {ex}");
                }

                Close();
            }

            // Cancel closes without touching the settings or running onConfirm.
            if (CompactUi.DrawSecondaryButton(listing, "Cancel"))
            {
                Close();
            }

            listing.End();
        }
    }
}
