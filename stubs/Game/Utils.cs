// Stand-in for the game's Utils (game): small helpers - prefab names without "(Clone)", XZ distances, child search, gzip.
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)");
        if (clone >= 0) name = name.Substring(0, clone);
        return name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static float DistanceSqr(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, y = v1.y - v0.y, z = v1.z - v0.z;
        return x * x + y * y + z * z;
    }

    public static int CompareFloats(float a, float b) => a < b ? -1 : a > b ? 1 : 0;

    public static int RoundToInt(float v) => Mathf.RoundToInt(v);

    public static Camera GetMainCamera() => Camera.main;

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            for (int i = 0; i < aParent.childCount; i++)
            {
                Transform child = aParent.GetChild(i);
                if (child.name == aName) return child;
                Transform found = FindChild(child, aName, searchType);
                if (found != null) return found;
            }
            return null;
        }
        var queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.name == aName) return child;
                queue.Enqueue(child);
            }
        }
        return null;
    }

    public static byte[] Compress(byte[] inputArray) => ZPackage.Compress(inputArray);

    public static byte[] Decompress(byte[] inputArray) => ZPackage.Decompress(inputArray);
}
