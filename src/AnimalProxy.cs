/*
 * Wraps one AnimalAvatar and forwards animation, texture, skin, decal, material, slot and collider
 * calls to it, adding name-based lookups over the avatar's AnimalResCfg. Skin changes are resolved
 * from a part name and an option name to a skin Guid before the avatar is called. Slot changes
 * join the part and category names into one path, and the avatar's two success flags become a
 * single AsyncResult. Every member reads the avatar given to the constructor.
 */
using AnimalEditor.Avatar;
using AnimalEditor.Avatar.Slot.SlotController;
using AnimalEditor.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AnimalModule
{
    public class AnimalProxy
    {
        private AnimalAvatar _avater;

        public AnimalProxy(AnimalAvatar avater)
        {
            _avater = avater;
        }

        /// <summary>
        /// Relies on the avatar's explicit bool conversion; for a Unity object this is false once
        /// the object is destroyed or null, so callers can check it before using the other members.
        /// </summary>
        public bool IsAnimalAlive { get { return (bool)_avater; } }

        #region Animation

        public string[] ReplaceableTextureProperties
        {
            get
            {
                return _avater.ReplaceableTextureProperties;
            }
        }

        public bool ReplaceTexture(string propertyName, Texture2D texture)
        {
            return _avater.ReplaceTexture(propertyName, texture);
        }

        public bool Play(string stateName, bool once = false, bool blend = true, Action<string> onEndFrame = null)
        {
            return _avater.Play(stateName, once, blend, onEndFrame);
        }

        public bool PlayWithId(string resId, bool once = false, bool blend = true, Action<string> onEndFrame = null)
        {
            return _avater.PlayWithId(resId, once, blend, onEndFrame);
        }

        public AnimalStateInfo[] GetAnimalStateInfo()
        {
            return _avater.AnimalStates;
        }

        #endregion

        #region BodyPart

        /// <summary>
        /// Resolves names in two steps: first the part in skinPartResList, then the option in that
        /// part's SkinOptionList. When names repeat, FirstOrDefault takes the first match. A miss
        /// at either step ends with a failed result and the avatar is not called; both misses use
        /// the same message, built from the part name.
        /// </summary>
        public void ChangeSkin(string skinName, string partName, Action<AsyncResult> completeCb = null)
        {
            ArcSkinPart skinPart = _avater.AnimalResCfg.skinPartResList.FirstOrDefault(spr => spr.Name == partName);
            if (skinPart == null)
            {
                completeCb.SafeInvoke(AsyncResult.GetFailed("No Found Part: " + partName));
                return;
            }
            ArcSkin targetSkin = skinPart.SkinOptionList.FirstOrDefault(so => so.Name == skinName);
            if (targetSkin == null)
            {
                completeCb.SafeInvoke(AsyncResult.GetFailed("No Found Part: " + partName));
                return;
            }
            _avater.ChangeSkin(targetSkin.Guid, partName, completeCb);
        }

        /// <summary>
        /// Names come back in the order of skinPartResList, so an index into this array matches an
        /// index into that list.
        /// </summary>
        public string[] GetPartNames()
        {
            return _avater.AnimalResCfg.skinPartResList.Select(spr => spr.Name).ToArray();
        }

        /// <summary>
        /// Returns null rather than an empty array when the part name is unknown, so callers must
        /// check before enumerating.
        /// </summary>
        public string[] GetPartSkinNames(string partName)
        {
            ArcSkinPart skinPart = _avater.AnimalResCfg.skinPartResList.FirstOrDefault(spr => spr.Name == partName);
            if (skinPart == null) return null;

            return skinPart.SkinOptionList.Select(so => so.Name).ToArray();
        }

        #endregion

        #region Decal

        public DecalPartResourceConfig[] GetDecalPartResourceConfigs()
        {
            return _avater.AnimalResCfg.decalPartResourceList;
        }

        public IDecalController DecalController { get { return _avater.DecalController; } }

        #endregion

        #region Material

        public List<IMaterialController> MaterialControllerList { get { return _avater.MaterialControllerList; } }

        #endregion

        #region SlotItem

        public void PrepareSlotItemConfigs(Action<AsyncResult> onComplete = null)
        {
            _avater.PrepareSlotItemConfigs(onComplete);
        }

        /// <summary>
        /// The avatar receives a path of the form part/category; for example, part "Head" with
        /// category "Hat" gives "Head/Hat". The load flag is tested before the material flag, so
        /// when both fail the result reports the load failure. The store is returned only when both
        /// succeed.
        /// </summary>
        public void ChangeSlot(SlotItem slotItem, SlotPartResourceConfig slotPart, SlotCategory slotCategory, Action<AsyncResult<SlotStore>> completeCb = null)
        {
            _avater.ChangeSlot(slotItem.Guid, $"{slotPart.Name}/{slotCategory.Name}", slotItem.Slot, slotCategory.config.MaterialList, (store, slotItemLoadSucc, materialSucc) =>
            {
                if (!slotItemLoadSucc)
                {
                    completeCb.SafeInvoke(AsyncResult<SlotStore>.GetFailed("插槽物体加载失败, 缺失资源或加载超时"));
                    return;
                }
                if (!materialSucc)
                {
                    completeCb.SafeInvoke(AsyncResult<SlotStore>.GetFailed("材质应用失败, 缺失材质资源或加载超时"));
                    return;
                }
                completeCb.SafeInvoke(AsyncResult<SlotStore>.GetSuccess(store));
            });
        }

        public SlotPartResourceConfig[] GetSlotParts()
        {
            return _avater.AnimalResCfg.slotPartList;
        }

        #endregion

        #region Collider

        public void SetCollider(ColliderType type)
        {
            _avater.SetCollider(type);
        }

        #endregion

        #region Slot
        /// <summary>
        /// Returns null when the avatar has no SlotController, not an empty collection.
        /// </summary>
        public ICollection<SlotStore> GetSlotStores()
        {
            return _avater.SlotController?.slots;
        }

        /// <summary>
        /// Unlike the slot methods around it, this has no null check on SlotController. ToList
        /// builds a new list on each read, so adding to or removing from the result does not change
        /// the controller's collection.
        /// </summary>
        public List<IMaterialController> SlotMaterialControllerList => _avater.SlotController.materialControllers.ToList();

        /// <summary>
        /// Returns null both when nothing is hit and when there is no SlotController.
        /// </summary>
        public SlotStore RaycastSlotStore(Ray ray)
        {
            return _avater.SlotController?.RayItem(ray);
        }
        #endregion
    }
}
