/*
 * Stand-in for AnimalEditor.Common, the avatar library's shared code (results, sequences,
 * coroutine helper, the asset cache and the XML setups), written from the module's calls, with
 * its real behaviour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using AnimalEditor.Common;
using UnityEngine;

public static class ActionExtensions
{
    public static void SafeInvoke<T>(this Action<T> action, T arg)
    {
        action?.Invoke(arg);
    }
}

namespace AnimalEditor.Common
{
    public enum AnimalAssetType { AnimalConfig, Skeleton, SlotItemConfig, SkinModel, SlotItem, Texture }

    public interface IAssetLoader
    {
        void LoadAssetBundle<T>(string resId, Action<T> completeCb, Action<float> progressCb = null) where T : class;
        void LoadBytes(string resId, Action<byte[]> completeCb, Action<float> progressCb = null);
        void LoadText(string resId, Action<string> completeCb, Action<float> progressCb = null);
        void LoadTexture(string resId, Action<Texture2D> completeCb, Action<float> progressCb = null);
        void LoadShader(string resId, Action<Shader> completeCb, Action<float> progressCb = null);
        void LoadAudioClip(string resId, Action<AudioClip> completeCb, Action<float> progressCb = null);
        void ClearLoadCache(string resId, AnimalAssetType type);
    }

    public class LodAssetInfo
    {
        public UnityEngine.Object Object;
        public int Lod;
    }

    public class AsyncResult
    {
        public bool IsSuccess { get; protected set; }
        public string ErrorMsg { get; protected set; }
        public object Data { get; protected set; }

        public static AsyncResult Success => new AsyncResult { IsSuccess = true };

        public static AsyncResult GetFailed(string msg) => new AsyncResult { ErrorMsg = msg };

        public static implicit operator bool(AsyncResult result) => result is { IsSuccess: true };
    }

    public class AsyncResult<T> : AsyncResult
    {
        public static AsyncResult<T> GetSuccess(T data) => new AsyncResult<T> { IsSuccess = true, Data = data };

        public static new AsyncResult<T> GetFailed(string msg) => new AsyncResult<T> { ErrorMsg = msg };
    }

    /// <summary>
    /// Runs its steps in order, each once the one before answered success; the first failure, or
    /// the last step's result, goes to the callback.
    /// </summary>
    public class AsyncSequence
    {
        readonly List<Action<Action<AsyncResult>>> _steps = new List<Action<Action<AsyncResult>>>();
        readonly Action<AsyncResult> _onComplete;

        public AsyncSequence(Action<AsyncResult> onComplete)
        {
            _onComplete = onComplete;
        }

        public void Add(Action<Action<AsyncResult>> step)
        {
            _steps.Add(step);
        }

        public void Do()
        {
            Next(0, AsyncResult.Success);
        }

        void Next(int index, AsyncResult last)
        {
            if (!last || index == _steps.Count)
                _onComplete.SafeInvoke(last);
            else
                _steps[index](result => Next(index + 1, result));
        }
    }

    public class CoroutineHelper : MonoBehaviour
    {
        static CoroutineHelper _instance;

        public static CoroutineHelper Instance =>
            _instance ? _instance : (_instance = new GameObject("CoroutineHelper").AddComponent<CoroutineHelper>());

        public static Coroutine Start(IEnumerator routine) => Instance.StartCoroutine(routine);

        /// <summary>Runs the action on the next frame.</summary>
        public void Invoke(Action action)
        {
            StartCoroutine(NextFrame(action));
        }

        /// <summary>Calls func every interval seconds until it answers true.</summary>
        public void Repeate(Func<bool> func, float interval)
        {
            StartCoroutine(Repeating(func, interval));
        }

        static IEnumerator NextFrame(Action action)
        {
            yield return null;
            action();
        }

        static IEnumerator Repeating(Func<bool> func, float interval)
        {
            while (!func())
            {
                var next = DateTime.UtcNow.AddSeconds(interval);
                do
                    yield return null;
                while (DateTime.UtcNow < next);
            }
        }
    }

    public class ProgressAction
    {
        readonly Action<float> _action;

        public ProgressAction(Action<float> action, string name)
        {
            _action = action;
        }

        public void Invoke(float progress)
        {
            _action.SafeInvoke(progress);
        }
    }

    public class LoadAssetInfo
    {
        public object Asset;
    }

    public abstract class AssetManager
    {
        /// <summary>Always answers a LoadAssetInfo; its Asset is null when the load failed.</summary>
        public abstract void Load(AnimalAssetType type, string resId, Action<object> completeCb, Action<float> progressCb);
    }

    public class ShaderResourceConfig
    {
        public List<ShaderItem> ShaderList = new List<ShaderItem>();

        public static ShaderResourceConfig LoadFromXml(string xml) => Xml.Read<ShaderResourceConfig>(xml);
    }

    public class ShaderItem
    {
        public string Name;
        public string Guid;
    }

    public class AnimalConfig
    {
        public string SkeletonGuid;
        public AnimationConfig AnimationConfig;
        public SkinPart[] SkinPartList;
        public SlotPart[] SlotParts;
        public GuidItem[] DecalLayers;

        /// <summary>Throws on malformed XML.</summary>
        public static AnimalConfig LoadFromXml(string xml) => Xml.Read<AnimalConfig>(xml);

        public AnimalConfig Copy() => LoadFromXml(Xml.Write(this));
    }

    public class AnimationConfig
    {
        public AmtState[] AmtStates;
    }

    public class AmtState
    {
        public string Name;
        public string Guid;
    }

    public class SkinPart
    {
        public string Name;
        public int CurrentIndex;
        public SkinOption[] Options;
    }

    public class SkinOption
    {
        public string SkinModelGuid;
        public string DMapFat;
        public string DMapThin;
    }

    public class SlotPart
    {
        public GuidItem[] Adjusts;
        public MaterialItem MaterialItem;
    }

    public class MaterialItem
    {
        public MaterialData[] Options;
    }

    public class MaterialData
    {
        public TextureProperty[] TextureList;
    }

    public class TextureProperty
    {
        public GuidItem[] Options;
    }

    public class GuidItem
    {
        public string Guid;
    }

    static class Xml
    {
        internal static T Read<T>(string xml) => (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));

        internal static string Write<T>(T value)
        {
            var writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, value);
            return writer.ToString();
        }
    }
}

namespace Tomato.MAsset.MultiLoader
{
    /// <summary>
    /// Loads assets by type through an IAssetLoader and answers a repeat of the same type and id
    /// from what it already loaded.
    /// </summary>
    public class AssetCacheManager : AssetManager
    {
        readonly IAssetLoader _loader;
        readonly Dictionary<(AnimalAssetType, string), LoadAssetInfo> _cache = new Dictionary<(AnimalAssetType, string), LoadAssetInfo>();

        public AssetCacheManager(IAssetLoader loader)
        {
            _loader = loader;
        }

        public override void Load(AnimalAssetType type, string resId, Action<object> completeCb, Action<float> progressCb)
        {
            if (_cache.TryGetValue((type, resId), out var cached))
            {
                completeCb.SafeInvoke(cached);
                return;
            }
            Action<object> loaded = asset =>
            {
                var info = new LoadAssetInfo { Asset = asset };
                if (asset != null)
                    _cache[(type, resId)] = info;
                completeCb.SafeInvoke(info);
            };
            switch (type)
            {
                case AnimalAssetType.SkinModel:
                case AnimalAssetType.SlotItem:
                    _loader.LoadAssetBundle<GameObject>(resId, loaded, progressCb);
                    break;
                case AnimalAssetType.Texture:
                    _loader.LoadTexture(resId, loaded, progressCb);
                    break;
                default:
                    _loader.LoadText(resId, loaded, progressCb);
                    break;
            }
        }
    }
}
