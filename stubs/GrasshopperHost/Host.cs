// Stands in for Grasshopper's host program: loads Magpie.gha as Grasshopper does, then runs a text definition on a document.
//
// Usage: xvfb-run -a mono GrasshopperHost.exe <definition file>
// One step a line; '#' starts a comment. <p> names a parameter of a component by Name, NickName or index
// (outputs are searched first by print and wire sources, inputs by set, wire targets and internalise);
// a placed parameter is named by its label alone.
//   place <label> <full class name | Name>  add a component or parameter (by Name: the registered one first)
//   set <label>.<p> <values>                its own data: 2 (integer) 0.5 true "some text" 1,2,0 (point) or a named
//                                           value of an integer input; {0;1} starts branch {0;1}, | the next branch;
//                                           no values leave the input without data
//   wire <label>.<p> <label>.<p>            wire an output (or a placed parameter) to an input
//   menu <label> <item text>                click the item of the object's context menu
//   click <label> / dblclick <label>        press and release the mouse on its button / double-click it
//   solve                                   recompute the whole document
//   print <label>                           a component's Message and runtime messages: "<label> message: ...",
//                                           "<label> warning: ..."; a placed parameter's data as below
//   print <label>.<p>                       one line a branch: "<label>.<p> {0} 1 2.5 text", or "<label>.<p> empty"
//   internalise <label>.<p>                 keep the parameter's current data as its own and cut its wires
//   save <file> / open <file>               write the document to a GH_IO archive / replace it with the one read back
//                                           (a relative file lies in the temp folder)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GrasshopperHost
{
    public static class Host
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static List<string> s_report;

        /// <summary>Every loadable object type by full name with its Name, and the types Grasshopper registers, one a ComponentGuid.</summary>
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
        private static readonly Dictionary<Type, string> Names = new Dictionary<Type, string>();
        private static readonly Dictionary<Guid, Type> Registered = new Dictionary<Guid, Type>();

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: GrasshopperHost.exe <definition file>");
                return 2;
            }
            Load().ForEach(Console.WriteLine);
            try { Run(File.ReadAllText(args[0]), Console.Out); }
            catch (Exception e) { Console.WriteLine(e.Message); return 1; }
            return 0;
        }

        /// <summary>
        /// Loads every .gha beside the host once, as Grasshopper's loader does: creates each public assembly-info and
        /// document-object class, registers the first object of each ComponentGuid and reports the others. Returns the load report.
        /// </summary>
        public static List<string> Load()
        {
            if (s_report != null) return s_report;
            s_report = new List<string>();
            var folder = Path.GetDirectoryName(new Uri(typeof(Host).Assembly.CodeBase).LocalPath);
            // Assemblies the plug-in names (the serializer asks for Accord by name) come from its folder, each loaded once.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var name = new AssemblyName(e.Name).Name;
                var file = Path.Combine(folder, name + ".dll");
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? (File.Exists(file) ? Assembly.LoadFrom(file) : null);
            };
            foreach (var gha in Directory.GetFiles(folder, "*.gha").OrderBy(f => f))
            {
                var types = Assembly.LoadFrom(gha).GetExportedTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
                foreach (var t in types)
                    try
                    {
                        if (typeof(GH_AssemblyInfo).IsAssignableFrom(t))
                        {
                            var info = (GH_AssemblyInfo)Activator.CreateInstance(t);
                            s_report.Add($"loaded {info.Name} {info.Version} ({Path.GetFileName(gha)})");
                        }
                        else if (typeof(IGH_DocumentObject).IsAssignableFrom(t))
                        {
                            var obj = (IGH_DocumentObject)Activator.CreateInstance(t);
                            var id = obj.ComponentGuid;
                            Types[t.FullName] = t;
                            Names[t] = obj.Name;
                            if (Registered.TryGetValue(id, out var first))
                                s_report.Add($"id conflict {id}: {t.FullName} not loaded, {first.FullName} has that id");
                            else Registered[id] = t;
                        }
                    }
                    catch (Exception e) { s_report.Add($"failed {t.FullName}: {(e.InnerException ?? e).Message}"); }
            }
            s_report.Add($"{Registered.Count} objects registered");
            return s_report;
        }

        /// <summary>Runs a definition on a new document and returns what it prints.</summary>
        public static string Run(string definition)
        {
            var output = new StringWriter();
            Run(definition, output);
            return output.ToString();
        }

        public static void Run(string definition, TextWriter output)
        {
            Load();
            new Session(output).Run(definition);
        }

        private class Session
        {
            private readonly TextWriter m_out;
            private readonly Dictionary<string, Guid> m_labels = new Dictionary<string, Guid>();
            private GH_Document m_doc = new GH_Document();

            public Session(TextWriter output) => m_out = output;

            public void Run(string definition)
            {
                var lines = definition.Split('\n');
                for (var n = 0; n < lines.Length; n++)
                {
                    var tokens = Regex.Matches(lines[n].Split('#')[0], "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value).ToList();
                    if (tokens.Count == 0) continue;
                    try { Step(tokens); }
                    catch (Exception e) { throw new Exception($"line {n + 1}: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}", e); }
                }
            }

            private void Step(List<string> t)
            {
                string Rest(int from) => string.Join(" ", t.Skip(from)).Trim('"');
                switch (t[0])
                {
                    case "place":
                        var type = Types.TryGetValue(Rest(2), out var named) ? named
                            : Types.Values.Where(r => Names[r] == Rest(2)).OrderBy(r => !Registered.ContainsValue(r)).FirstOrDefault()
                            ?? throw new Exception($"no object '{Rest(2)}'");
                        var obj = (IGH_DocumentObject)Activator.CreateInstance(type);
                        obj.Attributes.Pivot = new PointF(200 * m_labels.Count, 0);
                        m_doc.AddObject(obj, true);
                        m_labels[t[1]] = obj.InstanceGuid;
                        break;
                    case "set":
                        var target = (IGH_PersistentParam)Param(t[1], false);
                        target.SetPersistentData();
                        var path = new GH_Path(0);
                        foreach (var token in t.Skip(2))
                            if (token.StartsWith("{")) path = GH_Path.Parse(token);
                            else if (token == "|") path = path.CullElement().AppendElement(path[path.Length - 1] + 1);
                            else if (!target.AppendPersistentData(Value(token, target as Param_Integer), path))
                                throw new Exception($"{t[1]} takes no value {token}");
                        break;
                    case "wire":
                        Param(t[2], false).AddSource(Param(t[1], true));
                        break;
                    case "menu":
                        using (var menu = new ToolStripDropDown())
                        {
                            Object(t[1]).AppendAdditionalMenuItems(menu);
                            var item = menu.Items.OfType<ToolStripItem>().FirstOrDefault(i => i.Text == Rest(2)) ?? throw new Exception($"no menu item '{Rest(2)}'");
                            item.PerformClick();
                        }
                        break;
                    case "click":
                    case "dblclick":
                        var att = Object(t[1]).Attributes;
                        var canvas = new GH_Canvas(m_doc);
                        att.PerformLayout();
                        if (t[0] == "dblclick")
                        {
                            att.RespondToMouseDoubleClick(canvas, Mouse(att.Bounds));
                            break;
                        }
                        var button = (Rectangle)(att.GetType().GetField("ButtonBounds")?.GetValue(att) ?? throw new Exception($"{t[1]} has no button"));
                        att.RespondToMouseDown(canvas, Mouse(button));
                        att.RespondToMouseUp(canvas, Mouse(button));
                        break;
                    case "solve":
                        m_doc.NewSolution(true);
                        break;
                    case "print":
                        if (t[1].Contains('.') || Object(t[1]) is IGH_Param) Print(t[1], Param(t[1], true));
                        else
                        {
                            var o = (GH_DocumentObject)Object(t[1]);
                            m_out.WriteLine($"{t[1]} message: {(o as IGH_Component)?.Message}");
                            foreach (var level in new[] { GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Remark })
                                foreach (var text in o.RuntimeMessages(level)) m_out.WriteLine($"{t[1]} {level.ToString().ToLowerInvariant()}: {text}");
                        }
                        break;
                    case "internalise":
                        var p = Param(t[1], false);
                        ((IGH_PersistentParam)p).SetPersistentData(p.VolatileData);
                        p.RemoveAllSources();
                        break;
                    case "save":
                        var archive = new GH_Archive();
                        archive.AppendObject(m_doc, "Definition");
                        archive.WriteToFile(Path.Combine(Path.GetTempPath(), Rest(1)), true, false);
                        break;
                    case "open":
                        var read = new GH_Archive();
                        var doc = new GH_Document();
                        if (!read.ReadFromFile(Path.Combine(Path.GetTempPath(), Rest(1))) || !read.ExtractObject(doc, "Definition")) throw new Exception($"cannot open {Rest(1)}");
                        m_doc = doc;
                        break;
                    default:
                        throw new Exception($"unknown step '{t[0]}'");
                }
            }

            private static GH_CanvasMouseEvent Mouse(RectangleF r)
                => new GH_CanvasMouseEvent(new PointF(r.X + r.Width / 2, r.Y + r.Height / 2), MouseButtons.Left);

            private IGH_DocumentObject Object(string label)
                => m_labels.TryGetValue(label, out var id) ? m_doc.Objects.First(o => o.InstanceGuid == id) : throw new Exception($"no label '{label}'");

            /// <summary>A placed parameter by its label, or a component's parameter by "label.name".</summary>
            private IGH_Param Param(string reference, bool outputFirst)
            {
                var parts = reference.Split(new[] { '.' }, 2);
                var obj = Object(parts[0]);
                if (parts.Length == 1) return obj as IGH_Param ?? throw new Exception($"{reference} is no parameter");
                var c = (IGH_Component)obj;
                var lists = outputFirst ? new[] { c.Params.Output, c.Params.Input } : new[] { c.Params.Input, c.Params.Output };
                return lists.Select(ps => int.TryParse(parts[1], out var i) && i < ps.Count ? ps[i] : ps.FirstOrDefault(p => p.Name == parts[1] || p.NickName == parts[1]))
                    .FirstOrDefault(p => p != null) ?? throw new Exception($"no parameter {reference}");
            }

            private static object Value(string token, Param_Integer integer)
            {
                var text = token.Trim('"');
                var named = integer?.NamedValues.Where(v => v.Key == text).Select(v => (object)v.Value).FirstOrDefault();
                if (named != null || token.StartsWith("\"")) return named ?? text;
                if (int.TryParse(token, NumberStyles.Integer, Inv, out var i)) return i;
                if (double.TryParse(token, NumberStyles.Float, Inv, out var d)) return d;
                if (bool.TryParse(token, out var b)) return b;
                var xyz = token.Split(',').Select(v => double.TryParse(v, NumberStyles.Float, Inv, out var c) ? c : double.NaN).ToArray();
                return xyz.Length == 3 && !xyz.Any(double.IsNaN) ? new Point3d(xyz[0], xyz[1], xyz[2]) : token;
            }

            private void Print(string reference, IGH_Param p)
            {
                var data = p.VolatileData;
                if (data.Paths.Count == 0) m_out.WriteLine($"{reference} empty");
                for (var k = 0; k < data.Paths.Count; k++)
                    m_out.WriteLine($"{reference} {data.Paths[k]} {string.Join(" ", data.get_Branch(k).Cast<object>().Select(Text))}".TrimEnd());
            }

            private static string Text(object goo)
                => goo is GH_Number n ? n.Value.ToString("G6", Inv) : goo?.ToString().Replace("\r", "").Replace('\n', ' ') ?? "null";
        }
    }
}
