// Stand-in for ACadSharp 3.8.0: the non-graphical objects that src/ reads (dictionaries, xrecords,
// the sort table, block representation data and the dynamic-block evaluation objects). Objects
// other than the sort table are written back as they were read.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Objects
{
    public class CadDictionary : CadObject
    {
        private readonly Dictionary<string, CadObject> entries = new Dictionary<string, CadObject>();
        private string name;

        public IEnumerable<string> EntryNames => entries.Keys;

        /// <summary>The entry's object, or null when there is none.</summary>
        public CadObject this[string key] => entries.GetValueOrDefault(key);

        internal override bool Read(int code, string value, DxfReader reader)
        {
            string key = name;
            if (code == 3) name = value;
            else if ((code == 350 || code == 360) && key != null) reader.Ref(value, o => entries[key] = o);
            else return false;
            return true;
        }
    }

    public class XRecord : CadObject
    {
        private bool data;

        public class Entry
        {
            internal Entry(int code, object value)
            {
                Code = code;
                Value = value;
            }

            public int Code { get; }
            /// <summary>An XYZ for code 10, else the text read.</summary>
            public object Value { get; }
        }

        public List<Entry> Entries { get; } = new List<Entry>();

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code == 100) data = value == "AcDbXrecord";
            else if (!data) return false;
            else if (code == 10) Entries.Add(new Entry(10, DxfReader.Pt(XYZ.Zero, 10, 10, value)));
            else if ((code == 20 || code == 30) && Entries.LastOrDefault()?.Value is XYZ p) Entries[^1] = new Entry(10, DxfReader.Pt(p, code, 10, value));
            else Entries.Add(new Entry(code, value));
            return true;
        }
    }

    public class SortEntitiesTable : CadObject, IEnumerable<SortEntitiesTable.Sorter>
    {
        private readonly List<Sorter> sorters = new List<Sorter>();
        private bool data;
        private ulong block;

        public class Sorter
        {
            public Entity Entity { get; internal set; }
            public ulong SortHandle { get; internal set; }
        }

        public void Add(Entity entity, ulong sortHandle) => sorters.Add(new Sorter { Entity = entity, SortHandle = sortHandle });

        public void Clear() => sorters.Clear();

        public IEnumerator<Sorter> GetEnumerator() => sorters.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code == 100) data = value == "AcDbSortentsTable";
            else if (!data) return false;
            else if (code == 330)
            {
                block = DxfReader.H(value);
                reader.Ref(value, o =>
                {
                    if (o is BlockRecord record) record.SortEntitiesTable = this;
                });
            }
            else if (code == 331)
            {
                Sorter sorter = new Sorter();
                sorters.Add(sorter);
                reader.Ref(value, o => sorter.Entity = o as Entity);
            }
            else if (code == 5 && sorters.Count > 0) sorters[^1].SortHandle = DxfReader.H(value);
            else return false;
            return true;
        }

        internal override void Write(DxfOut output)
        {
            output.Start(this);
            output.Extra(this);
            output.Add(100, "AcDbSortentsTable");
            output.Handle(330, block);
            foreach (Sorter sorter in sorters.Where(s => s.Entity != null))
            {
                output.Handle(331, sorter.Entity.Handle);
                output.Handle(5, sorter.SortHandle);
            }
        }
    }

    public class BlockRepresentationData : CadObject
    {
        public BlockRecord Block { get; private set; }

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code != 340) return false;
            reader.Ref(value, o => Block = o as BlockRecord);
            return true;
        }
    }
}

namespace ACadSharp.Objects.Evaluations
{
    public class EvaluationGraph : CadObject
    {
        public class Node
        {
            public EvaluationExpression Expression { get; internal set; }
        }

