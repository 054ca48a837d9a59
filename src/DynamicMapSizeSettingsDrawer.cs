/*
 * Renders the mod's settings window as a scrolling, tabbed page. Draw lays out a header, a row of
 * tab buttons and the selected tab's section, then clamps the edited profile. It also passes the
 * measured content height back through a ref so the next frame sizes the scroll view. Map size,
 * border, overlay and one-time values are written to `settings`, the active profile, while scope
 * switches, reroll-tool visibility and the hotkey always go to `globalSettings`. Controls are
 * greyed out unless a game is running, using PushEnabled/PopEnabled pairs that must stay balanced.
 * Edits are persisted through the settings provider or the mod.
 */
using System;
using UnityEngine;
using Verse;

namespace DynamicMapSize
{
    internal sealed class DynamicMapSizeSettingsDrawer
    {
        private readonly DynamicMapSizeMod mod;
        private readonly DynamicMapSizeSettings globalSettings;
        /// <summary>
        /// Profile the panel edits: the per-save copy when one is active, otherwise the same object
        /// as globalSettings.
        /// </summary>
        private readonly DynamicMapSizeSettings settings;

        internal DynamicMapSizeSettingsDrawer(DynamicMapSizeMod mod, DynamicMapSizeSettings settings)
        {
            this.mod = mod;
            this.globalSettings = settings;
            // Resolved once here. ActiveSettings returns null when no global settings are loaded,
            // so the passed object is used instead. A later scope switch changes which profile is
            // edited only for a drawer constructed afterwards.
            this.settings = DynamicMapSizeSettingsProvider.ActiveSettings ?? settings;
        }

        /// <summary>
        /// Called every frame; contentHeight carries in the height measured on the previous frame
        /// and carries out this frame's measurement.
        /// </summary>
        internal void Draw(Rect inRect, ref Vector2 scrollPosition, ref float contentHeight)
        {
            // The view is 16 px narrower than the viewport to leave room for the vertical
            // scrollbar, and at least one pixel taller so scrolling is always possible. Example: a
            // 600 px viewport with 900 px measured last frame gives a 900 px view; with 400 px
            // measured it gives 601 px.
            Rect viewRect = new Rect(0f, 0f, inRect.width - 16f, Mathf.Max(contentHeight, inRect.height + 1f));

            Widgets.BeginScrollView(inRect, ref scrollPosition, viewRect);
            Listing_Standard listing = new Listing_Standard();
            CompactUi.Begin(listing, viewRect);
            // Evaluated once per frame so every section drawn below sees the same lock state.
            bool controlsEnabled = CanEditSettings();

            CompactUi.DrawPageHeader(
                listing,
                "Dynamic Map Size (Snapshot)",
                "Fine-tune map generation size, playable borders, and utility tools.");

            if (!controlsEnabled)
            {
                CompactUi.DrawInfoBox(listing,
                    "Settings are locked here. Load or start a save to unlock all controls.",
                    CompactUi.InfoTone.Warning);
            }

            DrawTabNavigation(listing);
            CompactUi.SectionGap(listing);
            DrawSelectedTab(listing, controlsEnabled);

            // Clamped after every widget has run, so values from sliders, presets and checkboxes
            // are back in range before anything reads them on the next frame.
            settings.Clamp();

            // Must be read before End; the 12 px adds bottom padding. Example: CurHeight 888 gives
            // 900, which becomes the next frame's view height unless the viewport is taller.
            float measuredHeight = listing.CurHeight + 12f;
            listing.End();
            Widgets.EndScrollView();
            contentHeight = Mathf.Max(inRect.height + 1f, measuredHeight);
        }

        /// <summary>
        /// Editing is allowed only while playing a loaded game, so outside a running game every
        /// control is shown locked.
        /// </summary>
        private static bool CanEditSettings()
        {
            return Verse.Current.ProgramState == ProgramState.Playing &&
                   Verse.Current.Game != null;
        }

