/*
 * Finds every region and table entity in each block record of a loaded document. Regions with ACIS
 * data are reported with their layer, colour, lineweight, linetype and base64-encoded data, and
 * regions without data are listed as unresolved. Each table is replaced in its block by an insert
 * of a new block record built by LowerTable. LowerTable either copies the table's own line and
 * text geometry or has BuildCells draw a grid of lines with the cell texts. All results go into
 * the caller's dictionary and lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Objects;
using CSMath;

internal static partial class ImportDecomposition
{
    internal static void Apply(CadDocument doc, Dictionary<string, int> decomposed, List<object> regions,
        List<object> unresolved, List<string> warnings)
    {
        // Both loops iterate over array snapshots, so adding the insert and removing the table
        // inside the inner loop does not disturb the enumeration.
        foreach (BlockRecord block in doc.BlockRecords.ToArray())
        {
            foreach (Entity e in block.Entities.Where(e => e is Region || e is TableEntity).ToArray())
            {
                if (e is Region { AcisData: null or { Length: 0 } })
                    unresolved.Add(new { layout = block.Name, type = "REGION", handle = e.Handle.ToString("X") });

                if (e is Region { AcisData: { Length: > 0 } } region)
                    regions.Add(new
                    {
                        handle = region.Handle.ToString("X"), layout = block.Name, layer = region.Layer.Name,
                        color = region.Color.Index,
                        true_color = region.Color.IsTrueColor ? (int?)region.Color.TrueColor : null,
                        line_weight = (int)region.LineWeight, linetype = region.LineType.Name,
                        acis_data_base64 = Convert.ToBase64String(region.AcisData),
                        is_binary_acis_data = region.IsBinaryAcisData
                    });

                if (e is TableEntity table)
                    try
                    {
                        // The insert is added before the table is removed. If LowerTable throws,
                        // neither step happens, the table stays in its block, and it is reported
                        // both as a warning and as unresolved.
                        block.Entities.Add(LowerTable(table));
                        block.Entities.Remove(table);
                        decomposed["ACAD_TABLE"] = decomposed.GetValueOrDefault("ACAD_TABLE") + 1;
                    }
                    catch (Exception ex)
                    {
                        warnings.Add($"TABLE {table.Handle:X}: cannot decompose ({ex.Message})");
                        unresolved.Add(new { layout = block.Name, type = "ACAD_TABLE", handle = table.Handle.ToString("X") });
                    }
            }
        }
    }

    private static Insert LowerTable(TableEntity table)
    {
        // Candidate names are checked against the document's block records. For handle 2A they run
        // BCAD_TABLE_2A, BCAD_TABLE_2A_1, BCAD_TABLE_2A_2 and so on. A table without a document
        // takes the first name.
        string name = "BCAD_TABLE_" + table.Handle.ToString("X");
        int counter = 1;
        while (table.Document?.BlockRecords.Contains(name) == true)
        {
            name = "BCAD_TABLE_" + table.Handle.ToString("X") + "_" + (counter++);
        }

        BlockRecord record = new BlockRecord(name);
        if (table.Block != null)
        {
            // The table's own block is reused only if it holds at least one line, polyline or text
            // and nothing but those plus solids and hatches. Solids and hatches are then left out.
            // Any other entity sends the table to BuildCells.
            if (table.Block.Entities.Any(e => e is Line or LwPolyline or TextEntity or MText)
                && table.Block.Entities.All(e => e is Line or LwPolyline or TextEntity or MText or Solid or Hatch))
            {
                record.BlockEntity.BasePoint = table.Block.BlockEntity.BasePoint;
                foreach (Entity e in table.Block.Entities.Where(e => e is Line or LwPolyline or TextEntity or MText))
                    record.Entities.Add((Entity)e.Clone());
            }
            else BuildCells(table, record);
        }
        else BuildCells(table, record);

        Insert insert = new Insert(record)
        {
            InsertPoint = table.InsertPoint, Normal = table.Normal, XScale = table.XScale,
            YScale = table.YScale, ZScale = table.ZScale, Rotation = table.Rotation
        };
        // A zero rotation with a set horizontal direction takes the angle from that direction,
        // expressed in the normal's object coordinate system. With normal (0,0,1) and direction
        // (0,1,0), the local vector is (0,1,0) and the rotation becomes π/2.
        if (Math.Abs(insert.Rotation) < 1e-12 && table.HorizontalDirection != XYZ.Zero)
        {
            XYZ local = Matrix3.ArbitraryAxis(table.Normal).Transpose() * table.HorizontalDirection;
            insert.Rotation = Math.Atan2(local.Y, local.X);
        }
        insert.MatchProperties(table);
        return insert;
    }

    private static void BuildCells(TableEntity table, BlockRecord record)
    {
        // The insertion point is the table's top-left corner, so rows run down from y = 0 and
        // columns run right from x = 0. Every row and column edge becomes one grid line.
        PendingBlock b = new PendingBlock { block = record };
        double width = table.Columns.Sum(c => c.Width);
        double height = table.Rows.Sum(r => r.Height);
        double y = 0;
        AddLine(0, 0, width, 0, ref b);
        foreach (TableEntity.Row row in table.Rows)
        {
            double x = 0;
            // Cells past the last column are skipped. x advances by the column widths, so each
            // text starts from its own column's left edge.
            for (int i = 0; i < row.Cells.Count && i < table.Columns.Count; i++)
            {
                // A non-empty cell gets one text at its own height, centred in the row's height and
                // set in from the cell's left edge by the same margin.
                TableEntity.Cell cell = row.Cells[i];
                // Example: row height 10 and text height 4 give a margin of 3, so in the first row
                // the text sits at (x + 3, -7). A text taller than its row gives a negative
                // margin.
                double margin = (row.Height - cell.TextHeight) / 2;
                if (!string.IsNullOrEmpty(cell.Text))
                    b.block.Entities.Add(new TextEntity
                    {
                        Value = cell.Text, Height = cell.TextHeight, InsertPoint = new XYZ(x + margin, y - row.Height + margin, 0)
                    });
                x += table.Columns[i].Width;
            }
            y -= row.Height;
            AddLine(0, y, width, y, ref b);
        }

        double left = 0;
        // This yields rows + 1 horizontal lines and columns + 1 vertical lines, each vertical line
        // spanning the summed row height.
        AddLine(0, 0, 0, -height, ref b);
        foreach (TableEntity.Column column in table.Columns)
        {
            left += column.Width;
            AddLine(left, 0, left, -height, ref b);
        }
    }

    private static void AddLine(double x0, double y0, double x1, double y1, ref PendingBlock b) =>
        b.block.Entities.Add(new Line(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)));

    private struct PendingBlock
    {
        public BlockRecord block;
    }
}
