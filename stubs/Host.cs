/*
 * Stand-in for the host application's module interfaces (Tomato.Modularity, CustomTypeInterface).
 * The host's part, finding a module by its attribute, creating, initialising and calling it, is
 * the example's.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tomato.Modularity
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleAttribute : Attribute
    {
        public string ModuleName { get; set; }
        public bool OnDemand { get; set; }
    }

    public interface IModule
    {
        void Initialize(object parameter);
    }
}

namespace CustomTypeInterface
{
    public interface ICustomTypeFactory
    {
        void Load(string resID, Action<bool, GameObject> loadFinished, Action<float> loadProgress, object data = null);
        string GetBuildParam(GameObject obj);
        List<string> GetDependResourceIDs(GameObject go);
    }
}
