// Stand-in for the host's GH_IO library (not served by any registry): the contract by which
// document objects write themselves into, and read themselves back from, an archive chunk.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(Serialization.GH_IWriter writer);
        bool Read(Serialization.GH_IReader reader);
    }
}

namespace GH_IO.Serialization
{
    /// <summary>A named chunk being written: typed items plus child chunks.</summary>
    public interface GH_IWriter
    {
        string Name { get; }
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
        void SetString(string name, string value);
        void SetInt32(string name, int value);
        void SetDouble(string name, double value);
        void SetBoolean(string name, bool value);
        void SetGuid(string name, Guid value);
    }

    /// <summary>A named chunk being read.</summary>
    public interface GH_IReader
    {
        string Name { get; }
        int Index { get; }
        IList<GH_IReader> Chunks { get; }
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
        bool ItemExists(string name);
        string GetString(string name);
        int GetInt32(string name);
        double GetDouble(string name);
        bool GetBoolean(string name);
        Guid GetGuid(string name);
    }
}
