// Stand-in for the host's Grasshopper.Kernel.Data: paths and data trees.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] _indices;

        public GH_Path(params int[] indices) { _indices = (indices ?? new int[0]).ToArray(); }

        public int Length => _indices.Length;
        public int this[int index] => _indices[index];

        public GH_Path AppendElement(int index) => new GH_Path(_indices.Concat(new[] { index }).ToArray());

        public override string ToString() => "{" + string.Join(";", _indices.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "}";

        public static bool TryParse(string text, out GH_Path path)
        {
            path = null;
            var parts = (text ?? "").Trim().Trim('{', '}').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var indices = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out indices[i])) return false;
            path = new GH_Path(indices);
            return true;
        }

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (_indices[i] != other._indices[i]) return _indices[i].CompareTo(other._indices[i]);
            return Length.CompareTo(other.Length);
        }

        public bool Equals(GH_Path other) => other != null && _indices.SequenceEqual(other._indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => _indices.Aggregate(17, (h, i) => h * 31 + i);
    }

    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> _branches = new SortedDictionary<GH_Path, List<T>>();

        public GH_Structure() { }

        public int PathCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        public IList<GH_Path> Paths => _branches.Keys.ToList();

        public IList get_Branch(GH_Path path) => _branches.TryGetValue(path, out var branch) ? branch : null;

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch)) _branches[path] = branch = new List<T>();
            return branch;
        }

        public void Append(T data) => EnsurePath(_branches.Count == 0 ? new GH_Path(0) : _branches.Keys.Last()).Add(data);
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void Clear() => _branches.Clear();

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            _branches.Values.SelectMany(b => b).Where(g => !skipNulls || g != null).Cast<IGH_Goo>();

        public IEnumerable<T> NonNulls => _branches.Values.SelectMany(b => b).Where(g => g != null);

        public T get_FirstItem(bool skipNulls) => _branches.Values.SelectMany(b => b).FirstOrDefault(g => !skipNulls || g != null);

        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("BranchCount", _branches.Count);
            int b = 0;
            foreach (var pair in _branches)
            {
                var branch = writer.CreateChunk("Branch", b++);
                branch.SetString("Path", pair.Key.ToString());
                branch.SetInt32("ItemCount", pair.Value.Count);
                for (int i = 0; i < pair.Value.Count; i++)
                {
                    var item = branch.CreateChunk("Item", i);
                    if (pair.Value[i] == null) continue;
                    item.SetString("TypeName", pair.Value[i].GetType().FullName);
                    pair.Value[i].Write(item);
                }
            }
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            Clear();
            int count = reader.GetInt32("BranchCount");
            for (int b = 0; b < count; b++)
            {
                var branch = reader.FindChunk("Branch", b);
                if (branch == null || !GH_Path.TryParse(branch.GetString("Path"), out var path)) continue;
                var list = EnsurePath(path);
                int items = branch.GetInt32("ItemCount");
                for (int i = 0; i < items; i++)
                {
                    var item = branch.FindChunk("Item", i);
                    list.Add(item == null || !item.ItemExists("TypeName") ? default : ReadItem(item));
                }
            }
            return true;
        }

        private static T ReadItem(GH_IReader item)
        {
            var type = typeof(T).Assembly.GetType(item.GetString("TypeName"))
                       ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(item.GetString("TypeName"))).FirstOrDefault(t => t != null);
            if (type == null || !typeof(T).IsAssignableFrom(type)) return default;
            var goo = (T)Activator.CreateInstance(type);
            return goo.Read(item) ? goo : default;
        }
    }
}
