/*
 * Decodes image bytes into a Texture2D in a coroutine that is started when MessageManager handles
 * the message. Null bytes or a failed decode reach the callback as null.
 */
using AnimalEditor.Common;
using System;
using System.Collections;
using UnityEngine;

namespace AnimalModule
{
    public class TextureLoadMessage : IMessage
    {
        private byte[] _loadData;
        private Action<Texture2D> _completeCb;

        public TextureLoadMessage(byte[] loadData, Action<Texture2D> completeCb)
        {
            _loadData = loadData;
            _completeCb = completeCb;
        }

        public void HandleMessage()
        {
            CoroutineHelper.Start(LoadTexture());
        }

        private IEnumerator LoadTexture()
        {
            // Starts from a 1x1 texture that LoadImage resizes to the decoded image. When the data
            // is null or the decode fails, that texture is destroyed so no empty texture is left
            // behind.
            var texture = new Texture2D(1, 1);
            if (_loadData == null || !texture.LoadImage(_loadData))
            {
                UnityEngine.Object.Destroy(texture);
                texture = null;
            }
            // The callback runs one frame after decoding.
            yield return null;
            _completeCb.SafeInvoke(texture);
        }
    }
}
