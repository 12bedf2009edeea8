// Stand-in for ACadSharp 3.8.0: the document, its objects, tables and block records, as src/
// calls them (see ../shared/stub-dxf.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;

namespace ACadSharp
{
    /// <summary>
    /// Only five versions are listed in this stub, so a $ACADVER such as AC1021 fails to parse and
    /// the header keeps its default. ACadSharp's ACadVersion also has AC1021 and the older
    /// releases.
    /// </summary>
    public enum ACadVersion
    {
        AC1015,
        AC1018,
        AC1024,
        AC1027,
        AC1032,
    }

    /// <summary>DXF 370: a width in hundredths of a millimetre, or a negative special value.</summary>
    public enum LineWeightType : short
    {
        ByLayer = -1,
    }

    public interface IHandledCadObject
    {
        ulong Handle { get; }
    }

    public class CadObject : IHandledCadObject
    {
        public ulong Handle { get; internal set; }
        public CadDocument Document { get; internal set; }
        public CadDictionary XDictionary { get; internal set; }
        /// <summary>Handles of the reactors (DXF 102 {ACAD_REACTORS).</summary>
        public List<ulong> Reactors { get; internal set; } = new List<ulong>();
        /// <summary>The DXF type name that the reader found.</summary>
        internal string Type;
        /// <summary>Group codes that the model does not hold, in the order read.</summary>
        internal List<(int Code, string Value)> Extra = new List<(int Code, string Value)>();

        public virtual string ObjectName => Type;

        internal virtual bool Read(int code, string value, DxfReader reader) => false;

        internal virtual void Write(DxfOut output)
        {
            output.Add(0, ObjectName);
            output.Extra(this);
        }
    }

    public class CadHeader
    {
        public ACadVersion Version { get; set; } = ACadVersion.AC1032;
    }

    public class CadDocument
    {
        internal ulong NextHandle;
        internal readonly Dictionary<string, Layer> Layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, LineType> LineTypes = new Dictionary<string, LineType>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The OBJECTS section, in file order.</summary>
        internal readonly List<CadObject> Objects = new List<CadObject>();

        /// <summary>New handles start at seed, which the reader puts above every handle it reads.</summary>
        internal CadDocument(ulong seed)
        {
            NextHandle = seed;
            BlockRecords = new BlockRecordsTable(this);
            ModelSpace = BlockRecords.Add(new BlockRecord("*Model_Space"));
        }

        public CadHeader Header { get; } = new CadHeader();
        public BlockRecordsTable BlockRecords { get; }
        public BlockRecord ModelSpace { get; }
        public EntityCollection Entities => ModelSpace.Entities;

        internal void Register(CadObject o)
        {
            o.Document = this;
            if (o.Handle == 0) o.Handle = NextHandle++;
        }

        /// <summary>Gives the entity a handle, and registers the block record of an insert.</summary>
        internal void Adopt(Entity entity)
        {
            Register(entity);
            if (entity is Insert { Block: { } block } && block.Document != this) BlockRecords.Add(block);
        }

        internal T GetEntry<T>(Dictionary<string, T> table, string name, Func<string, T> create) where T : TableEntry
        {
            if (!table.TryGetValue(name, out T entry))
            {
                Register(entry = create(name));
                table[name] = entry;
            }
            return entry;
        }
    }

    /// <summary>
    /// Color is a class in this stub, so entities given the same Color by MatchProperties share one
    /// instance. ACadSharp's Color is a struct.
    /// </summary>
    public class Color
    {
        internal int? Rgb;

        public short Index { get; internal set; } = 256;
        public bool IsTrueColor => Rgb.HasValue;
        public int TrueColor => Rgb ?? -1;
        public byte R => (byte)(TrueColor >> 16);
        public byte G => (byte)(TrueColor >> 8);
        public byte B => (byte)TrueColor;
        public bool IsByLayer => !IsTrueColor && Index == 256;
        public bool IsByBlock => !IsTrueColor && Index == 0;
    }

    /// <summary>DXF 440: absent for ByLayer, 0x01000000 for ByBlock, 0x02000000 | alpha otherwise.</summary>
    public readonly struct Transparency
    {
        internal readonly int Value;

        internal Transparency(int value)
        {
            Value = value;
        }

        public bool IsByLayer => Value == 0;
        public bool IsByBlock => Value == 0x01000000;
    }

    public class EntityCollection : Collection<Entity>
    {
        private readonly BlockRecord owner;

        internal EntityCollection(BlockRecord owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, Entity item)
        {
            base.InsertItem(index, item);
            owner.Document?.Adopt(item);
        }
    }
}

namespace ACadSharp.Tables
{
    public class TableEntry : CadObject
    {
        internal TableEntry(string name)
        {
            Name = name;
        }

        public string Name { get; }

        // The name is taken before the entry is made.
        internal override bool Read(int code, string value, DxfReader reader) => code == 2;

        internal override void Write(DxfOut output)
        {
            output.Start(this);
            output.Add(2, Name);
            output.Extra(this);
        }
    }

    public class Layer : TableEntry
    {
        internal Layer(string name) : base(name)
        {
        }

        public override string ObjectName => "LAYER";
    }

    public class LineType : TableEntry
    {
        internal LineType(string name) : base(name)
        {
        }

        public override string ObjectName => "LTYPE";
    }

    public class BlockRecord : TableEntry
    {
        public BlockRecord(string name) : base(name)
        {
            Entities = new EntityCollection(this);
        }

        public override string ObjectName => "BLOCK_RECORD";
        public BlockEntity BlockEntity { get; } = new BlockEntity();
        public EntityCollection Entities { get; }
        public SortEntitiesTable SortEntitiesTable { get; internal set; }
    }

    public class BlockEntity : CadObject
    {
        public XYZ BasePoint { get; set; }
    }
}

namespace ACadSharp.Tables.Collections
{
    public class BlockRecordsTable : IEnumerable<BlockRecord>
    {
        private readonly CadDocument document;
        private readonly Dictionary<string, BlockRecord> records = new Dictionary<string, BlockRecord>(StringComparer.OrdinalIgnoreCase);

        internal BlockRecordsTable(CadDocument document)
        {
            this.document = document;
        }

        public bool Contains(string name) => records.ContainsKey(name);

        internal BlockRecord Find(string name) => records.GetValueOrDefault(name);

        internal BlockRecord Get(string name) => Find(name) ?? Add(new BlockRecord(name));

        /// <summary>Registers the record, its block entity and its entities with the document.</summary>
        internal BlockRecord Add(BlockRecord record)
        {
            records[record.Name] = record;
            document.Register(record);
            document.Register(record.BlockEntity);
            foreach (Entity entity in record.Entities) document.Adopt(entity);
            return record;
        }

        public IEnumerator<BlockRecord> GetEnumerator() => records.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