        /// <summary>
        /// Tabs are drawn in OrderedTabs order. The selected tab is drawn active and its click is
        /// ignored, while clicking any other tab stores that tab as the selection on the mod.
        /// </summary>
        private void DrawTabNavigation(Listing_Standard listing)
        {
            foreach (DynamicMapSizeSettingsTab tab in DynamicMapSizeSettingsTabUtility.OrderedTabs)
            {
                bool selected = mod.SelectedSettingsTab == tab;
                string tabLabel = DynamicMapSizeSettingsTabUtility.GetLabel(tab);
                string label = selected
                    ? DynamicMapSizeText.SelectedNavigationTab(tabLabel)
                    : tabLabel;

                if (selected)
                {
                    CompactUi.DrawNavigationButton(listing, label, active: true);
                    continue;
                }

                if (CompactUi.DrawNavigationButton(listing, label))
                {
                    mod.SelectSettingsTab(tab);
                }
            }

            CompactUi.Gap(listing);
        }

        /// <summary>
        /// Overview is the default branch, so any tab value not listed here also shows the
        /// overview.
        /// </summary>
        private void DrawSelectedTab(Listing_Standard listing, bool controlsEnabled)
        {
            switch (mod.SelectedSettingsTab)
            {
                case DynamicMapSizeSettingsTab.MapSize:
                    DrawGeneralMapSizeSection(listing, controlsEnabled);
                    break;
                case DynamicMapSizeSettingsTab.PlayableArea:
                    DrawPlayableAreaSection(listing, controlsEnabled);
                    break;
                case DynamicMapSizeSettingsTab.RerollTools:
                    DrawRerollToolsSection(listing, controlsEnabled);
                    break;
                case DynamicMapSizeSettingsTab.Utilities:
                    DrawUtilitiesSection(listing, controlsEnabled);
                    break;
                default:
                    DrawOverviewSection(listing, controlsEnabled);
                    break;
            }
        }

        /// <summary>
        /// Combines read-only status lines with the scope switches, which stay editable from the
        /// Overview tab.
        /// </summary>
        private void DrawOverviewSection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "Overview",
                "Review the active profile, current target size, and key safety status.",
                controlsEnabled);

            listing.Label(DynamicMapSizeSettingsProvider.IsUsingPerSaveSettings
                ? "Active source: this save file."
                : "Active source: global mod settings.");
            listing.Label(DynamicMapSizeText.SelectedSize(settings.MapWidth, settings.MapHeight));
            listing.Label(DynamicMapSizeText.SelectedPreset(
                DynamicMapSizePresetUtility.GetLabel(DynamicMapSizePresetUtility.ClampPreset(settings.SelectedPreset))));
            listing.Label(DynamicMapSizeText.MapFootprint(settings.MapWidth, settings.MapHeight));
            listing.Label(GetOverrideModeLabel());
            DrawPerformanceIndicator(listing, settings.MapWidth, settings.MapHeight);

            CompactUi.SectionGap(listing);
            DrawRerollStatusSummary(listing);

