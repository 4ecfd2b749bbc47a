/*
 * Stand-in for the avatar library (AnimalEditor.Avatar, its slots, AnimalEditor.IK and
 * AnimalEditor.Unity). The avatar is a renderer and draws nothing here: it loads the skeleton,
 * skin, slot and texture resources that a setup names through the asset manager, and answers
 * from what it loaded, failing where a resource is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AnimalEditor.Avatar.Slot.SlotController;
using AnimalEditor.Common;
using AnimalEditor.IK;
using Tomato.MAsset.MultiLoader;
using UnityEngine;

namespace AnimalEditor.Avatar
{
    public class SkeletonConfig
    {
        public Bone[] Bones;
        public List<IKControllerType> ikConfig;
        public AnimalResCfg ResCfg;
    }

    public class Bone
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public float X, Y, Z;

        public Vector3 Position => new Vector3(X, Y, Z);
    }

    public class AnimalResCfg
    {
        public string[] TextureProperties;
        public ArcSkinPart[] skinPartResList;
        public DecalPartResourceConfig[] decalPartResourceList;
        public SlotPartResourceConfig[] slotPartList;
    }

    public class ArcSkinPart
    {
        public string Name;
        public ArcSkin[] SkinOptionList;
    }

    public class ArcSkin
    {
        public string Name;
        public string Guid;
    }

    public class DecalPartResourceConfig
    {
        public string Name;
    }

    public class AnimalStateInfo
    {
        public string Name;
        public string Guid;
    }

    public interface IDecalController { }

    public interface IMaterialController { }

    class DecalController : IDecalController { }

    class MaterialController : IMaterialController { }

    public interface IAnimalController
    {
        void CreateBoxCollider();
        void CreateBoneCollider();
        void RemoveAllCollider();
    }

    public class AnimalAvatar : MonoBehaviour, IAnimalController
    {
        AssetManager _assetManager;
        Dictionary<string, GameObject> _skins;
        readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();

        public SkeletonConfig SkeletonCfg { get; private set; }
        public AnimalResCfg AnimalResCfg => SkeletonCfg.ResCfg;
        public IKManager IKManager { get; private set; }
        public AnimalStateInfo[] AnimalStates { get; private set; }
        public string[] ReplaceableTextureProperties => AnimalResCfg.TextureProperties;
        public IDecalController DecalController { get; } = new DecalController();
        public List<IMaterialController> MaterialControllerList { get; private set; }
        public SlotController SlotController { get; } = new SlotController();

        /// <summary>
        /// Loads the skeleton and each skin part's chosen model, then puts the avatar on a new
        /// GameObject; a missing resource answers a failed result that names it.
        /// </summary>
        public static void Create(AnimalConfig cfg, AssetManager assetManager, Action<AnimalAvatar, AsyncResult> completeCb, ProgressAction progress)
        {
            SkeletonConfig skeleton = null;
            var skins = new Dictionary<string, GameObject>();
            var parts = cfg.SkinPartList ?? new SkinPart[0];
            int loaded = 0;
            var sequence = new AsyncSequence(result =>
            {
                if (!result)
                {
                    completeCb(null, result);
                    return;
                }
                var avatar = new GameObject("Animal " + cfg.SkeletonGuid).AddComponent<AnimalAvatar>();
                avatar._assetManager = assetManager;
                avatar._skins = skins;
                avatar.SkeletonCfg = skeleton;
                avatar.AnimalStates = (cfg.AnimationConfig?.AmtStates ?? new AmtState[0])
                    .Select(state => new AnimalStateInfo { Name = state.Name, Guid = state.Guid }).ToArray();
                avatar.MaterialControllerList = skeleton.ResCfg.skinPartResList.Select(part => (IMaterialController)new MaterialController()).ToList();
                CreateIK(avatar, skeleton.ikConfig);
                completeCb(avatar, result);
            });
            Func<Action<AsyncResult>, Action<AsyncResult>> report = next => result =>
            {
                if (result)
                    progress?.Invoke((float)++loaded / (parts.Length + 1));
                next(result);
            };
            sequence.Add(next => LoadAsset(assetManager, AnimalAssetType.Skeleton, cfg.SkeletonGuid, "Skeleton",
                xml => skeleton = Xml.Read<SkeletonConfig>((string)xml), report(next)));
            foreach (var part in parts)
            {
                sequence.Add(next => LoadAsset(assetManager, AnimalAssetType.SkinModel, part.Options[part.CurrentIndex].SkinModelGuid, "Skin model",
                    model => skins[part.Name] = (GameObject)model, report(next)));
            }
            sequence.Do();
        }

        static void LoadAsset(AssetManager assetManager, AnimalAssetType type, string guid, string what, Action<object> use, Action<AsyncResult> completeCb)
        {
            assetManager.Load(type, guid, info =>
            {
                var asset = ((LoadAssetInfo)info).Asset;
                if (asset == null)
                {
                    completeCb.SafeInvoke(AsyncResult.GetFailed($"{what} not found: {guid}"));
                    return;
                }
                use?.Invoke(asset);
                completeCb.SafeInvoke(AsyncResult.Success);
            }, null);
        }

        /// <summary>Builds one IK controller, with its component added disabled, for each entry of the config.</summary>
        public static void CreateIK(AnimalAvatar avatar, List<IKControllerType> ikConfig)
        {
            avatar.IKManager = new IKManager((ikConfig ?? new List<IKControllerType>()).Select(type => type == IKControllerType.Limb
                ? (IKController)new IKLimbController { limbIk = AddDisabled<LimbIK>(avatar) }
                : new IKQuarGrounderController { animalGrounderIk = AddDisabled<AnimalGrounderIK>(avatar) }).ToList());
        }

        static T AddDisabled<T>(AnimalAvatar avatar) where T : Behaviour, new()
        {
            var ik = avatar.gameObject.AddComponent<T>();
            ik.enabled = false;
            return ik;
        }

        public bool Play(string stateName, bool once, bool blend, Action<string> onEndFrame) =>
            Play(AnimalStates.FirstOrDefault(state => state.Name == stateName), once, onEndFrame);

        public bool PlayWithId(string resId, bool once, bool blend, Action<string> onEndFrame) =>
            Play(AnimalStates.FirstOrDefault(state => state.Guid == resId), once, onEndFrame);

        bool Play(AnimalStateInfo state, bool once, Action<string> onEndFrame)
        {
            if (state == null)
                return false;
            if (once)
                CoroutineHelper.Instance.Invoke(() => onEndFrame.SafeInvoke(state.Name));
            return true;
        }

        public bool ReplaceTexture(string propertyName, Texture2D texture)
        {
            if (!ReplaceableTextureProperties.Contains(propertyName))
                return false;
            _textures[propertyName] = texture;
            return true;
        }

        public void ChangeSkin(string guid, string partName, Action<AsyncResult> completeCb)
        {
            LoadAsset(_assetManager, AnimalAssetType.SkinModel, guid, "Skin model", model => _skins[partName] = (GameObject)model, completeCb);
        }

        /// <summary>Loads the XML config of each slot category into SlotCategory.config.</summary>
        public void PrepareSlotItemConfigs(Action<AsyncResult> completeCb)
        {
            var sequence = new AsyncSequence(completeCb);
            foreach (var category in AnimalResCfg.slotPartList.SelectMany(part => part.Categories))
            {
                sequence.Add(next => LoadAsset(_assetManager, AnimalAssetType.SlotItemConfig, category.Guid, "Slot config",
                    xml => category.config = Xml.Read<SlotCategoryConfig>((string)xml), next));
            }
            sequence.Do();
        }

        /// <summary>
        /// Loads the item and each material texture, then puts the item on the slot's bone at the
        /// path; the bools say whether the item and the materials loaded.
        /// </summary>
        public void ChangeSlot(string guid, string path, string slot, string[] materialList, Action<SlotStore, bool, bool> completeCb)
        {
            GameObject item = null;
            var sequence = new AsyncSequence(result =>
            {
                if (item == null)
                {
                    completeCb(null, false, false);
                    return;
                }
                var bone = SkeletonCfg.Bones.FirstOrDefault(b => b.Name == slot);
                var store = new SlotStore { Path = path, Item = item, Position = bone?.Position ?? default };
                SlotController.Put(store);
                completeCb(store, true, result);
            });
            sequence.Add(next => LoadAsset(_assetManager, AnimalAssetType.SlotItem, guid, "Slot item", obj => item = (GameObject)obj, next));
            foreach (var texture in materialList ?? new string[0])
                sequence.Add(next => LoadAsset(_assetManager, AnimalAssetType.Texture, texture, "Texture", null, next));
            sequence.Do();
        }

        public void CreateBoxCollider()
        {
            RemoveAllCollider();
            gameObject.AddComponent<BoxCollider>();
        }

        public void CreateBoneCollider()
        {
            RemoveAllCollider();
            foreach (var bone in SkeletonCfg.Bones)
                gameObject.AddComponent<SphereCollider>().name = bone.Name;
        }

        public void RemoveAllCollider()
        {
            foreach (var collider in gameObject.GetComponents<Collider>())
                Destroy(collider);
        }
    }
}

namespace AnimalEditor.Avatar.Slot.SlotController
{
    public class SlotPartResourceConfig
    {
        public string Name;
        public SlotCategory[] Categories;
    }

    public class SlotCategory
    {
        public string Name;
        public string Guid;
        [XmlIgnore] public SlotCategoryConfig config;
    }

    public class SlotCategoryConfig
    {
        public SlotItem[] Items;
        public string[] MaterialList;
    }

    public class SlotItem
    {
        public string Guid;
        public string Slot;
    }

    public class SlotStore
    {
        public string Path;
        public GameObject Item;
        public Vector3 Position;
        public IMaterialController MaterialController = new MaterialController();
    }

    public class SlotController
    {
        readonly Dictionary<string, SlotStore> _stores = new Dictionary<string, SlotStore>();

        public ICollection<SlotStore> slots => _stores.Values;

        public IEnumerable<IMaterialController> materialControllers => _stores.Values.Select(store => store.MaterialController);

        internal void Put(SlotStore store)
        {
            _stores[store.Path] = store;
        }

        /// <summary>The store nearest the ray within half a unit of it, else null.</summary>
        public SlotStore RayItem(Ray ray) => _stores.Values
            .Select(store => (store, distance: Distance(ray, store.Position)))
            .Where(hit => hit.distance < 0.5f)
            .OrderBy(hit => hit.distance)
            .FirstOrDefault().store;

        static float Distance(Ray ray, Vector3 point)
        {
            var offset = point - ray.origin;
            return (offset - ray.direction * Math.Max(0, Vector3.Dot(offset, ray.direction))).magnitude;
        }
    }
}

namespace AnimalEditor.IK
{
    public enum IKControllerType { QuarGrounder, Limb }

    public abstract class IKController
    {
        public abstract IKControllerType Type { get; }
    }

    public class IKQuarGrounderController : IKController
    {
        public AnimalGrounderIK animalGrounderIk;
        public override IKControllerType Type => IKControllerType.QuarGrounder;
    }

    public class IKLimbController : IKController
    {
        public LimbIK limbIk;
        public override IKControllerType Type => IKControllerType.Limb;
    }

    public class AnimalGrounderIK : MonoBehaviour { }

    public class LimbIK : MonoBehaviour { }

    public class IKManager
    {
        readonly List<IKController> _controllers;

        public IKManager(List<IKController> controllers)
        {
            _controllers = controllers;
        }

        public List<IKController> GetIKControllersByType(IKControllerType type) => _controllers.Where(c => c.Type == type).ToList();
    }
}

namespace AnimalEditor.Unity
{
    public interface IAnimalCreate { }

    /// <summary>Only constructed by the module, which calls nothing on it.</summary>
    public class AnimalAvatarCreate : IAnimalCreate
    {
        public AnimalAvatarCreate(AssetCacheManager assetManager) { }
    }
}
