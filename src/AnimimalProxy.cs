/*
 * A narrower wrapper over an AnimalAvatar that exposes only texture replacement and animation
 * playback. Each member forwards its arguments unchanged to the avatar given to the constructor
 * and returns the avatar's result. It has no skin, slot, decal or collider members and no liveness
 * check.
 */
namespace AnimalModule
{
    using AnimalEditor.Avatar;
    using AnimalEditor.Common;
    using System;
    using UnityEngine;

    public class AnimimalProxy
    {
        private AnimalAvatar _avater;

        public AnimimalProxy(AnimalAvatar avater)
        {
            _avater = avater;
        }

        public string[] ReplaceableTextureProperties
        {
            get
            {
                return _avater.ReplaceableTextureProperties;
            }
        }

        /// <summary>
        /// Under the name RepelaceTexture, this forwards to the avatar's ReplaceTexture and returns
        /// its success flag.
        /// </summary>
        public bool RepelaceTexture(string propertyName, Texture2D texture)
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
    }
}
