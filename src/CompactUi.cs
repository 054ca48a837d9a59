/*
 * Shared IMGUI drawing helpers that give the mod's dialogs one compact look on top of
 * Listing_Standard: headers and info boxes drawn as menu sections with a colored left strip,
 * labeled integer sliders, tinted buttons and a two-button footer row. Each helper that changes
 * Text.Font or GUI.color saves the old value and restores it before returning, so widgets drawn
 * later by the caller keep their own styling. PushEnabled and PopEnabled are meant to be called as
 * a pair around a block of controls.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace DynamicMapSize;

internal static class CompactUi
{
    /// <summary>
    /// Strip colors for headers and info boxes; AccentColor also tints the selected navigation
    /// button.
    /// </summary>
    private static readonly Color AccentColor = new Color(0.32f, 0.7f, 1f);
    private static readonly Color WarningColor = new Color(1f, 0.8f, 0.3f);
    private static readonly Color PositiveColor = new Color(0.45f, 0.95f, 0.6f);
    private static readonly Color MutedTextColor = new Color(0.82f, 0.82f, 0.82f);

    internal enum InfoTone
    {
        Neutral,
        Warning,
        Positive
    }

    internal const float VerticalSpacing = 7f;
    internal const float SliderHeight = 26f;

    /// <summary>
    /// Use in place of listing.Begin so every dialog gets the same row spacing; the caller still
    /// has to call listing.End.
    /// </summary>
    internal static void Begin(Listing_Standard listing, Rect rect)
    {
        listing.Begin(rect);
        listing.verticalSpacing = VerticalSpacing;
    }

    internal static void DrawPageHeader(Listing_Standard listing, string title, string subtitle)
    {
        // Fixed 76-pixel block: a 30-pixel title at y+8 and the subtitle at y+36, both indented 12
        // pixels to clear the 6-pixel accent strip.
        Rect rect = listing.GetRect(76f);
        Widgets.DrawMenuSection(rect);
        Widgets.DrawBoxSolid(new Rect(rect.x, rect.y, 6f, rect.height), AccentColor);

        Rect titleRect = new Rect(rect.x + 12f, rect.y + 8f, rect.width - 18f, 30f);
        Rect subtitleRect = new Rect(rect.x + 12f, rect.y + 36f, rect.width - 18f, 26f);
        var oldFont = Text.Font;
        var oldColor = GUI.color;

        Text.Font = GameFont.Medium;
        GUI.color = Color.white;
        Widgets.Label(titleRect, title);

        Text.Font = GameFont.Small;
        GUI.color = MutedTextColor;
        Widgets.Label(subtitleRect, subtitle);

        Text.Font = oldFont;
        GUI.color = oldColor;
        listing.Gap(4f);
    }

    internal static void DrawSectionHeader(Listing_Standard listing, string title, string subtitle, bool controlsEnabled = true)
    {
        Rect rect = listing.GetRect(64f);
        Widgets.DrawMenuSection(rect);
        // A disabled section gets a gray strip and gray title, while the subtitle keeps the muted
        // color in both states.
        Widgets.DrawBoxSolid(new Rect(rect.x, rect.y, 4f, rect.height), controlsEnabled ? AccentColor : Color.gray);

        Rect titleRect = new Rect(rect.x + 10f, rect.y + 6f, rect.width - 14f, 24f);
        Rect subtitleRect = new Rect(rect.x + 10f, rect.y + 28f, rect.width - 14f, 28f);
        var oldFont = Text.Font;
        var oldColor = GUI.color;

        Text.Font = GameFont.Small;
        GUI.color = controlsEnabled ? Color.white : Color.gray;
        Widgets.Label(titleRect, title);

        GUI.color = MutedTextColor;
        Widgets.Label(subtitleRect, subtitle);

        Text.Font = oldFont;
        GUI.color = oldColor;
        listing.Gap(2f);
    }

    internal static void DrawInfoBox(Listing_Standard listing, string text, InfoTone tone = InfoTone.Neutral)
    {
        // The box is a fixed 52 pixels high and does not grow with the text.
        Rect rect = listing.GetRect(52f);
        Widgets.DrawMenuSection(rect);

        // Warning gives amber and Positive gives green; Neutral, or any other value, falls through
        // to the accent blue.
        Color accent = tone == InfoTone.Warning
            ? WarningColor
            : (tone == InfoTone.Positive ? PositiveColor : AccentColor);

        Widgets.DrawBoxSolid(new Rect(rect.x, rect.y, 4f, rect.height), accent);

        Rect labelRect = new Rect(rect.x + 10f, rect.y + 8f, rect.width - 14f, rect.height - 12f);
        var oldColor = GUI.color;
        GUI.color = Color.white;
        Widgets.Label(labelRect, text);
        GUI.color = oldColor;
        listing.Gap(2f);
    }

    internal static void DrawWarning(Listing_Standard listing, string warningText)
    {
        DrawInfoBox(listing, warningText, InfoTone.Warning);
    }

    internal static void DrawCenteredHeader(Listing_Standard listing, string title)
    {
        Rect rect = listing.GetRect(Text.LineHeight + 10f);
        var oldFont = Text.Font;
        Text.Font = GameFont.Medium;

        // The width is capped at the row width, so an over-long title starts at the left edge
        // instead of at a negative offset.
        float width = Mathf.Min(Text.CalcSize(title).x, rect.width);
        Widgets.Label(new Rect(rect.x + (rect.width - width) / 2f, rect.y, width, rect.height), title);

        Text.Font = oldFont;
        listing.Gap(2f);
    }

    internal static Rect GetSliderRect(Listing_Standard listing)
    {
        return listing.GetRect(SliderHeight);
    }

    internal static void DrawSliderWithLabel(
        Listing_Standard listing,
        string label,
        ref int value,
        int min,
        int max,
        string leftLabel,
        string rightLabel)
    {
        listing.Label(label);
        Rect sliderRect = GetSliderRect(listing);
        // The slider returns a float; rounding it and using a step of 1 keeps the value whole. Its
        // own label is left empty because the caller's label line above already shows the value.
        value = Mathf.RoundToInt(Widgets.HorizontalSlider(sliderRect, value, min, max, true, string.Empty, leftLabel, rightLabel, 1f));
    }

    internal static bool DrawPrimaryButton(Listing_Standard listing, string label)
    {
        var oldColor = GUI.color;
        GUI.color = Color.white;
        bool result = listing.ButtonText(label);
        GUI.color = oldColor;
        return result;
    }

    internal static bool DrawSecondaryButton(Listing_Standard listing, string label)
    {
        var oldColor = GUI.color;
        GUI.color = new Color(0.9f, 0.9f, 0.9f);
        bool result = listing.ButtonText(label);
        GUI.color = oldColor;
        return result;
    }

    internal static bool DrawNavigationButton(Listing_Standard listing, string label, bool active = false)
    {
        var oldColor = GUI.color;
        GUI.color = active ? AccentColor : new Color(0.9f, 0.9f, 0.9f);
        bool result = listing.ButtonText(label);
        GUI.color = oldColor;
        // Clicking the entry that is already selected returns false, so callers only react when
        // the page actually changes.
        return !active && result;
    }

    /// <summary>
    /// Returns the prior GUI.enabled for PopEnabled. The new state is ANDed with it, so a block
    /// nested inside an already disabled block stays disabled.
    /// </summary>
    internal static bool PushEnabled(bool enabled)
    {
        bool previous = GUI.enabled;
        GUI.enabled = previous && enabled;
        return previous;
    }

    internal static void PopEnabled(bool previousGuiEnabled)
    {
        GUI.enabled = previousGuiEnabled;
    }

    internal static void DrawLockedHint(Listing_Standard listing)
    {
        var oldColor = GUI.color;
        GUI.color = Color.gray;
        listing.Label("Interactive controls in this section are disabled until a save is loaded.");
        GUI.color = oldColor;
    }

    internal static void Gap(Listing_Standard listing)
    {
        listing.Gap(12f);
    }

    internal static void SectionGap(Listing_Standard listing)
    {
        listing.Gap(10f);
    }

    /// <summary>
    /// Splits rowRect into two equal halves with an 8-pixel gap; e.g. a 600-wide row gives two
    /// 296-wide buttons, the right one starting at x+304. Each half gets its own Listing_Standard
    /// so the buttons sit side by side. A callback runs only when its button reports a click and
    /// the action is non-null.
    /// </summary>
    internal static void DrawTwoButtons(
        Rect rowRect,
        string leftLabel,
        string rightLabel,
        System.Action onLeft,
        System.Action onRight)
    {
        const float Gap = 8f;
        float width = (rowRect.width - Gap) / 2f;
        Rect leftRect = new Rect(rowRect.x, rowRect.y, width, rowRect.height);
        Rect rightRect = new Rect(leftRect.xMax + Gap, rowRect.y, width, rowRect.height);

        var leftListing = new Listing_Standard();
        leftListing.Begin(leftRect);
        if (leftListing.ButtonText(leftLabel) && onLeft != null)
        {
            onLeft();
        }
        leftListing.End();

        var rightListing = new Listing_Standard();
        rightListing.Begin(rightRect);
        if (rightListing.ButtonText(rightLabel) && onRight != null)
        {
            onRight();
        }
        rightListing.End();
    }
}
