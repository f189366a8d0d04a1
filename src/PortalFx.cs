/*
 * Builds and runs a portal effect that faces a horizontal direction: Create assembles three
 * stacked quads, a disc of sparks, an optional light and sounds, then calls Animate once so the
 * first frame already has the grown-in scale. Each frame, Animate derives the size from two
 * timestamps. The opening time `born` grows the portal in, and the close time `closing` (-1 while
 * open) fades it out. Animate also spins the layers, decays `flash` and dims the portal while it
 * has no Partner. Close only records a time, and the object destroys itself once the fade reaches
 * zero.
 */
using System;
using UnityEngine;

namespace StrangeModel
{
    // A portal's visuals: a spinning gold rim over a sigil and a swirl, with
    // sparks, an optional light and opening and travel sounds.  It grows in
    // when created, flashes when used and shrinks away when closed.
    internal class PortalFx : MonoBehaviour
    {
        /// <summary>
        /// Full scale of the portal. The spark disc radius below is 2.4 * 0.45 = 1.08.
        /// </summary>
        private const float Size = 2.4f;

        private Transform rim;
        private Transform seal;
        private Transform swirl;
        private Material rimMat;
        private Material sealMat;
        private Material swirlMat;
        private float born;
        private float flash;
        /// <summary>
        /// -1 means the portal is open. Close stores the time it was called, and Animate fades from
        /// that time.
        /// </summary>
        private float closing = -1f;
        private Light glow;
        private ParticleSystem sparks;

        internal PortalFx Partner;
        internal bool Inside;

        internal Vector3 Forward
        {
            get { return transform.forward; }
        }

        // True while the portal is still opening or already closing.
        internal bool Opening
        {
            // Covers the first 0.5 s, a little longer than the 0.45 s grow, and every frame after
            // Close until the object is destroyed.
            get { return Time.time - born < 0.5f || closing >= 0f; }
        }

        internal static PortalFx Create(Vector3 pos, Vector3 forward, int slot)
        {
            GameObject portal = new GameObject("StrangePortal" + slot);
            portal.transform.position = pos;
            // Only the horizontal part of the direction is kept. A vertical or zero input, such as
            // (0, 1, 0), flattens to a length below 0.001 and falls back to world forward.
            forward.y = 0f;
            portal.transform.rotation = Quaternion.LookRotation(forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward);

            PortalFx fx = portal.AddComponent<PortalFx>();
            fx.Inside = pos.y < -80f;
            fx.rimMat = Fx.Glow(Fx.Rim, Fx.Gold, 5f);
            fx.sealMat = Fx.Glow(Fx.Mandala, Fx.Gold, 1.2f);
            fx.swirlMat = Fx.Glow(Fx.Swirl, Fx.Ember, 0.9f);

            fx.swirl = Fx.MeshObject("Swirl", Fx.Quad, fx.swirlMat, portal.transform).transform;
            fx.seal = Fx.MeshObject("Seal", Fx.Quad, fx.sealMat, portal.transform).transform;
            fx.rim = Fx.MeshObject("Rim", Fx.Quad, fx.rimMat, portal.transform).transform;
            // The seal is offset by +0.02 and the rim by -0.02 on local z, with the swirl at 0, so
            // the three quads never share one plane.
            fx.seal.localPosition = new Vector3(0f, 0f, 0.02f);
            fx.rim.localPosition = new Vector3(0f, 0f, -0.02f);

            // Sparks are emitted from a disc covering the sigil.
            fx.sparks = Fx.Sparks(portal.transform, 70f, 1.6f, 0.7f, 0.08f);
            var shape = fx.sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = Size * 0.45f;
            shape.radiusThickness = 0f;
            shape.arcMode = ParticleSystemShapeMultiModeValue.Random;
            fx.sparks.Play();

            if (Plugin.PortalLight.Value)
            {
                fx.glow = Fx.AddLight(portal.transform, Fx.Gold, 600f, 6f);
            }

            Fx.Loop("portal_loop", portal.transform, 20f);
            Fx.Play("portal_open", pos, 0.9f, 1f, 40f);
            // `born` must be set before this first Animate. Otherwise the default of 0 would make
            // the portal appear at full size instead of at scale 0.
            fx.born = Time.time;
            fx.Animate();
            return fx;
        }

        internal void Link(PortalFx partner)
        {
            // A linked portal draws at full brightness, and an unlinked one at 0.55 of it.
            Partner = partner;
        }

        internal void Flash()
        {
            // The flash decays at 2.5 per second in Animate, so it is gone after 0.4 s.
            flash = 1f;
            Fx.Play("portal_travel", transform.position, 0.8f, 1f, 30f);
        }

        internal void Close()
        {
            // Only the first call counts, so repeated closes do not restart the fade.
            if (closing < 0f)
            {
                closing = Time.time;
            }
        }

        private void Update()
        {
            Animate();
        }

        private void Animate()
        {
            // Smoothstep over 0.45 s. For example, 0.225 s after opening the clamp gives 0.5 and
            // the scale factor is 0.5.
            float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - born) / 0.45f));
            float fade = closing < 0f ? 1f : 1f - Mathf.Clamp01((Time.time - closing) / 0.4f);
            // Example: 0.2 s after Close on a fully grown portal, fade is 0.5 and the scale is 2.4
            // * 0.5 = 1.2.
            float s = Size * grow * fade;
            transform.localScale = new Vector3(s, s, s);

            float t = Time.time;
            // The rim turns at 110°/s, the seal at -25°/s and the swirl at -160°/s, so the layers
            // spin against each other.
            rim.localRotation = Quaternion.Euler(0f, 0f, t * 110f);
            seal.localRotation = Quaternion.Euler(0f, 0f, -t * 25f);
            seal.localScale = Vector3.one * 1.08f;
            swirl.localRotation = Quaternion.Euler(0f, 0f, -t * 160f);
            swirl.localScale = Vector3.one * 0.95f;

            flash = Mathf.Max(0f, flash - Time.deltaTime * 2.5f);
            // Example: at the peak of a flash the rim brightness is 5 + 6 = 11 when linked.
            // Without a partner it is 11 * 0.55 = 6.05.
            float linked = Partner != null ? 1f : 0.55f;
            Fx.SetBrightness(rimMat, Fx.Gold, (5f + 6f * flash) * linked);
            Fx.SetBrightness(sealMat, Fx.Gold, 1.2f * linked);
            Fx.SetBrightness(swirlMat, Fx.Ember, (0.9f + 2f * flash) * linked);

            // The fade reaches 0 exactly 0.4 s after Close, which is when the object is destroyed.
            if (closing >= 0f && fade <= 0f)
            {
                Destroy(gameObject);
            }
        }
    }
}