            CompactUi.SectionGap(listing);
            DrawSettingsScopeSection(listing, controlsEnabled);
        }

        /// <summary>
        /// Returns the first match in priority order: pending one-time override, then
        /// always-override, then popup disabled, then popup only. Example: with both
        /// NextMapOnlyPending and AlwaysOverride set, the one-time message wins.
        /// </summary>
        private string GetOverrideModeLabel()
        {
            if (settings.NextMapOnlyPending)
            {
                return "Override mode: armed once for the next generated map.";
            }

            if (settings.AlwaysOverride)
            {
                return "Override mode: always active for new maps.";
            }

            if (!settings.PopupEnabled)
            {
                return "Override mode: vanilla map generation; the settle popup is disabled.";
            }

            return "Override mode: settle popup only.";
        }

        /// <summary>
        /// Safety diagnostics run only when a reroll is not blocked; a blocked check shows its
        /// reason instead. The current-map line is drawn before the world line.
        /// </summary>
        private static void DrawRerollStatusSummary(Listing_Standard listing)
        {
            if (!CurrentMapResizeUtility.CanResizeCurrentMap(out string currentMapReason))
            {
                listing.Label(DynamicMapSizeText.RerollStatus("Current Map Reroll", "Blocked - " + currentMapReason));
            }
            else
            {
                RerollSafetyReport currentMapReport = RerollSafetyDiagnostics.ForCurrentMapReroll();
                listing.Label(DynamicMapSizeText.RerollStatus("Current Map Reroll",
                    currentMapReport.HasWarnings ? "Ready with warnings" : "Ready"));
            }

            if (!WorldRerollUtility.CanOpenWorldReroll(out string worldReason))
            {
                listing.Label(DynamicMapSizeText.RerollStatus("World Reroll", "Blocked - " + worldReason));
                return;
            }

            RerollSafetyReport worldReport = RerollSafetyDiagnostics.ForWorldReroll();
            listing.Label(DynamicMapSizeText.RerollStatus("World Reroll",
                worldReport.HasWarnings ? "Ready with warnings" : "Ready"));
        }

        private void DrawRerollToolsSection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "Advanced Reroll Tools",
                "Use high-impact map and world recreation tools after reviewing diagnostics.",
                controlsEnabled);

            // Visibility follows the global flag, not the active profile, so it is the same for
            // every save.
            if (!globalSettings.ShowExperimentalTools)
            {
                CompactUi.DrawInfoBox(listing,
                    "Advanced reroll tools are hidden. Enable them in Settings Scope to show those sections again.",
                    CompactUi.InfoTone.Neutral);
                return;
            }

            DrawMapRerollSection(listing, controlsEnabled);
            CompactUi.SectionGap(listing);
            DrawWorldRerollSection(listing, controlsEnabled);
        }

        private void DrawUtilitiesSection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "Utilities",
                "Manage shortcut and portable settings profile tools.",
                controlsEnabled);

            DrawShortcutSection(listing, controlsEnabled);
            CompactUi.SectionGap(listing);
            DrawImportExportSection(listing, controlsEnabled);
        }

        private void DrawImportExportSection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "Import / Export",
                "Copy or paste a portable settings profile as plain JSON text.",
                controlsEnabled);

            // PushEnabled returns the previous enabled state, which PopEnabled restores; each push
            // in this class is paired with a pop before the method returns.
            bool wasEnabled = CompactUi.PushEnabled(controlsEnabled);
            bool export = CompactUi.DrawPrimaryButton(listing, "Export active settings");
            bool import = CompactUi.DrawSecondaryButton(listing, "Import settings");
            // Either button opens the same transfer dialog for the active profile, with the mod
            // passed along.
            if (export || import)
            {
                Find.WindowStack.Add(new Dialog_SettingsTransfer(settings, mod));
            }
            CompactUi.PopEnabled(wasEnabled);

            if (!controlsEnabled)
            {
                CompactUi.DrawLockedHint(listing);
            }
        }

        private void DrawSettingsScopeSection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "Settings Scope",
                "Choose whether this save uses global values or its own saved values.",
                controlsEnabled);

            bool wasEnabled = CompactUi.PushEnabled(controlsEnabled);
            // Copied into a local because the checkbox needs a ref. Comparing afterwards means the
            // global settings are clamped and written only on the frame the box changes, not every
            // frame.
            bool perSave = globalSettings.UsePerSaveSettings;
            listing.CheckboxLabeled("Use save-specific map settings",
                ref perSave,
                "When enabled, this save stores its own map size, border, and overlay values.");
            if (perSave != globalSettings.UsePerSaveSettings)
            {
                globalSettings.UsePerSaveSettings = perSave;
                globalSettings.Clamp();
                DynamicMapSizeSettingsProvider.WriteGlobalSettings();
            }

            // Same change-detection pattern; this flag is written without a clamp.
            bool showExperimental = globalSettings.ShowExperimentalTools;
            listing.CheckboxLabeled("Show advanced reroll tools",
                ref showExperimental,
                "Shows or hides current-map and world-reroll sections.");
            if (showExperimental != globalSettings.ShowExperimentalTools)
            {
                globalSettings.ShowExperimentalTools = showExperimental;
                DynamicMapSizeSettingsProvider.WriteGlobalSettings();
            }
            CompactUi.PopEnabled(wasEnabled);

            // Read from the provider after the checkbox, so the label already reflects a toggle
            // made this frame.
            listing.Label(DynamicMapSizeSettingsProvider.IsUsingPerSaveSettings
                ? "Active source: this save file."
                : "Active source: global mod settings.");

            if (!controlsEnabled)
            {
                CompactUi.DrawLockedHint(listing);
            }
        }
        private void DrawGeneralMapSizeSection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "Map Size Controls",
                "Set the default width and height used for newly generated maps.",
                controlsEnabled);

            // Only informs; the controls below stay editable while in orbit.
            if (OdysseyOrbitUtility.IsOrbitContext())
            {
                CompactUi.DrawInfoBox(listing,
                    "Odyssey orbit detected: runtime map-size override is disabled while in orbit.",
                    CompactUi.InfoTone.Warning);
                listing.Label("You can still edit values now; they will apply once you return to a ground map.");
                CompactUi.Gap(listing);
            }

            bool wasEnabled = CompactUi.PushEnabled(controlsEnabled);
            // These checkboxes bind directly to the active profile's fields by ref.
            listing.CheckboxLabeled("Always override new map size",
                ref settings.AlwaysOverride,
                "Applies the selected width/height to every newly generated map.");
            listing.CheckboxLabeled("Enable settle popup override",
                ref settings.PopupEnabled,
                "Intercepts Settle and asks for width/height before map generation.");

            CompactUi.SectionGap(listing);
            DrawPresetButtons(listing);

            CompactUi.SectionGap(listing);
            // The sliders bind to the profile's fields by ref; both span 30 to 1000 cells.
            CompactUi.DrawSliderWithLabel(listing,
                DynamicMapSizeText.WidthValue(settings.MapWidth),
                ref settings.MapWidth,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString());

            CompactUi.DrawSliderWithLabel(listing,
                DynamicMapSizeText.HeightValue(settings.MapHeight),
                ref settings.MapHeight,
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension,
                DynamicMapSizeSettings.MinSizePerDimension.ToString(),
                DynamicMapSizeSettings.MaxSizePerDimension.ToString());
            // The preset is re-derived from the current size every frame, so the stored preset
            // follows whatever FindMatchingPreset reports once a slider moves.
            settings.SelectedPreset = (int)DynamicMapSizePresetUtility.FindMatchingPreset(settings.MapWidth, settings.MapHeight);

            listing.Label(DynamicMapSizeText.SelectedSize(settings.MapWidth, settings.MapHeight));
            listing.Label(DynamicMapSizeText.SelectedPreset(
                DynamicMapSizePresetUtility.GetLabel(DynamicMapSizePresetUtility.ClampPreset(settings.SelectedPreset))));
            listing.Label(DynamicMapSizeText.MapFootprint(settings.MapWidth, settings.MapHeight));
            DrawMapPreview(listing, settings.MapWidth, settings.MapHeight);
            DrawPerformanceIndicator(listing, settings.MapWidth, settings.MapHeight);
            listing.Label(DynamicMapSizeText.Range(
                DynamicMapSizeSettings.MinSizePerDimension,
                DynamicMapSizeSettings.MaxSizePerDimension));
            listing.Label("Performance note: Larger maps can significantly reduce TPS/FPS and increase save/load times.");
            listing.Label(DynamicMapSizeText.RecommendedSize(
                DynamicMapSizeSettings.RecommendedMinDimension,
                DynamicMapSizeSettings.RecommendedMaxDimension));
            CompactUi.SectionGap(listing);
            // Arming and disarming flip the one-time flag and persist it when the global profile
            // is active; GetOverrideModeLabel reports the flag on the overview.
            if (!settings.NextMapOnlyPending)
            {
                if (CompactUi.DrawPrimaryButton(listing, "Arm one-time override"))
                {
                    settings.NextMapOnlyPending = true;
                    DynamicMapSizeSettingsProvider.NotifyActiveSettingsChanged();
                }
            }
            else
            {
                CompactUi.DrawInfoBox(listing, "One-time override is armed for the next generated map.", CompactUi.InfoTone.Positive);
                if (CompactUi.DrawSecondaryButton(listing, "Disarm one-time override"))
                {
                    settings.NextMapOnlyPending = false;
                    DynamicMapSizeSettingsProvider.NotifyActiveSettingsChanged();
                }
            }
            CompactUi.PopEnabled(wasEnabled);

            if (!controlsEnabled)
            {
                CompactUi.DrawLockedHint(listing);
            }
        }

        /// <summary>
        /// Custom gets no button. Any other preset copies its width and height into the profile,
        /// records itself as selected, then clamps and persists. The size sliders drawn right after
        /// pick up the new values in the same frame.
        /// </summary>
        private void DrawPresetButtons(Listing_Standard listing)
        {
            listing.Label("Presets and Preview");

            foreach (DynamicMapSizePreset preset in DynamicMapSizePresetUtility.OrderedPresets)
            {
                if (preset == DynamicMapSizePreset.Custom)
                {
                    continue;
                }

                if (CompactUi.DrawSecondaryButton(listing, DynamicMapSizePresetUtility.GetLabel(preset)))
                {
                    DynamicMapSizePresetUtility.GetSize(preset, out int width, out int height);
                    settings.MapWidth = width;
                    settings.MapHeight = height;
                    settings.SelectedPreset = (int)preset;
                    settings.Clamp();
                    DynamicMapSizeSettingsProvider.NotifyActiveSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Draws the map shape scaled uniformly to fit an 86 px box with 10 px margins, centred.
        /// Example: in a 400 px wide box a 250×350 map gets ratio min(380/250, 66/350) ≈ 0.189,
        /// giving about 47×66 px. Each side is at least 12 px, so a 1000×30 map (ratio 0.38, height
        /// 11.4) still shows a 380×12 strip.
        /// </summary>
        private static void DrawMapPreview(Listing_Standard listing, int width, int height)
        {
            const float PreviewHeight = 86f;
            Rect rect = listing.GetRect(PreviewHeight);
            Widgets.DrawMenuSection(rect);

            float maxPreviewWidth = rect.width - 20f;
            float maxPreviewHeight = rect.height - 20f;
            float ratio = Mathf.Min(maxPreviewWidth / width, maxPreviewHeight / height);
            float previewWidth = Mathf.Max(12f, width * ratio);
            float previewHeight = Mathf.Max(12f, height * ratio);
            Rect inner = new Rect(
                rect.x + ((rect.width - previewWidth) / 2f),
                rect.y + ((rect.height - previewHeight) / 2f),
                previewWidth,
                previewHeight);

            Widgets.DrawBoxSolid(inner, new Color(0.18f, 0.42f, 0.58f, 0.42f));
            Widgets.DrawBox(inner, 1);
        }

        /// <summary>
        /// Only the Extreme tier uses the warning tone; every other tier is neutral.
        /// </summary>
        private static void DrawPerformanceIndicator(Listing_Standard listing, int width, int height)
        {
            DynamicMapSizePerformanceTier tier = DynamicMapSizePresetUtility.GetPerformanceTier(width, height);
            CompactUi.InfoTone tone = tier == DynamicMapSizePerformanceTier.Extreme
                ? CompactUi.InfoTone.Warning
                : CompactUi.InfoTone.Neutral;
            CompactUi.DrawInfoBox(listing, DynamicMapSizeText.PerformanceTier(tier), tone);
        }
        private void DrawPlayableAreaSection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "Playable Area Rules",
                "Control how close building, zoning, and settlement checks can get to map edges.",
                controlsEnabled);

            bool wasEnabled = CompactUi.PushEnabled(controlsEnabled);
            listing.CheckboxLabeled("Override playable/buildable border distances",
                ref settings.OverridePlayableArea,
                "Use custom border values for buildable area, zoning, and settlement edge checks.");
            listing.CheckboxLabeled("Remove map limit (100% playable/buildable)",
                ref settings.RemoveMapLimit,
                "Disables edge restrictions and removes settlement border contraction.");

            // Border sliders are editable only when controls are unlocked, the override is on and
            // the map limit is kept. With Remove map limit on, they stay greyed out.
            bool canEditValues = controlsEnabled && settings.OverridePlayableArea && !settings.RemoveMapLimit;
            // Nested inside the outer enabled scope; the pops below run in reverse order of the
            // pushes.
            bool valuesEnabled = CompactUi.PushEnabled(canEditValues);
            // Each border slider runs 0 to 500 cells and writes the field by ref on every frame.
            CompactUi.DrawSliderWithLabel(listing,
                DynamicMapSizeText.BuildableBorderCells(settings.BuildableBorderCells),
                ref settings.BuildableBorderCells,
                0,
                500,
                "0",
                "500");

            CompactUi.DrawSliderWithLabel(listing,
                DynamicMapSizeText.ZoneBorderCells(settings.ZoneBorderCells),
                ref settings.ZoneBorderCells,
                0,
                500,
                "0",
                "500");

            CompactUi.DrawSliderWithLabel(listing,
                DynamicMapSizeText.SettlementBorderCells(settings.SettlementBorderCells),
                ref settings.SettlementBorderCells,
                0,
                500,
                "0",
                "500");
            CompactUi.PopEnabled(valuesEnabled);

            CompactUi.PopEnabled(wasEnabled);

            CompactUi.SectionGap(listing);
            DrawBoundaryOverlaySection(listing, controlsEnabled);

            // Explains the greyed-out sliders and is placed after the overlay section.
            if (!canEditValues)
            {
                listing.Label("Enable border override and disable Remove map limit to edit border sliders.");
            }

            // The vanilla reference values are passed as constants rather than read from the game.
            listing.Label(DynamicMapSizeText.VanillaDefaults(
                PlayableAreaUtility.VanillaBuildableBorder,
                PlayableAreaUtility.VanillaZoneBorder,
                PlayableAreaUtility.VanillaSettlementBorder));

            if (!controlsEnabled)
            {
                CompactUi.DrawLockedHint(listing);
            }
        }

        private void DrawBoundaryOverlaySection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "Boundary Overlay",
                "Show persistent playable/buildable border guides on the current map.",
                controlsEnabled);

            bool wasEnabled = CompactUi.PushEnabled(controlsEnabled);
            listing.CheckboxLabeled("Show persistent boundary overlay",
                ref settings.PersistentBoundaryOverlay,
                "Draws buildable, zone, and settlement border guides while a map is loaded.");

            // Colour buttons need both unlocked controls and the overlay switched on.
            bool overlayControlsEnabled = controlsEnabled && settings.PersistentBoundaryOverlay;
            bool overlayWasEnabled = CompactUi.PushEnabled(overlayControlsEnabled);
            DrawOverlayColorButton(listing, "Buildable", ref settings.BuildableOverlayColor);
            DrawOverlayColorButton(listing, "Zone", ref settings.ZoneOverlayColor);
            DrawOverlayColorButton(listing, "Settlement", ref settings.SettlementOverlayColor);
            CompactUi.PopEnabled(overlayWasEnabled);

            CompactUi.PopEnabled(wasEnabled);
        }

        /// <summary>
        /// Colours are stored as int and shown by their SimpleColor name; each click advances the
        /// stored value to the next colour.
        /// </summary>
        private static void DrawOverlayColorButton(Listing_Standard listing, string label, ref int colorValue)
        {
            string colorLabel = ((SimpleColor)colorValue).ToString();
            if (CompactUi.DrawSecondaryButton(listing, DynamicMapSizeText.OverlayColor(label, colorLabel)))
            {
                colorValue = NextSimpleColor(colorValue);
            }
        }

        /// <summary>
        /// Cycles through SimpleColor in the order Enum.GetValues returns, wrapping from the last
        /// value back to the first through the modulo. An int matching no SimpleColor value gives
        /// index -1 and resets to White.
        /// </summary>
        private static int NextSimpleColor(int colorValue)
        {
            SimpleColor[] colors = (SimpleColor[])Enum.GetValues(typeof(SimpleColor));
            int currentIndex = Array.IndexOf(colors, (SimpleColor)colorValue);
            if (currentIndex < 0)
            {
                return (int)SimpleColor.White;
            }

            return (int)colors[(currentIndex + 1) % colors.Length];
        }
        private void DrawMapRerollSection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "Current Map Reroll",
                "Recreate the currently loaded ground map tile using a new target size.",
                controlsEnabled);
            CompactUi.DrawWarning(listing,
                "Create a backup save first. Rerolls rebuild game state and can increase load times or reduce performance.");
            listing.Label("Map reroll recreates the current ground map tile using your selected size.");
            listing.Label("Buildings, items, terrain, and filth are regenerated on the recreated map.");
            listing.Label("The tool blocks unsafe map states and warns before risky moments.");

            // The resize check gates both the status text and the button, which is live only when
            // controls are unlocked and resizing is possible.
            bool canResize = CurrentMapResizeUtility.CanResizeCurrentMap(out string reason);
            if (!canResize)
            {
                listing.Label(DynamicMapSizeText.UnavailableNow(reason));
            }
            else
            {
                RerollSafetyReport report = RerollSafetyDiagnostics.ForCurrentMapReroll();
                if (report.HasWarnings)
                {
                    listing.Label(DynamicMapSizeText.RerollWarnings(report.WarningSummary));
                }
                else
                {
                    CompactUi.DrawInfoBox(listing,
                        "Safety check passed. This tool is ready for the current state.",
                        CompactUi.InfoTone.Positive);
                }
            }

            bool wasEnabled = CompactUi.PushEnabled(controlsEnabled && canResize);
            if (CompactUi.DrawPrimaryButton(listing, "Open current map reroll"))
            {
                OpenCurrentMapRerollWithDiagnostics();
            }
            CompactUi.PopEnabled(wasEnabled);

            if (!controlsEnabled)
            {
                CompactUi.DrawLockedHint(listing);
            }
        }

        /// <summary>
        /// Diagnostics run again on click rather than reusing the report drawn above. A blocker
        /// rejects with a message. Warnings require a destructive confirmation whose accept action
        /// opens the prompt. Otherwise the prompt opens at once.
        /// </summary>
        private void OpenCurrentMapRerollWithDiagnostics()
        {
            // The resize prompt starts from the profile's size. Its callback stores the chosen
            // width and height back into the active profile, then clamps and persists them.
            void OpenDialog()
            {
                Find.WindowStack.Add(new Dialog_CurrentMapResizePrompt(settings.MapWidth,
                    settings.MapHeight,
                    (width, height) =>
                    {
                        settings.MapWidth = width;
                        settings.MapHeight = height;
                        settings.Clamp();
                        DynamicMapSizeSettingsProvider.NotifyActiveSettingsChanged();
                    }));
            }

            RerollSafetyReport report = RerollSafetyDiagnostics.ForCurrentMapReroll();
            if (!report.CanProceed)
            {
                Messages.Message(DynamicMapSizeText.MapRerollFailed(report.FirstBlocker),
                    RimWorld.MessageTypeDefOf.RejectInput,
                    historical: false);
                return;
            }

            if (report.HasWarnings)
            {
                Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                    report.BuildConfirmationText("Create a backup save first. Rerolls rebuild game state and can increase load times or reduce performance."),
                    OpenDialog,
                    destructive: true,
                    title: "Warning",
                    layer: WindowLayer.Dialog));
                return;
            }

            OpenDialog();
        }

        private void DrawWorldRerollSection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "World Reroll",
                "Return to the vanilla New Colony setup flow and generate a fresh world.",
                controlsEnabled);
            CompactUi.DrawWarning(listing,
                "Create a backup save first. Rerolls rebuild game state and can increase load times or reduce performance.");
            listing.Label("World reroll returns you to vanilla New Colony setup with a fresh world.");
            listing.Label("You will continue through the vanilla setup chain (Scenario, Ideology, starting pawns, and site).");
            listing.Label("This opens vanilla world-generation settings (seed, rainfall, temperature, population, and more).");

            bool canOpenWorldMenu = WorldRerollUtility.CanOpenWorldReroll(out string reason);
            if (!canOpenWorldMenu)
            {
                listing.Label(DynamicMapSizeText.UnavailableNow(reason));
            }
            else
            {
                RerollSafetyReport report = RerollSafetyDiagnostics.ForWorldReroll();
                if (report.HasWarnings)
                {
                    listing.Label(DynamicMapSizeText.RerollWarnings(report.WarningSummary));
                }
                else
                {
                    CompactUi.DrawInfoBox(listing,
                        "Safety check passed. This tool is ready for the current state.",
                        CompactUi.InfoTone.Positive);
                }
            }

            // Unlike the current-map tool, the world menu opens directly, with no second
            // diagnostics pass or confirmation.
            bool wasEnabled = CompactUi.PushEnabled(controlsEnabled && canOpenWorldMenu);
            if (CompactUi.DrawPrimaryButton(listing, "Open world reroll"))
            {
                WorldRerollUtility.OpenWorldRerollMenu();
            }
            CompactUi.PopEnabled(wasEnabled);

            if (!controlsEnabled)
            {
                CompactUi.DrawLockedHint(listing);
            }
        }

        private void DrawShortcutSection(Listing_Standard listing, bool controlsEnabled)
        {
            CompactUi.DrawSectionHeader(listing,
                "Shortcut Controls",
                "Set a hotkey to open this settings panel while playing.",
                controlsEnabled);
            // The hotkey always lives in the global settings and is saved through the mod
            // directly, whichever profile is active.
            listing.Label(DynamicMapSizeText.SettingsShortcutKey(DynamicMapSizeMod.FormatHotkey(globalSettings.SettingsHotkey)));

            bool wasEnabled = CompactUi.PushEnabled(controlsEnabled);
            if (CompactUi.DrawPrimaryButton(listing, "Choose shortcut key"))
            {
                Find.WindowStack.Add(new Dialog_SetShortcutKey(globalSettings.SettingsHotkey,
                    selectedKey =>
                    {
                        globalSettings.SettingsHotkey = selectedKey;
                        mod.WriteSettings();
                    }));
            }

            // KeyCode.None clears the shortcut.
            if (CompactUi.DrawSecondaryButton(listing, "Clear shortcut key"))
            {
                globalSettings.SettingsHotkey = KeyCode.None;
                mod.WriteSettings();
            }
            CompactUi.PopEnabled(wasEnabled);

            if (!controlsEnabled)
            {
                CompactUi.DrawLockedHint(listing);
            }
        }
    }
}
