/*
 * Body replacement that ModelReplacementAPI instantiates for the suits registered in Plugin. The
 * model comes from StrangeAssets.GetTemplate for this player, gets the measured scale from
 * StrangeAssets.GetScale forced onto it, and gets CapeSim when cape physics is enabled. Once any
 * instance finds the API's scale unusable, a static flag makes every instance also re-scale its
 * dead body each LateUpdate.
 */
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace StrangeModel
{
    public class StrangeReplacement : BodyReplacementBase
    {
        /// <summary>
        /// static and shared by every instance; once set it is never cleared
        /// </summary>
        static bool apiScaleUnusable;
        /// <summary>
        /// per instance, so each player's replacement logs its first correction once
        /// </summary>
        bool scaleReported;

        protected override GameObject LoadAssetsAndReturnModel()
        {
            return StrangeAssets.GetTemplate(controller);
        }

        protected override void AddModelScripts()
        {
            EnforceScale(replacementModel);
            if (Plugin.CapePhysics.Value && replacementModel != null)
            {
                // added only when the config allows it and a model exists; the player is assigned
                // right after the component is added
                CapeSim cape = replacementModel.AddComponent<CapeSim>();
                cape.player = controller;
            }
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            // the dead body is only re-scaled after some instance has seen an unusable scale
            if (apiScaleUnusable && replacementDeadBody != null) EnforceScale(replacementDeadBody);
        }

        //ModelReplacementAPI writes a scale of its own; whichever value it ends up with, our measured scale is used
        void EnforceScale(GameObject model)
        {
            if (model == null) return;
            float wanted = StrangeAssets.GetScale(controller);
            Vector3 current = model.transform.localScale;
            // only x is checked; NaN, infinite, zero or negative makes it unusable
            bool usable = !(float.IsNaN(current.x) || float.IsInfinity(current.x) || current.x <= 0f);
            if (!usable) apiScaleUnusable = true;
            // 1% tolerance: with wanted 1.0, 1.008 is kept and 1.02 is replaced by a uniform 1.0
            if (!usable || Mathf.Abs(current.x - wanted) > 0.01f * wanted)
            {
                if (!scaleReported) { scaleReported = true; Plugin.Log.LogInfo("API scale was " + current.x.ToString("0.000") + ", using " + wanted.ToString("0.000") + "."); }
                model.transform.localScale = new Vector3(wanted, wanted, wanted);
            }
        }
    }
}
