/*
 * Loads an animal's XML setup by resource id through a shared asset cache, parses it into an
 * AnimalConfig and has AnimalAvatar build the model. On success it sets the collider type, enables
 * every quadruped grounder and limb IK component, records which id built the object and reports
 * success. Download, parse or creation failures log an error and report false with a null object.
 * One lazily created instance holds the cache and the object-to-id map, and GetAnimalProxy wraps
 * any object that carries an AnimalAvatar.
 */
using System;
using System.Collections.Generic;
using CustomTypeInterface;
using UnityEngine;
using AnimalEditor.Common;
using AnimalEditor.Unity;
using AnimalEditor.Avatar;
using AnimalEditor.IK;
using Tomato.MAsset.MultiLoader;
using Tomato.Modularity;

namespace AnimalModule
{
    [ModuleAttribute(ModuleName = "AnimalModule", OnDemand = true)]
    public class AnimalFactory : ICustomTypeFactory, IModule
    {
        /// <summary>
        /// Shared by Instance and the constructor; because the constructor also writes it, the most
        /// recently constructed factory is what Instance returns.
        /// </summary>
        static AnimalFactory s_instance;
        AssetCacheManager _assetManager;
        IAnimalCreate _creator;

        public static AnimalFactory Instance
        {
            get
            {
                if (s_instance == null)
                {
                    s_instance = new AnimalFactory();
                }
                return s_instance;
            }
        }
        /// <summary>
        /// Maps each model built by Load to its resource id. Load only adds to it, and
        /// GetBuildParam returns null for objects not built here.
        /// </summary>
        readonly Dictionary<GameObject, string> _objectDict = new Dictionary<GameObject, string>();
        /// <summary>
        /// Read when each model finishes creating, so a change applies to loads that complete
        /// afterwards.
        /// </summary>
        public ColliderType ColliderType = ColliderType.Box;
        public AnimalFactory()
        {
            // The cache handed to the avatar creator here is the same one Load uses, so both share
            // loaded assets.
            _assetManager = new AssetCacheManager(new ResMulitLoader());
            _creator = new AnimalAvatarCreate(_assetManager);
            s_instance = this;
        }

        public string GetBuildParam(GameObject obj)
        {
            if (_objectDict.ContainsKey(obj))
            {
                return _objectDict[obj];
            }
            return null;
        }
        public List<string> GetDependResourceIDs(GameObject go)
        {
            return null;
        }
        /// <summary>
        /// 模型加载接口
        /// </summary>
        /// <param name="resID">模型剧本ID</param>
        /// <param name="loadFinished">加载完成回调</param>
        /// <param name="loadProgress">进度回调</param>
        /// <param name="data">自定义的数据</param>
        public void Load(string resID, Action<bool, GameObject> loadFinished, Action<float> loadProgress,
            object data = null)
        {
            if (string.IsNullOrEmpty(resID))
            {
                throw new ArgumentNullException("resId is null!");
            }
            _assetManager.Load(AnimalAssetType.AnimalConfig, resID, (obj) =>
            {
                // An asset that is missing, empty or not a string ends up null or empty here and
                // is reported as a download failure.
                string animalCfg = (obj as LoadAssetInfo).Asset as string;
                if (string.IsNullOrEmpty(animalCfg))
                {
                    Debug.LogError("AnimalConfig Download Error:" + resID);
                    if (loadFinished != null)
                        loadFinished(false, null);
                    return;
                }
                AnimalConfig cfg = null;
                // A malformed setup throws while parsing; the exception is caught and reported
                // through the callback instead of escaping the load callback.
                try
                {
                    cfg = AnimalConfig.LoadFromXml(animalCfg);
                }
                catch (Exception e)
                {
                    Debug.LogError("AnimalConfig Load Error:" + e.Message);
                    if (loadFinished != null)
                        loadFinished(false, null);
                    return;
                }
                AnimalAvatar.Create(cfg, _assetManager, (animal, r) =>
                {
                    // The creation result is tested as a bool and also carries ErrorMsg, which the
                    // failure branch logs.
                    if (r) //创建成功
                    {
                        //设置碰撞盒类型
                        GuidHelper.SetCollider(animal, ColliderType);

                        var go = animal.gameObject;
                        //各种IK
                        if (animal.IKManager != null)
                        {
                            // Each grounder and limb controller has its IK component switched on
                            // after creation; the loops only enable them and add nothing.
                            var quarGrounderControllers = animal.IKManager.GetIKControllersByType(IKControllerType.QuarGrounder);
                            for (int i = 0; i < quarGrounderControllers.Count; i++)
                            {
                                var controller = quarGrounderControllers[i] as IKQuarGrounderController;
                                controller.animalGrounderIk.enabled = true;
                            }
                            var limbControllers = animal.IKManager.GetIKControllersByType(IKControllerType.Limb);
                            for (int i = 0; i < limbControllers.Count; i++)
                            {
                                var controller = limbControllers[i] as IKLimbController;
                                controller.limbIk.enabled = true;
                            }
                        }
                        // The guard keeps a second success for the same object from throwing a
                        // duplicate-key exception; the first id recorded stays.
                        if (!_objectDict.ContainsKey(go))
                            _objectDict.Add(go, resID);
                        // Only the success report goes through CoroutineHelper; every failure path
                        // calls loadFinished directly.
                        CoroutineHelper.Instance.Invoke(() =>
                        {
                            if (loadFinished != null)
                                loadFinished(true, go);
                        });
                    }
                    else
                    {
                        Debug.LogError("Animal Create Error:" + r.ErrorMsg);
                        if (loadFinished != null)
                            loadFinished(false, null);
                    }
                }, new ProgressAction(loadProgress, "Animal_Loading_Progress"));
            }, null);
        }

        public void GenerateIk(AnimalAvatar animalAvatar)
        {
            if (animalAvatar == null)
            {
                Debug.Log("animalAvatar is null");
                return;
            }
            if (animalAvatar.SkeletonCfg == null)
            {
                Debug.Log("animalAvatar SkeletonCfg is null");
                return;
            }
            if (animalAvatar.SkeletonCfg.ikConfig == null)
            {
                Debug.Log("ikConfig is null");
            }
                
            AnimalAvatar.CreateIK(animalAvatar, animalAvatar.SkeletonCfg.ikConfig);
        }

        /// <summary>
        /// 动物接口器
        /// </summary>
        /// <param name="go">动物模型对象</param>
        public AnimalProxy GetAnimalProxy(GameObject go)
        {
            // Unity's bool conversion is false for null and for destroyed objects, so both return
            // null, as does an object without an AnimalAvatar.
            if (go)
            {
                var animal = go.GetComponent<AnimalAvatar>();
                if (animal)
                {
                    return new AnimalProxy(animal);
                }
            }
            return null;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="parameter"></param>
        public void Initialize(object parameter)
        {
            // Nothing else is set up here; the cache and creator already exist from the
            // constructor.
            Debug.Log("<color=yellow>Animal Factory Initialize</color>");
        }
    }
}
