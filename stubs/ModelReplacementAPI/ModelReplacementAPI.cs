// Small working replacement for ModelReplacementAPI: suit registrations, the per-frame swap of
// a player's body replacement component, and the base class that builds and follows the model.
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    [BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "2.4.0")]
    public class ModelReplacementAPI : BaseUnityPlugin
    {
        static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The scale the API gives every model it makes; a host may set it.</summary>
        public static float ModelScale = 1f;

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType)
        {
            if (!typeof(BodyReplacementBase).IsAssignableFrom(bodyReplacementType))
                throw new ArgumentException(bodyReplacementType + " is not a BodyReplacementBase");
            suits[suitNameToReplace] = bodyReplacementType;
        }

        // Every frame each player gets the component registered for the suit it wears, and loses
        // one that no longer fits.
        void Update()
        {
            foreach (PlayerControllerB player in FindObjectsOfType<PlayerControllerB>())
            {
                Type wanted;
                suits.TryGetValue(player.currentSuit ?? "", out wanted);
                BodyReplacementBase current = player.GetComponent<BodyReplacementBase>();
                if (current != null && current.GetType() != wanted) { DestroyImmediate(current); current = null; }
                if (current == null && wanted != null) player.gameObject.AddComponent(wanted);
            }
        }
    }

    public class AvatarBodyUpdater
    {
        public class OffsetBuilder : MonoBehaviour
        {
            public Vector3 rootPositionOffset;
            public bool GenerateViewModel;
            public GameObject itemHolder;
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel;
        public GameObject replacementDeadBody;
        GameObject template;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected virtual void AddModelScripts() { }

        protected virtual void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            template = LoadAssetsAndReturnModel();
            replacementModel = MakeCopy();
            Follow(replacementModel);
            AddModelScripts();
        }

        GameObject MakeCopy()
        {
            GameObject copy = Instantiate(template);
            copy.SetActive(true);
            float s = ModelReplacementAPI.ModelScale;
            copy.transform.localScale = new Vector3(s, s, s);
            return copy;
        }

        // The model stands where the player stands, raised by its OffsetBuilder's root offset.
        void Follow(GameObject model)
        {
            AvatarBodyUpdater.OffsetBuilder offsets = model.GetComponent<AvatarBodyUpdater.OffsetBuilder>();
            Vector3 offset = offsets != null ? offsets.rootPositionOffset : Vector3.zero;
            // This stub only moves the whole model to the player's position and rotation, plus the
            // root offset. The real ModelReplacementAPI also poses the model's bones from the
            // player's animated rig every frame.
            model.transform.rotation = controller.transform.rotation;
            model.transform.position = controller.transform.position + controller.transform.rotation * offset;
        }

        public virtual void LateUpdate()
        {
            if (controller.isPlayerDead && replacementDeadBody == null)
            {
                replacementDeadBody = MakeCopy();
                Follow(replacementDeadBody);
                replacementModel.SetActive(false);
            }
            if (!controller.isPlayerDead) Follow(replacementModel);
        }

        protected virtual void OnDestroy()
        {
            if (replacementModel != null) Destroy(replacementModel);
            if (replacementDeadBody != null) Destroy(replacementDeadBody);
        }
    }
}
