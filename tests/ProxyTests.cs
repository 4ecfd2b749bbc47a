/*
 * Tests AnimalProxy on an animal loaded from the example data: animation states, texture
 * replacement, skin parts, decals, material controllers and slot items. AnimimalProxy, built
 * directly on the AnimalAvatar, is checked against the same expectations under its own method
 * names. The slot tests call PrepareSlotItemConfigs before reading slot parts, then call
 * ChangeSlot with an item, part and category, and expect either a SlotStore or a specific error
 * message.
 */
using System.Linq;
using AnimalEditor.Avatar;
using AnimalEditor.Avatar.Slot.SlotController;
using AnimalEditor.Common;
using UnityEngine;
using Xunit;

namespace AnimalModule.Tests
{
    public class ProxyTests
    {
        [Fact]
        public void PlaysKnownStatesAndReplacesListedTextures()
        {
            var factory = new AnimalFactory();
            var go = Host.Load(factory, Host.AnimalId).go;
            var proxy = factory.GetAnimalProxy(go);
            Assert.Equal(new[] { "idle", "walk" }, proxy.GetAnimalStateInfo().Select(state => state.Name));
            string ended = null;
            // With once set, onEndFrame receives the state's name when the clip ends.
            Assert.True(proxy.Play("idle", once: true, onEndFrame: name => ended = name));
            Assert.True(Engine.RunUntil(() => ended == "idle"));
            // Play takes a state name and PlayWithId a state id; "walk_local" is an id, and
            // unknown names or ids answer false.
            Assert.False(proxy.Play("run"));
            Assert.True(proxy.PlayWithId("walk_local"));
            Assert.False(proxy.PlayWithId("nosuch"));
            // Only "_MainTex" is listed, so replacing any other property answers false.
            Assert.Equal(new[] { "_MainTex" }, proxy.ReplaceableTextureProperties);
            Assert.True(proxy.ReplaceTexture("_MainTex", new Texture2D(1, 1)));
            Assert.False(proxy.ReplaceTexture("_BumpMap", new Texture2D(1, 1)));

            // AnimimalProxy is built straight on the avatar rather than through the factory.
            var old = new AnimimalProxy(go.GetComponent<AnimalAvatar>());
            Assert.Equal(2, old.GetAnimalStateInfo().Length);
            Assert.True(old.Play("walk"));
            Assert.False(old.PlayWithId("nosuch"));
            Assert.Equal(new[] { "_MainTex" }, old.ReplaceableTextureProperties);
            Assert.True(old.RepelaceTexture("_MainTex", new Texture2D(1, 1)));
            Assert.False(old.RepelaceTexture("_BumpMap", new Texture2D(1, 1)));
        }

        [Fact]
        public void ListsPartsAndSkinsAndChangesTheSkin()
        {
            var proxy = Host.LoadProxy();
            Assert.Equal(new[] { "body" }, proxy.GetPartNames());
            Assert.Equal(new[] { "red", "brown" }, proxy.GetPartSkinNames("body"));
            // An unknown part gives null, not an empty list.
            Assert.Null(proxy.GetPartSkinNames("tail"));
            Assert.True(Host.Answer<AsyncResult>(done => proxy.ChangeSkin("brown", "body", done)).IsSuccess);
        }

        [Theory]
        [InlineData("brown", "tail")]
        [InlineData("blue", "body")]
        public void ChangeSkinFailsForAnUnknownPartOrSkin(string skin, string part)
        {
            var proxy = Host.LoadProxy();
            var result = Host.Answer<AsyncResult>(done => proxy.ChangeSkin(skin, part, done));
            Assert.False(result.IsSuccess);
            Assert.Equal("No Found Part: " + part, result.ErrorMsg);
        }

        [Fact]
        public void ListsDecalPartsAndMaterialControllers()
        {
            var proxy = Host.LoadProxy();
            Assert.Equal("back", Assert.Single(proxy.GetDecalPartResourceConfigs()).Name);
            Assert.NotNull(proxy.DecalController);
            Assert.Single(proxy.MaterialControllerList);
        }

        [Fact]
        public void PutsTheSlotItemOnItsSlotAndFindsItByRay()
        {
            var proxy = Host.LoadProxy();
            // Slot configs must be prepared before the slot parts are read.
            Assert.True(Host.Answer<AsyncResult>(proxy.PrepareSlotItemConfigs).IsSuccess);
            var part = Assert.Single(proxy.GetSlotParts());
            var category = Assert.Single(part.Categories);
            var result = Host.Answer<AsyncResult<SlotStore>>(done => proxy.ChangeSlot(Assert.Single(category.config.Items), part, category, done));
            Assert.True(result.IsSuccess);
            var store = Assert.Single(proxy.GetSlotStores());
            Assert.Same(store, result.Data);
            // The store records its path as "head/hat".
            Assert.Equal("head/hat", store.Path);
            Assert.Single(proxy.SlotMaterialControllerList);
            // A ray from z = -5 along +z at height 1 hits the hat's store; at height 3 it misses
            // and gives null.
            Assert.Same(store, proxy.RaycastSlotStore(new Ray(new Vector3(0, 1, -5), new Vector3(0, 0, 1))));
            Assert.Null(proxy.RaycastSlotStore(new Ray(new Vector3(0, 3, -5), new Vector3(0, 0, 1))));
        }

        /// <summary>
        /// The first case uses an unknown item id and the second a known item with an unknown
        /// material texture id; each expects its own message, compared literally.
        /// </summary>
        [Theory]
        [InlineData("nosuch", Host.PngId, "插槽物体加载失败, 缺失资源或加载超时")]
        [InlineData(Host.HatId, "nosuch", "材质应用失败, 缺失材质资源或加载超时")]
        public void ChangeSlotTellsWhatFailedToLoad(string item, string texture, string message)
        {
            var proxy = Host.LoadProxy();
            Host.Answer<AsyncResult>(proxy.PrepareSlotItemConfigs);
            var part = proxy.GetSlotParts()[0];
            var category = part.Categories[0];
            // The category's material list is replaced so that the case decides which texture is
            // applied.
            category.config.MaterialList = new[] { texture };
            var result = Host.Answer<AsyncResult<SlotStore>>(done => proxy.ChangeSlot(new SlotItem { Guid = item, Slot = "head" }, part, category, done));
            Assert.False(result.IsSuccess);
            Assert.Equal(message, result.ErrorMsg);
        }
    }
}
