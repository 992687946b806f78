/*
 * Groups the prefab and portrait textures built at runtime. The addon reads these when no asset
 * bundle is present.
 */
using System.IO.Compression;

using UnityEngine;
using UnityEngine.Rendering;

namespace RepoTeto
{
    internal sealed class RuntimeModelAssets
    {
        public GameObject Prefab;
        public Texture2D Thumbnail;
        public Texture2D Chibi;
        public Texture2D ChibiTalk;
        public GameObject Storage;
    }
}
