// Stand-in for the host's graph mapper: maps each incoming number through a graph placed in a domain.
using System;
using System.Collections.Generic;
using GH_IO.Serialization;
using Grasshopper.Kernel.Graphs;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public class GH_GraphMapper : GH_Param<GH_Number>
    {
        public GH_GraphMapper() : base("Graph Mapper", "Graph", "Represents a numeric mapping function", "Params", "Input") { }

        public override Guid ComponentGuid => new Guid("3b9bc064-4885-4891-8186-7bfdfa413226");
        public GH_GraphContainer Container { get; set; } = new GH_GraphContainer();

        public override void CollectData()
        {
            base.CollectData();
            if (Container == null) return;
            foreach (var path in m_data.Paths)
            {
                var branch = (List<GH_Number>)m_data.get_Branch(path);
                for (int i = 0; i < branch.Count; i++)
                    if (branch[i] != null) branch[i] = new GH_Number(Container.ValueAt(branch[i].Value));
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (Container == null) return true;
            var chunk = writer.CreateChunk("Container");
            // Only the graph's type name and the domain are stored, so any settings of the graph
            // itself are lost on reload, unlike Grasshopper's graph container, which also writes
            // the graph.
            chunk.SetString("Graph", Container.Graph?.GetType().FullName ?? "");
            chunk.SetDouble("X0", Container.X0); chunk.SetDouble("X1", Container.X1);
            chunk.SetDouble("Y0", Container.Y0); chunk.SetDouble("Y1", Container.Y1);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var chunk = reader.FindChunk("Container");
            if (chunk == null) { Container = null; return true; }
            var type = GH_GraphContainer.GraphType(chunk.GetString("Graph"));
            Container = new GH_GraphContainer(type == null ? null : (IGH_Graph)Activator.CreateInstance(type))
            {
                X0 = chunk.GetDouble("X0"), X1 = chunk.GetDouble("X1"), Y0 = chunk.GetDouble("Y0"), Y1 = chunk.GetDouble("Y1"),
            };
            return true;
        }
    }
}
