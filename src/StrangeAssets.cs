/*
 * Builds a humanoid replacement model from a binary mesh file and images, and sizes it to the
 * player's rig. Build reads the file's header, bones, per-vertex arrays and named triangle sets,
 * then creates the bone hierarchy, skinned mesh, HDRP materials, avatar and Animator. It keeps the
 * inactive root as a shared template and records the model's rest limb lengths, heights and hips
 * rotation. GetTemplate may only run after Build: it measures the player's rig once, through
 * GetScale and Measure, and caches the result in static fields. It then writes the fitted scale
 * and hips offset onto the same template object and its OffsetBuilder before returning it. All
 * files are located through Find under Directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ModelReplacement;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace StrangeModel
{
    // Builds the replacement model from the bundled mesh file and images: a skinned Body
    // renderer on a humanoid avatar, with an OffsetBuilder and an ItemHolder in the right hand.
    internal static class StrangeAssets
    {
        /// <summary>
        /// Name of the model file. Find searches for it under Directory.
        /// </summary>
        private const string ModelFile = "strange_model.bin";
        // Proportions of the game's player rig relative to its leg length.
        private const float GameHipsPerLeg = 1.1868f;   // Hips height / leg
        private const float GameShoulderPerLeg = 1.8379f;  // Left upper arm height / leg

        /// <summary>
        /// Must be set before Build or any Find call, because every search is rooted here.
        /// </summary>
        internal static string Directory;
        /// <summary>
        /// A single instance. GetTemplate changes its scale and offsets in place on every call.
        /// </summary>
        private static GameObject template;
        private static SkinnedMeshRenderer body;
        private static AvatarBodyUpdater.OffsetBuilder offsets;
        /// <summary>
        /// World rotation of the Hips bone at rest. GetHipsOffset uses it to express the vertical
        /// offset in that bone's frame.
        /// </summary>
        private static Quaternion hipsRest = Quaternion.identity;
        private static Bounds meshBounds;
        /// <summary>
        /// gameLeg stays -1 until Measure succeeds, and every fit falls back to defaults while it
        /// is not positive. gameHipsScale starts at 1, which leaves the hips offset undivided.
        /// </summary>
        private static float gameLeg = -1f, gameArm = -1f, gameHipsScale = 1f;
        /// <summary>
        /// Set by Build from the rest pose, so GetScale must not run before Build.
        /// </summary>
        private static float modelLeg, modelArm, modelHipsHeight, modelShoulderHeight;

        // The offsets depend on the player's rig, so they are refreshed each time the template
        // is handed out.
        internal static GameObject GetTemplate(PlayerControllerB player)
        {
            // GetScale runs Measure first, so the player's measurements are in place before
            // GetHipsOffset uses them.
            float scale = GetScale(player);
            // Copies of the template start at the computed scale, which the hips offset assumes.
            template.transform.localScale = Vector3.one * scale;
            offsets.rootPositionOffset = GetHipsOffset(scale);
            offsets.GenerateViewModel = Plugin.GenerateViewModel.Value;
            return template;
        }

        // Scales the model to the player: by leg length, or by the average of arm length and
        // shoulder height unless the configuration fits to the legs only.
        internal static float GetScale(PlayerControllerB player)
        {
            Measure(player);
            // With no measurement, a fixed scale of 1.23 is used.
            float legScale = gameLeg > 0f ? gameLeg / modelLeg : 1.23f;
            float fitted = legScale;
            // Fitting to the legs is chosen only when FitTo equals "Legs", ignoring case. Any
            // other value averages the arm and shoulder fits.
            if (gameLeg > 0f && gameArm > 0f && !string.Equals(Plugin.FitTo.Value, "Legs", StringComparison.OrdinalIgnoreCase))
            {
                float armScale = gameArm / modelArm;
                float shoulderScale = GameShoulderPerLeg * gameLeg / modelShoulderHeight;
                // Example: gameLeg 0.8, gameArm 0.6, modelArm 0.5 and modelShoulderHeight 1.4. The
                // arm fit is 1.2 and the shoulder fit is 1.8379 * 0.8 / 1.4 ≈ 1.050, so the scale
                // is ≈ 1.125.
                fitted = 0.5f * (armScale + shoulderScale);
            }
            // The configured multiplier is clamped to 0.2–5, so a setting of 10 acts as 5.
            return fitted * Mathf.Clamp(Plugin.ScaleMultiplier.Value, 0.2f, 5f);
        }

        // Moves the model's hips by the configured offset plus the difference between the
        // scaled model's hips height and the player's, expressed in the hips' rest frame.
        private static Vector3 GetHipsOffset(float scale)
        {
            float delta = Plugin.HipsOffset.Value;
            if (gameLeg > 0f)
            {
                // Example: gameLeg 0.8 puts the player's hips at ≈ 0.949. With scale 1.1 and
                // modelHipsHeight 0.9, the model's hips sit at 0.99, which adds 0.041 to the
                // configured offset.
                float gameHipsHeight = GameHipsPerLeg * gameLeg;
                float scaledHipsHeight = scale * modelHipsHeight;
                delta += scaledHipsHeight - gameHipsHeight;
            }
            // The delta is divided by the spine's vertical scale, so it is in the rig's scaled
            // units. It is then rotated into the rest frame of the Hips. Without a measurement,
            // only the configured offset is applied.
            return Quaternion.Inverse(hipsRest) * Vector3.up * (delta / gameHipsScale);
        }

        // Measures the player's left leg and arm once, from the positions of the rig's bones.
        private static void Measure(PlayerControllerB player)
        {
            // A successful measurement is cached for all later calls. A failed one leaves gameLeg
            // at -1, so the next call tries again.
            if (gameLeg > 0f)
            {
                return;
            }
            if (player == null || player.thisPlayerModel == null)
            {
                return;
            }
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            // Null entries are skipped. If two bones share a name, the later one wins.
            foreach (Transform t in player.thisPlayerModel.bones)
            {
                if (t != null)
                {
                    bones[t.name] = t;
                }
            }
            Transform thigh, shin, foot, upperArm, lowerArm, hand, spine;
            // All seven bones must be present. If any is missing, the measurement is abandoned and
            // the defaults stay in use.
            if (!bones.TryGetValue("thigh.L", out thigh) || !bones.TryGetValue("shin.L", out shin) || !bones.TryGetValue("foot.L", out foot) || !bones.TryGetValue("arm.L_upper", out upperArm) || !bones.TryGetValue("arm.L_lower", out lowerArm) || !bones.TryGetValue("hand.L", out hand) || !bones.TryGetValue("spine", out spine))
            {
                Plugin.Log.LogWarning("The player rig has unexpected bone names; using the default size.");
                return;
            }
            // Both lengths come from world positions, so they include any scale on the player's
            // rig.
            gameLeg = Vector3.Distance(thigh.position, shin.position) + Vector3.Distance(shin.position, foot.position);
            gameArm = Vector3.Distance(upperArm.position, lowerArm.position) + Vector3.Distance(lowerArm.position, hand.position);
            // The floor of 0.0001 keeps the division in GetHipsOffset away from zero.
            gameHipsScale = Mathf.Max(spine.lossyScale.y, 0.0001f);
            // Passing null is harmless here: gameLeg is already positive, so the nested Measure
            // returns at once and nothing recurses.
            float scale = GetScale(null);
            Plugin.Log.LogInfo("Player leg " + gameLeg.ToString("0.000") + ", arm " + gameArm.ToString("0.000") + "; model leg " + modelLeg.ToString("0.000") + ", arm " + modelArm.ToString("0.000") + "; fit '" + Plugin.FitTo.Value + "' gives scale " + scale.ToString("0.000") + ", hips offset " + GetHipsOffset(scale).ToString("0.000") + ".");
        }

        // ------------------------------------------------------------ build

        internal static void Build()
        {
            string path = Find(ModelFile);
            if (path == null)
            {
                throw new FileNotFoundException("strange_model.bin not found under " + Directory);
            }

            BoneInfo[] bones;
            Vector3[] vertices, normals;
            Vector2[] uvs;
            BoneWeight[] weights;
            string[] setNames;
            int[][] triangles;
            // Layout: 4 header characters and version 1, then bone, vertex and set counts as
            // uint32. Then come the bones, positions, normals, uvs, 4 index bytes and 4 weights
            // per vertex, and the triangle sets.
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(r.ReadChars(4)) != "HGLC" || r.ReadUInt32() != 1u)
                {
                    throw new InvalidDataException("unexpected model file header");
                }
                int boneCount = (int)r.ReadUInt32();
                int vertexCount = (int)r.ReadUInt32();
                int setCount = (int)r.ReadUInt32();

                bones = new BoneInfo[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    BoneInfo b = new BoneInfo();
                    b.Name = ReadString(r);
                    b.Driver = ReadString(r);
                    // -1 marks a bone under the root. Any other parent must be listed earlier,
                    // because the hierarchy loop looks up already created transforms.
                    b.Parent = r.ReadInt32();
                    // An index into HumanTrait's bone list. Values outside 0..BoneCount-1 are kept
                    // out of the avatar.
                    b.Human = r.ReadInt32();
                    b.Position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    b.Rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    bones[i] = b;
                }

                // The arrays are stored one after another, not interleaved. ReadFloats throws if
                // the file ends early.
                float[] pos = ReadFloats(r, vertexCount * 3);
                float[] nrm = ReadFloats(r, vertexCount * 3);
                float[] uv = ReadFloats(r, vertexCount * 2);
                byte[] bi = r.ReadBytes(vertexCount * 4);
                float[] bw = ReadFloats(r, vertexCount * 4);

                vertices = new Vector3[vertexCount];
                normals = new Vector3[vertexCount];
                uvs = new Vector2[vertexCount];
                weights = new BoneWeight[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    // Vertex i reads three consecutive floats. For i = 2 those are pos[6], pos[7]
                    // and pos[8].
                    vertices[i] = new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                    normals[i] = new Vector3(nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2]);
                    uvs[i] = new Vector2(uv[i * 2], uv[i * 2 + 1]);
                    BoneWeight w = new BoneWeight();
                    // Each bone index is a single byte, so a vertex can reference only bones
                    // 0–255.
                    w.boneIndex0 = bi[i * 4]; w.weight0 = bw[i * 4];
                    w.boneIndex1 = bi[i * 4 + 1]; w.weight1 = bw[i * 4 + 1];
                    w.boneIndex2 = bi[i * 4 + 2]; w.weight2 = bw[i * 4 + 2];
                    w.boneIndex3 = bi[i * 4 + 3]; w.weight3 = bw[i * 4 + 3];
                    weights[i] = w;
                }

                setNames = new string[setCount];
                triangles = new int[setCount][];
                for (int s = 0; s < setCount; s++)
                {
                    setNames[s] = ReadString(r);
                    int count = (int)r.ReadUInt32();
                    byte[] raw = r.ReadBytes(count * 4);
                    triangles[s] = new int[count];
                    // Copies the raw bytes straight into ints, using the machine's byte order.
                    Buffer.BlockCopy(raw, 0, triangles[s], 0, raw.Length);
                }
            }

            GameObject root = new GameObject("StrangeModel");
            // The root sits at the origin with no rotation, so the world positions read from the
            // file are model-space positions.
            root.transform.position = Vector3.zero;
            root.transform.rotation = Quaternion.identity;

            Transform[] transforms = new Transform[bones.Length];
            Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
            for (int i = 0; i < bones.Length; i++)
            {
                GameObject bone = new GameObject(bones[i].Name);
                // Parenting first and then setting world position and rotation turns the file's
                // model-space pose into local transforms.
                bone.transform.SetParent(bones[i].Parent < 0 ? root.transform : transforms[bones[i].Parent], false);
                bone.transform.position = bones[i].Position;
                bone.transform.rotation = bones[i].Rotation;
                transforms[i] = bone.transform;
                byName[bones[i].Name] = bone.transform;
            }
            // Limb lengths of the model at rest.
            modelLeg = Vector3.Distance(byName["LeftUpperLeg"].position, byName["LeftLowerLeg"].position) + Vector3.Distance(byName["LeftLowerLeg"].position, byName["LeftFoot"].position);
            modelArm = Vector3.Distance(byName["LeftUpperArm"].position, byName["LeftLowerArm"].position) + Vector3.Distance(byName["LeftLowerArm"].position, byName["LeftHand"].position);
            hipsRest = byName["Hips"].rotation;
            GameObject bodyObject = new GameObject("Body");
            bodyObject.transform.SetParent(root.transform, false);

            Mesh mesh = new Mesh();
            mesh.name = "Strange";
            // 32-bit indices allow meshes with more than 65535 vertices.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.boneWeights = weights;

            // Bind poses: each bone undoes its model-space transform,
            // expressed relative to the Body object the renderer sits on.
            Matrix4x4[] binds = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                // Body sits at the root's identity transform, so each bind pose equals the inverse
                // of that bone's rest transform.
                binds[i] = transforms[i].worldToLocalMatrix * bodyObject.transform.localToWorldMatrix;
            }
            mesh.bindposes = binds;

            List<string> setMaterialNames = new List<string>();
            List<int[]> setIndices = new List<int[]>();
            for (int s = 0; s < setNames.Length; s++)
            {
                // A set named like "cloak#x" uses material "cloak", and its part "x" is checked by
                // PartEnabled. A rejected set's triangles are dropped entirely.
                int hash = setNames[s].IndexOf('#');
                if (hash >= 0 && !PartEnabled(setNames[s].Substring(hash + 1)))
                {
                    continue;
                }
                setMaterialNames.Add(hash >= 0 ? setNames[s].Substring(0, hash) : setNames[s]);
                setIndices.Add(triangles[s]);
            }
            // Submesh s and material slot s both follow the order of the kept sets.
            mesh.subMeshCount = setIndices.Count;
            for (int s = 0; s < setIndices.Count; s++)
            {
                // Bounds are recalculated once after all submeshes are set, rather than per call.
                mesh.SetTriangles(setIndices[s], s, false);
            }
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and uvs, and the normal maps set below depend
            // on them.
            mesh.RecalculateTangents();
            meshBounds = mesh.bounds;
            // Heights of the hips and shoulders above the model's feet.
            modelHipsHeight = byName["Hips"].position.y - meshBounds.min.y;
            modelShoulderHeight = byName["LeftUpperArm"].position.y - meshBounds.min.y;

            Material[] materials = new Material[setMaterialNames.Count];
            Shader lit = Shader.Find("HDRP/Lit");
            if (lit == null)
            {
                throw new InvalidOperationException("shader HDRP/Lit is not available");
            }
            // Sets that share a material name share one Material, which is built only once.
            Dictionary<string, Material> built = new Dictionary<string, Material>();
            for (int s = 0; s < materials.Length; s++)
            {
                Material material;
                if (!built.TryGetValue(setMaterialNames[s], out material))
                {
                    material = BuildMaterial(lit, setMaterialNames[s]);
                    built[setMaterialNames[s]] = material;
                }
                materials[s] = material;
            }

            body = bodyObject.AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = mesh;
            body.bones = transforms;
            body.rootBone = null;
            body.sharedMaterials = materials;
            // Uses the rest-pose bounds of the mesh.
            body.localBounds = meshBounds;
            body.quality = SkinQuality.Bone4;

            // A humanoid avatar over the bones that map to human bones; the others stay in the
            // renderer but are left out of the avatar.
            HumanDescription description = new HumanDescription();
            List<HumanBone> humanBones = new List<HumanBone>();
            List<SkeletonBone> skeleton = new List<SkeletonBone>();
            // The root comes first, so the skeleton describes the whole hierarchy the avatar is
            // built on.
            skeleton.Add(ToSkeletonBone(root.transform));
            for (int i = 0; i < bones.Length; i++)
            {
                skeleton.Add(ToSkeletonBone(transforms[i]));
                if (bones[i].Human >= 0 && bones[i].Human < HumanTrait.BoneCount)
                {
                    HumanBone entry = new HumanBone();
                    entry.boneName = bones[i].Name;
                    entry.humanName = HumanTrait.BoneName[bones[i].Human];
                    entry.limit.useDefaultValues = true;
                    humanBones.Add(entry);
                }
            }
            description.human = humanBones.ToArray();
            description.skeleton = skeleton.ToArray();
            description.upperArmTwist = 0.5f;
            description.lowerArmTwist = 0.5f;
            description.upperLegTwist = 0.5f;
            description.lowerLegTwist = 0.5f;
            description.armStretch = 0.05f;
            description.legStretch = 0.05f;
            description.feetSpacing = 0f;
            description.hasTranslationDoF = false;

            Avatar avatar = AvatarBuilder.BuildHumanAvatar(root, description);
            avatar.name = "StrangeAvatar";
            // On failure the whole root is destroyed and Build throws, leaving `template` as it
            // was before.
            if (!avatar.isValid || !avatar.isHuman)
            {
                UnityEngine.Object.Destroy(root);
                throw new InvalidOperationException("the humanoid avatar is not valid (see the Unity log above for the bone it rejects)");
            }

            Animator animator = root.AddComponent<Animator>();
            animator.avatar = avatar;
            animator.applyRootMotion = false;
            // Keeps animating even when the model is off screen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // Held items sit in the model's right hand.
            GameObject itemHolder = new GameObject("ItemHolder");
            // Requires a bone named RightHand, otherwise a KeyNotFoundException is thrown.
            itemHolder.transform.SetParent(byName["RightHand"], false);

            // GetTemplate later writes the root offset and view-model flag into this component.
            offsets = root.AddComponent<AvatarBodyUpdater.OffsetBuilder>();
            offsets.itemHolder = itemHolder;

            // Counts the bones with a driver that the avatar maps to their own human bone.
            int written = 0;
            foreach (BoneInfo info in bones)
            {
                // This count is used only in the log line below.
                if (info.Driver.Length > 0 && animator.GetBoneTransform((HumanBodyBones)info.Human) == byName[info.Name])
                {
                    written++;
                }
            }
            Plugin.Log.LogInfo("Built Strange: " + vertices.Length + " vertices, " + bones.Length + " bones, " + written + " of them driven by the player rig, bounds " + meshBounds.size.ToString("0.00") + ".");

            // Survives scene loads and stays inactive, so the template itself is never rendered.
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.SetActive(false);
            template = root;
        }

        /// <summary>
        /// Captures the local rest transform that the avatar treats as the bone's default pose.
        /// </summary>
        private static SkeletonBone ToSkeletonBone(Transform t)
        {
            SkeletonBone sb = new SkeletonBone();
            sb.name = t.name;
            sb.position = t.localPosition;
            sb.rotation = t.localRotation;
            sb.scale = t.localScale;
            return sb;
        }

        /// <summary>
        /// Every part name, known or not, is enabled.
        /// </summary>
        private static bool PartEnabled(string part)
        {
            switch (part)
            {
                default:
                    return true;
            }
        }

        /// <summary>
        /// Loads the images strange_&lt;set&gt;_bc, _n, _agm and _e. Each one is optional, and a
        /// missing image just leaves that feature off.
        /// </summary>
        private static Material BuildMaterial(Shader lit, string set)
        {
            Material material = new Material(lit);
            material.name = "Strange_" + set;
            material.SetColor("_BaseColor", Color.white);

            bool alphaCutout = false;
            Texture2D albedo = LoadImage("strange_" + set + "_bc", linear: false);
            if (albedo != null)
            {
                // Alpha testing is enabled only when the decoded image has a four-channel format.
                alphaCutout = albedo.format == TextureFormat.RGBA32 || albedo.format == TextureFormat.ARGB32;
                Finish(albedo, alreadyApplied: true);
                material.SetTexture("_BaseColorMap", albedo);
            }

            // Normals are repacked with X in alpha and Y in green.
            Texture2D normal = LoadImage("strange_" + set + "_n", linear: true);
            if (normal != null)
            {
                Color32[] pixels = normal.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // The source's red moves to alpha, green stays, and red and blue become 255.
                    // The source's alpha is dropped.
                    pixels[i] = new Color32(255, pixels[i].g, 255, pixels[i].r);
                }
                // FromPixels destroys the original `normal` texture, so only fixedNormal may be
                // used afterwards.
                Texture2D fixedNormal = FromPixels(normal, pixels, "strange_" + set + "_n");
                material.SetTexture("_NormalMap", fixedNormal);
                material.SetFloat("_NormalScale", 1f);
                material.EnableKeyword("_NORMALMAP");
                material.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            }

            // HDRP's packed mask: metallic red, occlusion green, detail blue, smoothness alpha.
            Texture2D mask = LoadImage("strange_" + set + "_agm", linear: true);
            if (mask != null)
            {
                Color32[] pixels = mask.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // The source's blue becomes metallic, red becomes occlusion, green becomes
                    // smoothness, and detail is zeroed.
                    pixels[i] = new Color32(pixels[i].b, pixels[i].r, 0, pixels[i].g);
                }
                Texture2D packed = FromPixels(mask, pixels, "strange_" + set + "_mask");
                material.SetTexture("_MaskMap", packed);
                material.EnableKeyword("_MASKMAP");
                material.SetFloat("_Metallic", 1f);
                material.SetFloat("_MetallicRemapMin", 0f);
                material.SetFloat("_MetallicRemapMax", 1f);
                material.SetFloat("_AORemapMin", 0f);
                material.SetFloat("_AORemapMax", 1f);
                material.SetFloat("_SmoothnessRemapMin", 0f);
                // The configured maximum smoothness is clamped to 0–1 and caps what the mask's
                // alpha can reach.
                material.SetFloat("_SmoothnessRemapMax", Mathf.Clamp01(Plugin.MaxSmoothness.Value));
            }
            else
            {
                // Without a mask, the material is non-metallic with a flat smoothness of 0.3.
                material.SetFloat("_Metallic", 0f);
                material.SetFloat("_Smoothness", 0.3f);
            }

            if (alphaCutout)
            {
                material.SetFloat("_AlphaCutoffEnable", 1f);
                // Pixels with alpha below 0.33 are cut. Both faces are drawn, because cut-out
                // surfaces expose their back sides.
                material.SetFloat("_AlphaCutoff", 0.33f);
                material.SetFloat("_DoubleSidedEnable", 1f);
                material.SetFloat("_CullMode", (float)CullMode.Off);
                material.SetFloat("_CullModeForward", (float)CullMode.Off);
                material.EnableKeyword("_ALPHATEST_ON");
                material.EnableKeyword("_DOUBLESIDED_ON");
                material.renderQueue = (int)RenderQueue.AlphaTest;
            }

            // The cloak set is always double-sided, whether or not its albedo has alpha.
            if (set == "cloak")
            {
                material.SetFloat("_DoubleSidedEnable", 1f);
                material.SetFloat("_DoubleSidedNormalMode", 0f);
                material.SetFloat("_CullMode", (float)CullMode.Off);
                material.SetFloat("_CullModeForward", (float)CullMode.Off);
                material.EnableKeyword("_DOUBLESIDED_ON");
            }

            // Emission is loaded only when a .jpg exists. If a .png exists too, FindImage loads
            // the .png, and a .png alone never enables emission.
            Texture2D emission = Find("strange_" + set + "_e.jpg") != null
                ? LoadImage("strange_" + set + "_e", linear: false) : null;
            if (emission != null)
            {
                Finish(emission, alreadyApplied: true);
                material.SetTexture("_EmissiveColorMap", emission);
                // Example: GlowStrength 2 gives the emissive color (2.0, 1.24, 0.4).
                material.SetColor("_EmissiveColor", new Color(1.0f, 0.62f, 0.2f) * Plugin.GlowStrength.Value);
                material.SetFloat("_UseEmissiveIntensity", 0f);
                material.EnableKeyword("_EMISSIVE_COLOR_MAP");
            }

            try
            {
                // Any exception from HDRP validation is logged, and the material is still returned
                // with the keywords set above.
                Validate(material);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("HDRP material validation is unavailable (" + e.GetType().Name + "); keywords set by hand.");
            }
            return material;
        }

        private static void Validate(Material m)
        {
            HDMaterial.ValidateMaterial(m);
        }

        private static string FindImage(string name)
        {
            // A .png is preferred over a .jpg of the same name.
            string path = Find(name + ".png");
            return path ?? Find(name + ".jpg");
        }

        // ------------------------------------------------------------ files

        private static Texture2D LoadImage(string name, bool linear)
        {
            string path = FindImage(name);
            if (path == null)
            {
                Plugin.Log.LogWarning("Texture " + name + " is missing.");
                return null;
            }
            // The 2x2 size is replaced by the decoded image. `linear` is true for data maps
            // (normal, mask) and false for color maps.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            // The texture stays readable, because the normal and mask paths read its pixels
            // afterwards.
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path), false))
            {
                Plugin.Log.LogWarning("Texture " + path + " could not be decoded.");
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            tex.name = name;
            return tex;
        }

        private static Texture2D FromPixels(Texture2D source, Color32[] pixels, string name)
        {
            Texture2D tex = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, true);
            tex.name = name;
            tex.SetPixels32(pixels);
            // Kept readable so Finish can still compress it.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            // The source is destroyed here, so the caller must not touch it again.
            UnityEngine.Object.Destroy(source);
            Finish(tex, alreadyApplied: false);
            return tex;
        }

        private static void Finish(Texture2D tex, bool alreadyApplied)
        {
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // Compression runs only when both sides are multiples of 4, for example 1024x1024 but
            // not 1023x1024. Other textures stay uncompressed.
            if (Plugin.CompressTextures.Value && tex.width % 4 == 0 && tex.height % 4 == 0)
            {
                tex.Compress(highQuality: true);
            }
            // Releases the CPU copy, so GetPixels on this texture fails afterwards.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        }

        private static string Find(string fileName)
        {
            // Searches Directory itself, then Directory/strange, then every subfolder. In the last
            // step, the first file the system returns is used.
            string direct = Path.Combine(Directory, fileName);
            if (File.Exists(direct))
            {
                return direct;
            }
            string nested = Path.Combine(Path.Combine(Directory, "strange"), fileName);
            if (File.Exists(nested))
            {
                return nested;
            }
            string[] hits = System.IO.Directory.GetFiles(Directory, fileName, SearchOption.AllDirectories);
            return hits.Length > 0 ? hits[0] : null;
        }

        /// <summary>
        /// Exposes the same search to other code.
        /// </summary>
        internal static string FindFile(string fileName) { return Find(fileName); }

        private static string ReadString(BinaryReader r)
        {
            // Strings have a uint16 byte-length prefix followed by UTF-8 bytes, so they are at
            // most 65535 bytes long.
            int len = r.ReadUInt16();
            return System.Text.Encoding.UTF8.GetString(r.ReadBytes(len));
        }

        private static float[] ReadFloats(BinaryReader r, int count)
        {
            byte[] raw = r.ReadBytes(count * 4);
            // ReadBytes returns fewer bytes at end of file, and that shortfall is how truncation
            // is detected.
            if (raw.Length != count * 4)
            {
                throw new EndOfStreamException("model file is truncated");
            }
            float[] values = new float[count];
            // Bytes are reinterpreted as floats in the machine's byte order.
            Buffer.BlockCopy(raw, 0, values, 0, raw.Length);
            return values;
        }

        /// <summary>
        /// One bone record from the file. Position and Rotation are model-space values, Parent is
        /// an earlier index or -1, and Human is an index into HumanTrait. Driver only needs to be
        /// non-empty to count in Build's log.
        /// </summary>
        private class BoneInfo
        {
            public string Name;
            public string Driver;
            public int Parent;
            public int Human;
            public Vector3 Position;
            public Quaternion Rotation;
        }
    }
}
