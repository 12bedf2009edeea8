// Stand-in for ACadSharp 3.8.0's readers and writers: ASCII DXF as ../shared/stub-dxf.md describes,
// and a plain DWG stand-in that keeps the same DXF text under the .dwg name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO
{
    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class DxfReader
    {
        private readonly Dictionary<ulong, CadObject> handles = new Dictionary<ulong, CadObject>();
        private readonly List<Action> fixups = new List<Action>();
        private NotificationEventHandler notification;

        internal CadDocument Doc { get; private set; }

        /// <summary>
        /// This stub parses only ASCII DXF, taking two lines per pair. ACadSharp's DxfReader also
        /// reads binary DXF.
        /// </summary>
        public static CadDocument Read(string path, NotificationEventHandler notification)
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            List<(int Code, string Value)> pairs = new List<(int Code, string Value)>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = I(lines[i]);
                // Text values keep their spaces.
                pairs.Add((code, code == 1 || code == 3 ? lines[i + 1] : lines[i + 1].Trim()));
            }
            return new DxfReader { notification = notification }.Load(pairs);
        }

        internal static int I(string value) => int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);

        internal static double D(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

        internal static ulong H(string value) => ulong.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong h) ? h : 0;

        /// <summary>The point with the coordinate of code (first, first + 10 or first + 20) set, or null for another code.</summary>
        internal static XYZ? Pt(XYZ p, int code, int first, string value) =>
            code == first ? new XYZ(D(value), p.Y, p.Z)
            : code == first + 10 ? new XYZ(p.X, D(value), p.Z)
            : code == first + 20 ? new XYZ(p.X, p.Y, D(value))
            : null;

        /// <summary>Code first starts a new point of the list; first + 10 and first + 20 set the last one.</summary>
        internal static bool PtList(List<XYZ> list, int code, int first, string value)
        {
            if (code == first) list.Add(new XYZ(D(value), 0, 0));
            else if (list.Count > 0 && Pt(list[^1], code, first, value) is XYZ p) list[^1] = p;
            else return false;
            return true;
        }

        /// <summary>Hands the object of the handle to set once the whole file is read.</summary>
        internal void Ref(string handle, Action<CadObject> set)
        {
            ulong h = H(handle);
            fixups.Add(() =>
            {
                if (handles.TryGetValue(h, out CadObject o)) set(o);
            });
        }

        internal void Later(Action action) => fixups.Add(action);

        private CadDocument Load(List<(int Code, string Value)> pairs)
        {
            // New handles start above every handle in the file ($HANDSEED among them).
            Doc = new CadDocument(pairs.Where(p => p.Code == 5).Select(p => H(p.Value)).DefaultIfEmpty().Max() + 1);
            List<(string Type, List<(int Code, string Value)> Pairs)> records = new List<(string Type, List<(int Code, string Value)> Pairs)>();
            foreach ((int Code, string Value) pair in pairs)
            {
                if (pair.Code == 0) records.Add((pair.Value, new List<(int Code, string Value)>()));
                else if (records.Count > 0) records[^1].Pairs.Add(pair);
            }
            string section = null, table = null;
            BlockRecord block = null;
            foreach ((string type, List<(int Code, string Value)> body) in records)
            {
                string name = body.FirstOrDefault(p => p.Code == 2).Value;
                if (type == "SECTION")
                {
                    section = name;
                    if (section == "HEADER") Header(body);
                }
                else if (type == "ENDSEC") section = null;
                else if (section == "TABLES" && type == "TABLE") table = name;
                else if (section == "TABLES" && type == table && name != null)
                {
                    TableEntry entry = type switch
                    {
                        "LAYER" => Doc.GetEntry(Doc.Layers, name, n => new Layer(n)),
                        "LTYPE" => Doc.GetEntry(Doc.LineTypes, name, n => new LineType(n)),
                        "BLOCK_RECORD" => Doc.BlockRecords.Get(name),
                        _ => null,
                    };
                    if (entry != null) Fill(entry, body);
                }
                else if (section == "BLOCKS" && type == "BLOCK" && name != null)
                {
                    block = Doc.BlockRecords.Get(name);
                    foreach ((int code, string value) in body)
                    {
                        if (code == 5) block.BlockEntity.Handle = H(value);
                        else if (Pt(block.BlockEntity.BasePoint, code, 10, value) is XYZ p) block.BlockEntity.BasePoint = p;
                    }
                }
                else if (section == "BLOCKS" && type == "ENDBLK") block = null;
                else if (section == "BLOCKS" && block != null || section == "ENTITIES") Entity(type, body, section == "ENTITIES" ? Doc.ModelSpace : block);
                else if (section == "OBJECTS") Object(type, body);
            }
            foreach (Action fixup in fixups) fixup();
            return Doc;
        }

        /// <summary>
        /// Only $ACADVER is taken from the header here, while ACadSharp reads the other header
        /// variables as well.
        /// </summary>
        private void Header(List<(int Code, string Value)> body)
        {
            int at = body.IndexOf((9, "$ACADVER"));
            if (at >= 0 && at + 1 < body.Count && Enum.TryParse(body[at + 1].Value, out ACadVersion version))
                Doc.Header.Version = version;
        }

        private void Entity(string type, List<(int Code, string Value)> body, BlockRecord block)
        {
            // Unlisted types such as POINT or ELLIPSE are skipped with a notification. A DIMENSION
            // is read only when its type bits give 6 (ordinate). ACadSharp reads these types and
            // the other dimension kinds into entities.
            Entity entity = type switch
            {
                "LINE" => new Line(),
                "CIRCLE" => new Circle(),
                "ARC" => new Arc(),
                "LWPOLYLINE" => new LwPolyline(),
                "SPLINE" => new Spline(),
                "INSERT" => new Insert(),
                "ACAD_TABLE" => new TableEntity(),
                "REGION" => new Region(),
                "DIMENSION" when (I(body.FirstOrDefault(p => p.Code == 70).Value ?? "0") & 7) == 6 => new DimensionOrdinate(),
                "TEXT" => new TextEntity(),
                "MTEXT" => new MText(),
                "SOLID" => new Solid(),
                "HATCH" => new Hatch(),
                _ => null,
            };
            if (entity == null)
            {
                notification?.Invoke(this, new NotificationEventArgs($"Entity type {type} is not supported; it was skipped"));
                return;
            }
            Fill(entity, body);
            block.Entities.Add(entity);
        }

        private void Object(string type, List<(int Code, string Value)> body)
        {
            CadObject o = type switch
            {
                "DICTIONARY" => new CadDictionary(),
                "XRECORD" => new XRecord(),
                "SORTENTSTABLE" => new SortEntitiesTable(),
                "ACDB_BLOCKREPRESENTATION_DATA" => new BlockRepresentationData(),
                "ACAD_EVALUATION_GRAPH" => new EvaluationGraph(),
                "BLOCKLINEARPARAMETER" => new BlockLinearParameter(),
                "BLOCKFLIPPARAMETER" => new BlockFlipParameter(),
                "BLOCKROTATIONPARAMETER" => new BlockRotationParameter(),
                "BLOCKXYPARAMETER" => new BlockXYParameter(),
                "BLOCKVISIBILITYPARAMETER" => new BlockVisibilityParameter(),
                "BLOCKFLIPACTION" => new BlockFlipAction(),
                "BLOCKROTATIONACTION" => new BlockRotationAction(),
                "BLOCKSTRETCHACTION" => new BlockStretchAction(),
                "BLOCKMOVEACTION" => new BlockMoveAction(),
                _ when type.EndsWith("GRIP", StringComparison.Ordinal) => new BlockGrip(),
                _ => new EvaluationExpression(),
            };
            o.Type = type;
            Fill(o, body);
            // Written back as read, but for the sort table, which src/ prunes.
            if (o is not SortEntitiesTable) o.Extra = body;
            Doc.Register(o);
            Doc.Objects.Add(o);
        }

        /// <summary>
        /// Reads the pairs after the type into the object: the first 5 is its handle, the 102 groups
        /// its extension dictionary and reactors, AcDbEntity's codes the common entity properties
        /// (before the entity's own subclass marker), the rest what the class models; any other
        /// pair is kept in Extra.
        /// </summary>
        private void Fill(CadObject o, List<(int Code, string Value)> body)
        {
            bool common = true, handled = false;
            for (int i = 0; i < body.Count; i++)
            {
                (int code, string value) = body[i];
                if (code == 5 && !handled)
                {
                    o.Handle = H(value);
                    handled = true;
                }
                else if (code == 102 && (value == "{ACAD_XDICTIONARY" || value == "{ACAD_REACTORS"))
                {
                    for (i++; i < body.Count && body[i].Code != 102; i++)
                    {
                        if (value == "{ACAD_XDICTIONARY" && body[i].Code == 360) Ref(body[i].Value, x => o.XDictionary = x as CadDictionary);
                        else if (body[i].Code == 330) o.Reactors.Add(H(body[i].Value));
                    }
                }
                else if (code == 100)
                {
                    common = value == "AcDbEntity";
                    o.Read(code, value, this);
                }
                else if (!(common && o is Entity e && e.ReadCommon(code, value, this)) && !o.Read(code, value, this))
                    o.Extra.Add((code, value));
            }
            if (handled) handles[o.Handle] = o;
        }
    }

    public static class DxfWriter
    {
        /// <summary>
        /// The configuration argument is ignored in this stub, whereas ACadSharp's DxfWriter takes
        /// its options from it.
        /// </summary>
        public static void Write(string path, CadDocument document, bool binary, object configuration, NotificationEventHandler notification)
        {
            using FileStream stream = File.Create(path);
            Write(stream, document, binary, configuration, notification);
        }

        /// <summary>Writes ASCII DXF (binary is not written) and leaves the stream open.</summary>
        public static void Write(Stream stream, CadDocument document, bool binary, object configuration, NotificationEventHandler notification)
        {
            using StreamWriter text = new StreamWriter(stream, new UTF8Encoding(false), 1 << 16, leaveOpen: true);
            DxfOut output = new DxfOut(text);
            // Only $ACADVER and $HANDSEED are written to the header, whereas ACadSharp's DxfWriter
            // writes the full set of header variables.
            output.Section("HEADER");
            output.Add(9, "$ACADVER");
            output.Add(1, document.Header.Version.ToString());
            output.Add(9, "$HANDSEED");
            output.Handle(5, document.NextHandle);
            output.Add(0, "ENDSEC");
            output.Section("TABLES");
            output.Table("LTYPE", document.LineTypes.Values);
            output.Table("LAYER", document.Layers.Values);
            output.Table("BLOCK_RECORD", document.BlockRecords);
            output.Add(0, "ENDSEC");
            output.Section("BLOCKS");
            foreach (BlockRecord block in document.BlockRecords)
            {
                output.Add(0, "BLOCK");
                output.Handle(5, block.BlockEntity.Handle);
                output.Add(8, "0");
                output.Add(2, block.Name);
                output.Add(70, 0);
                output.Pt(10, block.BlockEntity.BasePoint);
                // Model space entities go to the ENTITIES section.
                if (block != document.ModelSpace)
                    foreach (Entity entity in block.Entities) entity.Write(output);
                output.Add(0, "ENDBLK");
            }
            output.Add(0, "ENDSEC");
            output.Section("ENTITIES");
            foreach (Entity entity in document.Entities) entity.Write(output);
            output.Add(0, "ENDSEC");
            output.Section("OBJECTS");
            foreach (CadObject o in document.Objects) o.Write(output);
            output.Add(0, "ENDSEC");
            output.Add(0, "EOF");
        }
    }

    /// <summary>Writes DXF pairs: the code right-aligned in three columns, CRLF line ends.</summary>
    internal sealed class DxfOut
    {
        private readonly TextWriter text;

        internal DxfOut(TextWriter text)
        {
            this.text = text;
        }

        internal void Add(int code, object value)
        {
            text.Write(code.ToString(CultureInfo.InvariantCulture).PadLeft(3) + "\r\n");
            text.Write((value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture)) + "\r\n");
        }

        internal void Handle(int code, ulong handle) => Add(code, handle.ToString("X"));

        internal void Pt(int code, XYZ p)
        {
            Add(code, p.X);
            Add(code + 10, p.Y);
            Add(code + 20, p.Z);
        }

        internal void Section(string name)
        {
            Add(0, "SECTION");
            Add(2, name);
        }

        internal void Table(string name, IEnumerable<TableEntry> entries)
        {
            Add(0, "TABLE");
            Add(2, name);
            foreach (TableEntry entry in entries) entry.Write(this);
            Add(0, "ENDTAB");
        }

        /// <summary>The type, the handle, the extension dictionary and the reactors.</summary>
        internal void Start(CadObject o)
        {
            Add(0, o.ObjectName);
            Handle(5, o.Handle);
            if (o.XDictionary != null)
            {
                Add(102, "{ACAD_XDICTIONARY");
                Handle(360, o.XDictionary.Handle);
                Add(102, "}");
            }
            if (o.Reactors.Count > 0)
            {
                Add(102, "{ACAD_REACTORS");
                foreach (ulong reactor in o.Reactors) Handle(330, reactor);
                Add(102, "}");
            }
        }

        internal void Extra(CadObject o)
        {
            foreach ((int code, string value) in o.Extra) Add(code, value);
        }
    }

    public static class DwgReader
    {
        /// <summary>Reads a .dwg that DwgWriter wrote (DXF text); a real binary DWG is refused.</summary>
        public static CadDocument Read(string path, NotificationEventHandler notification)
        {
            byte[] head = new byte[4];
            using (FileStream stream = File.OpenRead(path)) stream.ReadAtLeast(head, 4, false);
            // Binary DWG files begin with their version string, such as AC1032, so these four
            // bytes mark one. ACadSharp's DwgReader parses such files, while this stub throws.
            if (Encoding.ASCII.GetString(head) == "AC10")
                throw new NotSupportedException("Binary DWG files cannot be read: the DWG stand-in reads only the DXF text that it writes");
            return DxfReader.Read(path, notification);
        }
    }

    public static class DwgWriter
    {
        /// <summary>
        /// This writes DXF text under the given path and ignores the configuration. ACadSharp's
        /// DwgWriter writes binary DWG.
        /// </summary>
        public static void Write(string path, CadDocument document, object configuration, NotificationEventHandler notification) =>
            DxfWriter.Write(path, document, false, configuration, notification);
    }
}
