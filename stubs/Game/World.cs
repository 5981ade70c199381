// Stand-in for the game's World (game): a world's name, seed and uid, and where its save files go.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class World
{
    // Stand-in only: the folder world saves are written to (default: under the persistent data path).
    public static string SaveFolder = Path.Combine(Application.persistentDataPath, "worlds_local");

    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public bool m_menu;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
        m_seed = seed == "" ? 0 : seed.GetStableHashCode();
        m_uid = ((long)name.GetStableHashCode() << 32) | (uint)m_seed;
    }

    public static string GenerateSeed()
    {
        const string chars = "abcdefghijklmnpqrstuvwxyzABCDEFGHIJKLMNPQRSTUVWXYZ023456789";
        var random = new System.Random();
        var seed = new char[10];
        for (int i = 0; i < seed.Length; i++) seed[i] = chars[random.Next(chars.Length)];
        return new string(seed);
    }

    public List<string> GetSavePaths()
    {
        string root = Path.Combine(SaveFolder, m_name);
        return new List<string> { root + ".db", root + ".fwl" };
    }
}
