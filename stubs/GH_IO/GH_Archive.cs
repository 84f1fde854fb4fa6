// Stand-in for the host's GH_IO archive: a tree of named chunks with typed items, written to XML or binary.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
    /// <summary>A named, indexed chunk holding typed items (string, int, double, bool, Guid) and child chunks.</summary>
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();
        private readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();

        public GH_Chunk(string name, int index = -1) { Name = name; Index = index; }

        public string Name { get; }
        public int Index { get; }
        public IList<GH_IReader> Chunks => _chunks.Cast<GH_IReader>().ToList();
        public IEnumerable<KeyValuePair<string, object>> Items => _items;

        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
        public GH_IWriter CreateChunk(string name, int index) => AddChunk(new GH_Chunk(name, index));
        internal GH_Chunk AddChunk(GH_Chunk chunk) { _chunks.Add(chunk); return chunk; }
        internal void RemoveChunk(GH_Chunk chunk) => _chunks.Remove(chunk);
        internal GH_Chunk Find(string name, int? index) =>
            _chunks.FirstOrDefault(c => c.Name == name && (index == null || c.Index == index));

        public GH_IReader FindChunk(string name) => Find(name, null);
        public GH_IReader FindChunk(string name, int index) => Find(name, index);

        public void SetString(string name, string value) => Set(name, value);
        public void SetInt32(string name, int value) => Set(name, value);
        public void SetDouble(string name, double value) => Set(name, value);
        public void SetBoolean(string name, bool value) => Set(name, value);
        public void SetGuid(string name, Guid value) => Set(name, value);

        internal void Set(string name, object value)
        {
            int i = _items.FindIndex(p => p.Key == name);
            var item = new KeyValuePair<string, object>(name, value);
            if (i >= 0) _items[i] = item; else _items.Add(item);
        }

        public bool ItemExists(string name) => _items.Any(p => p.Key == name);
        private object Get(string name)
        {
            int i = _items.FindIndex(p => p.Key == name);
            if (i < 0) throw new KeyNotFoundException($"Item '{name}' not found in chunk '{Name}'.");
            return _items[i].Value;
        }

        public string GetString(string name) => (string)Get(name);
        public int GetInt32(string name) => Convert.ToInt32(Get(name), CultureInfo.InvariantCulture);
        public double GetDouble(string name) => Convert.ToDouble(Get(name), CultureInfo.InvariantCulture);
        public bool GetBoolean(string name) => (bool)Get(name);
        public Guid GetGuid(string name) => (Guid)Get(name);
    }

    /// <summary>An archive: a root chunk whose top-level chunks hold serialised objects.</summary>
    public class GH_Archive
    {
        private static readonly string[] TypeNames = { "string", "int", "double", "bool", "guid" };
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("GHAR1");
        private GH_Chunk _root = new GH_Chunk("Archive");

        public GH_Archive() { }

        public bool AppendObject(GH_ISerializable obj, string name)
        {
            if (obj == null || string.IsNullOrEmpty(name)) return false;
            var chunk = _root.AddChunk(new GH_Chunk(name));
            if (obj.Write(chunk)) return true;
            _root.RemoveChunk(chunk);
            return false;
        }

        public bool ExtractObject(GH_ISerializable obj, string name)
        {
            var chunk = _root.Find(name, null);
            return obj != null && chunk != null && obj.Read(chunk);
        }

        // ---- XML ----
        public string Serialize_Xml()
        {
            var sb = new StringBuilder();
            var settings = new System.Xml.XmlWriterSettings { Indent = true, NewLineHandling = System.Xml.NewLineHandling.Entitize, OmitXmlDeclaration = true };
            using (var w = System.Xml.XmlWriter.Create(sb, settings)) ToXml(_root, true).WriteTo(w);
            return sb.ToString();
        }

        public bool Deserialize_Xml(string xml)
        {
            try
            {
                var el = XDocument.Parse(xml, LoadOptions.PreserveWhitespace).Root;
                if (el == null || el.Name != "Archive") return false;
                _root = FromXml(el, true);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static XElement ToXml(GH_Chunk c, bool root = false)
        {
            var el = new XElement(root ? "Archive" : "chunk");
            if (!root) el.Add(new XAttribute("name", c.Name));
            if (c.Index >= 0) el.Add(new XAttribute("index", c.Index));
            foreach (var p in c.Items)
            {
                var item = new XElement("item", new XAttribute("name", p.Key), new XAttribute("type", TypeNames[TypeCode(p.Value)]), ToText(p.Value));
                if (p.Value == null) item.Add(new XAttribute("null", "true"));
                el.Add(item);
            }
            foreach (GH_Chunk child in c.Chunks) el.Add(ToXml(child));
            return el;
        }

        private static GH_Chunk FromXml(XElement el, bool root = false)
        {
            var c = new GH_Chunk(root ? "Archive" : (string)el.Attribute("name") ?? throw new FormatException("chunk without name"),
                el.Attribute("index") is XAttribute ix ? int.Parse(ix.Value, CultureInfo.InvariantCulture) : -1);
            foreach (var child in el.Elements())
            {
                if (child.Name == "item")
                    c.Set((string)child.Attribute("name") ?? throw new FormatException("item without name"),
                        child.Attribute("null") != null ? null : FromText(Array.IndexOf(TypeNames, (string)child.Attribute("type")), child.Value));
                else if (child.Name == "chunk") c.AddChunk(FromXml(child));
                else throw new FormatException("unexpected element " + child.Name);
            }
            return c;
        }

        private static string ToText(object v)
        {
            switch (v)
            {
                case null: return "";
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                case bool b: return b ? "true" : "false";
                default: return v.ToString();
            }
        }

        private static object FromText(int type, string s)
        {
            switch (type)
            {
                case 0: return s;
                case 1: return int.Parse(s, CultureInfo.InvariantCulture);
                case 2: return double.Parse(s, CultureInfo.InvariantCulture);
                case 3: return bool.Parse(s);
                case 4: return Guid.Parse(s);
                default: throw new FormatException("unknown item type");
            }
        }

        private static int TypeCode(object v) =>
            v is int ? 1 : v is double ? 2 : v is bool ? 3 : v is Guid ? 4 : 0;

        // ---- binary: magic, then a deflated stream of chunks ----
        public byte[] Serialize_Binary()
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(Magic, 0, Magic.Length);
                using (var z = new DeflateStream(ms, CompressionMode.Compress, true))
                using (var w = new BinaryWriter(z, Encoding.UTF8))
                    Write(w, _root);
                return ms.ToArray();
            }
        }

        public bool Deserialize_Binary(byte[] data)
        {
            try
            {
                if (data == null || data.Length < Magic.Length || !data.Take(Magic.Length).SequenceEqual(Magic)) return false;
                using (var ms = new MemoryStream(data, Magic.Length, data.Length - Magic.Length))
                using (var z = new DeflateStream(ms, CompressionMode.Decompress))
                using (var r = new BinaryReader(z, Encoding.UTF8))
                    _root = Read(r);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static void Write(BinaryWriter w, GH_Chunk c)
        {
            w.Write(c.Name); w.Write(c.Index);
            var items = c.Items.ToList();
            w.Write(items.Count);
            foreach (var p in items)
            {
                int t = TypeCode(p.Value);
                w.Write(p.Key); w.Write((byte)t);
                switch (p.Value)
                {
                    case int i: w.Write(i); break;
                    case double d: w.Write(d); break;
                    case bool b: w.Write(b); break;
                    case Guid g: w.Write(g.ToByteArray()); break;
                    default: w.Write(p.Value != null); if (p.Value != null) w.Write((string)p.Value); break;
                }
            }
            var chunks = c.Chunks;
            w.Write(chunks.Count);
            foreach (GH_Chunk child in chunks) Write(w, child);
        }

        private static GH_Chunk Read(BinaryReader r)
        {
            var c = new GH_Chunk(r.ReadString(), r.ReadInt32());
            int n = r.ReadInt32();
            for (int k = 0; k < n; k++)
            {
                string name = r.ReadString();
                switch (r.ReadByte())
                {
                    case 0: c.Set(name, r.ReadBoolean() ? r.ReadString() : null); break;
                    case 1: c.Set(name, r.ReadInt32()); break;
                    case 2: c.Set(name, r.ReadDouble()); break;
                    case 3: c.Set(name, r.ReadBoolean()); break;
                    case 4: c.Set(name, new Guid(r.ReadBytes(16))); break;
                    default: throw new FormatException("unknown item type");
                }
            }
            n = r.ReadInt32();
            for (int k = 0; k < n; k++) c.AddChunk(Read(r));
            return c;
        }
    }
}
