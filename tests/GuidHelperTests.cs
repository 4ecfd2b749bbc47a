/*
 * Tests GuidHelper's id parsing and AnimalConfig.GetAnimalConfigToUpload, using the example
 * animal's XML from Host.Res. An id is classed as None, Local, Cloud or Mixed, and a mixed id
 * holds a local part and a cloud part separated by a comma, in either order. The upload copy drops
 * local-only resources and keeps the cloud part of mixed ids, leaving the source config unchanged.
 * It is null when a currently chosen resource is local.
 */
using System.IO;
using System.Linq;
using AnimalEditor.Common;
using Xunit;

namespace AnimalModule.Tests
{
    public class GuidHelperTests
    {
        /// <summary>
        /// The skeleton id serves as the cloud-form id in every check.
        /// </summary>
        const string Cloud = Host.SkeletonId;

        /// <summary>
        /// Each call parses the file anew, so a test can change its config without affecting other
        /// tests.
        /// </summary>
        static AnimalConfig ExampleSetup() => AnimalConfig.LoadFromXml(File.ReadAllText(Path.Combine(Host.Res, Host.AnimalId + ".xml")));

        [Fact]
        public void TellsLocalCloudAndMixedIdsApart()
        {
            // MatchGuid pulls the id out of surrounding text; null input gives an empty string
            // rather than null.
            Assert.Equal(Cloud, GuidHelper.MatchGuid("id:" + Cloud + ".xml"));
            Assert.Equal("", GuidHelper.MatchGuid(null));
            Assert.Equal(StorageMedium.None, GuidHelper.GetGuidMedium(""));
            Assert.Equal(StorageMedium.Local, GuidHelper.GetGuidMedium("skeleton_local"));
            Assert.Equal(StorageMedium.Cloud, GuidHelper.GetGuidMedium(Cloud));
            Assert.Equal(StorageMedium.Mixed, GuidHelper.GetGuidMedium("skeleton_local," + Cloud));
            Assert.Equal(Cloud, GuidHelper.GetCloudFromMixId("skeleton_local," + Cloud));
            // The local part is found whichever side of the comma it is on; a pure cloud id has no
            // local part and gives null.
            Assert.Equal("skeleton_local", GuidHelper.GetLocalFromMixId(Cloud + ",skeleton_local"));
            Assert.Null(GuidHelper.GetLocalFromMixId(Cloud));
        }

        [Fact]
        public void UploadCopyKeepsCloudResourcesOnly()
        {
            var setup = ExampleSetup();
            setup.SkeletonGuid = "skeleton_local," + Cloud;
            var upload = setup.GetAnimalConfigToUpload();
            Assert.Equal(Cloud, upload.SkeletonGuid);
            // The copy keeps only the "idle" state and one skin option, while the original still
            // has two of each.
            Assert.Equal(new[] { "idle" }, upload.AnimationConfig.AmtStates.Select(state => state.Name));
            Assert.Single(upload.SkinPartList[0].Options);
            Assert.Equal(2, setup.AnimationConfig.AmtStates.Length);
            Assert.Equal(2, setup.SkinPartList[0].Options.Length);
        }

        [Theory]
        [InlineData("skin")]
        [InlineData("adjust")]
        [InlineData("texture")]
        [InlineData("decal")]
        public void NoUploadWhenAChosenResourceIsLocal(string local)
        {
            var setup = ExampleSetup();
            // Each case makes one chosen resource local: the selected skin option, an adjust guid,
            // a texture option guid or a decal layer guid.
            switch (local)
            {
                case "skin":
                    setup.SkinPartList[0].CurrentIndex = 1;
                    break;
                case "adjust":
                    setup.SlotParts[0].Adjusts[0].Guid = "adjust_local";
                    break;
                case "texture":
                    setup.SlotParts[0].MaterialItem.Options[0].TextureList[0].Options[0].Guid = "texture_local";
                    break;
                default:
                    setup.DecalLayers[0].Guid = "decal_local";
                    break;
            }
            Assert.Null(setup.GetAnimalConfigToUpload());
        }
    }
}
