/*
 * Helpers for resource ids that may be a cloud GUID, a local id, or a comma-joined mix of both. An
 * id counts as cloud when it contains an 8-4-4-4-12 run of word characters anywhere. Mixed ids are
 * split on commas to pick the first cloud part or the first local part. GetAnimalConfigToUpload
 * uses these tests to build a copy of an animal config that keeps only cloud references, and
 * returns null when a required reference is local.
 */
using AnimalEditor.Avatar;
using AnimalEditor.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace AnimalModule
{
    public static class GuidHelper
    {
        public static string MatchGuid(string mixId)
        {
            // Returns the first GUID-shaped substring, or an empty string when there is none or
            // the input is null; for example, "abc,aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee" yields
            // the part after the comma.
            return Regex.Match(mixId ?? string.Empty, @"\w{8}-\w{4}-\w{4}-\w{4}-\w{12}").Value;
        }

        public static string GetCloudFromMixId(string mixId)
        {
            // Unlike MatchGuid, this splits mixId directly, so mixId must not be null. For
            // "abc,aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee" it returns the second part; with no cloud
            // part it returns null.
            foreach (var guid in mixId.Split(','))
            {
                if (IsCloudId(guid))
                    return guid;
            }
            return null;
        }

        public static string GetLocalFromMixId(string mixId)
        {
            // An empty string splits into one empty part that is not a cloud id, so "" comes back
            // as "". The callers below test with IsNullOrEmpty, so that case counts as having no
            // local part.
            foreach (var guid in mixId.Split(','))
            {
                if (!IsCloudId(guid))
                    return guid;
            }
            return null;
        }


        public static StorageMedium GetGuidMedium(string resId)
        {
            // An id with a GUID part and a comma between two word characters is Mixed. A GUID
            // alone is Cloud. Anything without a GUID is Local, even when it contains commas, such
            // as "a,b".
            if (string.IsNullOrEmpty(resId))
                return StorageMedium.None;
            if (IsCloudId(resId))
            {
                if (Regex.IsMatch(resId, @"\w,\w"))
                {
                    return StorageMedium.Mixed;
                }
                return StorageMedium.Cloud;
            }
            else return StorageMedium.Local;
        }


        public static bool IsCloudId(string resId)
        {
            // Matches anywhere in the string, so a mixed id also passes as cloud.
            return Regex.IsMatch(resId ?? string.Empty, @"\w{8}-\w{4}-\w{4}-\w{4}-\w{12}");
        }

        public static AnimalConfig GetAnimalConfigToUpload(this AnimalConfig animalCfg)
        {
            AnimalConfig uploadAnimalCfg = animalCfg.Copy();
            uploadAnimalCfg.SkeletonGuid = GetCloudFromMixId(uploadAnimalCfg.SkeletonGuid);
            // The filter has a side effect: while ToArray enumerates, each state's Guid is
            // rewritten to its cloud part, and states with no cloud part are dropped.
            uploadAnimalCfg.AnimationConfig.AmtStates = uploadAnimalCfg.AnimationConfig.AmtStates.Where(amt =>
            {
                amt.Guid = GetCloudFromMixId(amt.Guid);
                return !string.IsNullOrEmpty(amt.Guid);
            }).ToArray();
            //modify body skin
            foreach (var skinPart in uploadAnimalCfg.SkinPartList)
            {
                //过滤掉本地的skin
                skinPart.Options = skinPart.Options.Where(skin =>
                {
                    // Requires Cloud exactly, so Mixed and Local ids are both rejected. The two
                    // maps may be null, but when present they must also be Cloud.
                    return GetGuidMedium(skin.SkinModelGuid) == StorageMedium.Cloud &&
                                (skin.DMapFat == null || GetGuidMedium(skin.DMapFat) == StorageMedium.Cloud) &&
                                (skin.DMapThin == null || GetGuidMedium(skin.DMapThin) == StorageMedium.Cloud);

                }).ToArray();
                // CurrentIndex is compared with the filtered length. For example, three options
                // with CurrentIndex 2, one of them local, leave length 2, which is not greater
                // than 2, so the whole config is rejected.
                if (skinPart.Options.Length <= skinPart.CurrentIndex)
                {
                    // 该物件勾选的时装是本地时装
                    return null;
                }
            }

            //modify slotPart
            if (uploadAnimalCfg.SlotParts != null)
            {
                foreach (var slotPart in uploadAnimalCfg.SlotParts)
                {
                    foreach (var adjust in slotPart.Adjusts)
                    {
                        // Any slot adjust that carries a local part rejects the whole config.
                        if (!string.IsNullOrEmpty(GetLocalFromMixId(adjust.Guid)))
                            return null;
                    }
                    //材质参数
                    foreach (var matData in slotPart.MaterialItem.Options)
                    {
                        // A single local texture in any option of any texture property of any
                        // material option rejects the config.
                        if (matData.TextureList.Any(texProperty => texProperty.Options.Any(tex => !string.IsNullOrEmpty(GetLocalFromMixId(tex.Guid)))))
                        {
                            return null;
                        }
                    }
                }
            }
            //modify decal
            if (uploadAnimalCfg.DecalLayers != null)
            {
                if (uploadAnimalCfg.DecalLayers.Any(di => { return !string.IsNullOrEmpty(GetLocalFromMixId(di.Guid)); }))
                    return null;
            }

            return uploadAnimalCfg;

        }

        /// <summary>
        /// Box and BoneBase build the matching collider; any other value removes all colliders.
        /// </summary>
        public static void SetCollider(this IAnimalController avatar, ColliderType type)
        {
            switch (type)
            {
                case ColliderType.Box:
                    avatar.CreateBoxCollider();
                    break;
                case ColliderType.BoneBase:
                    avatar.CreateBoneCollider();
                    break;
                default:
                    avatar.RemoveAllCollider();
                    break;
            }
        }
    }
}
