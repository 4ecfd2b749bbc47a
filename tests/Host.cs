/*
 * Shared setup and helpers for every test class. A module initializer points streaming assets and
 * ResFactory at the copied test data before any test runs, with a new temporary cache folder for
 * the run. Answer turns a callback-style call into a returned value by running engine frames until
 * the callback fires, and Load and LoadProxy build on it. Log captures console output during an
 * action. Parallel tests are disabled for the assembly because these helpers swap process-wide
 * state such as Console.Out and ResFactory's folders.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using VLResFactory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnimalModule.Tests
{
    /// <summary>
    /// The host's part for the tests: points the engine and the download service at the example's
    /// data before any test runs, and runs frames until a callback answers.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// Each id names files in Res by adding an extension, for example PngId + ".png".
        /// </summary>
        public const string AnimalId = "11111111-0000-0000-0000-000000000001";
        public const string SkeletonId = "22222222-0000-0000-0000-000000000001";
        public const string SlotConfigId = "44444444-0000-0000-0000-000000000001";
        public const string HatId = "55555555-0000-0000-0000-000000000001";
        public const string PngId = "66666666-0000-0000-0000-000000000001";
        public const string FurId = "88888888-0000-0000-0000-000000000001";
        public const string AudioId = "99999999-0000-0000-0000-000000000001";
        public static readonly string Res = Path.Combine(AppContext.BaseDirectory, "data", "res");

        /// <summary>
        /// ModuleInitializer runs once when the assembly loads, before any test code.
        /// </summary>
        [ModuleInitializer]
        internal static void Start()
        {
            Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "data", "StreamingAssets");
            ResFactory.Instance.SourceFolder = Res;
            // A new temporary folder for each run keeps earlier runs' cached files from being
            // reused.
            ResFactory.Instance.CacheFolder = Directory.CreateTempSubdirectory("AnimalModuleTests").FullName;
        }

        public static T Answer<T>(Action<Action<T>> call)
        {
            bool answered = false;
            T value = default;
            // If the call answers synchronously, answered is already true before any frame runs.
            call(answer =>
            {
                value = answer;
                answered = true;
            });
            // If RunUntil returns false, the callback never fired and the test fails with "no
            // answer".
            Assert.True(Engine.RunUntil(() => answered), "no answer");
            return value;
        }

        /// <summary>
        /// No progress callback is passed.
        /// </summary>
        public static (bool ok, GameObject go) Load(AnimalFactory factory, string id) =>
            Answer<(bool, GameObject)>(done => factory.Load(id, (ok, go) => done((ok, go)), null));

        public static AnimalProxy LoadProxy()
        {
            var factory = new AnimalFactory();
            return factory.GetAnimalProxy(Load(factory, AnimalId).go);
        }

        public static string Log(Action action)
        {
            var console = Console.Out;
            var log = new StringWriter();
            // The synchronized wrapper serializes writes that may come from more than one thread.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                action();
            }
            finally
            {
                // The console is restored even if the action throws; the exception then propagates
                // and no log is returned.
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }
}
