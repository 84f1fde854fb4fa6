/*
 * Switches a Grasshopper Graph Mapper component to a requested graph function and domain, working
 * almost entirely through reflection on the component, its graph container and its attributes.
 * TrySetValue drives the work: it reads the type name and optional X0..Y1 range from a string or
 * JSON object, snapshots the current container's domain and points, resolves the graph class in
 * the mapper's own assembly, and either swaps the graph on the live container or attaches a newly
 * built one. It then writes the new domain, reprojects the snapshot points into it, calls the
 * remap hooks and expires the component. Most helpers swallow their own errors and report success
 * by a bool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Graphs;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using System.Runtime.Serialization; // for FormatterServices.GetUninitializedObject as last resort

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Sets the Graph Mapper's graph type and (optionally) its domain in Grasshopper/RhinoCommon 7/8.
    ///
    /// Supported types:
    ///   Bezier, Conic, Gaussian, Linear, Parabola, Perlin, Power, Sinc, Sine, Sine Summation (SineSummation), Square Root
    /// </summary>
    public class GraphMapperValueSetter : IValueSetter
    {
        /// <summary>
        /// Display spellings of the supported graph types, with spaces. The dictionary below is
        /// keyed by normalized forms instead, so "Sine Summation" reaches it only after
        /// NormalizeTypeName turns it into "SineSummation"; lookups there ignore case.
        /// </summary>
        private static readonly string[] SupportedTypeNames = new[]
        {
            "Bezier","Conic","Gaussian","Linear","Parabola","Perlin",
            "Power","Sinc","Sine","Sine Summation","Square Root"
        };

        // Normalized -> GH graph class short name
        private static readonly Dictionary<string, string> NormalizedToGhGraphClass = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Bezier",      "GH_BezierGraph"    },
            { "Conic",       "GH_ConicGraph"     },
            { "Gaussian",    "GH_GaussianGraph"  },
            { "Linear",      "GH_LinearGraph"    },
            { "Parabola",    "GH_ParabolaGraph"  },
            { "Perlin",      "GH_PerlinGraph"    },
            { "Power",       "GH_PowerGraph"     },
            { "Sinc",        "GH_SincGraph"      },
            { "Sine",        "GH_SineGraph"      },
            { "SineSummation","GH_SineSumGraph"  },
            { "SquareRoot",  "GH_SquareRootGraph"},
        };

        /// <summary>
        /// Claims a component by any of three checks on the object itself: its Name equals "Graph
        /// Mapper", its runtime type name contains "GraphMapper", or its attributes' path name
        /// contains "Graph Mapper". The value is not examined here, so a bad value only shows up
        /// later in TrySetValue. A null object fails every check and gives false.
        /// </summary>
        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            // A named target parameter means the request is aimed at one parameter rather than the
            // component as a whole, so this setter declines before any name checks.
            if (!string.IsNullOrEmpty(targetParameterName)) return false;

            if (string.Equals(obj?.Name, "Graph Mapper", StringComparison.OrdinalIgnoreCase)) return true;

            var typeName = obj?.GetType()?.Name ?? string.Empty;
            // Substring match, so a type named like GH_GraphMapper qualifies even when the
            // component's Name differs.
            if (typeName.IndexOf("GraphMapper", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            var path = obj?.Attributes?.PathName ?? string.Empty;
            // Attributes may be null; the null-conditional chain then gives an empty path and this
            // check is skipped.
            if (!string.IsNullOrEmpty(path) && path.IndexOf("Graph Mapper", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        /// <summary>
        /// Runs the update in a fixed order: parse the request, snapshot the old container's domain
        /// and points, resolve and, when needed, install the new graph, write the domain, reproject
        /// the snapshot points into it, then remap and expire. The snapshot must come first because
        /// step 5 may replace the container object entirely. Returns false when the type can't be
        /// resolved, a graph can't be created or no container can be attached; an exception is
        /// logged and also gives false, but steps already applied stay applied.
        /// </summary>
        public bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName)
        {
            try
            {
                // 1) Extract requested graph type
                var requested = ExtractRequestedType(value);
                // A missing, empty or whitespace request defaults to Bezier. So a domain-only JSON
                // such as {"X0":0,"X1":2,"Y0":0,"Y1":1} yields an empty type from
                // ExtractRequestedType and switches a non-Bezier mapper to Bezier while applying
                // the domain.
                if (string.IsNullOrWhiteSpace(requested))
                    requested = "Bezier";
                // Normalization keeps letters and digits, so "square-root" becomes "squareroot",
                // which still finds SquareRoot because the dictionary ignores case.
                var normalized = NormalizeTypeName(requested);

                // 2) Get container before change so we can carry X0..X1,Y0..Y1 and any points
                BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var mapperType = obj.GetType();
                var containerProp = mapperType.GetProperty("Container", instanceFlags);
                // Read with public and non-public flags; a mapper type with no readable Container
                // property leaves this null, and then the domain snapshot falls back to 0..1, no
                // points are read and the graph counts as changing.
                object currentContainer = containerProp != null && containerProp.CanRead
                    ? containerProp.GetValue(obj, null)
                    : null;

                // snapshot old domain (if any) and points (if any)
                var oldDomain = ReadDomain(currentContainer) ?? new DomainSnapshot(0, 1, 0, 1);
                // ReadPoints returns a copy or null, so later writes to the container cannot alter
                // this snapshot. The domain snapshot above falls back to 0..1 when X0..Y1 can't
                // all be read.
                var oldPoints = ReadPoints(currentContainer);

                // Snapshot current graph type to avoid double-creation
                Type currentGraphType = null;
                if (currentContainer != null)
                {
                    // Only the current graph's runtime type is kept; comparing it with the
                    // resolved type below decides whether a new graph is built.
                    var currentGraphProp = currentContainer.GetType().GetProperty("Graph", instanceFlags);
                    var currentGraph = currentGraphProp?.GetValue(currentContainer, null);
                    currentGraphType = currentGraph?.GetType();
                }

                // 3) Resolve desired graph type
                var ghAssembly = mapperType.Assembly;
                // The graph class is looked up in the assembly that defines the mapper's own type,
                // so it comes from the same loaded Grasshopper assembly.
                var desiredGraphType = ResolveGraphType(ghAssembly, normalized);
                if (desiredGraphType == null)
                {
                    Log.Debug($"GraphMapperValueSetter: Could not resolve graph type for '{requested}'.");
                    return false;
                }

                // When the mapper already holds a graph of exactly the requested class, that graph
                // instance is kept with its settings, and only the domain, points and refresh
                // steps run.
                var typeChanging = currentGraphType == null || currentGraphType != desiredGraphType;

                // 4) If type is changing, create and preserve domain BEFORE assignment
                IGH_Graph newGraph = null;
                if (typeChanging)
                {
                    // Needs a public parameterless constructor on the graph class; a throwing
                    // constructor or a class that doesn't implement IGH_Graph ends the call with
                    // false before the mapper is touched.
                    try { newGraph = Activator.CreateInstance(desiredGraphType) as IGH_Graph; }
                    catch { newGraph = null; }

                    if (newGraph == null)
                        return false;

                    // The fresh graph's own Domain interval, if zero-length, is set to 0..1 before
                    // the graph is handed to any container.
                    EnsureGraphDomain(newGraph);
                }

                object container = currentContainer;

                // 5) Assign type/container
                if (typeChanging)
                {
                    // The live container is tried first so the component keeps its existing
                    // container object; only when its Graph can't be set is a new container built
                    // and attached, and that attempt overwrites the out value left by the first.
                    if (!TrySetViaExistingContainer(obj, newGraph, out container))
                    {
                        if (!TryAttachNewContainer(obj, newGraph, out container))
                        {
                            Log.Debug("GraphMapperValueSetter: Could not create/assign a graph container.");
                            return false;
                        }
                    }
                    // No further mutation of the new container beyond domain/points
                }
                else
                {
                    // already correct type; ensure we have a container
                    container = currentContainer;
                    if (container == null)
                    {
                        try { newGraph = Activator.CreateInstance(desiredGraphType) as IGH_Graph; }
                        catch { newGraph = null; }
                        if (newGraph == null) return false;

                        if (!TryAttachNewContainer(obj, newGraph, out container))
                            return false;
                    }
                }

                // 6) Apply Domain (from value, or 0..1 if not provided)
                var providedDomain = ExtractDomain(value) ?? new DomainSnapshot(0, 1, 0, 1);
                // The domain comes from the request or else resets to 0..1; the old domain is not
                // kept. WriteDomain reports success when at least one of X0, X1, Y0, Y1 was
                // written, so the repair below runs only when none of them could be set.
                if (!WriteDomain(container, providedDomain.x0, providedDomain.x1, providedDomain.y0, providedDomain.y1))
                {
                    // If we somehow failed, ensure non-degenerate from graph
                    EnsureNonDegenerateDomain(container);
                    // Repeats the zero-length repair through the mapper's current Container
                    // property, or through its own Domain when it has no container.
                    EnsureMapperDomain(obj);
                }

                // 7) Re-project points into the new domain (visual parity with UI)
                if (oldPoints != null && oldPoints.Length > 0)
                {
                    // Each point keeps its relative position. With old domain x 0..10, y 0..4 and
                    // no domain in the request (so 0..1 on both axes), a point at (5, 2)
                    // normalizes to (0.5, 0.5) and is written back as (0.5, 0.5). Points are only
                    // rewritten when the old container had some.
                    var newPoints = ReprojectPoints(oldPoints, oldDomain, providedDomain);
                    // The write result is not checked; if the container has no writable points
                    // member the points stay as they were.
                    WritePoints(container, newPoints);
                }

                // 8) Force remap and refresh
                ForceRemap(container);
                // ForceRemap has just pushed the points through the remap methods. Expire runs on
                // both sides of EnsureMapperDomain so a domain repaired after the first refresh
                // also gets a new layout and solution; an ExpireSolution exception lands in the
                // catch below.
                Expire(obj);
                EnsureMapperDomain(obj);
                Expire(obj);
                return true;
            }
            catch (Exception ex)
            {
                // Only the message is logged. Nothing is rolled back, so a graph or container
                // installed before the exception remains on the component.
                Log.Error("GraphMapperValueSetter: Exception applying graph/domain/points: " + ex.Message);
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Type assignment helpers
        // ------------------------------------------------------------------
        private static bool TrySetGraphProperty(IGH_DocumentObject obj, string normalizedRequested, string originalRequest)
        {
            // Builds a graph of the requested class and tries six ways of putting it on the
            // mapper, in order, stopping at the first that reports success: a writable Graph
            // property, a new GH_GraphContainer, a set-graph style method,
            // RememberGraph/RecallGraph, a graph-typed field, and finally the attributes. Success
            // is then confirmed by reading the mapper's Graph back with IsGraphMatching, so a
            // mapper without a readable Graph property yields false even after an assignment went
            // through.
            try
            {
                var mapperType = obj.GetType();
                var prop = mapperType.GetProperty("Graph", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                bool hasGraphProp = prop != null && prop.CanWrite;

                var asm = mapperType.Assembly; // Grasshopper assembly
                Type graphType = null;

                // Unlike ResolveGraphType, a name missing from the dictionary leaves classShort
                // null; the scan below then compares class names with null, finds nothing, and the
                // method returns false.
                if (NormalizedToGhGraphClass.TryGetValue(normalizedRequested, out var classShort))
                {
                    var expectedFullName = "Grasshopper.Kernel.Graphs." + classShort;
                    graphType = asm.GetType(expectedFullName);
                }
                if (graphType == null)
                {
                    try
                    {
                        // GetTypes can throw when some types fail to load; that is swallowed and
                        // treated as not found.
                        graphType = asm.GetTypes().FirstOrDefault(x =>
                            x != null && !x.IsAbstract &&
                            x.Namespace != null && x.Namespace.IndexOf("Grasshopper.Kernel.Graphs", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            x.Name.Equals(classShort, StringComparison.OrdinalIgnoreCase));
                    }
                    catch { }
                }

                if (graphType == null)
                    return false;

                object newGraph = null;
                try { newGraph = Activator.CreateInstance(graphType); } catch { }
                if (newGraph == null) return false;

                bool assigned = false;

                // 1) Direct property
                if (hasGraphProp)
                {
                    // A setter that throws counts as not assigned and moves on to the next route.
                    try { prop.SetValue(obj, newGraph); assigned = true; }
                    catch { assigned = false; }
                }

                // 2) Container wrapper
                if (!assigned)
                {
                    if (TryAssignViaContainer(mapperType, obj, asm, newGraph))
                        assigned = true;
                }

                // 3) Methods SetGraph / SwitchGraph / SelectGraph / SetFunction
                if (!assigned)
                {
                    if (TryInvokeSetGraphMethod(mapperType, obj, newGraph))
                        assigned = true;
                }

                // 4) Remember/Recall
                if (!assigned)
                {
                    if (TryRememberAndRecallGraph(mapperType, obj, newGraph))
                        assigned = true;
                }

                // 5) Private backing field like m_graph
                if (!assigned)
                {
                    assigned = TryAssignPrivateGraphField(mapperType, obj, newGraph);
                }

                // 6) Attributes
                if (!assigned)
                {
                    assigned = TrySetGraphOnAttributes(obj, newGraph);
                }

                if (!assigned) return false;

                return IsGraphMatching(obj, normalizedRequested);
            }
            catch
            {
                return false;
            }
        }

        private static bool TryAssignViaContainer(Type mapperType, object mapper, System.Reflection.Assembly asm, object graphInstance)
        {
            // Creates a GH_GraphContainer with its public parameterless constructor, places the
            // graph in it through a writable Graph property or a one-argument method whose name
            // contains SetGraph, and attaches it through the mapper's set_Container accessor or
            // its Container property. GraphChanged(container, true) is invoked whenever the mapper
            // has it, even when attaching failed. True needs both the graph placement and the
            // attachment to succeed.
            try
            {
                var containerType = asm.GetType("Grasshopper.Kernel.Graphs.GH_GraphContainer");
                if (containerType == null) return false;

                object container = null;
                try { container = Activator.CreateInstance(containerType); } catch { }
                if (container == null) return false;

                bool graphInContainer = false;

                var containerGraphProp = containerType.GetProperty("Graph", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (containerGraphProp != null && containerGraphProp.CanWrite)
                {
                    if (containerGraphProp.PropertyType.IsInstanceOfType(graphInstance) || containerGraphProp.PropertyType.IsAssignableFrom(graphInstance.GetType()))
                    {
                        try { containerGraphProp.SetValue(container, graphInstance); graphInContainer = true; } catch { }
                    }
                }
                if (!graphInContainer)
                {
                    var setGraphOnContainer = containerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name.IndexOf("SetGraph", StringComparison.OrdinalIgnoreCase) >= 0
                                          && m.GetParameters().Length == 1
                                          && (m.GetParameters()[0].ParameterType.IsInstanceOfType(graphInstance)
                                           || m.GetParameters()[0].ParameterType.IsAssignableFrom(graphInstance.GetType())));
                    if (setGraphOnContainer != null)
                    {
                        try { setGraphOnContainer.Invoke(container, new[] { graphInstance }); graphInContainer = true; } catch { }
                    }
                }

                bool assigned = false;

                // set_Container is the accessor method behind a Container property setter; looking
                // it up with the exact parameter type finds it only when the property is declared
                // with the container class itself.
                var gmSetContainer = mapperType.GetMethod("set_Container", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { containerType }, null);
                if (gmSetContainer != null)
                {
                    try { gmSetContainer.Invoke(mapper, new[] { container }); assigned = true; } catch { }
                }
                if (!assigned)
                {
                    var containerProp = mapperType.GetProperty("Container", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Used when no exactly typed accessor exists: the property's declared type
                    // must accept the container class, such as a base type or interface.
                    if (containerProp != null && containerProp.CanWrite && containerProp.PropertyType.IsAssignableFrom(containerType))
                    {
                        try { containerProp.SetValue(mapper, container); assigned = true; } catch { }
                    }
                }

                var graphChanged = mapperType.GetMethod("GraphChanged", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { containerType, typeof(bool) }, null);
                if (graphChanged != null)
                {
                    try { graphChanged.Invoke(mapper, new object[] { container, true }); } catch { }
                }

                return graphInContainer && assigned;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryRememberAndRecallGraph(Type mapperType, object mapper, object graphInstance)
        {
            // RememberGraph is called first and its failure is ignored; only a successful
            // RecallGraph call with the same graph makes this return true. Each method must take
            // exactly one parameter whose type the graph's type can be passed as.
            try
            {
                var rememberMethod = mapperType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => string.Equals(m.Name, "RememberGraph", StringComparison.OrdinalIgnoreCase)
                                      && m.GetParameters().Length == 1
                                      && m.GetParameters()[0].ParameterType.IsAssignableFrom(graphInstance.GetType()));
                if (rememberMethod != null)
                {
                    try { rememberMethod.Invoke(mapper, new[] { graphInstance }); } catch { }
                }

                var recallMethod = mapperType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => string.Equals(m.Name, "RecallGraph", StringComparison.OrdinalIgnoreCase)
                                      && m.GetParameters().Length == 1
                                      && m.GetParameters()[0].ParameterType.IsAssignableFrom(graphInstance.GetType()));
                if (recallMethod != null)
                {
                    try { recallMethod.Invoke(mapper, new[] { graphInstance }); return true; } catch { }
                }
            }
            catch { }

            return false;
        }

        private static bool TrySetGraphOnAttributes(IGH_DocumentObject obj, object graphInstance)
        {
            // Works on the component's attributes, creating them first if absent. Three routes are
            // tried in order and the first write that doesn't throw returns true: a writable Graph
            // property, a one-parameter method named like SetGraph, SwitchGraph, SelectGraph or
            // SetFunction, then any field whose type can hold the graph. The return value only
            // says a member was written.
            try
            {
                if (obj.Attributes == null)
                {
                    obj.CreateAttributes();
                }

                var attrs = obj.Attributes;
                if (attrs == null) return false;

                var attrsType = attrs.GetType();
                var prop = attrsType.GetProperty("Graph", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null && prop.CanWrite)
                {
                    if (prop.PropertyType.IsInstanceOfType(graphInstance) || prop.PropertyType.IsAssignableFrom(graphInstance.GetType()))
                    {
                        try { prop.SetValue(attrs, graphInstance); return true; } catch { }
                    }
                }

                var methods = attrsType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => (m.Name.IndexOf("SetGraph", StringComparison.OrdinalIgnoreCase) >= 0
                              || m.Name.IndexOf("SwitchGraph", StringComparison.OrdinalIgnoreCase) >= 0
                              || m.Name.IndexOf("SelectGraph", StringComparison.OrdinalIgnoreCase) >= 0
                              || m.Name.IndexOf("SetFunction", StringComparison.OrdinalIgnoreCase) >= 0)
                              && m.GetParameters().Length == 1)
                    .ToList();

                foreach (var m in methods)
                {
                    var parms = m.GetParameters();
                    if (parms[0].ParameterType.IsInstanceOfType(graphInstance) || parms[0].ParameterType.IsAssignableFrom(graphInstance.GetType()))
                    {
                        try { m.Invoke(attrs, new object[] { graphInstance }); return true; } catch { }
                    }
                }

                // The namespace filter lets in graph-related fields of other types; the check
                // inside the loop keeps only those whose type can actually hold this graph.
                var fields = attrsType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => f.FieldType != null && (f.FieldType.Namespace?.IndexOf("Grasshopper.Kernel.Graphs", StringComparison.OrdinalIgnoreCase) >= 0
                                                      || f.FieldType.IsAssignableFrom(graphInstance.GetType())))
                    .ToList();

                foreach (var f in fields)
                {
                    if (f.FieldType.IsInstanceOfType(graphInstance) || f.FieldType.IsAssignableFrom(graphInstance.GetType()))
                    {
                        try { f.SetValue(attrs, graphInstance); return true; } catch { }
                    }
                }
            }
            catch { }

            return false;
        }

        private static bool TryInvokeSetGraphMethod(Type mapperType, object mapper, object graphInstance)
        {
            // Picks mapper methods whose names contain CreateGraph, SetGraph, SwitchGraph,
            // SelectGraph or SetFunction and that take exactly one parameter accepting the graph,
            // then invokes them in the order GetMethods returns, which reflection does not fix;
            // the first call that doesn't throw wins. Unlike the attributes route, CreateGraph
            // names are included.
            try
            {
                var methods = mapperType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name.IndexOf("CreateGraph", StringComparison.OrdinalIgnoreCase) >= 0
                             || m.Name.IndexOf("SetGraph", StringComparison.OrdinalIgnoreCase) >= 0
                             || m.Name.IndexOf("SwitchGraph", StringComparison.OrdinalIgnoreCase) >= 0
                             || m.Name.IndexOf("SelectGraph", StringComparison.OrdinalIgnoreCase) >= 0
                             || m.Name.IndexOf("SetFunction", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                foreach (var m in methods)
                {
                    var parms = m.GetParameters();
                    if (parms.Length == 1)
                    {
                        if (parms[0].ParameterType.IsInstanceOfType(graphInstance) || parms[0].ParameterType.IsAssignableFrom(graphInstance.GetType()))
                        {
                            try { m.Invoke(mapper, new object[] { graphInstance }); return true; } catch { }
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        private static bool TryAssignPrivateGraphField(Type mapperType, object mapper, object graphInstance)
        {
            // Writes the graph into the first field, of any access, whose type lives in a
            // namespace containing Grasshopper.Kernel.Graphs and can hold the graph; a field that
            // rejects the value is skipped and the next one tried.
            try
            {
                var fields = mapperType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => f.FieldType != null &&
                                f.FieldType.Namespace?.IndexOf("Grasshopper.Kernel.Graphs", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                foreach (var f in fields)
                {
                    if (f.FieldType.IsInstanceOfType(graphInstance) || f.FieldType.IsAssignableFrom(graphInstance.GetType()))
                    {
                        try { f.SetValue(mapper, graphInstance); return true; } catch { }
                    }
                }
            }
            catch { }

            return false;
        }

        private static bool IsGraphMatching(IGH_DocumentObject obj, string normalizedRequested)
        {
            // Reads the mapper's Graph property and maps its class name back to a normalized key.
            // A class listed in the dictionary matches only its own key, e.g. GH_SineSumGraph only
            // matches "SineSummation". An unlisted class is reduced by removing "GH_" and every
            // "Graph" and keeping letters and digits, so GH_FooGraph would match "Foo". A null
            // Graph, a missing property or any exception gives false.
            try
            {
                var gObj = obj.GetType().GetProperty("Graph", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(obj);
                if (gObj == null) return false;

                var typeName = gObj.GetType().Name;
                foreach (var kv in NormalizedToGhGraphClass)
                {
                    if (string.Equals(kv.Value, typeName, StringComparison.OrdinalIgnoreCase))
                        return string.Equals(kv.Key, normalizedRequested, StringComparison.OrdinalIgnoreCase);
                }
                var guess = new string(typeName.Replace("GH_", "").Replace("Graph", "").Where(char.IsLetterOrDigit).ToArray());
                return string.Equals(guess, normalizedRequested, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // Parsing helpers
        // ------------------------------------------------------------------
        private static string ExtractRequestedType(object value)
        {
            // Null gives an empty request, which TrySetValue turns into Bezier. A plain string is
            // returned untrimmed; trimming happens later in NormalizeTypeName.
            if (value == null) return string.Empty;

            if (value is string s) return s;

            // A JSON object is read from its Graph key, matched case-insensitively; an object with
            // no Graph key (only a range) is an empty request, and a non-string Graph value falls
            // through to ToString of the whole object.
            if (value is JObject jo &&
                jo.TryGetValue("Graph", StringComparison.OrdinalIgnoreCase, out var tok) &&
                tok.Type == JTokenType.String)
            {
                return (string)tok ?? string.Empty;
            }
            if (value is JObject rangeOnly && !rangeOnly.TryGetValue("Graph", StringComparison.OrdinalIgnoreCase, out _))
                return string.Empty;

            // Any other value is used by its ToString. For {"Graph": 3} that is the whole JSON
            // text, which normalizes to its letters and digits and is then looked up as a literal
            // class name such as "Graph3".
            return value.ToString() ?? string.Empty;
        }

        private static string NormalizeTypeName(string name)
        {
            // Produces the key used for the dictionary, enum names and graph class names. The two
            // spaced names get canonical casing; everything else keeps only letters and digits in
            // its own case, e.g. " Sine " becomes "Sine" and "Sine-Summation" becomes
            // "SineSummation". Later comparisons all ignore case. Null or whitespace gives an
            // empty string.
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;

            name = name.Trim();
            switch (name.ToLowerInvariant())
            {
                case "sine summation":
                    return "SineSummation";
                case "square root":
                    return "SquareRoot";
                default:
                    return new string(name.Where(char.IsLetterOrDigit).ToArray());
            }
        }

        private static bool TrySetViaEnumOnObject(object obj, string normalized)
        {
            // Sets the first writable enum property that has a member whose normalized name equals
            // the request. Properties whose names contain Type or Function are searched first
            // (GraphType is already covered by Type), then every writable enum property. An
            // exception from a setter is not caught here and reaches the caller.
            if (obj == null) return false;
            var objType = obj.GetType();

            // Prefer enum props named like Graph/Function/Type
            var enumProps = objType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.CanWrite && p.PropertyType.IsEnum &&
                            (p.Name.IndexOf("GraphType", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             p.Name.IndexOf("Type", StringComparison.OrdinalIgnoreCase) >= 0     ||
                             p.Name.IndexOf("Function", StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            foreach (var p in enumProps)
            {
                if (TryAssignEnum(p.PropertyType, normalized, out var enumValue))
                {
                    p.SetValue(obj, enumValue);
                    return true;
                }
            }

            // Any enum property on the object
            foreach (var p in objType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!p.CanWrite || !p.PropertyType.IsEnum) continue;
                if (TryAssignEnum(p.PropertyType, normalized, out var ev))
                {
                    p.SetValue(obj, ev);
                    return true;
                }
            }

            return false;
        }

        private static bool TrySetViaNestedGraphObject(object obj, string normalized)
        {
            // Looks at the objects held in Graph, Function and Mapper properties, in that order,
            // and runs the enum search on each non-null one; the first success ends the search.
            // obj must not be null, and exceptions from getters or setters pass to the caller.
            var objType = obj.GetType();
            string[] nestedNames = { "Graph", "Function", "Mapper" };
            foreach (var name in nestedNames)
            {
                var nested = objType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(obj);
                if (nested == null) continue;

                if (TrySetViaEnumOnObject(nested, normalized))
                    return true;
            }

            return false;
        }

        private static bool TryAssignEnum(Type enumType, string normalized, out object value)
        {
            // Compares the request with each enum member name after the same normalization, so a
            // member SquareRoot matches "squareroot" and a member Square_Root does too. The first
            // match in Enum.GetNames order is parsed back by its exact name.
            value = null;
            if (!enumType.IsEnum) return false;

            foreach (var name in Enum.GetNames(enumType))
            {
                var candNorm = NormalizeTypeName(name);
                if (string.Equals(candNorm, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    value = Enum.Parse(enumType, name);
                    return true;
                }
            }

            return false;
        }

        private static bool TrySetViaSerializedKeys(IGH_DocumentObject obj, string typeRequest)
        {
            // Looks for a SetValue(string, string) method on the component and calls it once per
            // key name with the unnormalized request text. The lookup repeats for every key and
            // gives the same method each time. True means at least one call returned without
            // throwing, not that any key was recognized.
            try
            {
                string[] keys = { "GraphType", "Function", "FunctionName", "MapperType", "Graph" };
                bool any = false;

                foreach (var k in keys)
                {
                    var setValue = obj.GetType().GetMethod("SetValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                                                           new[] { typeof(string), typeof(string) }, null);
                    if (setValue != null)
                    {
                        try { setValue.Invoke(obj, new object[] { k, typeRequest }); any = true; } catch { }
                    }
                }

                return any;
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Misc helpers
        // ------------------------------------------------------------------
        private static void Expire(IGH_DocumentObject obj)
        {
            // Ensures attributes exist, expires their layout, then expires the solution for active
            // objects. Attribute errors are swallowed, but an exception from ExpireSolution goes
            // to the caller.
            try { if (obj.Attributes == null) obj.CreateAttributes(); } catch { }
            try { obj.Attributes?.ExpireLayout(); } catch { }

            if (obj is IGH_ActiveObject ao) ao.ExpireSolution(true);
        }

        // =========================
        // GRAPH/DOMAIN/POINTS
        // =========================

        // Represent a domain snapshot
        private struct DomainSnapshot
        {
            /// <summary>
            /// x0..x1 is the horizontal range and y0..y1 the vertical one. No order is enforced, so
            /// x0 greater than x1 is kept and reprojection treats it as a negative width.
            /// </summary>
            public double x0, x1, y0, y1;
            public DomainSnapshot(double X0, double X1, double Y0, double Y1)
            { x0 = X0; x1 = X1; y0 = Y0; y1 = Y1; }
        }

        // === Reflection helpers ==========================================
        private static DomainSnapshot? ReadDomain(object container)
        {
            // Needs all four of X0, X1, Y0, Y1 as properties on the container; if any is missing,
            // null is returned. The casts unbox, so a property of a type other than double throws,
            // is swallowed, and also gives null.
            if (container == null) return null;
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // Look for X0..Y1 props directly on the container
            try
            {
                var t = container.GetType();
                var x0 = t.GetProperty("X0", flags);
                var x1 = t.GetProperty("X1", flags);
                var y0 = t.GetProperty("Y0", flags);
                var y1 = t.GetProperty("Y1", flags);
                if (x0 != null && x1 != null && y0 != null && y1 != null)
                {
                    return new DomainSnapshot(
                        (double)x0.GetValue(container, null),
                        (double)x1.GetValue(container, null),
                        (double)y0.GetValue(container, null),
                        (double)y1.GetValue(container, null));
                }
            }
            catch { /* ignore */ }

            return null;
        }

        private static bool WriteDomain(object container, double x0, double x1, double y0, double y1)
        {
            // Each of the four setters is attempted regardless of earlier results, and the result
            // is true if any one succeeded. A container where only X0 and X1 are writable
            // therefore reports success with Y left unchanged.
            bool did = false;

            if (container == null) return false;

            // Directly set on container
            did |= TrySetDouble(container, "X0", x0);
            did |= TrySetDouble(container, "X1", x1);
            did |= TrySetDouble(container, "Y0", y0);
            did |= TrySetDouble(container, "Y1", y1);

            return did;
        }

        private static bool TrySetDouble(object obj, string propName, double value)
        {
            // Writes only a writable property declared exactly as double; a float or decimal
            // property, a missing property or a throwing setter gives false.
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var p = obj.GetType().GetProperty(propName, flags);
            if (p != null && p.CanWrite && p.PropertyType == typeof(double))
            {
                try { p.SetValue(obj, value, null); return true; } catch { /* quiet */ }
            }
            return false;
        }

        // === Points (PointF[] raw coordinates in graph space) ============
        private static PointF[] ReadPoints(object container)
        {
            // Tries a Points or ControlPoints property that yields PointF values, then an m_points
            // or _points field holding a PointF array. Both routes return a new array, so the
            // caller's snapshot is independent of the container. If the property getter throws the
            // field route is still tried, but a property that returns null ends the search with
            // null.
            if (container == null) return null;
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            var t = container.GetType();
            try
            {
                var pprop = t.GetProperty("Points", flags) ?? t.GetProperty("ControlPoints", flags);
                if (pprop != null && typeof(System.Collections.Generic.IEnumerable<PointF>).IsAssignableFrom(pprop.PropertyType))
                {
                    var val = pprop.GetValue(container, null) as System.Collections.Generic.IEnumerable<PointF>;
                    return val?.ToArray();
                }
            }
            catch { }

            try
            {
                var field = t.GetField("m_points", flags) ?? t.GetField("_points", flags);
                if (field != null)
                {
                    var val = field.GetValue(container) as PointF[];
                    return val != null ? (PointF[])val.Clone() : null;
                }
            }
            catch { }

            return null;
        }

        private static bool WritePoints(object container, PointF[] pts)
        {
            // Mirrors ReadPoints' member lookup. A property declared as, say, List<PointF> passes
            // the type check but rejects the array; that throw is caught and the field route is
            // tried. True means one write went through.
            if (container == null || pts == null) return false;
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var t = container.GetType();

            var pprop = t.GetProperty("Points", flags) ?? t.GetProperty("ControlPoints", flags);
            if (pprop != null && pprop.CanWrite && typeof(System.Collections.Generic.IEnumerable<PointF>).IsAssignableFrom(pprop.PropertyType))
            {
                try { pprop.SetValue(container, pts, null); return true; } catch { }
            }

            var field = t.GetField("m_points", flags) ?? t.GetField("_points", flags);
            if (field != null)
            {
                try { field.SetValue(container, pts); return true; } catch { }
            }

            return false;
        }

        private static PointF[] ReprojectPoints(PointF[] pts, DomainSnapshot oldD, DomainSnapshot newD)
        {
            // Maps each point linearly per axis: new = newStart + (p - oldStart) / oldWidth *
            // newWidth. A zero width is replaced by 1 so nothing divides by zero; with an old x
            // range of 3..3 a point at x = 3.5 gives xNorm 0.5. Points outside the old range land
            // outside the new one, and results are narrowed to float.
            if (pts == null || pts.Length == 0) return pts;

            double ow = oldD.x1 - oldD.x0; if (ow == 0) ow = 1;
            double oh = oldD.y1 - oldD.y0; if (oh == 0) oh = 1;
            double nw = newD.x1 - newD.x0; if (nw == 0) nw = 1;
            double nh = newD.y1 - newD.y0; if (nh == 0) nh = 1;

            var outPts = new PointF[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                var p = pts[i];
                double xNorm = (p.X - oldD.x0) / ow;
                double yNorm = (p.Y - oldD.y0) / oh;
                float X = (float)(newD.x0 + xNorm * nw);
                float Y = (float)(newD.y0 + yNorm * nh);
                outPts[i] = new PointF(X, Y);
            }
            return outPts;
        }

        // === Remap robustly ==============================================
        private static void ForceRemap(object container)
        {
            // Hands the container's current points to a RemapPointsToGraphRegion(PointF[]) method
            // on the container and then to the same method on the object subscribed to the graph's
            // change event. The graph comes from the container's m_graph field and the subscriber
            // from the GraphChangedEvent field; any missing piece skips that step. With no points
            // an empty array is passed, and a null container throws inside the try so the call
            // does nothing.
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            try
            {
                var t = container.GetType();
                var pts = ReadPoints(container) ?? Array.Empty<PointF>();

                // Prefer doing on the container itself
                var remapThis = t.GetMethod("RemapPointsToGraphRegion", flags, null,
                                            new[] { typeof(PointF[]) }, null);
                if (remapThis != null)
                {
                    try { remapThis.Invoke(container, new object[] { pts }); } catch { /* quiet */ }
                }

                // Also remap on the listener of the graph's change event
                var graphField = t.GetField("m_graph", flags);
                var gObj = graphField != null ? graphField.GetValue(container) : null;
                if (gObj != null)
                {
                    var eventField = gObj.GetType().GetField("GraphChangedEvent", flags);
                    var handler = eventField != null ? eventField.GetValue(gObj) as Delegate : null;
                    // Delegate.Target names a single subscriber, so with several handlers only one
                    // of them is remapped; a static handler has no Target and is skipped.
                    if (handler != null && handler.Target != null)
                    {
                        var target = handler.Target;
                        var remapFn = target.GetType().GetMethod("RemapPointsToGraphRegion", flags, null,
                                                                 new[] { typeof(PointF[]) }, null);
                        if (remapFn != null)
                        {
                            try { remapFn.Invoke(target, new object[] { pts }); } catch { }
                        }
                    }
                }
            }
            catch { /* quiet */ }
        }

        // === SafeCreate (fallback chain) ================================

        // It tries:
        // 1) normal ctor (any access)
        // 2) MemberwiseClone from a donor container (works even if ctor is inaccessible)
        // 3) Uninitialized object (no ctor needed) — final fallback
        private static object SafeCreate(Type t)
        {
            // Returns an instance for the Container property, or null. Step 1 needs a
            // parameterless constructor of t. Step 2 returns a shallow copy of a fresh
            // GH_GraphMapper's container, which has that container's runtime type rather than t
            // and shares its reference fields with the donor until they are overwritten. Step 3
            // leaves every field at its default value.
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // 1) normal ctor
            try
            {
                var ctor = t.GetConstructor(flags, null, Type.EmptyTypes, null);
                if (ctor != null) return ctor.Invoke(null);
            }
            catch { /* ignore */ }

            // 2) donor clone: take a donor container from a GH mapper, then clone it
            try
            {
                var donorMapper = CreateDonorMapper();

                // retrieve donor container
                var cprop = donorMapper?.GetType().GetProperty("Container",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var donor = cprop?.GetValue(donorMapper, null);

                if (donor != null)
                {
                    // MemberwiseClone is protected: call via reflection
                    var memberwiseClone = donor.GetType().GetMethod("MemberwiseClone", flags);
                    var cloned = memberwiseClone != null ? memberwiseClone.Invoke(donor, null) : null;
                    if (cloned != null)
                    {
                        return cloned;
                    }
                }
            }
            catch { /* ignore */ }

            // 3) last-resort: create an uninitialized instance (ctor skipped entirely)
            try
            {
#pragma warning disable SYSLIB0050
                // No constructor runs, so any state a constructor would set up is absent;
                // TryAttachNewContainer then sets the Graph and checks the domain on it.
                return FormatterServices.GetUninitializedObject(t);
#pragma warning restore SYSLIB0050
            }
            catch { /* ignore */ }

            return null;
        }

        // Small helper to get a live donor mapper instance
        private static IGH_DocumentObject CreateDonorMapper()
        {
            // Builds a GH_GraphMapper with its public parameterless constructor, outside any
            // document; a throwing constructor gives null, which makes SafeCreate move on to its
            // last step.
            try
            {
                var t = typeof(GH_GraphMapper);
                return Activator.CreateInstance(t) as IGH_DocumentObject;
            }
            catch { return null; }
        }

        /* This version tries to (1) fix Domain if Rhino Interval, else (2) push DomainLower/Upper to [0,1]. */
        private static void EnsureNonDegenerateDomain(object container)
        {
            // An Interval-typed Domain is only reset when zero-length, e.g. 3..3 becomes 0..1
            // while 5..2 stays, and then DomainLower/DomainUpper are not touched. Without such a
            // Domain, double DomainLower and DomainUpper are set to 0 and 1 unconditionally, so
            // 2..5 also becomes 0..1.
            if (container == null) return;
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // Handle Domain
            try
            {
                var it = container.GetType();

                var domProp = it.GetProperty("Domain", flags);
                if (domProp != null && domProp.CanRead && domProp.CanWrite &&
                    domProp.PropertyType == typeof(Rhino.Geometry.Interval))
                {
                    var ival = (Rhino.Geometry.Interval)domProp.GetValue(container, null);
                    if (ival.T0 == ival.T1)
                    {
                        domProp.SetValue(container, new Rhino.Geometry.Interval(0.0, 1.0), null);
                    }
                    return;
                }

                // Handle DomainLower / DomainUpper if present (some builds)
                var lowerProp = it.GetProperty("DomainLower", flags);
                var upperProp = it.GetProperty("DomainUpper", flags);
                if (lowerProp != null && lowerProp.CanWrite && lowerProp.PropertyType == typeof(double))
                {
                    try { lowerProp.SetValue(container, 0.0, null); } catch { }
                }
                if (upperProp != null && upperProp.CanWrite && upperProp.PropertyType == typeof(double))
                {
                    try { upperProp.SetValue(container, 1.0, null); } catch { }
                }
            }
            catch { /* swallow */ }
        }

        /// <summary>
        /// Applies the same zero-length check to the graph's own Domain interval; a graph without a
        /// readable and writable Interval Domain is left as is.
        /// </summary>
        private static void EnsureGraphDomain(IGH_Graph graph)
        {
            if (graph == null) return;
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            try
            {
                var g = graph.GetType();
                var dom = g.GetProperty("Domain", flags);
                if (dom != null && dom.CanRead && dom.CanWrite && dom.PropertyType == typeof(Rhino.Geometry.Interval))
                {
                    var ival = (Rhino.Geometry.Interval)dom.GetValue(graph, null);
                    if (ival.T0 == ival.T1)
                        dom.SetValue(graph, new Rhino.Geometry.Interval(0.0, 1.0), null);
                }
            }
            catch { /* swallow */ }
        }

        private static void EnsureMapperDomain(IGH_DocumentObject mapper)
        {
            // Works through the mapper's current container when there is one and stops there; only
            // a mapper without a container has its own Interval Domain checked, with the same
            // zero-length rule.
            if (mapper == null) return;

            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            try
            {
                // Prefer container-based API
                var containerProp = mapper.GetType().GetProperty("Container", flags);
                var cont = containerProp != null && containerProp.CanRead ? containerProp.GetValue(mapper, null) : null;

                if (cont != null)
                {
                    EnsureNonDegenerateDomain(cont);
                    return;
                }

                // Fallback: if mapper exposes Domain (interval) directly in some builds
                var domProp = mapper.GetType().GetProperty("Domain", flags);
                if (domProp != null && domProp.CanRead && domProp.CanWrite && domProp.PropertyType == typeof(Rhino.Geometry.Interval))
                {
                    var ival = (Rhino.Geometry.Interval)domProp.GetValue(mapper, null);
                    if (ival.T0 == ival.T1)
                        domProp.SetValue(mapper, new Rhino.Geometry.Interval(0.0, 1.0), null);
                }
            }
            catch { /* swallow */ }
        }

        private static bool TrySetViaExistingContainer(IGH_DocumentObject mapper, IGH_Graph newGraph, out object container)
        {
            // Swaps the graph on the mapper's current container, keeping the same container
            // object. The Graph property must be writable and typed as IGH_Graph or a subtype; if
            // it is typed as one specific graph class, assigning another class throws and gives
            // false. On a throw the out container is cleared; when the property is simply
            // unusable, the existing container stays in the out value while false is returned.
            container = null;
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            var containerProp = mapper.GetType().GetProperty("Container", flags);
            if (containerProp == null || !containerProp.CanRead)
                return false;

            container = containerProp.GetValue(mapper, null);
            if (container == null)
                return false;

            // swap the function on the live container
            var graphProp = container.GetType().GetProperty("Graph", flags);
            if (graphProp != null && graphProp.CanWrite && typeof(IGH_Graph).IsAssignableFrom(graphProp.PropertyType))
            {
                try
                {
                    graphProp.SetValue(container, newGraph, null);
                    // Repair domain immediately (Rhino may have reset to [0,0])
                    EnsureNonDegenerateDomain(container);
                    EnsureMapperDomain(mapper);
                    return true;
                }
                catch
                {
                    container = null;
                }
            }

            return false;
        }

        private static bool TryAttachNewContainer(IGH_DocumentObject mapper, IGH_Graph graph, out object container)
        {
            // Builds a container of the Container property's declared type with SafeCreate, gives
            // it the graph, checks its domain, and only then assigns it to the mapper, so the
            // mapper is never handed a container without the graph. Any failure clears the out
            // value and returns false; a declared type of object is refused.
            container = null;
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            var containerProp = mapper.GetType().GetProperty("Container", flags);
            if (containerProp == null || !containerProp.CanWrite)
                return false;

            var containerType = containerProp.PropertyType; // do NOT assume IGH_GraphContainer
            if (containerType == null || containerType == typeof(object))
                return false;

            // Create container instance using our usual SafeCreate chain:
            container = SafeCreate(containerType);
            if (container == null)
                return false;

            // Set its Graph first
            var gProp = containerType.GetProperty("Graph", flags);
            if (gProp == null || !gProp.CanWrite || !typeof(IGH_Graph).IsAssignableFrom(gProp.PropertyType))
            {
                container = null;
                return false;
            }
            try { gProp.SetValue(container, graph, null); } catch { container = null; return false; }

            // Preventively give the container a non-degenerate domain so its own ctor-side UpdateGraphFromPoints won’t fault
            EnsureNonDegenerateDomain(container);

            // Attach to mapper
            try
            {
                containerProp.SetValue(mapper, container, null);
                return true;
            }
            catch { container = null; return false; }
        }

        /// <summary>
        /// Finds the graph class in two steps: the exact Grasshopper.Kernel.Graphs name from the
        /// dictionary, then a scan of all concrete types in any namespace containing that text,
        /// matched by class name ignoring case. A name outside the dictionary is matched as a class
        /// name directly, so a request normalized to "Foo" looks for a class named Foo. An empty
        /// name or a failed type scan gives null.
        /// </summary>
        private static Type ResolveGraphType(Assembly ghAssembly, string normalizedRequested)
        {
            // Exact concrete class for supported graph types
            if (NormalizedToGhGraphClass.TryGetValue(normalizedRequested, out var classShort))
            {
                var expectedFullName = "Grasshopper.Kernel.Graphs." + classShort;
                var t = ghAssembly.GetType(expectedFullName);
                if (t != null) return t;
            }

            try
            {
                return ghAssembly.GetTypes().FirstOrDefault(x =>
                    x != null && !x.IsAbstract &&
                    x.Namespace != null && x.Namespace.IndexOf("Grasshopper.Kernel.Graphs", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    x.Name.Equals(NormalizedToGhGraphClass.GetValueOrDefault(normalizedRequested, normalizedRequested), StringComparison.OrdinalIgnoreCase));
            }
            catch { return null; }
        }

        private static DomainSnapshot? ExtractDomain(object value)
        {
            // Reads a domain only from a JSON object: all four of X0, X1, Y0, Y1 at the top level,
            // or else all four inside a nested Domain object, keys matched ignoring case. A
            // partial set, such as only X0 and X1, gives null and TrySetValue then uses 0..1 on
            // both axes. A Domain given as an array or string is ignored.
            try
            {
                if (value is JObject jo)
                {
                    double? x0 = TryGetDouble(jo, "X0");
                    double? x1 = TryGetDouble(jo, "X1");
                    double? y0 = TryGetDouble(jo, "Y0");
                    double? y1 = TryGetDouble(jo, "Y1");
                    if (x0.HasValue && x1.HasValue && y0.HasValue && y1.HasValue)
                        return new DomainSnapshot(x0.Value, x1.Value, y0.Value, y1.Value);

                    if (jo.TryGetValue("Domain", StringComparison.OrdinalIgnoreCase, out var domTok))
                    {
                        if (domTok is JObject domainObj)
                        {
                            x0 = TryGetDouble(domainObj, "X0"); x1 = TryGetDouble(domainObj, "X1");
                            y0 = TryGetDouble(domainObj, "Y0"); y1 = TryGetDouble(domainObj, "Y1");
                            if (x0.HasValue && x1.HasValue && y0.HasValue && y1.HasValue)
                                return new DomainSnapshot(x0.Value, x1.Value, y0.Value, y1.Value);
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static double? TryGetDouble(JObject jo, string key)
        {
            // Booleans, nulls and other token types give null. NumberStyles.Any still allows
            // exponents, a leading sign and parentheses, so "1e3" parses as 1000 and "(2)" as -2.
            if (jo.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var tok))
            {
                // Numbers are accepted as JSON numbers or invariant-culture strings without
                // thousands separators, so "0.5" parses but "0,5" gives null.
                if (tok.Type == JTokenType.Float || tok.Type == JTokenType.Integer) return (double)tok;
                if (tok.Type == JTokenType.String &&
                    double.TryParse((string)tok, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d)) return d;
            }
            return null;
        }
    }
}
