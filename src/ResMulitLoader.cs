/*
    通过实现IAssetLoader接口来接入资源加载框架。
*/
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AnimalEditor.Common;
using VLResFactory;
using MultisimLoad;
using MultiLoader.Data;

namespace AnimalModule
{
    /// <summary>
    /// Apart from LoadShader's own steps, every load here runs inside InvokeLoadTask, so at most
    /// _maxLoadTaskCount loads run at once. Most loads first have ResFactory resolve the id to a
    /// local file, then the shared MultiThreadLoader reads that file using _fileProtocol plus its
    /// path. When a download reports an error, completeCb receives null instead of an exception.
    /// </summary>
    public class ResMulitLoader : IAssetLoader
    {
        private string _shaderPath;
        private string _fileProtocol;
        private string _platform;
        /// <summary>
        /// Counts tasks that have passed InvokeLoadTask and not yet called their finish callback;
        /// it is compared against _maxLoadTaskCount.
        /// </summary>
        private int _currentLoadTaskCount;
        #region IAssetLoader Impl

        public ResMulitLoader()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    _shaderPath = string.Format("file://{0}/Raw/AnimalModule", Application.dataPath);
                    _fileProtocol = "file://";
                    _platform = "IOS";
                    break;
                case RuntimePlatform.Android:
                    // Android gets no scheme prefix for the shader root, because Unity's
                    // streamingAssetsPath there is already a jar URL.
                    _shaderPath = string.Format("{0}/AnimalModule", Application.streamingAssetsPath);
                    _fileProtocol = "file://";
                    _platform = "android";
                    break;
                default:
                    _shaderPath = string.Format("file:///{0}/AnimalModule", Application.streamingAssetsPath);
                    _fileProtocol = "file:///";
                    _platform = "windows";
                    break;
            }
        }

        /// <summary>
        /// Model bundles (T is LodAssetInfo) go through MultisimLoader at high LOD and skip
        /// ResFactory. Any other T is downloaded as an object file, then loaded from disk as an
        /// asset bundle, and completeCb receives null on a download error.
        /// </summary>
        public void LoadAssetBundle<T>(string resId, System.Action<T> completeCb, System.Action<float> progressCb = null) where T : class
        {
            // The lambda runs only once a task slot is free; each call of finishCb frees one slot,
            // so each path below calls it once.
            CoroutineHelper.Start(InvokeLoadTask((finishCb) =>
            {
                if (typeof(T) == typeof(LodAssetInfo))  // 模型
                {
                    MultisimLoader.MultiTextureLoad(resId, LODValue.LodValue_High, (progress) =>
                    {
                        progressCb?.Invoke(progress);
                    }, (TextureLoaderData data) =>
                    {
                        // Each data delivered reaches completeCb, wrapped as LodAssetInfo with its
                        // LOD cast to int, but the task slot is freed only when the high-LOD data
                        // arrives.
                        if (data.lod == LODValue.LodValue_High)
                        {
                            finishCb?.Invoke();
                        }
                        completeCb?.Invoke(new LodAssetInfo()
                        {
                            Object = data.loadObject,
                            Lod = (int)data.lod
                        } as T);
                    });

                }
                else
                {
                    DownloadModel info = new DownloadModel(resId, LODValue.LodValue_High, ResStyle.ResStyle_Dress, FileCategory.FileCategory_Object, true);
                    ResFactory.Instance.GetAssetFile(info, (DownloadData res) =>
                    {
                        if (string.IsNullOrEmpty(res.Error))
                        {
                            loader.LoadAssetBundle<T>(_fileProtocol + res.LocalPath, (result) =>
                            {
                                finishCb?.Invoke();
                                completeCb?.Invoke(result);
                            }, progressCb);
                        }
                        else
                        {
                            // Failure still frees the slot before reporting null; otherwise queued
                            // loads would wait forever once the limit is reached.
                            finishCb?.Invoke();
                            completeCb?.Invoke(null);
                        }
                    }, (p) =>
                    {
                        // ResFactory reports progress as a delegate, so it is called here and its
                        // value cast to float for the caller.
                        progressCb?.Invoke((float)p.Invoke());
                    }, false);
                }
            }));
        }

        /// <summary>
        /// Follows the same download-then-read flow as the non-model branch of LoadAssetBundle, but
        /// uses the bytes file category and returns the raw array.
        /// </summary>
        public void LoadBytes(string resId, System.Action<byte[]> completeCb, System.Action<float> progressCb = null)
        {
            CoroutineHelper.Start(InvokeLoadTask((finishCb) =>
            {
                DownloadModel info = new DownloadModel(resId, LODValue.LodValue_High, ResStyle.ResStyle_Dress, FileCategory.FileCategory_Bytes, true);
                ResFactory.Instance.GetAssetFile(info, (DownloadData res) =>
                {
                    if (string.IsNullOrEmpty(res.Error))
                    {
                        loader.LoadBytes(_fileProtocol + res.LocalPath, (result) =>
                        {
                            finishCb?.Invoke();
                            completeCb?.Invoke(result);
                        }, progressCb);
                    }
                    else
                    {
                        finishCb?.Invoke();
                        completeCb?.Invoke(null);
                    }
                }, (p) =>
                {
                    progressCb?.Invoke((float)p.Invoke());
                }, false);
            }));
        }

        /// <summary>
        /// Downloads the id as a text-category file and reads it as a string, returning null on a
        /// download error.
        /// </summary>
        public void LoadText(string resId, System.Action<string> completeCb, System.Action<float> progressCb = null)
        {
            CoroutineHelper.Start(InvokeLoadTask((finishCb) =>
            {
                DownloadModel info = new DownloadModel(resId, LODValue.LodValue_High, ResStyle.ResStyle_Dress, FileCategory.FileCategory_Text, true);
                ResFactory.Instance.GetAssetFile(info, (DownloadData res) =>
                {
                    if (string.IsNullOrEmpty(res.Error))
                    {
                        loader.LoadText(_fileProtocol + res.LocalPath, (result) =>
                        {
                            finishCb?.Invoke();
                            completeCb?.Invoke(result);
                        }, progressCb);
                    }
                    else
                    {
                        finishCb?.Invoke();
                        completeCb?.Invoke(null);
                    }
                }, (p) =>
                {
                    progressCb?.Invoke((float)p.Invoke());
                }, false);
            }));
        }

        /// <summary>
        /// Downloads the image as a bytes-category file, then has the shared loader turn it into a
        /// Texture2D.
        /// </summary>
        public void LoadTexture(string resId, System.Action<Texture2D> completeCb, System.Action<float> progressCb = null)
        {
            CoroutineHelper.Start(InvokeLoadTask((finishCb) =>
            {
                // An id with an extension is cut to its bare name, e.g. fur.png becomes fur and
                // a.b.png becomes a.b. The captured variable is reassigned only when the queued
                // task runs.
                if (resId.Contains("."))
                { 
                    resId =  System.IO.Path.GetFileNameWithoutExtension(resId);
                }
                DownloadModel info = new DownloadModel(resId, LODValue.LodValue_High, ResStyle.ResStyle_Dress, FileCategory.FileCategory_Bytes, true);
                ResFactory.Instance.GetAssetFile(info, (DownloadData res) =>
                {
                    if (string.IsNullOrEmpty(res.Error))
                    {
                        loader.LoadTexture(_fileProtocol + res.LocalPath, (result) =>
                        {
                            finishCb?.Invoke();
                            completeCb?.Invoke(result);
                        }, progressCb);
                    }
                    else
                    {
                        finishCb?.Invoke();
                        completeCb?.Invoke(null);
                    }
                }, (p) =>
                {
                    progressCb?.Invoke((float)p.Invoke());
                }, false);
            }));
        }

        /// <summary>
        /// Cloud ids are loaded directly as asset bundles. Any other id is a shader name: one step
        /// loads the shader config if ShaderLoader is not yet initialised, another maps the name to
        /// a guid and loads either that bundle or one shipped under _shaderPath. The final callback
        /// logs the outcome and hands the shader, or null, to completeCb.
        /// </summary>
        public void LoadShader(string resId, System.Action<Shader> completeCb, System.Action<float> progressCb = null)
        {
            if (GuidHelper.IsCloudId(resId))
            {
                // T is inferred as Shader from completeCb, so this takes the generic, throttled
                // asset-bundle branch.
                LoadAssetBundle(resId, completeCb, progressCb);
                return;
            }

            // result.Data is cast with as, so a result that is not a Shader also reaches the
            // caller as null.
            AsyncSequence sequence = new AsyncSequence(result =>
            {
                if (result.IsSuccess)
                {
                    Debug.Log("Shader Load Success");
                    completeCb?.Invoke(result.Data as Shader);
                }
                else
                {
                    Debug.LogError("Shader Load Fail : " + result.ErrorMsg);
                    completeCb?.Invoke(null);
                }
            });

            sequence.Add(callback =>
            {
                // The config is fetched only while ShaderLoader reports it is not initialised;
                // later calls report success at once.
                if (!ShaderLoader.Inited)
                {
                    CoroutineHelper.Start(LoadShaderConfig(callback));
                }
                else
                {
                    callback?.Invoke(AsyncResult.Success);
                }
            });

            sequence.Add(callback =>
            {
                var guid = ShaderLoader.Instance.GetGuidByName(resId);
                // When the name has no guid, the shader is read from the bundled layout, e.g.
                // resId Fur on Android gives
                // streamingAssetsPath/AnimalModule/Fur/android/Fur.assetbundle.
                if (string.IsNullOrEmpty(guid))
                {
                    // This read bypasses InvokeLoadTask, so it does not count against the task
                    // limit.
                    loader.LoadShader($"{_shaderPath}/{resId}/{_platform}/{resId}.assetbundle", (shader) =>
                    {
                        if (shader != null)
                        {
                            callback?.Invoke(AsyncResult<Shader>.GetSuccess(shader));
                        }
                        else
                        {
                            callback?.Invoke(AsyncResult<Shader>.GetFailed($"shader加载失败 ：{resId}"));
                        }
                    }, progressCb);
                }
                else
                {
                    // The guid is loaded like any other asset bundle, so this step waits for a
                    // free task slot.
                    LoadAssetBundle<Shader>(guid, (shader) =>
                    {
                        if (shader != null)
                        {
                            callback?.Invoke(AsyncResult<Shader>.GetSuccess(shader));
                        }
                        else
                        {
                            callback?.Invoke(AsyncResult<Shader>.GetFailed($"shader加载失败 ：{resId}"));
                        }
                    }, progressCb);
                }
            });

            // Starts the steps added above.
            sequence.Do();
        }

        public void LoadAudioClip(string resId, System.Action<AudioClip> completeCb, System.Action<float> progressCb = null)
        {
            CoroutineHelper.Start(InvokeLoadTask((finishCb) =>
            {
                DownloadModel info = new DownloadModel(resId, LODValue.LodValue_High, ResStyle.ResStyle_Dress, FileCategory.FileCategory_Bytes, true);
                ResFactory.Instance.GetAssetFile(info, (DownloadData res) =>
                {
                    if (string.IsNullOrEmpty(res.Error))
                    {
                        loader.LoadAudioClip(_fileProtocol + res.LocalPath, (result) =>
                        {
                            finishCb?.Invoke();
                            completeCb?.Invoke(result);
                        }, progressCb);
                    }
                    else
                    {
                        finishCb?.Invoke();
                        completeCb?.Invoke(null);
                    }
                }, (p) =>
                {
                    progressCb?.Invoke((float)p.Invoke());
                }, false);
            }));
        }

        /// <summary>
        /// Builds the location of the release shader config with the same per-platform prefixes as
        /// _shaderPath in the constructor.
        /// </summary>
        private string ConfigPath
        {
            get
            {
                string url = "";
                switch (Application.platform)
                {
                    case RuntimePlatform.IPhonePlayer:
                        url = $"file://{Application.dataPath}/Raw/AnimalModule/ShaderConfig_release.ini";
                        break;
                    case RuntimePlatform.Android:
                        url = $"{Application.streamingAssetsPath}/AnimalModule/ShaderConfig_release.ini";
                        break;
                    default:
                        url = $"file:///{Application.streamingAssetsPath}/AnimalModule/ShaderConfig_release.ini";
                        break;
                }

                return url;
            }
        }

        /// <summary>
        /// Loads in two stages: the ini file holds a resource id, and the file downloaded for that
        /// id holds the XML shader configuration. completeCb receives Success only after
        /// ShaderLoader has been initialised with both the id and the parsed config.
        /// </summary>
        private IEnumerator LoadShaderConfig(System.Action<AsyncResult> completeCb)
        {
            var url = ConfigPath;

            using (var www = new WWW(url))
            {
                yield return www;

                if (string.IsNullOrEmpty(www.error))
                {
                    Debug.Log(www.text);

                    // The whole response text is used as the id with no trimming, so the file must
                    // contain nothing but the id.
                    var shaderResConfigId = www.text;
                    DownloadModel info = new DownloadModel(shaderResConfigId, LODValue.LodValue_High, ResStyle.ResStyle_Dress, FileCategory.FileCategory_Text, true);
                    ResFactory.Instance.GetAssetFile(info, (DownloadData result) =>
                    {
                        if (string.IsNullOrEmpty(result.Error))
                        {
                            Debug.Log("Shader资源配置文件下载成功");

                            // The downloaded file is read synchronously from its local path rather
                            // than through the shared loader.
                            var config = ShaderResourceConfig.LoadFromXml(System.IO.File.ReadAllText(result.LocalPath));
                            ShaderLoader.Instance.Init(shaderResConfigId, config);
    
                            completeCb?.Invoke(AsyncResult.Success);
                        }
                        else
                        {
                            completeCb?.Invoke(AsyncResult.GetFailed("Shader资源配置文件下载失败 : " + result.Error));
                        }
                    }, null, false);
                }
                else
                {
                    completeCb?.Invoke(AsyncResult.GetFailed("Shader配置文件获取失败 : " + www.error));
                }
            }
        }

        /// <summary>
        /// Waiting tasks see the new limit at their next per-frame check, and running tasks are
        /// unaffected. With 0 or less, every new task waits until the limit is raised.
        /// </summary>
        public void SetMaxLoadTaskCount(int count)
        {
            _maxLoadTaskCount = count;
        }

        /// <summary>
        /// Acts as a coroutine gate: it polls once per frame until a slot is free, claims it, then
        /// runs loadTask with a callback that gives the slot back. For example, with the default
        /// limit of 20 and 20 tasks running, a 21st waits until one of them calls its finish
        /// callback.
        /// </summary>
        IEnumerator InvokeLoadTask(System.Action<System.Action> loadTask)
        {
            while (_currentLoadTaskCount >= _maxLoadTaskCount)
            {
                yield return null;
            }

            _currentLoadTaskCount++;

            loadTask?.Invoke(() =>
            {
                _currentLoadTaskCount--;
            });
        }

        /// <summary>
        /// Strips any extension as LoadTexture does, then clears ResFactory's cache entry for that
        /// id at every LOD value, using the unknown file category.
        /// </summary>
        public void ClearLoadCache(string resId, AnimalAssetType type)
        {
            if (resId.Contains("."))
            {
                resId = System.IO.Path.GetFileNameWithoutExtension(resId);
            }

            foreach (LODValue value in System.Enum.GetValues(typeof(LODValue)))
            {
                BasicModel model = new BasicModel(resId, value, ResStyle.ResStyle_Dress, FileCategory.FileCategory_UnKnown, false);
                ResFactory.Instance.ClearLoadCacheByMode(model);
            }
        }

        #endregion

        #region private
        /// <summary>
        /// Sets the cap on tasks admitted by InvokeLoadTask; it stays 20 until SetMaxLoadTaskCount
        /// changes it.
        /// </summary>
        private int _maxLoadTaskCount = 20;
        /// <summary>
        /// This single loader instance serves every local-file read made by this class.
        /// </summary>
        MultiThreadLoader loader = new MultiThreadLoader();

        #endregion
    }
}
