/*
 * Builds glowing visuals and sounds at runtime for an HDRP scene. Each texture and mesh is built
 * on its first get and cached in a static field. The textures hold only grey brightness, and Glow
 * turns any of them into an additive material tinted by a colour times a brightness. FindShader
 * runs once and sets the shared shader and unlit flag, which Glow and SetBrightness both read.
 * Sparks and AddLight attach children to a parent. Clip loads 16-bit WAV files through LoadWav and
 * caches them by name, and Play and Loop route them through Setup.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace StrangeModel
{
    // ビジュアルとサウンドの素材を、その場で作る。
    // 音は assets の中のファイルから読む。図形は実行中に書く。
    static class Fx
    {
        /// <summary>
        /// Set once by FindShader and read by Glow and SetBrightness; unlit is true only when the
        /// Unlit shader was found, and it chooses which colour properties carry the tint.
        /// </summary>
        static Shader shader;
        static bool unlit;
        /// <summary>
        /// Keeps the lookup to one try, so if neither shader exists, Glow returns null on every
        /// later call without searching again.
        /// </summary>
        static bool searched;

        // 自己発光の材質。HDRP の Unlit を使い、無ければ Lit の発光で代わりにする。
        internal static Material Glow(Texture2D tex, Color colour, float brightness)
        {
            // A null result is handed on by callers such as Sparks, which assigns it straight to
            // the renderer.
            FindShader();
            if (shader == null)
            {
                return null;
            }
            Material result = new Material(shader);
            result.name = "StrangeGlow";
            // Transparent surface, additive blend mode, no depth writes, both faces drawn and no
            // alpha cutout, so glows overlap without hiding each other.
            result.SetFloat("_SurfaceType", 1f);
            result.SetFloat("_BlendMode", 1f);
            result.SetFloat("_ZWrite", 0f);
            result.SetFloat("_TransparentZWrite", 0f);
            result.SetFloat("_DoubleSidedEnable", 1f);
            result.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
            result.SetFloat("_CullModeForward", (float)UnityEngine.Rendering.CullMode.Off);
            result.SetFloat("_AlphaCutoffEnable", 0f);

            // The Unlit shader shows its colour map directly; the Lit fallback has no such
            // property and must show the texture through emission instead.
            if (unlit)
            {
                result.SetTexture("_UnlitColorMap", tex);
                result.SetColor("_UnlitColor", colour * brightness);
            }
            else
            {
                // A black base colour leaves only the emission, and under additive blending black
                // adds nothing, so the lit surface itself stays invisible.
                result.SetColor("_BaseColor", new Color(0f, 0f, 0f, 1f));
                result.SetTexture("_EmissiveColorMap", tex);
                result.SetColor("_EmissiveColor", colour * brightness);
            }

            try
            {
                // ValidateMaterial rebuilds keywords and passes from the floats above; if it
                // throws, the keywords and tag are set by hand so the material still renders
                // transparent, additive and double-sided.
                UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(result);
            }
            catch (Exception)
            {
                result.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                result.EnableKeyword("_BLENDMODE_ADD");
                result.EnableKeyword("_DOUBLESIDED_ON");
                result.SetOverrideTag("RenderType", "Transparent");
            }

            // 加算で重ねる。下地は黒で、絵の無いところは消える。
            result.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            // These blend factors are written after validation, so they end as One and One on both
            // paths.
            result.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            result.SetFloat("_AlphaSrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            result.SetFloat("_AlphaDstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            // The transparent queue draws after opaque geometry, so the glow is added on top of
            // whatever is already behind it.
            result.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return result;
        }

        /// <summary>
        /// Changes the tint of a material made by Glow; unlit must already reflect that material's
        /// shader, which holds once Glow has run. A null material is ignored.
        /// </summary>
        internal static void SetBrightness(Material m, Color colour, float brightness)
        {
            if (m == null)
            {
                return;
            }
            m.SetColor(unlit ? "_UnlitColor" : "_EmissiveColor", colour * brightness);
        }

        static void FindShader()
        {
            if (searched)
            {
                return;
            }
            searched = true;
            shader = Shader.Find("HDRP/Unlit");
            // unlit is recorded before the fallback overwrites shader; reversing these steps would
            // mark the Lit shader as unlit.
            unlit = shader != null;
            if (shader == null)
            {
                shader = Shader.Find("HDRP/Lit");
            }
        }

        static Texture2D NewTexture(string name, int size, TextureWrapMode wrap)
        {
            // Mipmaps on and linear colour space, so the grey values are used as written without
            // an sRGB conversion; HideAndDontSave keeps the texture out of the hierarchy and
            // across scene loads.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true, true);
            tex.name = name;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = wrap;
            tex.filterMode = FilterMode.Trilinear;
            return tex;
        }

        // d が 0 のところで最も明るく、|d| が width に達すると消える線。
        // width は全体の半径を 1 とした物差しである。
        static float Line(float d, float width)
        {
            // Example: d = 0.003 with width 0.006 gives 1 - 0.5 = 0.5; any d at or beyond width
            // gives 0.
            return Mathf.Clamp01(1f - Mathf.Abs(d) / width);
        }

        // 画面に張る同心円の図形。円、四十八の飾り、八芒星。
        // 明るさだけを書いて、色は種ごとに付ける。
        static Texture2D mandala;
        /// <summary>
        /// Maps each pixel centre to -1..1, computes radius r and angle a, and keeps the brightest
        /// of all shape layers.
        /// </summary>
        internal static Texture2D Mandala
        {
            get
            {
                if (mandala != null)
                {
                    return mandala;
                }
                int n = 512;
                mandala = NewTexture("StrangeMandala", n, TextureWrapMode.Clamp);
                Color32[] px = new Color32[n * n];
                // One pixel spans 2/n in these units, so w is 0.8 of a pixel; the outer circle's
                // half-width w*3 is about 0.0094, roughly 2.4 pixels.
                float w = 1.6f / n;
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        // Example for n = 512: x = 0 gives u = -0.998 and x = 511 gives u = 0.998,
                        // so the disc just fits the square.
                        float u = (x + 0.5f) / n * 2f - 1f;
                        float v = (y + 0.5f) / n * 2f - 1f;
                        float r = Mathf.Sqrt(u * u + v * v);
                        float a = Mathf.Atan2(v, u);
                        float bright = 0f;

                        bright = Mathf.Max(bright, Line(r - 0.97f, w * 3f)); // 外の円
                        bright = Mathf.Max(bright, Line(r - 0.90f, w * 2f));
                        bright = Mathf.Max(bright, Line(r - 0.62f, w * 2.2f)); // 内の円
                        bright = Mathf.Max(bright, Line(r - 0.55f, w * 1.6f));
                        bright = Mathf.Max(bright, Line(r - 0.22f, w * 2f));

                        // 外の輪の中の四十八の飾り。線と扇形と円を順に交ぜて、単調にしない。
                        if (r > 0.905f && r < 0.965f)
                        {
                            // Atan2 gives -π..π; dividing by 2π and adding 0.5 gives 0..1, times
                            // 48 gives the sector. fs is the place within the sector and rr maps
                            // the ring 0.905..0.965 to 0..1. Example: a = 0 gives sector 24 and k
                            // = 24.
                            float sector = (a / (Mathf.PI * 2f) + 0.5f) * 48f;
                            float fs = sector - Mathf.Floor(sector);
                            int k = (int)Mathf.Floor(sector);
                            float rr = (r - 0.905f) / 0.06f;
                            float shape;
                            // k % 3 cycles a radial line, a slanted stroke where rr rises from 0.3
                            // to 0.7 across fs 0.15..0.85, and a small ring of radius 0.25 in
                            // these stretched sector units.
                            if (k % 3 == 0)
                            {
                                shape = Line(fs - 0.5f, 0.09f);
                            }
                            else if (k % 3 == 1)
                            {
                                shape = Line(rr - (0.3f + 0.4f * fs), 0.12f) * ((fs > 0.15f && fs < 0.85f) ? 1f : 0f);
                            }
                            else
                            {
                                shape = Line(Mathf.Sqrt((fs - 0.5f) * (fs - 0.5f) + (rr - 0.5f) * (rr - 0.5f)) - 0.25f, 0.08f);
                            }
                            // Scaled by 0.9 so the decorations sit a little below the
                            // full-brightness circles.
                            bright = Mathf.Max(bright, shape * 0.9f);
                        }

                        // 八芒星。正方形ふたつを 45 度ずらして重ねる。
                        for (int step = 0; step < 2; step++)
                        {
                            // Rotates by 0 and then 45 degrees. hw = 0.9/√2 ≈ 0.636 puts each
                            // square's corners at radius 0.9, on the second circle, and the max of
                            // |uu| and |vv| minus hw is zero on the square's outline.
                            float step45 = step * Mathf.PI / 4f;
                            float uu = u * Mathf.Cos(step45) + v * Mathf.Sin(step45);
                            float vv = -u * Mathf.Sin(step45) + v * Mathf.Cos(step45);
                            float hw = 0.9f / Mathf.Sqrt(2f);
                            float dist = Mathf.Max(Mathf.Abs(uu), Mathf.Abs(vv)) - hw;
                            bright = Mathf.Max(bright, Line(dist, w * 2.2f));
                        }

                        // 内の円から真ん中の円へ伸びる八本の線。
                        if (r < 0.55f && r > 0.22f)
                        {
                            // |sin 4a| is zero every 45 degrees, giving eight rays. The width
                            // 0.03/r shrinks as r grows, so the rays keep a roughly even pixel
                            // width, since arc length grows with r.
                            float rays = Mathf.Abs(Mathf.Sin(a * 4f));
                            bright = Mathf.Max(bright, Line(rays, 0.03f / Mathf.Max(r, 0.1f)) * 0.7f);
                        }
                        // 真ん中の淡い光。
                        bright = Mathf.Max(bright, Mathf.Clamp01(1f - r) * 0.08f);

                        // Clears the corners outside the unit disc so only the round figure shows.
                        if (r > 1f)
                        {
                            bright = 0f;
                        }
                        // Alpha stays 255 because the additive blend adds colour; darkness alone
                        // makes a pixel invisible.
                        byte c = (byte)Mathf.RoundToInt(Mathf.Clamp01(bright) * 255f);
                        px[y * n + x] = new Color32(c, c, c, 255);
                    }
                }
                mandala.SetPixels32(px);
                // Regenerates mipmaps and frees the CPU copy, so the texture is no longer readable
                // and cannot be rewritten with SetPixels.
                mandala.Apply(true, true);
                return mandala;
            }
        }

        // 身体のまわりに掛ける輪。縁で明るく、内側は柔らかく。
        static Texture2D rim;
        internal static Texture2D Rim
        {
            get
            {
                if (rim != null)
                {
                    return rim;
                }
                int n = 256;
                rim = NewTexture("StrangeRim", n, TextureWrapMode.Clamp);
                Color32[] px = new Color32[n * n];
                // A fixed seed with one draw per pixel in row order gives the same sparkle pattern
                // on every build.
                System.Random rnd = new System.Random(7);
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        float u = (x + 0.5f) / n * 2f - 1f;
                        float v = (y + 0.5f) / n * 2f - 1f;
                        float r = Mathf.Sqrt(u * u + v * v);
                        float a = Mathf.Atan2(v, u);
                        // Peaks at r = 0.9 and reaches zero 0.07 away; squaring it below narrows
                        // the bright edge.
                        float band = Mathf.Clamp01(1f - Mathf.Abs(r - 0.9f) / 0.07f);
                        // Perlin noise lies roughly in 0..1, so grain runs about 0.55..1 and
                        // varies faster around the ring than across it.
                        float grain = 0.55f + 0.45f * Mathf.PerlinNoise(a * 9f + 30f, r * 14f);
                        // 星のように散る明るい点。
                        float sparkle = (float)rnd.NextDouble() > 0.985f ? 1f : 0f;
                        float bright = band * band * grain + sparkle * Mathf.Clamp01(1f - Mathf.Abs(r - 0.9f) / 0.12f);
                        byte c = (byte)Mathf.RoundToInt(Mathf.Clamp01(bright) * 255f);
                        px[y * n + x] = new Color32(c, c, c, 255);
                    }
                }
                rim.SetPixels32(px);
                rim.Apply(true, true);
                return rim;
            }
        }

        // 渦巻き。
        static Texture2D swirl;
        internal static Texture2D Swirl
        {
            get
            {
                if (swirl != null)
                {
                    return swirl;
                }
                int n = 256;
                swirl = NewTexture("StrangeSwirl", n, TextureWrapMode.Clamp);
                Color32[] px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        float u = (x + 0.5f) / n * 2f - 1f;
                        float v = (y + 0.5f) / n * 2f - 1f;
                        float r = Mathf.Sqrt(u * u + v * v);
                        // 周りへ行くほど強く巻く。これでやわらかい渦巻きになる。
                        float a = Mathf.Atan2(v, u) + r * 5f;
                        float band = 0.5f + 0.5f * Mathf.Sin(a * 3f);
                        // sin(3a) gives three arms. The disc fades to zero at r = 0.88, and the
                        // last factor dims the centre. Example r = 0.44: fade 0.5 and radial
                        // factor about 0.64.
                        float disc = Mathf.Clamp01(1f - r / 0.88f) * (0.25f + 0.75f * band * band) * (0.35f + 0.65f * r);
                        byte c = (byte)Mathf.RoundToInt(Mathf.Clamp01(disc) * 255f);
                        px[y * n + x] = new Color32(c, c, c, 255);
                    }
                }
                swirl.SetPixels32(px);
                swirl.Apply(true, true);
                return swirl;
            }
        }

        // ぼけの円。
        static Texture2D puff;
        internal static Texture2D Puff
        {
            get
            {
                if (puff != null)
                {
                    return puff;
                }
                int n = 64;
                puff = NewTexture("StrangePuff", n, TextureWrapMode.Clamp);
                Color32[] px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        float u = (x + 0.5f) / n * 2f - 1f;
                        float v = (y + 0.5f) / n * 2f - 1f;
                        // Squaring the falloff softens the edge: r = 0.5 gives 0.25, about 64 of
                        // 255.
                        float c = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                        byte b = (byte)Mathf.RoundToInt(255f * c * c);
                        px[y * n + x] = new Color32(b, b, b, 255);
                    }
                }
                puff.SetPixels32(px);
                puff.Apply(true, true);
                return puff;
            }
        }

        // 刃の絵。真ん中の縦の線が最も明るく、左右へ行くほど暗くなる。
        static Texture2D dagger;
        internal static Texture2D DaggerTex
        {
            get
            {
                if (dagger != null)
                {
                    return dagger;
                }
                int n = 64;
                dagger = NewTexture("StrangeDagger", n, TextureWrapMode.Clamp);
                Color32[] px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        // Varies only across x, so every row is the same and the texture reads as
                        // a vertical stripe.
                        float across = Mathf.Abs((x + 0.5f) / n * 2f - 1f);
                        float lengthway = Mathf.Clamp01(1f - across);
                        // Example near the centre column, across ≈ 0.016: 0.969 + 0.6 clamps to 1;
                        // from across 0.15 outward the 0.6 core is gone and only the squared
                        // falloff remains.
                        float bright = lengthway * lengthway + (across < 0.15f ? 0.6f : 0f);
                        byte c = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(bright));
                        px[y * n + x] = new Color32(c, c, c, 255);
                    }
                }
                dagger.SetPixels32(px);
                dagger.Apply(true, true);
                return dagger;
            }
        }

        static Mesh quad;
        /// <summary>
        /// A unit square centred on the origin in the XY plane, with UVs spanning the whole
        /// texture.
        /// </summary>
        internal static Mesh Quad
        {
            get
            {
                if (quad != null)
                {
                    return quad;
                }
                quad = new Mesh();
                quad.name = "StrangeQuad";
                quad.vertices = new Vector3[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
                };
                quad.uv = new Vector2[]
                {
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
                };
                quad.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
                quad.RecalculateNormals();
                quad.RecalculateBounds();
                return quad;
            }
        }

        // ナイフひとつの立体。長い向きを z に取り、幅を x と y に持たせる。
        // つまり、どの向きから見ても刃のどこかが画面に入る。縁はひし形。
        static Mesh daggerMesh;
        /// <summary>
        /// Two diamonds: one in the XZ plane and one in the YZ plane. Tip at z = 0.375, widest at z
        /// = 0.135 with half-width 0.09, tail at z = -0.375.
        /// </summary>
        internal static Mesh DaggerMesh
        {
            get
            {
                if (daggerMesh != null)
                {
                    return daggerMesh;
                }
                daggerMesh = new Mesh();
                daggerMesh.name = "StrangeDaggerMesh";
                float len = 0.75f;
                float wide = 0.09f;
                var verts = new List<Vector3>();
                var uvs = new List<Vector2>();
                var tris = new List<int>();
                // 同じひし形を、向きを変えて二枚。
                for (int i = 0; i < 2; i++)
                {
                    Vector3 side = (i == 0) ? Vector3.right : Vector3.up;
                    int b = verts.Count;
                    verts.Add(new Vector3(0f, 0f, len * 0.5f)); uvs.Add(new Vector2(0.5f, 1f));
                    // UV v = 0.7 at the widest point and u from 0 to 1 across, matching DaggerTex,
                    // which brightens towards u = 0.5.
                    verts.Add(side * wide + new Vector3(0f, 0f, len * 0.18f)); uvs.Add(new Vector2(1f, 0.7f));
                    verts.Add(new Vector3(0f, 0f, -len * 0.5f)); uvs.Add(new Vector2(0.5f, 0f));
                    verts.Add(-side * wide + new Vector3(0f, 0f, len * 0.18f)); uvs.Add(new Vector2(0f, 0.7f));
                    // b offsets the indices so the second diamond's two triangles use its own four
                    // vertices.
                    tris.AddRange(new int[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                }
                daggerMesh.SetVertices(verts);
                daggerMesh.SetUVs(0, uvs);
                daggerMesh.SetTriangles(tris, 0);
                daggerMesh.RecalculateNormals();
                daggerMesh.RecalculateBounds();
                return daggerMesh;
            }
        }

        /// <summary>
        /// Mesh and material are shared, not copied, so every object built from a cached mesh or
        /// one Glow material changes together, for example under SetBrightness. A null parent
        /// leaves the object at the scene root.
        /// </summary>
        internal static GameObject MeshObject(string name, Mesh mesh, Material material, Transform parent)
        {
            GameObject go = new GameObject(name);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            // Glow objects give off light rather than block it, so they neither cast nor receive
            // shadows.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            return go;
        }

        internal static readonly Color Gold = new Color(1f, 0.55f, 0.12f);
        internal static readonly Color Ember = new Color(1f, 0.32f, 0.05f);

        internal static ParticleSystem Sparks(Transform parent, float rate, float speed, float life, float size)
        {
            GameObject go = new GameObject("StrangeSparks");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A new particle system plays with default settings, and its duration cannot be set
            // while playing, so it is stopped and cleared first. It stays stopped until Play is
            // called.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.duration = 1f;
            // Each start value is random between half and full. Example: life 2 gives lifetimes
            // from 1 to 2 seconds.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.5f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startColor = new ParticleSystem.MinMaxGradient(Gold, Ember);
            // World space leaves emitted sparks behind when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // When rate times lifetime exceeds 400, emission waits until particles die.
            main.maxParticles = 400;
            main.gravityModifier = 0.15f;

            var emission = ps.emission;
            emission.rateOverTime = rate;

            // 消える色。色は変えず、透明さだけで消す。
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var sizeOverLife = ps.sizeOverLifetime;
            sizeOverLife.enabled = true;
            // Particles shrink linearly to zero while the alpha key above fades them out.
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            // 加算。粒子は光であって、物ではない。
            renderer.sharedMaterial = Glow(Puff, Color.white, 2.5f);
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return ps;
        }

        internal static Light AddLight(Transform parent, Color colour, float intensity, float range)
        {
            GameObject go = new GameObject("StrangeLight");
            go.transform.SetParent(parent, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.range = range;
            light.shadows = LightShadows.None;
            // HDRP では強さを HDAdditionalLightData に渡す。
            var hd = go.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
            try
            {
                hd.intensity = intensity;
                hd.range = range;
                hd.affectsVolumetric = false;
            }
            catch (Exception)
            {
                light.intensity = intensity;
            }
            return light;
        }

        // ---- 音 ----

        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>
        /// The result is cached even when null, so a missing or broken file is warned about once
        /// and not reread. The file looked for is "strange_" + name + ".wav".
        /// </summary>
        internal static AudioClip Clip(string name)
        {
            AudioClip clip;
            if (clips.TryGetValue(name, out clip))
            {
                return clip;
            }
            clip = null;
            try
            {
                string path = StrangeAssets.FindFile("strange_" + name + ".wav");
                if (path != null)
                {
                    clip = LoadWav(path);
                }
                else
                {
                    Plugin.Log.LogWarning("Sound " + name + " is missing.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Sound " + name + " could not be loaded: " + ex.Message);
            }
            clips[name] = clip;
            return clip;
        }

        /// <summary>
        /// The source lives on its own unparented object at a fixed world position, so the sound
        /// stays where it was played. Volume is scaled by the effect setting at start only.
        /// </summary>
        internal static AudioSource Play(string name, Vector3 at, float volume, float pitch, float maxDistance)
        {
            AudioClip clip = Clip(name);
            if (clip == null)
            {
                return null;
            }
            GameObject go = new GameObject("StrangeSound");
            go.transform.position = at;
            AudioSource src = go.AddComponent<AudioSource>();
            Setup(src, maxDistance);
            src.clip = clip;
            src.pitch = pitch;
            src.volume = volume * Plugin.EffectVolume.Value;
            src.Play();
            // Playing time is length divided by pitch, with pitch held at 0.1 or more, plus 0.2
            // seconds. Example: a 1.5 second clip at pitch 0.5 is destroyed after 3.2 seconds.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.2f);
            return src;
        }

        internal static AudioSource Loop(string name, Transform parent, float maxDistance)
        {
            AudioClip clip = Clip(name);
            if (clip == null)
            {
                return null;
            }
            // The source is added to the parent itself, so it lives and dies with the parent;
            // parent must not be null.
            AudioSource src = parent.gameObject.AddComponent<AudioSource>();
            Setup(src, maxDistance);
            src.clip = clip;
            src.loop = true;
            src.volume = 0.5f * Plugin.EffectVolume.Value;
            src.Play();
            return src;
        }

        static void Setup(AudioSource src, float maxDistance)
        {
            // Fully 3D with linear rolloff: full volume within 2 units, falling to silence at
            // maxDistance. Doppler is off, so moving sources keep their pitch.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            // Routes through the first mixer group matching "SFX" when the manager and mixer
            // exist; any error here is ignored and the source keeps its default output.
            try
            {
                if (SoundManager.Instance != null && SoundManager.Instance.diageticMixer != null)
                {
                    var groups = SoundManager.Instance.diageticMixer.FindMatchingGroups("SFX");
                    if (groups != null && groups.Length > 0)
                    {
                        src.outputAudioMixerGroup = groups[0];
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads a RIFF WAV file by walking chunks from byte 12. Each chunk has a 4-byte id and a
        /// 4-byte length. Bodies of odd length are padded by one byte, hence len &amp; 1.
        /// </summary>
        static AudioClip LoadWav(string path)
        {
            byte[] data = System.IO.File.ReadAllBytes(path);
            int channels = 0, rate = 0, i = 12, start = -1, size = 0;
            while (i + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, i, 4);
                int len = BitConverter.ToInt32(data, i + 4);
                if (id == "fmt ")
                {
                    // Channels sit 2 bytes into the fmt body and the sample rate 4 bytes into it.
                    // A fmt chunk after the data chunk is never reached, because the loop stops at
                    // data.
                    channels = BitConverter.ToInt16(data, i + 10);
                    rate = BitConverter.ToInt32(data, i + 12);
                }
                else if (id == "data")
                {
                    start = i + 8;
                    // Clamped to the bytes actually present, so a truncated file yields a shorter
                    // clip instead of reading past the end.
                    size = Math.Min(len, data.Length - start);
                    break;
                }
                i += 8 + len + (len & 1);
            }
            if (start < 0 || channels < 1)
            {
                throw new System.IO.InvalidDataException("not a 16 bit WAV");
            }
            // Samples are read as signed 16-bit, so an odd trailing byte is dropped. Dividing by
            // 32768 maps -32768 to -1 and 16384 to 0.5.
            int n = size / 2;
            float[] samples = new float[n];
            for (int j = 0; j < n; j++)
            {
                samples[j] = BitConverter.ToInt16(data, start + j * 2) / 32768f;
            }
            // The length is given in frames, so n is divided by channels: 1000 stereo samples make
            // 500 frames. SetData takes the interleaved samples as they are.
            AudioClip clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(path), n / channels, channels, rate, false);
            clip.SetData(samples, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
