/*
 * Starts a world reroll: after a destructive confirmation that lists the world report's warnings,
 * it leaves the running game for the main menu and opens the game's New Colony flow, which
 * generates a fresh world. Each step that fails is reported as a message.
 */
using System;
using RimWorld;
using Verse;

namespace DynamicMapSize
{
    public static class WorldRerollUtility
    {
        public static bool CanOpenWorldReroll(out string reason)
        {
            RerollSafetyReport report = RerollSafetyDiagnostics.ForWorldReroll();
            reason = report.FirstBlocker;
            return report.CanProceed;
        }

        public static void OpenWorldRerollMenu()
        {
            if (Find.WindowStack?.WindowOfType<Page_SelectScenario>() != null)
            {
                Messages.Message(DynamicMapSizeText.Message.WorldRerollAlreadyInProgress, MessageTypeDefOf.RejectInput, false);
                return;
            }

            RerollSafetyReport report = RerollSafetyDiagnostics.ForWorldReroll();
            if (!report.CanProceed)
            {
                Messages.Message(DynamicMapSizeText.WorldRerollUnavailable(report.FirstBlocker), MessageTypeDefOf.RejectInput, false);
                return;
            }

            Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                report.BuildConfirmationText(DynamicMapSizeText.Message.WorldRerollWarningBody),
                StartNewColonyFlow,
                destructive: true,
                title: DynamicMapSizeText.Message.WorldRerollWarningTitle));
        }

        private static void StartNewColonyFlow()
        {
            try
            {
                GenScene.GoToMainMenu();
            }
            catch (Exception ex)
            {
                Messages.Message(DynamicMapSizeText.CleanSlateRerollFailed(ex.Message), MessageTypeDefOf.RejectInput, false);
                return;
            }

            try
            {
                Find.WindowStack.Add(new Page_SelectScenario());
            }
            catch (Exception ex)
            {
                Messages.Message(DynamicMapSizeText.WorldRerollFlowOpenFailed(ex.Message), MessageTypeDefOf.RejectInput, false);
            }
        }
    }
}
