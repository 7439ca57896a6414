// Stands in for GH_IO.Serialization: GH_IReader/GH_IWriter over a chunk of named items, and GH_Archive that writes chunks to a file and reads them back.
using System;
using System.Collections.Generic;
using System.IO;

namespace GH_IO.Serialization
{
    public interface GH_ISerializable
    {
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface GH_IWriter
    {
        void SetInt32(string name, int value);
        void SetDouble(string name, double value);
        void SetBoolean(string name, bool value);
        void SetString(string name, string value);
        void SetString(string name, int index, string value);
        void SetByteArray(string name, byte[] value);
        void SetDoubleArray(string name, double[] value);
        GH_IWriter CreateChunk(string name, int index = 0);
    }

    /// <summary>
    /// Unlike the reader in GH_IO, this one has no ItemExists or ChunkExists. The only ways to test
    /// whether something is present are the TryGet methods, which return false, and FindChunk,
    /// which returns null.
    /// </summary>
    public interface GH_IReader
    {
        int GetInt32(string name);
        double GetDouble(string name);
        bool GetBoolean(string name);
        string GetString(string name);
        string GetString(string name, int index);
        byte[] GetByteArray(string name);
        double[] GetDoubleArray(string name);
        bool TryGetInt32(string name, ref int value);
        bool TryGetDouble(string name, ref double value);
        bool TryGetString(string name, ref string value);
        GH_IReader FindChunk(string name, int index = 0);
    }

    /// <summary>Items keyed by name (and index) plus child chunks. A missing or mistyped item throws on Get and fails on TryGet.</summary>
    public class GH_Chunk : GH_IReader, GH_IWriter
    {
        private readonly Dictionary<string, GH_Chunk> m_chunks = new Dictionary<string, GH_Chunk>();

        public Dictionary<string, object> Items { get; } = new Dictionary<string, object>();

        private static string Key(string name, int index) => index == 0 ? name : $"{name}[{index}]";

        private void Set(string key, object value) => Items[key] = value;

        private T Get<T>(string key)
            => Items.TryGetValue(key, out var v) ? (T)v : throw new KeyNotFoundException($"No item named '{key}'");

        private bool TryGet<T>(string key, ref T value)
        {
            if (!Items.TryGetValue(key, out var v) || v is not T t) return false;
            value = t;
            return true;
        }

        public void SetInt32(string name, int value) => Set(name, value);
        public void SetDouble(string name, double value) => Set(name, value);
        public void SetBoolean(string name, bool value) => Set(name, value);
        public void SetString(string name, string value) => Set(name, value);
        public void SetString(string name, int index, string value) => Set(Key(name, index), value);
        public void SetByteArray(string name, byte[] value) => Set(name, value);
        public void SetDoubleArray(string name, double[] value) => Set(name, value);
        public GH_IWriter CreateChunk(string name, int index = 0) => m_chunks[Key(name, index)] = new GH_Chunk();

        public int GetInt32(string name) => Get<int>(name);
        public double GetDouble(string name) => Get<double>(name);
        public bool GetBoolean(string name) => Get<bool>(name);
        public string GetString(string name) => Get<string>(name);
        public string GetString(string name, int index) => Get<string>(Key(name, index));
        public byte[] GetByteArray(string name) => Get<byte[]>(name);
        public double[] GetDoubleArray(string name) => Get<double[]>(name);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, ref value);
        public bool TryGetDouble(string name, ref double value) => TryGet(name, ref value);
        public bool TryGetString(string name, ref string value) => TryGet(name, ref value);
        public GH_IReader FindChunk(string name, int index = 0) => m_chunks.TryGetValue(Key(name, index), out var c) ? c : null;

        private static readonly Type[] Kinds = { typeof(int), typeof(double), typeof(bool), typeof(string), typeof(byte[]), typeof(double[]) };

        internal void Write(BinaryWriter w)
        {
            w.Write(Items.Count);
            foreach (var item in Items)
            {
                w.Write(item.Key);
                var kind = item.Value is null ? Kinds.Length : Array.IndexOf(Kinds, item.Value.GetType());
                w.Write(kind);
                switch (item.Value)
                {
                    case int i: w.Write(i); break;
                    case double d: w.Write(d); break;
                    case bool b: w.Write(b); break;
                    case string s: w.Write(s); break;
                    case byte[] a: w.Write(a.Length); w.Write(a); break;
                    case double[] a: w.Write(a.Length); foreach (var d in a) w.Write(d); break;
                }
            }
            w.Write(m_chunks.Count);
            foreach (var chunk in m_chunks)
            {
                w.Write(chunk.Key);
                chunk.Value.Write(w);
            }
        }

        internal void Read(BinaryReader r)
        {
            for (var n = r.ReadInt32(); n > 0; n--)
            {
                var key = r.ReadString();
                Items[key] = r.ReadInt32() switch
                {
                    0 => r.ReadInt32(),
                    1 => r.ReadDouble(),
                    2 => r.ReadBoolean(),
                    3 => r.ReadString(),
                    4 => r.ReadBytes(r.ReadInt32()),
                    5 => ReadDoubles(r),
                    _ => null
                };
            }
            for (var n = r.ReadInt32(); n > 0; n--)
            {
                var key = r.ReadString();
                (m_chunks[key] = new GH_Chunk()).Read(r);
            }
        }

        private static double[] ReadDoubles(BinaryReader r)
        {
            var a = new double[r.ReadInt32()];
            for (var i = 0; i < a.Length; i++) a[i] = r.ReadDouble();
            return a;
        }
    }

    /// <summary>A root chunk holding named objects, kept in memory or in a binary file.</summary>
    public class GH_Archive
    {
        private GH_Chunk m_root = new GH_Chunk();

        public bool AppendObject(GH_ISerializable obj, string name) => obj.Write(m_root.CreateChunk(name));

        public bool ExtractObject(GH_ISerializable obj, string name)
            => m_root.FindChunk(name) is GH_IReader chunk && obj.Read(chunk);

        /// <summary>
        /// Writes this stub's own uncompressed layout rather than the GH_IO archive format. The
        /// layout is an item count, then each item's key, kind index and value, then the child
        /// chunks. Bytes from this stub and bytes from the real archive cannot be read by each
        /// other.
        /// </summary>
        public byte[] Serialize_Binary()
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream)) m_root.Write(w);
            return stream.ToArray();
        }

        public bool Deserialize_Binary(byte[] data)
        {
            m_root = new GH_Chunk();
            using var r = new BinaryReader(new MemoryStream(data));
            m_root.Read(r);
            return true;
        }

        public bool WriteToFile(string path, bool overwrite, bool createBackup)
        {
            if (File.Exists(path) && !overwrite) return false;
            if (File.Exists(path) && createBackup) File.Copy(path, path + "_bak", true);
            File.WriteAllBytes(path, Serialize_Binary());
            return true;
        }

        public bool ReadFromFile(string path) => Deserialize_Binary(File.ReadAllBytes(path));
    }
}
