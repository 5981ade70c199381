// Stand-in for the game's ZPackage (game): a binary write/read buffer that round-trips the values the network sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(byte[] data, int dataSize) : this()
    {
        m_writer.Write(data, 0, dataSize);
        m_stream.Position = 0L;
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64));
    }

    public void Load(byte[] data)
    {
        Clear();
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public void Write(ZPackage pkg)
    {
        byte[] array = pkg.GetArray();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void WriteCompressed(ZPackage pkg)
    {
        byte[] array = Compress(pkg.GetArray());
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    /// <summary>
    /// A null string is written as an empty one here, unlike the game's class, where BinaryWriter
    /// throws on null.
    /// </summary>
    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        return new ZDOID(user, m_reader.ReadUInt32());
    }

    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public short ReadShort() => m_reader.ReadInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZPackage ReadPackage()
    {
        int count = m_reader.ReadInt32();
        return new ZPackage(m_reader.ReadBytes(count));
    }

    public ZPackage ReadCompressedPackage()
    {
        int count = m_reader.ReadInt32();
        return new ZPackage(Decompress(m_reader.ReadBytes(count)));
    }

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos) => m_stream.Position = pos;

    public int GetPos() => (int)m_stream.Position;

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    internal static byte[] Compress(byte[] data)
    {
        using (var output = new MemoryStream())
        {
            using (var gz = new GZipStream(output, System.IO.Compression.CompressionLevel.Fastest, true))
                gz.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }

    internal static byte[] Decompress(byte[] data)
    {
        using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            input.CopyTo(output);
            return output.ToArray();
        }
    }

    // Writes one RPC argument by its runtime type; ReadArg reads it back by the handler's declared type.
    internal void WriteArg(object arg)
    {
        switch (arg)
        {
            case int i: Write(i); break;
            case uint ui: Write(ui); break;
            case long l: Write(l); break;
            case ulong ul: Write(ul); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case byte by: Write(by); break;
            case short s: Write(s); break;
            case string str: Write(str); break;
            case byte[] bytes: Write(bytes); break;
            case ZPackage p: Write(p); break;
            case ZDOID id: Write(id); break;
            case Vector3 v: Write(v); break;
            case Quaternion q: Write(q); break;
            case Enum e: Write(Convert.ToInt32(e)); break;
            case string[] arr: Write(arr.Length); foreach (string s2 in arr) Write(s2); break;
            case List<string> list: Write(list.Count); foreach (string s3 in list) Write(s3); break;
            default: Write(InProcess.Put(arg)); break;
        }
    }

    // The handler that each Register overload stores: reads the declared arguments in order, then calls f with the sender.
    internal static Action<S, ZPackage> Handler<S>(Action<S> f) => (s, p) => f(s);
    internal static Action<S, ZPackage> Handler<S, T>(Action<S, T> f) => (s, p) => f(s, (T)p.ReadArg(typeof(T)));
    internal static Action<S, ZPackage> Handler<S, T, U>(Action<S, T, U> f)
        => (s, p) => { var t = (T)p.ReadArg(typeof(T)); f(s, t, (U)p.ReadArg(typeof(U))); };
    internal static Action<S, ZPackage> Handler<S, T, U, V>(Action<S, T, U, V> f)
        => (s, p) => { var t = (T)p.ReadArg(typeof(T)); var u = (U)p.ReadArg(typeof(U)); f(s, t, u, (V)p.ReadArg(typeof(V))); };
    internal static Action<S, ZPackage> Handler<S, T, U, V, B>(Action<S, T, U, V, B> f)
        => (s, p) =>
        {
            var t = (T)p.ReadArg(typeof(T));
            var u = (U)p.ReadArg(typeof(U));
            var v = (V)p.ReadArg(typeof(V));
            f(s, t, u, v, (B)p.ReadArg(typeof(B)));
        };

    internal object ReadArg(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(short)) return ReadShort();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t.IsEnum) return Enum.ToObject(t, ReadInt());
        if (t == typeof(string[]))
        {
            var arr = new string[ReadInt()];
            for (int i = 0; i < arr.Length; i++) arr[i] = ReadString();
            return arr;
        }
        if (t == typeof(List<string>))
        {
            int n = ReadInt();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(ReadString());
            return list;
        }
        return InProcess.Take(ReadInt());
    }

    // Values of types with no wire form (HitData and the like) travel by handle: the network is in one process.
    private static class InProcess
    {
        private static readonly Dictionary<int, object> s_objects = new Dictionary<int, object>();
        private static int s_next;

        public static int Put(object o)
        {
            lock (s_objects)
            {
                s_objects[++s_next] = o;
                return s_next;
            }
        }

        public static object Take(int handle)
        {
            lock (s_objects)
                return s_objects.TryGetValue(handle, out object o) ? o : null;
        }
    }
}
