// Stand-in for ModelReplacementAPI's BodyReplacementBase: puts a replacement model on a player and poses it each frame.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Monobehaviors;
using ModelReplacement.Patches;
using ModelReplacement.Scripts.Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace ModelReplacement
{
    public abstract class BodyReplacementBase : MonoBehaviour
    {
        /// <summary>The player this body replacement is on.</summary>
        public PlayerControllerB controller;
        public GameObject replacementModel;
        public GameObject replacementViewModel;
        public GameObject replacementModelShadow;
        public GameObject replacementDeadBody;
        public ViewStateManager viewState;
        public AvatarUpdater cosmeticAvatar;
        public AvatarUpdater ragdollAvatar;
        public MoreCompanyCosmeticManager cosmeticManager;
        /// <summary>True while the replacement is applied (from a successful Awake until OnDestroy).</summary>
        public bool isActive;
        public ViewModelUpdater viewModelUpdater;
        /// <summary>The held item UpdateItemTransform last put in the model's right hand (for hosts and tests).</summary>
        public GrabbableObject lastHeldItem;
        /// <summary>The held item LocateHeldObjectsOnModelReplacementPatch last located (for hosts and tests).</summary>
        public GrabbableObject lastLocatedItem;

        private AvatarUpdater shadowAvatar;
        private bool hidVanillaBody;

        /// <summary>Returns the model prefab the three models are instantiated from (null: nothing to apply).</summary>
        protected abstract GameObject LoadAssetsAndReturnModel();

        /// <summary>Hook after replacementModel exists; the base adds nothing.</summary>
        protected virtual void AddModelScripts() { }

        protected virtual ViewModelUpdater GetViewModelUpdater()
        {
            return replacementViewModel != null ? new ViewModelUpdater(replacementViewModel, controller) : null;
        }

        protected virtual void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            GameObject model = LoadAssetsAndReturnModel();
            if (model == null || controller == null)
            {
                Debug.LogError($"ModelReplacementAPI: {GetType().Name} returned no model (or is not on a player); disabled.");
                enabled = false;
                return;
            }

            replacementModel = InstantiateUnderPlayer(model, controller.transform);
            AddModelScripts();

            OffsetBuilder builder = model.GetComponentInChildren<OffsetBuilder>(true);
            if (builder != null && builder.GenerateViewModel)
            {
                Transform cam = controller.gameplayCamera != null ? controller.gameplayCamera.transform : controller.transform;
                replacementViewModel = InstantiateUnderPlayer(model, cam);
                replacementViewModel.name = model.name + "(ViewModel)";
            }
            viewModelUpdater = GetViewModelUpdater();

            replacementModelShadow = InstantiateUnderPlayer(model, controller.transform);
            replacementModelShadow.name = model.name + "(Shadow)";
            foreach (Renderer r in replacementModelShadow.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;

            viewState = new ViewStateManager(controller);
            cosmeticAvatar = new AvatarUpdater(controller, replacementModel);
            ragdollAvatar = new AvatarUpdater(controller, replacementModel);
            shadowAvatar = new AvatarUpdater(controller, replacementModelShadow);
            if (ModelReplacementAPI.moreCompanyPresent)
                cosmeticManager = new MoreCompanyCosmeticManager(this);

            SetVanillaBodyEnabled(false);
            hidVanillaBody = true;
            isActive = true;
        }

        /// <summary>Light work before the first frame: shows the models for the current view state.</summary>
        protected virtual void Start()
        {
            if (isActive) UpdateVisibility();
        }

        /// <summary>Poses the models after the player's rig, then places the held item.</summary>
        public virtual void LateUpdate()
        {
            if (!isActive || controller == null) return;
            UpdateVisibility();
            cosmeticAvatar?.Update();
            shadowAvatar?.Update();
            if (replacementViewModel != null && replacementViewModel.activeSelf)
                viewModelUpdater?.Update();
            UpdateItemTransform();
            // Stands in for the API's Harmony postfix on the player's LateUpdate.
            LocateHeldObjectsOnModelReplacementPatch.LateUpdatePatch(controller);
        }

        protected virtual void OnDestroy()
        {
            isActive = false;
            if (cosmeticManager != null) cosmeticManager.bodyReplacementExists = false;
            if (replacementModel != null) Destroy(replacementModel);
            if (replacementViewModel != null) Destroy(replacementViewModel);
            if (replacementModelShadow != null) Destroy(replacementModelShadow);
            if (!hidVanillaBody || controller == null) return;
            // A replacement added in the same frame (suit switch) keeps the vanilla body hidden.
            foreach (BodyReplacementBase other in controller.GetComponents<BodyReplacementBase>())
                if (other != null && other != this && other.isActive) return;
            SetVanillaBodyEnabled(true);
        }

        /// <summary>Puts the player's held item into the replacement model's right hand. The slot is
        /// read as ItemSlots[currentItemSlot] (LGUEmotes rewrites that read).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateItemTransform()
        {
            GrabbableObject item = controller.ItemSlots[controller.currentItemSlot];
            if (PutInRightHand(item)) lastHeldItem = item;
        }

        /// <summary>Sets the item's parentObject to the replacement model's right hand; false when
        /// there is no item or no hand.</summary>
        internal bool PutInRightHand(GrabbableObject item)
        {
            if (item == null || replacementModel == null) return false;
            Animator anim = replacementModel.GetComponentInChildren<Animator>(true);
            Transform hand = anim != null ? anim.GetBoneTransform(HumanBodyBones.RightHand) : null;
            if (hand == null) return false;
            item.parentObject = hand;
            return true;
        }

        private void UpdateVisibility()
        {
            ViewState state = viewState.GetViewState();
            int layer = viewState.VisibleLayer;
            if (replacementModel != null)
            {
                foreach (Transform t in replacementModel.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = layer;
                SetRenderersEnabled(replacementModel, state != ViewState.None);
            }
            if (replacementModelShadow != null)
                SetRenderersEnabled(replacementModelShadow, state == ViewState.FirstPerson);
            if (replacementViewModel != null && replacementViewModel.activeSelf != (state == ViewState.FirstPerson))
                replacementViewModel.SetActive(state == ViewState.FirstPerson);
        }

        private static void SetRenderersEnabled(GameObject root, bool on)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                r.enabled = on;
        }

        private void SetVanillaBodyEnabled(bool on)
        {
            if (controller.thisPlayerModel != null) controller.thisPlayerModel.enabled = on;
            if (controller.thisPlayerModelLOD1 != null) controller.thisPlayerModelLOD1.enabled = on;
            if (controller.thisPlayerModelLOD2 != null) controller.thisPlayerModelLOD2.enabled = on;
        }

        private static GameObject InstantiateUnderPlayer(GameObject model, Transform parent)
        {
            GameObject clone = Object.Instantiate(model);
            clone.transform.SetParent(parent, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            return clone;
        }
    }
}
