/*
 * Tests AnimalFactory as the module host and callers use it. Animals are loaded by id through
 * Host.Load or Host.Answer, which run engine frames until the factory's callback fires. The built
 * GameObject is then checked for its colliders, its IK components, its build parameter and its
 * proxy. Failure cases check both the false answer and the console line captured by Host.Log.
 * Every test except the first builds its own factory; the first checks that initializing the
 * attributed module makes it AnimalFactory.Instance.
 */
using System;
using System.Linq;
using System.Reflection;
using AnimalEditor.Avatar;
using AnimalEditor.IK;
using Tomato.Modularity;
using UnityEngine;
using Xunit;

namespace AnimalModule.Tests
{
    public class FactoryTests
    {
        [Fact]
        public void HostStartsTheModuleFoundByItsAttribute()
        {
            // Single fails the test if no type, or more than one type, in the factory's assembly
            // carries the module name "AnimalModule".
            var type = typeof(AnimalFactory).Assembly.GetTypes()
                .Single(t => t.GetCustomAttribute<ModuleAttribute>()?.ModuleName == "AnimalModule");
            IModule module = null;
            // Creation and Initialize run inside Host.Log so the line printed during
            // initialization can be checked afterwards.
            var log = Host.Log(() =>
            {
                module = (IModule)Activator.CreateInstance(type);
                module.Initialize(null);
            });
            Assert.Contains("Animal Factory Initialize", log);
            Assert.Same(module, AnimalFactory.Instance);
        }

        [Fact]
        public void LoadBuildsTheAnimalWithItsColliderAndEnabledIk()
        {
            var factory = new AnimalFactory();
            var progress = new System.Collections.Generic.List<float>();
            // Progress values arrive through the third argument and are collected in order; the
            // last one reported must be exactly 1.
            var (ok, go) = Host.Answer<(bool, GameObject)>(done => factory.Load(Host.AnimalId, (s, g) => done((s, g)), progress.Add));
            Assert.True(ok);
            Assert.Equal(1f, progress.Last());
            Assert.Single(go.GetComponents<BoxCollider>());
            // Concat to Behaviour lets the grounder and limb components be counted and checked for
            // enabled together; three are expected in all.
            var ik = go.GetComponents<AnimalGrounderIK>().Concat<Behaviour>(go.GetComponents<LimbIK>()).ToList();
            Assert.Equal(3, ik.Count);
            Assert.All(ik, component => Assert.True(component.enabled));
        }

        [Fact]
        public void LoadWithoutIdThrows()
        {
            // An empty id must throw before any callback would be used, so null callbacks are
            // passed.
            Assert.Throws<ArgumentNullException>(() => new AnimalFactory().Load("", null, null));
        }

        /// <summary>
        /// Each case pairs an id from the test data with the log line for the stage that failed:
        /// download, config parsing, skeleton lookup or skin lookup. The "broken" case asserts only
        /// the text up to the colon.
        /// </summary>
        [Theory]
        [InlineData("nosuch", "AnimalConfig Download Error:nosuch")]
        [InlineData("broken", "AnimalConfig Load Error:")]
        [InlineData("noskeleton", "Animal Create Error:Skeleton not found")]
        [InlineData("noskin", "Animal Create Error:Skin model not found")]
        public void LoadFailureAnswersFalseAndLogsWhy(string id, string logLine)
        {
            (bool ok, GameObject go) result = default;
            // The result is assigned inside the closure so it can be read after Log restores the
            // console.
            var log = Host.Log(() => result = Host.Load(new AnimalFactory(), id));
            Assert.False(result.ok);
            Assert.Null(result.go);
            Assert.Contains(logLine, log);
        }

        [Fact]
        public void BuildParamIsTheIdThatBuiltTheObject()
        {
            var factory = new AnimalFactory();
            var go = Host.Load(factory, Host.AnimalId).go;
            // GetBuildParam answers the id only for an object this factory built; any other object
            // gives null, and the loaded animal reports no dependency ids.
            Assert.Equal(Host.AnimalId, factory.GetBuildParam(go));
            Assert.Null(factory.GetBuildParam(new GameObject("other")));
            Assert.Null(factory.GetDependResourceIDs(go));
        }

        [Fact]
        public void GenerateIkRebuildsTheControllersOfTheSkeletonConfig()
        {
            var factory = new AnimalFactory();
            var avatar = Host.Load(factory, Host.AnimalId).go.GetComponent<AnimalAvatar>();
            // The old manager is kept to prove that GenerateIk replaces it rather than editing it
            // in place.
            var before = avatar.IKManager;
            factory.GenerateIk(avatar);
            Assert.NotSame(before, avatar.IKManager);
            // The rebuilt manager holds one quadruped grounder and two limb controllers.
            Assert.Single(avatar.IKManager.GetIKControllersByType(IKControllerType.QuarGrounder));
            Assert.Equal(2, avatar.IKManager.GetIKControllersByType(IKControllerType.Limb).Count);
        }

        [Fact]
        public void GenerateIkWithoutAvatarOrSkeletonLogsAndReturns()
        {
            var factory = new AnimalFactory();
            var bare = new GameObject("bare").AddComponent<AnimalAvatar>();
            var log = Host.Log(() =>
            {
                // A null avatar and an avatar without a skeleton config each log their own line
                // and return, so the bare avatar's IKManager stays null.
                factory.GenerateIk(null);
                factory.GenerateIk(bare);
            });
            Assert.Contains("animalAvatar is null", log);
            Assert.Contains("animalAvatar SkeletonCfg is null", log);
            Assert.Null(bare.IKManager);
        }

        [Fact]
        public void ProxyOnlyForLiveAnimals()
        {
            var factory = new AnimalFactory();
            var go = Host.Load(factory, Host.AnimalId).go;
            var proxy = factory.GetAnimalProxy(go);
            Assert.True(proxy.IsAnimalAlive);
            Assert.Null(factory.GetAnimalProxy(null));
            Assert.Null(factory.GetAnimalProxy(new GameObject("plain")));
            // The test expects the effects of Destroy at once, without running frames: lookup then
            // gives null and the proxy already held reports the animal as not alive.
            UnityEngine.Object.Destroy(go);
            Assert.Null(factory.GetAnimalProxy(go));
            Assert.False(proxy.IsAnimalAlive);
        }

        [Fact]
        public void CollidersFollowTheColliderType()
        {
            // BoneBase yields three sphere colliders and no box. SetCollider then switches at run
            // time: Box leaves exactly one collider, which is a BoxCollider, and None removes them
            // all.
            var factory = new AnimalFactory { ColliderType = ColliderType.BoneBase };
            var go = Host.Load(factory, Host.AnimalId).go;
            Assert.Equal(3, go.GetComponents<SphereCollider>().Length);
            Assert.Empty(go.GetComponents<BoxCollider>());
            var proxy = factory.GetAnimalProxy(go);
            proxy.SetCollider(ColliderType.Box);
            Assert.IsType<BoxCollider>(Assert.Single(go.GetComponents<Collider>()));
            proxy.SetCollider(ColliderType.None);
            Assert.Empty(go.GetComponents<Collider>());
        }
    }
}
