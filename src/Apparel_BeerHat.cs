/*
 * Hat apparel that clears the reservoir's level indicator from the pawn who takes it off.
 */
using RimWorld;
using Verse;

namespace TelleVex
{
    // ------------------------------------------------------------------
    // The beer hat apparel.
    //
    // Wearing it runs a dripping reservoir (driver comp on the apparel)
    // that holds the wearer at a mild buzz while beer is left in it.
    // ------------------------------------------------------------------
    public class Apparel_BeerHat : Apparel
    {
        public override void Notify_Unequipped(Pawn pawn)
        {
            base.Notify_Unequipped(pawn);

            // Remove the on-body level indicator along with the hat.
            // Null-conditional in case the def lacks the drip comp.
            GetComp<Comp_BeerHatDrip>()?.RemoveLevelHediffPublic(pawn);
        }
    }
}
