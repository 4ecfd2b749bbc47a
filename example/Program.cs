/*
 * The host's part: points the engine and the download service at the shipped data, finds the
 * module named AnimalModule, creates and initialises it, loads the animal whose setup id is given
 * on the command line and runs frames until the module answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AnimalModule;
using CustomTypeInterface;
using Tomato.Modularity;
using UnityEngine;
using VLResFactory;

if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <setup id>");
    return 2;
}
var data = Path.Combine(AppContext.BaseDirectory, "data");
Application.streamingAssetsPath = Path.Combine(data, "StreamingAssets");
ResFactory.Instance.SourceFolder = Path.Combine(data, "res");

var moduleType = typeof(AnimalFactory).Assembly.GetTypes()
    .First(type => type.GetCustomAttribute<ModuleAttribute>()?.ModuleName == "AnimalModule");
var module = (IModule)Activator.CreateInstance(moduleType);
module.Initialize(null);
var factory = (ICustomTypeFactory)module;

bool? success = null;
GameObject animal = null;
factory.Load(args[0], (ok, go) => { success = ok; animal = go; }, progress => Console.WriteLine($"progress {progress:P0}"));
if (!Engine.RunUntil(() => success != null, 10))
{
    Console.WriteLine("timed out");
    return 1;
}
if (success == false)
{
    Console.WriteLine($"failed to load {args[0]}");
    return 1;
}
Console.WriteLine($"loaded {animal.name}, built from {factory.GetBuildParam(animal)}");
return 0;
