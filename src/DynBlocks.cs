/*
 * Exports dynamic-block data from an ACadSharp document to a JSON file. Write first scans every
 * block record for an evaluation graph stored under "ACAD_ENHANCEDBLOCK" in its extension
 * dictionary. It turns recognized parameters into "rules" and recognized actions into "actions",
 * and counts node types it cannot express. A second pass over the entities of all block records
 * finds inserts whose representation data names one of those blocks, and reads each insert's
 * current values from its cached enhanced-block data. The small helpers turn handles, points,
 * connections and value sets into anonymous objects that System.Text.Json serializes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static partial class DynBlocks {
    /// <summary>
    /// Writes the handle as uppercase hex, and a null object as an empty string, so a missing
    /// entity still takes a slot in the handle lists.
    /// </summary>
    private static string Hex(ACadSharp.IHandledCadObject o) => o == null ? "" : o.Handle.ToString("X");
    /// <summary>
    /// Only X and Y are written; Z is dropped.
    /// </summary>
    private static object Pt(CSMath.XYZ p) => new { x = p.X, y = p.Y };
    private static object Pt2(CSMath.XY p) => new { x = p.X, y = p.Y };
    /// <summary>
    /// A connection counts only when it is non-null, its Id is zero or more and its Name is not
    /// blank, so an Id of -1 or a name of "  " counts as unconnected.
    /// </summary>
    private static bool Connected(ACadSharp.Objects.Evaluations.EvalConnection c) => c != null && c.Id >= 0 && !string.IsNullOrWhiteSpace(c.Name);
    private static object Connection(ACadSharp.Objects.Evaluations.EvalConnection c) => Connected(c) ? new { id = c.Id, name = c.Name } : null;
    /// <summary>
    /// Prefers x over y, and returns null when neither is connected.
    /// </summary>
    private static ACadSharp.Objects.Evaluations.EvalConnection FirstConnection(ACadSharp.Objects.Evaluations.EvalConnection x, ACadSharp.Objects.Evaluations.EvalConnection y) => Connected(x) ? x : Connected(y) ? y : null;
    /// <summary>
    /// Returns the dictionary's entry of that name as T, or null when the dictionary is null, has no
    /// entry of that name or holds another type there.
    /// </summary>
    private static T Entry<T>(ACadSharp.Objects.CadDictionary dictionary, string name) where T : class => dictionary != null && dictionary.EntryNames.Contains(name) ? dictionary[name] as T : null;
    private static object ValueSet(ACadSharp.Objects.Evaluations.ParameterValueSet set) => set == null ? null : new { type = set.Type.ToString(), min = set.Minimum, max = set.Maximum, inc = set.Increment, values = set.AllowedValues };
    /// <summary>
    /// Angle in radians from first to second via Atan2(dy, dx); for example (0,0) to (0,1) gives
    /// π/2. It is null when the points coincide or a difference is NaN or infinite.
    /// </summary>
    private static double? Angle(CSMath.XYZ first, CSMath.XYZ second) {
        var d = second.X - first.X;
        var e = second.Y - first.Y;
        return double.IsFinite(d) && double.IsFinite(e) && (d != 0 || e != 0) ? Math.Atan2(e, d) : null;
    }
    /// <summary>
    /// Returns the number of blocks written under defs, and overwrites the file at path in every
    /// case.
    /// </summary>
    public static int Write(ACadSharp.CadDocument doc, string path) {
        var defs = new Dictionary<string, object>();
        // Counts per unsupported node type name across all blocks, sorted by name so the JSON
        // order is stable.
        var unsupported = new SortedDictionary<string, int>();
        // Maps block name to parameter id string to parameter. It is created only when a block has
        // rules, and is filled in step with defs, which is why the insert pass can dereference it.
        Dictionary<string, Dictionary<string, ACadSharp.Objects.Evaluations.BlockParameter>> sets = null;
        // Adds to the document-wide count and records the name in the current block's own set.
        void Unsupported(ref SortedDictionary<string, int> u, ref HashSet<string> unhandled, string name) {
            u[name] = u.GetValueOrDefault(name) + 1;
            unhandled.Add(name);
        }
        foreach (var b in doc.BlockRecords) {
            var graph = Entry<ACadSharp.Objects.Evaluations.EvaluationGraph>(b.XDictionary, "ACAD_ENHANCEDBLOCK");
            if (graph == null) continue;
            var rules = new List<object>();
            var actions = new List<object>();
            var unhandled = new HashSet<string>();
            // Each block gets a fresh closure over its own unhandled set, while the shared counts
            // keep accumulating.
            void MarkUnsupported(string name) => Unsupported(ref unsupported, ref unhandled, name);
            var byKey = new Dictionary<string, ACadSharp.Objects.Evaluations.BlockParameter>();
            foreach (var node in graph.Nodes) {
                // Every parameter node is indexed by its invariant-culture Id string, even one the
                // switch below does not emit, because these keys are matched against the entry
                // names of each insert's cached data.
                if (node.Expression is ACadSharp.Objects.Evaluations.BlockParameter evalParam)
                    byKey[evalParam.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)] = evalParam;
                switch (node.Expression) {
                    case ACadSharp.Objects.Evaluations.BlockLinearParameter p:
                        // d is the XY distance between the two points; for example (0,0) and (3,4)
                        // give 5.
                        rules.Add(new {
                            id = p.Id,
                            kind = "linear",
                            label = p.Label,
                            a = Pt(p.FirstPoint),
                            b = Pt(p.SecondPoint),
                            k = p.BaseLocation.ToString(),
                            d = Math.Sqrt(Math.Pow(p.SecondPoint.X - p.FirstPoint.X, 2) + Math.Pow(p.SecondPoint.Y - p.FirstPoint.Y, 2)),
                            set = ValueSet(p.ValueSet)
                        });
                        break;
                    case ACadSharp.Objects.Evaluations.BlockFlipParameter p:
                        // flips is always written as 0.
                        rules.Add(new { id = p.Id, kind = "flip", label = p.Label, a = Pt(p.FirstPoint), b = Pt(p.SecondPoint), flips = 0, states = new[] { p.BaseStateName, p.FlippedStateName } });
                        break;
                    case ACadSharp.Objects.Evaluations.BlockRotationParameter p:
                        rules.Add(new { id = p.Id, kind = "rotation", label = p.Label, a = Pt(p.FirstPoint), b = Pt(p.SecondPoint), p = Pt(p.Point), angle = Angle(p.FirstPoint, p.SecondPoint), set = ValueSet(p.ValueSet) });
                        break;
                    case ACadSharp.Objects.Evaluations.BlockXYParameter p:
                        // A blank element name is replaced by a fixed label.
                        rules.Add(new {
                            id = p.Id,
                            kind = "xy",
                            element = string.IsNullOrWhiteSpace(p.ElementName) ? "가로·세로" : p.ElementName,
                            xLabel = p.LabelX,
                            yLabel = p.LabelY,
                            a = Pt(p.FirstPoint),
                            b = Pt(p.SecondPoint),
                            k = p.BaseLocation.ToString(),
                            d = new { x = p.SecondPoint.X - p.FirstPoint.X, y = p.SecondPoint.Y - p.FirstPoint.Y },
                            xSet = ValueSet(p.ValueSetX),
                            ySet = ValueSet(p.ValueSetY)
                        });
                        break;
                    case ACadSharp.Objects.Evaluations.BlockVisibilityParameter p:
                        // The top-level list holds all of the parameter's entity handles, and each
                        // state lists its own.
                        rules.Add(new {
                            id = p.Id,
                            kind = "visibility",
                            label = p.Label,
                            entities = p.Entities.Select(Hex).ToList(),
                            states = p.States.Values.Select(s => new {
                                name = s.Name,
                                entities = s.Entities.Select(Hex).ToList()
                            }).ToList()
                        });
                        break;
                    case ACadSharp.Objects.Evaluations.BlockFlipAction a:
                        // A flip action with a connected updated base or end is not emitted; it is
                        // recorded as unsupported and break leaves the switch.
                        if (Connected(a.UpdatedBaseConnection) || Connected(a.UpdatedEndConnection)) {
                            MarkUnsupported("BlockFlipAction.LinkedAxis");
                            break;
                        }
                        actions.Add(new {
                            id = a.Id,
                            kind = "flip",
                            paramId = a.FlipConnection?.Id,
                            entities = a.Entities.Select(Hex).ToList()
                        });
                        break;
                    case ACadSharp.Objects.Evaluations.BlockRotationAction a:
                        // The same applies to a rotation action whose base X or Y is connected.
                        if (Connected(a.UpdateBaseXConnection) || Connected(a.UpdateBaseYConnection)) {
                            MarkUnsupported("BlockRotationAction.LinkedBasePoint");
                            break;
                        }
                        actions.Add(new {
                            id = a.Id,
                            kind = "rotate",
                            paramId = a.AngleDeltaConnection?.Id,
                            p = Pt(a.BasePoint),
                            entities = a.Entities.Select(Hex).ToList()
                        });
                        break;
                    case ACadSharp.Objects.Evaluations.BlockStretchAction a:
                        // paramId and param come from the first connected delta, X before Y, while
                        // x and y keep each connection separately. DistanceMultiplier and
                        // AngleOffset are written under base and minus.
                        actions.Add(new {
                            id = a.Id,
                            kind = "stretch",
                            paramId = FirstConnection(a.EndXDeltaConnection, a.EndYDeltaConnection)?.Id,
                            param = FirstConnection(a.EndXDeltaConnection, a.EndYDeltaConnection)?.Name,
                            @base = a.DistanceMultiplier,
                            minus = a.AngleOffset,
                            x = Connection(a.EndXDeltaConnection),
                            y = Connection(a.EndYDeltaConnection),
                            boundary = a.Boundary.Select(Pt2).ToList(),
                            binds = a.StretchBindings.Select(b => new {
                                h = Hex(b.Entity),
                                type = b.Entity?.GetType().Name,
                                points = b.PointIndexes
                            }).ToList()
                        });
                        break;
                    case ACadSharp.Objects.Evaluations.BlockMoveAction a:
                        actions.Add(new {
                            id = a.Id,
                            kind = "move",
                            paramId = FirstConnection(a.XDeltaConnection, a.YDeltaConnection)?.Id,
                            param = FirstConnection(a.XDeltaConnection, a.YDeltaConnection)?.Name,
                            @base = a.DistanceMultiplier,
                            minus = a.AngleOffset,
                            x = Connection(a.XDeltaConnection),
                            y = Connection(a.YDeltaConnection),
                            entities = a.Entities.Select(Hex).ToList()
                        });
                        break;
                    // A node without an expression is skipped and not counted.
                    case null: break;
                    default:
                        var typeName = node.Expression.GetType().Name;
                        // Types whose names end in "Grip" are ignored silently, while any other
                        // unmatched type is counted as unsupported.
                        if (!typeName.EndsWith("Grip")) MarkUnsupported(typeName);
                        break;
                }
            }
            // A block with actions but no rules is left out of defs and sets, though its
            // unsupported counts stay.
            if (rules.Count > 0) {
                defs[b.Name] = new {
                    rules,
                    actions,
                    unhandled = unhandled.OrderBy(x => x).ToList()
                };
                (sets ??= new())[b.Name] = byKey;
            }
        }
        // When nothing was found, a fixed empty document is written and 0 is returned.
        if (defs.Count == 0 && unsupported.Count == 0) {
            File.WriteAllText(path, "{\"version\":1,\"defs\":{},\"inserts\":{},\"unsupported\":{}}");
            return 0;
        }
        var inserts = new Dictionary<string, object>();
        // Inserts are only looked up when there is a definition to match, so unsupported counts
        // alone give an empty inserts object.
        if (defs.Count > 0)
            foreach (var b in doc.BlockRecords)
                foreach (var entity in b.Entities)
                    if (entity is ACadSharp.Entities.Insert ins) {
                        // Each Entry call returns null on a missing level, so an insert without
                        // representation data gets a null name and is skipped.
                        var rep = Entry<ACadSharp.Objects.CadDictionary>(ins.XDictionary, "AcDbBlockRepresentation");
                        var name = Entry<ACadSharp.Objects.BlockRepresentationData>(rep, "AcDbRepData")?.Block?.Name;
                        if (name == null || !defs.ContainsKey(name)) continue;
                        // This may be null, in which case defaults keeps only the placeholders set
                        // below.
                        var data = Entry<ACadSharp.Objects.CadDictionary>(Entry<ACadSharp.Objects.CadDictionary>(rep, "AppDataCache"), "ACAD_ENHANCEDBLOCKDATA");
                        var defaults = new Dictionary<string, object>();
                        var set = sets![name];
                        // Flip, rotation and XY parameters always get a key, null by default.
                        // Linear and visibility keys appear only when the cache has an entry for
                        // them.
                        foreach (var kv in set) {
                            if (kv.Value is ACadSharp.Objects.Evaluations.BlockFlipParameter
                                || kv.Value is ACadSharp.Objects.Evaluations.BlockRotationParameter
                                || kv.Value is ACadSharp.Objects.Evaluations.BlockXYParameter)
                                defaults[kv.Key] = null;
                        }
                        if (data != null)
                            foreach (var key in data.EntryNames) {
                                if (data[key] is not ACadSharp.Objects.XRecord rec) continue;
                                // Points are group code 10 values that are XYZ; text is the first
                                // non-null group code 1 string.
                                var points = rec.Entries.Where(x => x.Code == 10).Select(x => x.Value).OfType<CSMath.XYZ>().ToList();
                                var text = rec.Entries.Where(x => x.Code == 1).Select(x => x.Value as string).FirstOrDefault(x => x != null);
                                // par is null for a key that is not one of this block's parameter
                                // ids, and such a key falls through to the final else and is
                                // written as null.
                                set.TryGetValue(key, out var par);
                                // A flip parameter's value is written as null, even when the cache
                                // has an entry for it.
                                if (par is ACadSharp.Objects.Evaluations.BlockFlipParameter)
                                    defaults[key] = null;
                                else if (par is ACadSharp.Objects.Evaluations.BlockRotationParameter)
                                    defaults[key] = points.Count >= 2 ? Angle(points[0], points[1]) : null;
                                else if (par is ACadSharp.Objects.Evaluations.BlockXYParameter) {
                                    // With fewer than two points or a non-finite difference, the
                                    // earlier null placeholder stays. For example, (1,1) and (4,3)
                                    // give {x=3, y=2}.
                                    if (points.Count >= 2 &&
                                        double.IsFinite(points[1].X - points[0].X) &&
                                        double.IsFinite(points[1].Y - points[0].Y))
                                        defaults[key] = new { x = points[1].X - points[0].X, y = points[1].Y - points[0].Y };
                                } else if (par is ACadSharp.Objects.Evaluations.BlockVisibilityParameter) {
                                    // The visibility state is the text value, or null when the
                                    // record has none.
                                    defaults[key] = text;
                                } else if (par is ACadSharp.Objects.Evaluations.BlockLinearParameter && points.Count >= 2) {
                                    // A linear parameter with fewer than two points is not matched
                                    // here, so it reaches the final else and gets null.
                                    defaults[key] = Math.Sqrt(Math.Pow(points[1].X - points[0].X, 2) + Math.Pow(points[1].Y - points[0].Y, 2));
                                } else defaults[key] = null;
                            }
                        // Keyed by the insert's hex handle, each entry names its definition and
                        // the values read above.
                        inserts[Hex(ins)] = new { def = name, defaults };
                    }
        // The version field is fixed at 1.
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new { version = 1, defs, inserts, unsupported }));
        // Blocks whose graphs held only unsupported nodes are not counted.
        return defs.Count;
    }
}