        public List<Node> Nodes { get; } = new List<Node>();

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code != 360) return false;
            Node node = new Node();
            Nodes.Add(node);
            reader.Ref(value, o => node.Expression = o as EvaluationExpression);
            return true;
        }
    }

    /// <summary>Every object type that the reader does not model is one of these.</summary>
    public class EvaluationExpression : CadObject
    {
        public int Id { get; private set; }
        public string ElementName { get; private set; }

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code == 90) Id = DxfReader.I(value);
            else if (code == 300) ElementName = value;
            else return false;
            return true;
        }

        /// <summary>Adds the entity of the handle to the list once the file is read.</summary>
        internal static void AddEntity(DxfReader reader, string handle, List<Entity> list) =>
            reader.Ref(handle, o =>
            {
                if (o is Entity e) list.Add(e);
            });
    }

    public class BlockGrip : EvaluationExpression
    {
    }

    public class EvalConnection
    {
        internal EvalConnection(int id)
        {
            Id = id;
        }

        public int Id { get; }
        public string Name { get; internal set; }
    }

    public enum ValueSetType
    {
        None,
        Increment,
        List,
    }

    public enum BaseLocation
    {
        StartPoint,
        Midpoint,
    }

    public class ParameterValueSet
    {
        public ValueSetType Type { get; internal set; }
        public double Minimum { get; internal set; }
        public double Maximum { get; internal set; }
        public double Increment { get; internal set; }
        public List<double> AllowedValues { get; } = new List<double>();
    }

    public class BlockParameter : EvaluationExpression
    {
        private readonly List<ParameterValueSet> sets = new List<ParameterValueSet>();

        public XYZ FirstPoint { get; private set; }
        public XYZ SecondPoint { get; private set; }
        public string Label { get; private set; }
        public BaseLocation BaseLocation { get; private set; }

        /// <summary>The value set of that place, or null.</summary>
        internal ParameterValueSet Set(int index) => index < sets.Count ? sets[index] : null;

        internal override bool Read(int code, string value, DxfReader reader)
        {
            ParameterValueSet set = sets.LastOrDefault();
            if (DxfReader.Pt(FirstPoint, code, 1010, value) is XYZ first) FirstPoint = first;
            else if (DxfReader.Pt(SecondPoint, code, 1011, value) is XYZ second) SecondPoint = second;
            else if (code == 305) Label = value;
            else if (code == 177) BaseLocation = (BaseLocation)DxfReader.I(value);
            else if (code == 96) sets.Add(new ParameterValueSet { Type = (ValueSetType)DxfReader.I(value) });
            else if (code == 141 && set != null) set.Minimum = DxfReader.D(value);
            else if (code == 142 && set != null) set.Maximum = DxfReader.D(value);
            else if (code == 143 && set != null) set.Increment = DxfReader.D(value);
            else if (code == 144 && set != null) set.AllowedValues.Add(DxfReader.D(value));
            else return base.Read(code, value, reader);
            return true;
        }
    }

    public class BlockLinearParameter : BlockParameter
    {
        public ParameterValueSet ValueSet => Set(0);
    }

    public class BlockFlipParameter : BlockParameter
    {
        public string BaseStateName { get; private set; }
        public string FlippedStateName { get; private set; }

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code == 307) BaseStateName = value;
            else if (code == 308) FlippedStateName = value;
            else return base.Read(code, value, reader);
            return true;
        }
    }

    public class BlockRotationParameter : BlockParameter
    {
        public XYZ Point { get; private set; }
        public ParameterValueSet ValueSet => Set(0);

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (DxfReader.Pt(Point, code, 1012, value) is not XYZ point) return base.Read(code, value, reader);
            Point = point;
            return true;
        }
    }

    public class BlockXYParameter : BlockParameter
    {
        public string LabelX => Label;
        public string LabelY { get; private set; }
        public ParameterValueSet ValueSetX => Set(0);
        public ParameterValueSet ValueSetY => Set(1);

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code != 306) return base.Read(code, value, reader);
            LabelY = value;
            return true;
        }
    }

    public class BlockVisibilityParameter : BlockParameter
    {
        private State state;

        public class State
        {
            public string Name { get; internal set; }
            public List<Entity> Entities { get; } = new List<Entity>();
        }

        public List<Entity> Entities { get; } = new List<Entity>();
        public Dictionary<string, State> States { get; } = new Dictionary<string, State>();

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code == 331) AddEntity(reader, value, Entities);
            else if (code == 303) States[value] = state = new State { Name = value };
            else if (code == 332 && state != null) AddEntity(reader, value, state.Entities);
            else return base.Read(code, value, reader);
            return true;
        }
    }

    public class BlockAction : EvaluationExpression
    {
        private readonly List<EvalConnection> connections = new List<EvalConnection>();

        public List<Entity> Entities { get; } = new List<Entity>();
        public double DistanceMultiplier { get; private set; }
        public double AngleOffset { get; private set; }

        /// <summary>The connection of that place (pairs 92 id, 301 name in file order), or null.</summary>
        internal EvalConnection Connection(int index) => index < connections.Count ? connections[index] : null;

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code == 331) AddEntity(reader, value, Entities);
            else if (code == 92) connections.Add(new EvalConnection(DxfReader.I(value)));
            else if (code == 301 && connections.Count > 0) connections[^1].Name = value;
            else if (code == 140) DistanceMultiplier = DxfReader.D(value);
            else if (code == 141) AngleOffset = DxfReader.D(value);
            else return base.Read(code, value, reader);
            return true;
        }
    }

    public class BlockFlipAction : BlockAction
    {
        public EvalConnection FlipConnection => Connection(0);
        public EvalConnection UpdatedBaseConnection => Connection(1);
        public EvalConnection UpdatedEndConnection => Connection(2);
    }

    public class BlockRotationAction : BlockAction
    {
        public EvalConnection AngleDeltaConnection => Connection(0);
        public EvalConnection UpdateBaseXConnection => Connection(1);
        public EvalConnection UpdateBaseYConnection => Connection(2);
        public XYZ BasePoint { get; private set; }

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (DxfReader.Pt(BasePoint, code, 1010, value) is not XYZ point) return base.Read(code, value, reader);
            BasePoint = point;
            return true;
        }
    }

    public class BlockMoveAction : BlockAction
    {
        public EvalConnection XDeltaConnection => Connection(0);
        public EvalConnection YDeltaConnection => Connection(1);
    }

    public class BlockStretchAction : BlockAction
    {
        public class Binding
        {
            public Entity Entity { get; internal set; }
            public List<int> PointIndexes { get; } = new List<int>();
        }

        public EvalConnection EndXDeltaConnection => Connection(0);
        public EvalConnection EndYDeltaConnection => Connection(1);
        public List<XY> Boundary { get; } = new List<XY>();
        public List<Binding> StretchBindings { get; } = new List<Binding>();

        internal override bool Read(int code, string value, DxfReader reader)
        {
            if (code == 1011) Boundary.Add(new XY(DxfReader.D(value), 0));
            else if (code == 1021 && Boundary.Count > 0) Boundary[^1] = new XY(Boundary[^1].X, DxfReader.D(value));
            else if (code == 331)
            {
                // Each 331 starts a binding; the 94s after it are its point indexes.
                Binding binding = new Binding();
                StretchBindings.Add(binding);
                reader.Ref(value, o => binding.Entity = o as Entity);
            }
            else if (code == 94 && StretchBindings.Count > 0) StretchBindings[^1].PointIndexes.Add(DxfReader.I(value));
            else return base.Read(code, value, reader);
            return true;
        }
    }
}
