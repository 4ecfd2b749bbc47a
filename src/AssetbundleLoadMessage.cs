/*
 * Turns raw asset bundle bytes into the first asset of type T, starting the work on the main
 * thread when HandleMessage runs. Requests with identical bytes are merged: an MD5 hash of the
 * bytes keys a static table of pending callbacks. While one load of those bytes is in flight,
 * later messages only add their callback and do not start another load. When the load ends, the
 * entry is removed and each merged callback receives the result, one per frame.
 */
using AnimalEditor.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

namespace AnimalModule
{
    public class AssetbundleLoadMessage<T> : IMessage where T : class
    {
        private byte[] _loadData;
        private Action<T> _completeCb;

        public AssetbundleLoadMessage(byte[] loadData, Action<T> completeCb)
        {
            _loadData = loadData;
            _completeCb = completeCb;
        }

        public void HandleMessage()
        {
            CoroutineHelper.Start(LoadAssetBundle());
        }

        /// <summary>
        /// Each closed generic type has its own static fields, so merging only happens between
        /// messages with the same T; a Shader load and a Texture2D load of the same bytes each load
        /// the bundle.
        /// </summary>
        private static Dictionary<string, Action<object>> _assetbundleLoadDict = new Dictionary<string, Action<object>>();
        private static MD5 _md5 = new MD5CryptoServiceProvider();

        private IEnumerator LoadAssetBundle()
        {
            // Null data, which happens when the file read failed, reports null at once and never
            // touches the pending table.
            if (_loadData == null)
            {
                _completeCb.SafeInvoke(null);
                yield break;
            }

            Action<object> cbk = (obj) => { _completeCb.SafeInvoke(obj as T); };
            // BitConverter.ToString renders the 16 hash bytes as dash-separated hex pairs, and
            // that text is the table key.
            string md5Code = BitConverter.ToString(_md5.ComputeHash(_loadData));
            if (_assetbundleLoadDict.ContainsKey(md5Code))
            {
                // The bytes are already loading, so += appends this callback to the multicast
                // delegate and the coroutine ends without loading.
                _assetbundleLoadDict[md5Code] += cbk;
            }
            else
            {
                _assetbundleLoadDict.Add(md5Code, cbk);
                var req = AssetBundle.LoadFromMemoryAsync(_loadData);
                yield return req;
                var ab = req.assetBundle;
                if (ab)
                {
                    // For LodAssetInfo, Texture2D assets are loaded and the first one is wrapped
                    // with Lod 0; if the bundle has no textures, the result is null.
                    if (typeof(T) == typeof(LodAssetInfo))
                    {
                        var loadReq = ab.LoadAllAssetsAsync<Texture2D>();
                        yield return loadReq;
                        // Unload(false) releases the bundle itself but keeps the assets just
                        // loaded, so the returned asset stays usable.
                        ab.Unload(false);
                        // The delegate is read after the loading yields, so callbacks added while
                        // waiting are included. It is removed before invoking, so a later request
                        // with the same bytes starts a fresh load.
                        Action<object> complete = _assetbundleLoadDict[md5Code];
                        _assetbundleLoadDict.Remove(md5Code);
                        var info = loadReq.allAssets.Length > 0 ? new LodAssetInfo { Object = loadReq.allAssets[0] as Texture2D, Lod = 0 } : null;
                        CoroutineHelper.Start(InvokeCallback(complete, info));
                    }
                    else
                    {
                        var loadReq = ab.LoadAllAssetsAsync<T>();
                        yield return loadReq;
                        ab.Unload(false);
                        Action<object> complete = _assetbundleLoadDict[md5Code];
                        _assetbundleLoadDict.Remove(md5Code);
                        CoroutineHelper.Start(InvokeCallback(complete, loadReq.allAssets.Length > 0 ? loadReq.allAssets[0] : null));
                    }
                }
                else
                {
                    // The bundle failed to load from memory, so every waiting callback receives
                    // null.
                    Action<object> complete = _assetbundleLoadDict[md5Code];
                    _assetbundleLoadDict.Remove(md5Code);
                    CoroutineHelper.Start(InvokeCallback(complete, null));
                }
            }
        }

        /// <summary>
        /// Splits the multicast delegate so that one callback runs per frame, in the order the
        /// callbacks were added; each one goes through SafeInvoke separately.
        /// </summary>
        private IEnumerator InvokeCallback(Action<object> callback, object asset)
        {
            Delegate[] callbacks = callback.GetInvocationList();
            for (int i = 0; i < callbacks.Length; i++)
            {
                ((Action<object>)(callbacks[i])).SafeInvoke(asset);
                yield return null;
            }
        }
    }
}
