/*
 * Tests the two loaders. ResMulitLoader loads text, bytes, textures, audio, bundles, LOD textures
 * and shaders by resource id through ResFactory, answers null for unknown ids, limits concurrent
 * tasks and caches results until ClearLoadCache. MultiThreadLoader loads from file URLs and
 * answers on the test's own thread, sharing duplicate bundle loads. One test checks that
 * ThreadHelper keeps accepting and running work after a long-running action and a throwing action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AnimalEditor.Common;
using MultiLoader.Data;
using UnityEngine;
using VLResFactory;
using Xunit;

namespace AnimalModule.Tests
{
    public class LoaderTests
    {
        static string Url(string file) => "file:///" + Path.Combine(Host.Res, file);

        [Fact]
        public void LoadsEachKindByResourceId()
        {
            var loader = new ResMulitLoader();
            // Text and bytes are requested by bare id, while LoadTexture takes the id with ".png";
            // the decoded texture is 3 pixels high.
            Assert.StartsWith("<SkeletonConfig>", Host.Answer<string>(done => loader.LoadText(Host.SkeletonId, done)));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Host.Res, Host.PngId + ".png")), Host.Answer<byte[]>(done => loader.LoadBytes(Host.PngId, done)));
            Assert.Equal(3, Host.Answer<Texture2D>(done => loader.LoadTexture(Host.PngId + ".png", done)).height);
            Assert.NotNull(Host.Answer<AudioClip>(done => loader.LoadAudioClip(Host.AudioId, done)));
            Assert.Equal("hat", Host.Answer<GameObject>(done => loader.LoadAssetBundle<GameObject>(Host.HatId, done)).name);
        }

        [Fact]
        public void MissingIdAnswersNull()
        {
            var loader = new ResMulitLoader();
            Assert.Null(Host.Answer<string>(done => loader.LoadText("nosuch", done)));
            Assert.Null(Host.Answer<byte[]>(done => loader.LoadBytes("nosuch", done)));
            Assert.Null(Host.Answer<Texture2D>(done => loader.LoadTexture("nosuch.png", done)));
            Assert.Null(Host.Answer<AudioClip>(done => loader.LoadAudioClip("nosuch", done)));
            Assert.Null(Host.Answer<GameObject>(done => loader.LoadAssetBundle<GameObject>("nosuch", done)));
        }

        [Fact]
        public void LoadsLodTextureThroughMultisimLoader()
        {
            // Asking for LodAssetInfo on the png id yields a high-LOD wrapper whose Object is the
            // 2-pixel-wide texture.
            var info = Host.Answer<LodAssetInfo>(done => new ResMulitLoader().LoadAssetBundle<LodAssetInfo>(Host.PngId, done));
            Assert.Equal((int)LODValue.LodValue_High, info.Lod);
            Assert.Equal(2, ((Texture2D)info.Object).width);
        }

        [Fact]
        public void LoadsShadersByGuidByConfiguredNameAndFromTheLocalFolder()
        {
            var loader = new ResMulitLoader();
            // The shader loads both by guid and by name; after that ShaderLoader is initialized
            // and maps the name back to FurId, and "Toon" loads by name alone.
            Assert.Equal("Fur", Host.Answer<Shader>(done => loader.LoadShader(Host.FurId, done)).name);
            Assert.Equal("Fur", Host.Answer<Shader>(done => loader.LoadShader("Fur", done)).name);
            Assert.True(ShaderLoader.Inited);
            Assert.Equal(Host.FurId, ShaderLoader.Instance.GetGuidByName("Fur"));
            Assert.Equal("Toon", Host.Answer<Shader>(done => loader.LoadShader("Toon", done)).name);
        }

        [Fact]
        public void LoadsBeyondTheLimitWaitForASlot()
        {
            var loader = new ResMulitLoader();
            // With a limit of one task, the second load starts only after the first has answered,
            // giving the order started, done, started, done.
            loader.SetMaxLoadTaskCount(1);
            var events = new List<string>();
            loader.LoadText(Host.SkeletonId, _ => events.Add("first done"), _ => events.Add("first started"));
            loader.LoadText(Host.SlotConfigId, _ => events.Add("second done"), _ => events.Add("second started"));
            Assert.True(Engine.RunUntil(() => events.Count == 4));
            Assert.Equal(new[] { "first started", "first done", "second started", "second done" }, events);
        }

        [Fact]
        public void ClearLoadCacheMakesTheNextLoadFetchAnew()
        {
            // The source folder is swapped for an empty temporary one and restored in finally so
            // later tests read Host.Res again.
            var source = Directory.CreateTempSubdirectory().FullName;
            ResFactory.Instance.SourceFolder = source;
            try
            {
                var loader = new ResMulitLoader();
                File.WriteAllText(Path.Combine(source, "note.txt"), "first");
                Assert.Equal("first", Host.Answer<string>(done => loader.LoadText("note", done)));
                File.WriteAllText(Path.Combine(source, "note.txt"), "second");
                // The second load still answers "first" from the cache although the file changed;
                // ClearLoadCache with the file name and AnimalConfig type drops that entry.
                Assert.Equal("first", Host.Answer<string>(done => loader.LoadText("note", done)));
                loader.ClearLoadCache("note.txt", AnimalAssetType.AnimalConfig);
                Assert.Equal("second", Host.Answer<string>(done => loader.LoadText("note", done)));
            }
            finally
            {
                ResFactory.Instance.SourceFolder = Host.Res;
            }
        }

        [Fact]
        public void ReadsFilesOnTheLoaderThreadAndAnswersOnTheMainThread()
        {
            var loader = new MultiThreadLoader();
            // The main thread id is kept so each callback's thread can be compared to it.
            int main = Environment.CurrentManagedThreadId, textThread = 0, bytesThread = 0;
            var text = Host.Answer<string>(done => loader.LoadText(Url(Host.SlotConfigId + ".xml"), answer =>
            {
                textThread = Environment.CurrentManagedThreadId;
                done(answer);
            }));
            Assert.StartsWith("<SlotCategoryConfig>", text);
            Assert.Equal(main, textThread);
            Assert.Equal(text, Host.Answer<string>(done => loader.LoadText("file://" + Path.Combine(Host.Res, Host.SlotConfigId + ".xml"), done)));
            var bytes = Host.Answer<byte[]>(done => loader.LoadBytes(Url(Host.PngId + ".png"), answer =>
            {
                bytesThread = Environment.CurrentManagedThreadId;
                done(answer);
            }));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Host.Res, Host.PngId + ".png")), bytes);
            Assert.Equal(main, bytesThread);
            Assert.Equal(2, Host.Answer<Texture2D>(done => loader.LoadTexture(Url(Host.PngId + ".png"), done)).width);
            Assert.Equal("hat", Host.Answer<GameObject>(done => loader.LoadAssetBundle<GameObject>(Url(Host.HatId + ".bundle"), done)).name);
            Assert.Equal("Fur", Host.Answer<Shader>(done => loader.LoadShader(Url(Host.FurId + ".bundle"), done)).name);
            Assert.NotNull(Host.Answer<AudioClip>(done => loader.LoadAudioClip(Url(Host.AudioId + ".wav"), done)));
            Assert.Null(Host.Answer<AudioClip>(done => loader.LoadAudioClip(Url("nosuch.wav"), done)));
        }

        [Fact]
        public void ALongOrFailingActionNeitherBlocksAddActionNorStopsTheLoaderThread()
        {
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // The first action blocks for up to five seconds, and started.Wait makes sure it is
            // running before the second AddAction is timed.
            ThreadHelper.Instance.AddAction(() =>
            {
                started.Set();
                release.Wait(5000);
            });
            started.Wait();
            var watch = Stopwatch.StartNew();
            ThreadHelper.Instance.AddAction(() => throw new InvalidOperationException("failed action"));
            watch.Stop();
            // AddAction must return within one second while the first action is still blocked.
            Assert.True(watch.ElapsedMilliseconds < 1000, "AddAction waited for the running action");
            var loader = new MultiThreadLoader();
            Assert.NotNull(Host.Answer<string>(done =>
            {
                loader.LoadText(Url(Host.SkeletonId + ".xml"), done);
                // Release comes only after the load is queued, so the load runs behind the blocked
                // action and the throwing one; an answer shows that the exception did not stop the
                // loader thread.
                release.Set();
            }));
        }

        [Fact]
        public void SameBundleBytesTwiceLoadOnceAndAnswerBoth()
        {
            var loader = new MultiThreadLoader();
            var answers = new List<GameObject>();
            // Both loads of the same URL must answer, and with the same object.
            loader.LoadAssetBundle<GameObject>(Url(Host.HatId + ".bundle"), answers.Add);
            loader.LoadAssetBundle<GameObject>(Url(Host.HatId + ".bundle"), answers.Add);
            Assert.True(Engine.RunUntil(() => answers.Count == 2));
            Assert.Same(answers[0], answers[1]);
        }
    }
}
