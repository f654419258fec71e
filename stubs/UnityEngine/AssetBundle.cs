// Stand-in for UnityEngine.AssetBundle: the host registers a bundle's assets under its file path
// (AssetBundle.Register); LoadFromFile returns that bundle. Assets are found by their names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> registered = new Dictionary<string, AssetBundle>();
        Object[] assets = new Object[0];

        /// <summary>Host side: LoadFromFile(path) will return a bundle holding these assets.</summary>
        public static AssetBundle Register(string path, params Object[] assets)
        {
            var b = new AssetBundle { name = Path.GetFileName(path), assets = assets.Where(a => a != null).ToArray() };
            registered[Path.GetFullPath(path)] = b;
            return b;
        }

        public static AssetBundle LoadFromFile(string path)
            => registered.TryGetValue(Path.GetFullPath(path), out AssetBundle b) ? b : null;

        // Asset paths as the editor names them: "assets/<name>.<kind>", lower case.
        static string PathOf(Object a) => "assets/" + a.name.ToLowerInvariant() + a switch
        {
            GameObject => ".prefab",
            Material => ".mat",
            RuntimeAnimatorController => ".controller",
            AudioClip => ".wav",
            Texture => ".png",
            Shader => ".shader",
            _ => ".asset",
        };

        // By name or by path (its file name without extension), ignoring case.
        static bool Matches(Object a, string name)
            => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.name, Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase);

        public Object LoadAsset(string name, Type type) => assets.FirstOrDefault(a => a && type.IsInstanceOfType(a) && Matches(a, name));
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().Where(a => a).ToArray();
        public string[] GetAllAssetNames() => assets.Where(a => a).Select(PathOf).ToArray();
    }
}
