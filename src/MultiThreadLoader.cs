/*
 * Implements IAssetLoader by reading local files through ThreadHelper and finishing each load
 * inside MessageManager's Update. Bundle, byte, text and texture loads strip the file URL prefix,
 * read the file, and post the data, or null on a read error, as a message. Audio clips instead go
 * through WWW in a coroutine. The constructor calls MessageManager.Init, so the queue exists
 * before any load is posted.
 */
using AnimalEditor.Common;
using System;
using System.Collections;
using System.Text.RegularExpressions;
using UnityEngine;

namespace AnimalModule
{
    public class MultiThreadLoader : IAssetLoader
    {
        // Strips "file://", or "file:///" where a drive letter or another slash follows.
        private const string FileProtocolPattern = @"^(file:///)(?=[A-Za-z]:|/)|^(file://)";

        public MultiThreadLoader()
        {
            MessageManager.Init();
        }

        /// <summary>
        /// On success the error is set to null; on failure it combines the WWW error text with the
        /// URL.
        /// </summary>
        private bool CheckWWW(WWW www, out string error)
        {
            var strErr = www.error;
            if (string.IsNullOrEmpty(strErr))
            {
                error = null;
                return true;
            }

            else
            {
                error = $"BaseLoader.CheckWWW error:{strErr} url:{www.url}";
                return false;
            }
        }

        /// <summary>
        /// Any exception is logged and turned into null, so a missing file reaches the callback as
        /// a null result instead of an exception.
        /// </summary>
        private static T ReadFile<T>(Func<string, T> read, string path) where T : class
        {
            try
            {
                return read(path);
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.Message);
                return null;
            }
        }

        private IEnumerator LoadWWW(string url, Action<WWW> completeCb, Action<float> progressCb = null)
        {
            WWW www = new WWW(url);
            CoroutineHelper.Instance.Repeate(() =>
           {
               progressCb.SafeInvoke(www.progress);
               return www.isDone;
           }, 0);

            yield return www;
            completeCb.SafeInvoke(www);
        }

        public void LoadAssetBundle<T>(string url, Action<T> completeCb, Action<float> progressCb = null) where T : class
        {
            // Only the file read happens in the queued action; the bundle is built by the posted
            // message, which runs inside MessageManager.Update.
            ThreadHelper.Instance.AddAction(() =>
            {
                url = Regex.Replace(url, FileProtocolPattern, "");
                var bytes = ReadFile(System.IO.File.ReadAllBytes, url);
                MessageManager.Instance.AddMessage(new AssetbundleLoadMessage<T>(bytes, completeCb));
            });
        }

        public void LoadBytes(string url, Action<byte[]> completeCb, Action<float> progressCb = null)
        {
            ThreadHelper.Instance.AddAction(() =>
            {
                url = Regex.Replace(url, FileProtocolPattern, "");
                var bytes = ReadFile(System.IO.File.ReadAllBytes, url);
                MessageManager.Instance.AddMessage(new BytesLoadMessage(bytes, completeCb));
            });
        }

        public void LoadText(string url, Action<string> completeCb, Action<float> progressCb = null)
        {
            ThreadHelper.Instance.AddAction(() =>
            {
                url = Regex.Replace(url, FileProtocolPattern, "");
                var text = ReadFile(System.IO.File.ReadAllText, url);
                MessageManager.Instance.AddMessage(new TextLoadMessage(text, completeCb));
            });
        }

        public void LoadTexture(string url, Action<Texture2D> completeCb, Action<float> progressCb = null)
        {
            ThreadHelper.Instance.AddAction(() =>
            {
                url = Regex.Replace(url, FileProtocolPattern, "");
                var bytes = ReadFile(System.IO.File.ReadAllBytes, url);
                MessageManager.Instance.AddMessage(new TextureLoadMessage(bytes, completeCb));
            });
        }

        public void LoadShader(string url, Action<Shader> completeCb, Action<float> progressCb = null)
        {
            // Both branches pass the loaded shader through, so a failed bundle load or an empty
            // bundle reaches the caller as null.
            LoadAssetBundle<Shader>(url, (sdr) =>
            {
                if (sdr != null)
                {
                    completeCb.SafeInvoke(sdr);
                }
                else
                {
                    completeCb.SafeInvoke(null);
                }
            }, progressCb);
        }

        public void LoadAudioClip(string url, Action<AudioClip> completeCb, Action<float> progressCb = null)
        {
            CoroutineHelper.Start(LoadWWW(url,
                (www) =>
                {
                    // The error text is discarded; on failure the caller only receives null.
                    if (CheckWWW(www, out string strError))
                    {
                        completeCb.SafeInvoke(www.GetAudioClip());
                    }
                    else
                    {
                        completeCb.SafeInvoke(null);
                    }
                }, progressCb));
        }

        public void ClearLoadCache(string resId, AnimalAssetType type)
        {

        }
    }
}
