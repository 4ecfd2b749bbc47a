/*
 * Holds one shared shader resource config so that a shader's GUID can be found by its name. Init
 * stores the config in a static field and sets Inited. GetGuidByName searches that config's shader
 * list, and it returns null before Init is called or when no entry matches.
 */
using System;
using UnityEngine;
using AnimalEditor.Common;
namespace AnimalModule
{
    public class ShaderLoader
    {
        /// <summary>
        /// Shader资源配置表ID
        /// </summary>
        private string shaderResConfigId;

        /// <summary>
        /// Shader资源配置
        /// </summary>
        private static ShaderResourceConfig shaderResConfig;

        /// <summary>
        /// 是否已完成初始化
        /// </summary>
        public static bool Inited { get; private set; }

        private static ShaderLoader instance = null;

        public static ShaderLoader Instance
        {
            get
            {
                if (instance == null)
                {
                    // Created on first read of Instance.
                    instance = new ShaderLoader();
                }
                return instance;
            }
        }

        /// <summary>
        /// 加载器初始化
        /// </summary>
        /// <param name="resConfigId">Shader资源配置表ID</param>
        /// <param name="resConfig">Shader资源配置资产</param>

        public void Init(string resConfigId, ShaderResourceConfig resConfig)
        {
            this.shaderResConfigId = resConfigId;
            ShaderLoader.shaderResConfig = resConfig;
            // Inited becomes true even when resConfig is null.
            Inited = true;
            Debug.Log("Shader配置加载器初始化成功");
        }
        public string GetGuidByName(string name) 
        {
            // Matching is exact and case-sensitive, and Find returns only the first entry whose
            // Name matches.
            return ShaderLoader.shaderResConfig?.ShaderList.Find(shader => shader.Name == name)?.Guid;
        }
    }
}
