// Stand-in for ACadSharp 3.8.0: the entity classes that src/ names, with the DXF group codes that
// the model holds; every other group code of an entity is kept in Extra and written back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
    public abstract class Entity : CadObject
    {
        public Layer Layer { get; set; } = new Layer("0");
        public LineType LineType { get; set; } = new LineType("ByLayer");
        public Color Color { get; set; } = new Color();
        public Transparency Transparency { get; set; }
        public LineWeightType LineWeight { get; set; } = LineWeightType.ByLayer;
        public double LineTypeScale { get; set; } = 1;
        public bool IsInvisible { get; set; }
        /// <summary>The colour book name (DXF 430), or null.</summary>
        public string BookColor { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double Thickness { get; set; }
        internal abstract string Subclass { get; }

        public object Clone()
        {
            Entity clone = (Entity)MemberwiseClone();
            clone.Handle = 0;
            clone.Document = null;
            clone.XDictionary = null;
            clone.Reactors = new List<ulong>();
            clone.Extra = new List<(int Code, string Value)>(Extra);
            return clone;
        }

        public void MatchProperties(Entity other)
        {
            Layer = other.Layer;
            LineType = other.LineType;
            Color = other.Color;
            Transparency = other.Transparency;
            LineWeight = other.LineWeight;
            LineTypeScale = other.LineTypeScale;
            IsInvisible = other.IsInvisible;
            BookColor = other.BookColor;
        }

        /// <summary>The codes of AcDbEntity, read before the entity's own subclass marker.</summary>
        internal bool ReadCommon(int code, string value, DxfReader reader)
        {
            switch (code)
            {
                case 8: Layer = reader.Doc.GetEntry(reader.Doc.Layers, value, n => new Layer(n)); break;
                case 6: LineType = reader.Doc.GetEntry(reader.Doc.LineTypes, value, n => new LineType(n)); break;
                case 62: Color.Index = (short)DxfReader.I(value); break;
                case 420: Color.Rgb = DxfReader.I(value); break;
                case 430: BookColor = value; break;
                case 440: Transparency = new Transparency(DxfReader.I(value)); break;
                case 370: LineWeight = (LineWeightType)DxfReader.I(value); break;
                case 48: LineTypeScale = DxfReader.D(value); break;
                case 60: IsInvisible = DxfReader.I(value) != 0; break;
                default: return false;
            }
            return true;
        }

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (DxfReader.Pt(Normal, code, 210, value) is XYZ normal) Normal = normal;
            else if (code == 39) Thickness = DxfReader.D(value);
            else return false;
            return true;
        }

        internal override void Write(DxfOut output)
        {
            output.Start(this);
            output.Add(100, "AcDbEntity");
            output.Add(8, Layer.Name);
            output.Add(6, LineType.Name);
            output.Add(62, Color.Index);
            if (Color.IsTrueColor) output.Add(420, Color.TrueColor);
            if (BookColor != null) output.Add(430, BookColor);
            if (!Transparency.IsByLayer) output.Add(440, Transparency.Value);
            output.Add(370, (short)LineWeight);
            output.Add(48, LineTypeScale);
            if (IsInvisible) output.Add(60, 1);
            output.Add(100, Subclass);
            WriteBody(output);
            if (Thickness != 0) output.Add(39, Thickness);
            if (Normal != XYZ.AxisZ) output.Pt(210, Normal);
            output.Extra(this);
        }

        internal virtual void WriteBody(DxfOut output)
        {
        }
    }

    public class Line : Entity
    {
        public Line()
        {
        }

        public Line(XYZ start, XYZ end)
        {
            StartPoint = start;
            EndPoint = end;
        }

        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
        public override string ObjectName => "LINE";
        internal override string Subclass => "AcDbLine";

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (DxfReader.Pt(StartPoint, code, 10, value) is XYZ start) StartPoint = start;
            else if (DxfReader.Pt(EndPoint, code, 11, value) is XYZ end) EndPoint = end;
            else return base.Read(code, value, reader);
            return true;
        }

        internal override void WriteBody(DxfOut output)
        {
            output.Pt(10, StartPoint);
            output.Pt(11, EndPoint);
        }
    }

    public class Circle : Entity
    {
        public XYZ Center { get; set; }
        public double Radius { get; set; }
        public override string ObjectName => "CIRCLE";
        internal override string Subclass => "AcDbCircle";

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (DxfReader.Pt(Center, code, 10, value) is XYZ center) Center = center;
            else if (code == 40) Radius = DxfReader.D(value);
            else return base.Read(code, value, reader);
            return true;
        }

        internal override void WriteBody(DxfOut output)
        {
            output.Pt(10, Center);
            output.Add(40, Radius);
        }
    }

    public class Arc : Circle
    {
        /// <summary>Radians.</summary>
        public double StartAngle { get; set; }
        /// <summary>Radians.</summary>
        public double EndAngle { get; set; }
        public override string ObjectName => "ARC";
        internal override string Subclass => "AcDbArc";

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code == 50) StartAngle = DxfReader.D(value) * Math.PI / 180;
            else if (code == 51) EndAngle = DxfReader.D(value) * Math.PI / 180;
            else return base.Read(code, value, reader);
            return true;
        }

        internal override void WriteBody(DxfOut output)
        {
            base.WriteBody(output);
            output.Add(50, StartAngle * 180 / Math.PI);
            output.Add(51, EndAngle * 180 / Math.PI);
        }
    }

    public class LwPolyline : Entity
    {
        internal int Flags;

        public class Vertex
        {
            public XY Location { get; set; }
            public double Bulge { get; set; }
            public double StartWidth { get; set; }
            public double EndWidth { get; set; }
        }

        public List<Vertex> Vertices { get; } = new List<Vertex>();
        public double ConstantWidth { get; set; }
        public double Elevation { get; set; }
        public bool IsClosed => (Flags & 1) != 0;
        public override string ObjectName => "LWPOLYLINE";
        internal override string Subclass => "AcDbPolyline";

        internal override bool Read(int code, string value, DxfReader reader)
        {
            Vertex last = Vertices.LastOrDefault();
            switch (code)
            {
                case 10: Vertices.Add(new Vertex { Location = new XY(DxfReader.D(value), 0) }); break;
                case 20 when last != null: last.Location = new XY(last.Location.X, DxfReader.D(value)); break;
                case 40 when last != null: last.StartWidth = DxfReader.D(value); break;
                case 41 when last != null: last.EndWidth = DxfReader.D(value); break;
                case 42 when last != null: last.Bulge = DxfReader.D(value); break;
                case 43: ConstantWidth = DxfReader.D(value); break;
                case 38: Elevation = DxfReader.D(value); break;
                case 70: Flags = DxfReader.I(value); break;
                case 90: break;
                default: return base.Read(code, value, reader);
            }
            return true;
        }

        internal override void WriteBody(DxfOut output)
        {
            output.Add(90, Vertices.Count);
            output.Add(70, Flags);
            output.Add(43, ConstantWidth);
            output.Add(38, Elevation);
            foreach (Vertex v in Vertices)
            {
                output.Add(10, v.Location.X);
                output.Add(20, v.Location.Y);
                if (v.StartWidth != 0) output.Add(40, v.StartWidth);
                if (v.EndWidth != 0) output.Add(41, v.EndWidth);
                if (v.Bulge != 0) output.Add(42, v.Bulge);
            }
        }
    }

    /// <summary>DXF 70 of a spline: 1 closed, 2 periodic, 4 rational, 8 planar, 16 linear.</summary>
    [Flags]
    public enum SplineFlags
    {
    }

    public class Spline : Entity
    {
        /// <summary>
        /// SplineFlags has no named members in this stub, so flags are tested by their raw DXF 70
        /// bit values. ACadSharp's enum names them (Closed, Periodic, Rational, Planar, Linear).
        /// </summary>
        public SplineFlags Flags { get; set; }
        public int Degree { get; set; }
        public List<double> Knots { get; } = new List<double>();
        public List<double> Weights { get; } = new List<double>();
        public List<XYZ> ControlPoints { get; } = new List<XYZ>();
        public List<XYZ> FitPoints { get; } = new List<XYZ>();
        public double KnotTolerance { get; set; }
        public double ControlPointTolerance { get; set; }
        public double FitTolerance { get; set; }
        public override string ObjectName => "SPLINE";
        internal override string Subclass => "AcDbSpline";

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (DxfReader.PtList(ControlPoints, code, 10, value) || DxfReader.PtList(FitPoints, code, 11, value)) return true;
            switch (code)
            {
                case 70: Flags = (SplineFlags)DxfReader.I(value); break;
                case 71: Degree = DxfReader.I(value); break;
                case 72 or 73 or 74: break;
                case 40: Knots.Add(DxfReader.D(value)); break;
                case 41: Weights.Add(DxfReader.D(value)); break;
                case 42: KnotTolerance = DxfReader.D(value); break;
                case 43: ControlPointTolerance = DxfReader.D(value); break;
                case 44: FitTolerance = DxfReader.D(value); break;
                default: return base.Read(code, value, reader);
            }
            return true;
        }

        internal override void WriteBody(DxfOut output)
        {
            output.Add(70, (int)Flags);
            output.Add(71, Degree);
            output.Add(72, Knots.Count);
            output.Add(73, ControlPoints.Count);
            output.Add(74, FitPoints.Count);
            output.Add(42, KnotTolerance);
            output.Add(43, ControlPointTolerance);
            output.Add(44, FitTolerance);
            foreach (double knot in Knots) output.Add(40, knot);
            for (int i = 0; i < ControlPoints.Count; i++)
            {
                output.Pt(10, ControlPoints[i]);
                if (i < Weights.Count) output.Add(41, Weights[i]);
            }
            foreach (XYZ p in FitPoints) output.Pt(11, p);
        }
    }

    public class Insert : Entity
    {
        internal Insert()
        {
        }

        public Insert(BlockRecord block)
        {
            Block = block;
        }

        /// <summary>Null when the block is not in the drawing; such an insert is not written.</summary>
        public BlockRecord Block { get; internal set; }
        public XYZ InsertPoint { get; set; }
        public double XScale { get; set; } = 1;
        public double YScale { get; set; } = 1;
        public double ZScale { get; set; } = 1;
        /// <summary>Radians.</summary>
        public double Rotation { get; set; }
        public override string ObjectName => "INSERT";
        internal override string Subclass => "AcDbBlockReference";

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (DxfReader.Pt(InsertPoint, code, 10, value) is XYZ point) InsertPoint = point;
            else if (code == 2) reader.Later(() => Block = reader.Doc.BlockRecords.Find(value));
            else if (code == 41) XScale = DxfReader.D(value);
            else if (code == 42) YScale = DxfReader.D(value);
            else if (code == 43) ZScale = DxfReader.D(value);
            else if (code == 50) Rotation = DxfReader.D(value) * Math.PI / 180;
            else return base.Read(code, value, reader);
            return true;
        }

        internal override void Write(DxfOut output)
        {
            if (Block != null) base.Write(output);
        }

        internal override void WriteBody(DxfOut output)
        {
            output.Add(2, Block.Name);
            output.Pt(10, InsertPoint);
            output.Add(41, XScale);
            output.Add(42, YScale);
            output.Add(43, ZScale);
            output.Add(50, Rotation * 180 / Math.PI);
        }
    }

    public class TableEntity : Insert
    {
        private Cell cell;

        public class Row
        {
            public double Height { get; set; }
            public List<Cell> Cells { get; } = new List<Cell>();
        }

        public class Column
        {
            public double Width { get; set; }
        }

        public class Cell
        {
            public string Text { get; set; }
            public double TextHeight { get; set; }
        }

        public XYZ HorizontalDirection { get; set; }
        /// <summary>Top to bottom; each holds its cells left to right.</summary>
        public List<Row> Rows { get; } = new List<Row>();
        public List<Column> Columns { get; } = new List<Column>();
        public override string ObjectName => "ACAD_TABLE";
        internal override string Subclass => "AcDbTable";

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (DxfReader.Pt(HorizontalDirection, code, 11, value) is XYZ direction) HorizontalDirection = direction;
            else if (code == 141) Rows.Add(new Row { Height = DxfReader.D(value) });
            else if (code == 142) Columns.Add(new Column { Width = DxfReader.D(value) });
            // Each 171 starts the next cell in row order.
            else if (code == 171 && Rows.FirstOrDefault(r => r.Cells.Count < Columns.Count) is Row row) row.Cells.Add(cell = new Cell());
            else if (code == 1 && cell != null) cell.Text = value;
            else if (code == 140 && cell != null) cell.TextHeight = DxfReader.D(value);
            else return base.Read(code, value, reader);
            return true;
        }

        internal override void WriteBody(DxfOut output)
        {
            base.WriteBody(output);
            output.Pt(11, HorizontalDirection);
            foreach (Row row in Rows) output.Add(141, row.Height);
            foreach (Column column in Columns) output.Add(142, column.Width);
            foreach (Cell c in Rows.SelectMany(r => r.Cells))
            {
                output.Add(171, 1);
                if (c.Text != null) output.Add(1, c.Text);
                output.Add(140, c.TextHeight);
            }
        }
    }

    public class Region : Entity
    {
        private readonly List<byte> data = new List<byte>();

        /// <summary>The ACIS data read, or null when there is none.</summary>
        public byte[] AcisData => data.Count > 0 ? data.ToArray() : null;
        public bool IsBinaryAcisData { get; set; }
        public override string ObjectName => "REGION";
        internal override string Subclass => "AcDbModelerGeometry";

        /// <summary>The DXF SAT text encoding: each character but a space is stored as 159 less its code.</summary>
        private static string Sat(string text) => new string(text.Select(c => c == ' ' ? c : (char)(159 - c)).ToArray());

        internal override bool Read(int code, string value, DxfReader reader)
        {
            // Each 1 is a SAT line, each 3 continues the line before it; 310 holds binary data in hex.
            byte[] bytes = code == 310 ? Convert.FromHexString(value)
                : code == 1 || code == 3 ? Encoding.UTF8.GetBytes((code == 1 && data.Count > 0 ? "\n" : "") + Sat(value))
                : null;
            if (bytes == null) return base.Read(code, value, reader);
            IsBinaryAcisData = code == 310;
            data.AddRange(bytes);
            return true;
        }

        internal override void WriteBody(DxfOut output)
        {
            byte[] acis = AcisData;
            if (acis == null) return;
            if (IsBinaryAcisData)
            {
                for (int i = 0; i < acis.Length; i += 127)
                    output.Add(310, Convert.ToHexString(acis, i, Math.Min(127, acis.Length - i)));
                return;
            }
            foreach (string line in Encoding.UTF8.GetString(acis).Split('\n'))
                for (int i = 0; i == 0 || i < line.Length; i += 255)
                    output.Add(i == 0 ? 1 : 3, Sat(line.Substring(i, Math.Min(255, line.Length - i))));
        }
    }

    public class DimensionOrdinate : Entity
    {
        /// <summary>Radians; DXF group 51 in degrees, which the writer leaves out.</summary>
        public double HorizontalDirection { get; set; }
        public override string ObjectName => "DIMENSION";
        internal override string Subclass => "AcDbDimension";

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code != 51) return base.Read(code, value, reader);
            HorizontalDirection = DxfReader.D(value) * Math.PI / 180;
            return true;
        }

        internal override void WriteBody(DxfOut output)
        {
            output.Add(100, "AcDbOrdinateDimension");
        }
    }

    /// <summary>
    /// Only the position, height and value are modelled here. Rotation, alignment and the other
    /// text codes stay in Extra and are written back as read, while ACadSharp's TextEntity exposes
    /// them as properties.
    /// </summary>
    public class TextEntity : Entity
    {
        public string Value { get; set; } = "";
        public double Height { get; set; }
        public XYZ InsertPoint { get; set; }
        public override string ObjectName => "TEXT";
        internal override string Subclass => "AcDbText";

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (DxfReader.Pt(InsertPoint, code, 10, value) is XYZ point) InsertPoint = point;
            else if (code == 1) Value = value;
            else if (code == 40) Height = DxfReader.D(value);
            else return base.Read(code, value, reader);
            return true;
        }

        internal override void WriteBody(DxfOut output)
        {
            output.Pt(10, InsertPoint);
            output.Add(40, Height);
            output.Add(1, Value);
        }
    }

    /// <summary>
    /// This stub models no text, position or height. Past the common properties, every code stays
    /// in Extra and is written back unchanged; ACadSharp's MText has them as properties.
    /// </summary>
    public class MText : Entity
    {
        public override string ObjectName => "MTEXT";
        internal override string Subclass => "AcDbMText";
    }

    /// <summary>
    /// This stub models none of the corners, which stay in Extra. ACadSharp's Solid exposes them as
    /// properties.
    /// </summary>
    public class Solid : Entity
    {
        public override string ObjectName => "SOLID";
        internal override string Subclass => "AcDbTrace";
    }

    /// <summary>
    /// This stub models no boundary paths or pattern, which stay in Extra. ACadSharp's Hatch reads
    /// them into its model.
    /// </summary>
    public class Hatch : Entity
    {
        public override string ObjectName => "HATCH";
        internal override string Subclass => "AcDbHatch";
    }
}
