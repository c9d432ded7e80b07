// Stand-in for S1MAPI (another mod, found by reflection): the prefab lookup
// `S1MAPI.S1.Prefabs.Custom(name).Find()` and the glTF loader `S1MAPI.Gltf.GltfLoader.LoadGlb`.
using System;
using System.IO;
using UnityEngine;

namespace S1MAPI.S1
{
    public static class Prefabs
    {
        public static CustomPrefab Custom(string name) => new CustomPrefab(name);
    }

    public class CustomPrefab
    {
        readonly string name;
        public CustomPrefab(string name) { this.name = name; }

        /// <summary>The loaded GameObject (active or not) with this exact name, or null.</summary>
        public GameObject Find() => Array.Find(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == name);
    }
}

namespace S1MAPI.Gltf
{
    public static class GltfLoader
    {
        /// <summary>
        /// Builds a GameObject for .glb bytes: one mesh child with a renderer using the given
        /// shader. The geometry is not read; only the binary glTF header is checked.
        /// </summary>
        public static GameObject LoadGlb(byte[] data, Shader shader)
        {
            if (data == null || data.Length < 12 || data[0] != 'g' || data[1] != 'l' || data[2] != 'T' || data[3] != 'F')
                throw new InvalidDataException("Not a binary glTF (.glb) file");
            var root = new GameObject("GltfModel");
            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(root.transform, false);
            mesh.AddComponent<MeshFilter>().mesh = new Mesh();
            mesh.AddComponent<MeshRenderer>().material = new Material(shader ?? Shader.Find("Standard"));
            return root;
        }
    }
}
