/*
 * Shows the reservoir level on the pawn's health tab. The bracket label joins the current stage
 * label with the severity as a percent, and the tooltip shows one flavour line chosen by stage
 * index.
 */
using UnityEngine;
using Verse;

namespace TelleVex
{
    // ------------------------------------------------------------------
    // The on-body beer-level reading.
    // It sits on the pawn; the hat's comp sets its severity to the
    // reservoir level and removes it when the reservoir runs dry.
    // ------------------------------------------------------------------
    public class Hediff_BeerHatLevel : HediffWithComps
    {
        public override string LabelInBrackets
        {
            get
            {
                // A missing or unlabeled stage gives an empty string, so the label is just the
                // percent: severity 0.73 shows 73%.
                string stage = this.CurStage?.label ?? "";
                string pct = Mathf.RoundToInt(this.Severity * 100f) + "%";
                return stage.NullOrEmpty()
                    ? pct
                    : stage + " " + pct;
            }
        }

        public override string GetTooltip(Pawn pawn, bool showHediffsDebugInfo)
        {
            // Clamped so any stage index maps to one of the four lines; stages past the fourth
            // reuse the last line.
            int index = Mathf.Clamp(this.CurStageIndex, 0, FlavourText.Length - 1);
            return FlavourText[index];
        }

        private static readonly string[] FlavourText = new string[]
        {
            "You can't find happiness at the bottom of a beer. Well, no kidding. Who's happy when their beer runs out?",
            "The only thing we have to fear is running out of beer.",
            "Or half empty, depending on your outlook.",
            "This dumb hat was making my neck hurt, now I don't feel a thing!"
        };
    }
}
