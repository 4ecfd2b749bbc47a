/*
 * Stand-in for the resource download service (VLResFactory, MultiLoader.Data) and its LOD texture
 * loader (MultisimLoad). "Downloading" copies the file named by the id, with any extension, from
 * the source folder that the host sets into the local cache folder; a cached copy is reused.
 */
using System;
using System.IO;
using System.Linq;
using MultiLoader.Data;
using UnityEngine;
using VLResFactory;

namespace MultiLoader.Data
{
    public enum LODValue { LodValue_Low, LodValue_Middle, LodValue_High }

    public class TextureLoaderData
    {
        public LODValue lod;
        public UnityEngine.Object loadObject;
    }
}

namespace VLResFactory
{
    public enum ResStyle { ResStyle_Dress }

    public enum FileCategory { FileCategory_UnKnown, FileCategory_Object, FileCategory_Bytes, FileCategory_Text }

    public class BasicModel
    {
        public BasicModel(string id, LODValue lod, ResStyle style, FileCategory category, bool flag)
        {
            Id = id;
            Lod = lod;
        }

        public string Id { get; }
        public LODValue Lod { get; }

        internal string CachePath => Path.Combine(ResFactory.Instance.CacheFolder, $"{Id}_{Lod}");
    }

    public class DownloadModel : BasicModel
    {
        public DownloadModel(string id, LODValue lod, ResStyle style, FileCategory category, bool flag)
            : base(id, lod, style, category, flag) { }
    }

    public class DownloadData
    {
        public string LocalPath;
        public string Error;
    }

    public class ResFactory
    {
        public static ResFactory Instance { get; } = new ResFactory();

        /// <summary>Where the resources are fetched from: one file a resource, named by its id.</summary>
        public string SourceFolder { get; set; }

        public string CacheFolder { get; set; } = Path.Combine(Path.GetTempPath(), "ResFactoryCache");

        public void GetAssetFile(DownloadModel model, Action<DownloadData> completeCb, Action<Func<double>> progressCb, bool flag)
        {
            progressCb?.Invoke(() => 1);
            if (!File.Exists(model.CachePath))
            {
                var source = Directory.Exists(SourceFolder)
                    ? Directory.EnumerateFiles(SourceFolder).FirstOrDefault(file => Path.GetFileNameWithoutExtension(file) == model.Id)
                    : null;
                if (source == null)
                {
                    completeCb?.Invoke(new DownloadData { Error = "Resource not found: " + model.Id });
                    return;
                }
                Directory.CreateDirectory(CacheFolder);
                File.Copy(source, model.CachePath);
            }
            completeCb?.Invoke(new DownloadData { LocalPath = model.CachePath });
        }

        public void ClearLoadCacheByMode(BasicModel model)
        {
            if (File.Exists(model.CachePath))
                File.Delete(model.CachePath);
        }
    }
}

namespace MultisimLoad
{
    public static class MultisimLoader
    {
        /// <summary>Fetches the id and decodes it into a texture; loadObject is null when it is missing or no image.</summary>
        public static void MultiTextureLoad(string id, LODValue lod, Action<float> progressCb, Action<TextureLoaderData> completeCb)
        {
            var model = new DownloadModel(id, lod, ResStyle.ResStyle_Dress, FileCategory.FileCategory_Bytes, true);
            ResFactory.Instance.GetAssetFile(model, data =>
            {
                var texture = new Texture2D(1, 1) { name = id };
                bool loaded = string.IsNullOrEmpty(data.Error) && texture.LoadImage(File.ReadAllBytes(data.LocalPath));
                completeCb?.Invoke(new TextureLoaderData { lod = lod, loadObject = loaded ? texture : null });
            }, progress => progressCb?.Invoke((float)progress()), false);
        }
    }
}
