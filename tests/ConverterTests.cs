/*
 * Runs the built Program.dll in a child process and checks its exit code, the JSON it prints on
 * standard output, the usage text on standard error and the files it writes. Drawing builds small
 * DXF inputs from pipe-separated code and value pairs in a per-test temporary folder. Records, Get
 * and Block parse DXF output into records of a type and its pairs, so asserts can pick values by
 * group code. The tests cover argument errors, refused inputs and outputs, DXF and DWG conversion,
 * table lowering, splitting geometry into a binary file, dynamic-block export, dimension output
 * and the read-back count check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

/// <summary>Runs the built program the way a user does and reads its exit code, JSON and files.</summary>
public class ConverterTests
{
    /// <summary>
    /// Resolved against the test output folder, which is also where Run looks for Program.dll.
    /// </summary>
    private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample.dxf");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder, and
    /// names such as in.dxf and out.dxf can repeat across tests without clashing.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("converter").FullName;

    /// <summary>
    /// Standard output and standard error are both redirected, so nothing reaches the console. The
    /// program is started through the dotnet host with the path of Program.dll as its first
    /// argument, and each test argument is passed as a separate list entry, so paths with spaces
    /// need no quoting.
    /// </summary>
    private static (int Exit, JsonElement Json, string Error) Run(params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // When nothing was printed, Json is a default JsonElement whose ValueKind is Undefined,
        // and calling GetProperty on it throws. Tests that only expect usage text on standard
        // error therefore discard it.
        return (process.ExitCode, output.Length > 0 ? JsonDocument.Parse(output).RootElement : default, error);
    }

    private string Out(string name) => Path.Combine(dir, name);

    /// <summary>Writes a drawing given as code|value pairs; one that starts with no section is an ENTITIES section.</summary>
    private string Drawing(string pairs)
    {
        // A bare entity list is wrapped, so "0|LINE|11|1" becomes
        // "0|SECTION|2|ENTITIES|0|LINE|11|1|0|ENDSEC". Input that already starts with a section
        // must carry its own ENDSEC markers.
        if (!pairs.StartsWith("0|SECTION")) pairs = "0|SECTION|2|ENTITIES|" + pairs + "|0|ENDSEC";
        string path = Out("in.dxf");
        // Every pipe becomes a newline, which puts one code or one value on each line as DXF
        // expects. A value can therefore never contain a pipe, and the file is always named
        // in.dxf.
        File.WriteAllText(path, (pairs + "|0|EOF").Replace('|', '\n') + "\n");
        return path;
    }

    /// <summary>Each record of a DXF file: its type and the pairs after it.</summary>
    private static List<(string Type, List<(int Code, string Value)> Pairs)> Records(string path)
    {
        string[] lines = File.ReadAllLines(path);
        List<(string Type, List<(int Code, string Value)> Pairs)> records = new();
        // Lines are taken two at a time as a code and its value. A trailing odd line is dropped by
        // the i + 1 bound, and a code-0 line starts a new record named by the line that follows
        // it.
        for (int i = 0; i + 1 < lines.Length; i += 2)
            if (lines[i].Trim() == "0") records.Add((lines[i + 1], new()));
            else records[^1].Pairs.Add((int.Parse(lines[i]), lines[i + 1]));
        return records;
    }

    /// <summary>
    /// Gives the first value with that code. A missing code throws InvalidOperationException, which
    /// fails the calling test.
    /// </summary>
    private static string Get((string Type, List<(int Code, string Value)> Pairs) record, int code) =>
        record.Pairs.First(p => p.Code == code).Value;

    /// <summary>The types of the entities in the named block of a DXF file.</summary>
    private static List<string> Block(string path, string name) =>
        Records(path).SkipWhile(r => r.Type != "BLOCK" || Get(r, 2) != name).Skip(1).TakeWhile(r => r.Type != "ENDBLK").Select(r => r.Type).ToList();

    /// <summary>
    /// Each row is malformed in one way: the version is missing, the flag is unknown, --dyn-blocks
    /// has no path, --split-min is negative or not a number, or --split-lines is given without
    /// --defer-verify.
    /// </summary>
    [Theory]
    [InlineData("a.dxf", "b.dxf")]
    [InlineData("a.dxf", "b.dxf", "2018", "--verbose")]
    [InlineData("a.dxf", "b.dxf", "2018", "--dyn-blocks")]
    [InlineData("a.dxf", "b.dxf", "2018", "--defer-verify", "--split-lines", "s.bin", "--split-min", "-1")]
    [InlineData("a.dxf", "b.dxf", "2018", "--defer-verify", "--split-lines", "s.bin", "--split-min", "many")]
    [InlineData("a.dxf", "b.dxf", "2018", "--split-lines", "s.bin")]
    public void ArgumentErrorsExitTwoWithTheUsageLine(params string[] args)
    {
        (int exit, _, string error) = Run(args);
        Assert.Equal(2, exit);
        // The usage text goes to standard error, and only its start is compared.
        Assert.StartsWith("input output version [--defer-verify", error);
    }

    [Theory]
    [InlineData("in.dxf", "out.dxf", "2007", "Unsupported version")]
    [InlineData("in.txt", "out.dxf", "2018", "Unsupported input")]
    [InlineData("in.dxf", "out.pdf", "2018", "Unsupported output")]
    public void UnknownVersionOrExtensionGivesItsMessage(string input, string output, string version, string message)
    {
        // The sample is copied under the tested name so the file exists, leaving only the
        // extension or the version to be refused.
        File.Copy(Sample, Out(input));
        (int exit, JsonElement json, _) = Run(Out(input), Out(output), version);
        Assert.Equal(1, exit);
        Assert.Equal(message, json.GetProperty("message").GetString());
        Assert.False(json.GetProperty("ok").GetBoolean());
    }

    /// <summary>
    /// The version argument chooses the header version string: 2000 gives AC1015 and 2018 gives
    /// AC1032.
    /// </summary>
    [Theory]
    [InlineData("2000", "AC1015")]
    [InlineData("2018", "AC1032")]
    public void ConvertsDxfToDxfLeavingOutTheDirectBlockReference(string version, string acadVersion)
    {
        (int exit, JsonElement json, _) = Run(Sample, Out("out.dxf"), version);
        Assert.Equal(0, exit);
        // The sample holds exactly one direct block reference, an Insert, which is left out of the
        // output, so the output has one entity fewer than the input.
        Assert.Equal(json.GetProperty("inputCount").GetInt32() - 1, json.GetProperty("outputCount").GetInt32());
        Assert.Equal(1, json.GetProperty("directBlockRefs").GetProperty("Insert").GetInt32());
        var records = Records(Out("out.dxf"));
        // records[0] is the HEADER section's SECTION record, because the header's nonzero pairs,
        // including the $ACADVER value in group 1, attach to it.
        Assert.Equal(acadVersion, Get(records[0], 1));
        // The arc's end angle is compared to nine decimal places, so a small floating-point
        // difference in the written value still passes.
        Assert.Equal(120, double.Parse(Get(records.Single(r => r.Type == "ARC"), 51)), 9);
        Assert.Equal(0.5, double.Parse(Get(records.Single(r => r.Type == "LWPOLYLINE"), 42)));
        Assert.Equal("Ground floor", Get(records.Single(r => r.Type == "TEXT"), 1));
        Assert.Equal("SOLID", Get(records.Single(r => r.Type == "HATCH"), 2));
        Assert.Equal("DOOR", Get(records.Single(r => r.Type == "INSERT"), 2));
    }

    [Fact]
    public void ConvertsToAndFromDwgAndRefusesARealDwg()
    {
        (int exit, JsonElement json, _) = Run(Sample, Out("out.dwg"), "2013");
        Assert.Equal(0, exit);
        (int backExit, JsonElement back, _) = Run(Out("out.dwg"), Out("back.dxf"), "2013");
        Assert.Equal(0, backExit);
        // The DWG written by the first run is read back by the second run with the same entity
        // count, and the second run writes all it reads.
        Assert.Equal(json.GetProperty("outputCount").GetInt32(), back.GetProperty("inputCount").GetInt32());
        Assert.Equal(back.GetProperty("inputCount").GetInt32(), back.GetProperty("outputCount").GetInt32());

        // A file that holds only a version tag and four zero bytes must be refused with exit 1 and
        // a message naming DWG.
        File.WriteAllBytes(Out("real.dwg"), Encoding.ASCII.GetBytes("AC1032\0\0\0\0"));
        (int realExit, JsonElement real, _) = Run(Out("real.dwg"), Out("real.dxf"), "2018");
        Assert.Equal(1, realExit);
        Assert.Contains("DWG", real.GetProperty("message").GetString());
    }

    [Fact]
    public void RefusesRegionsAndTablesInDxfOutputWithoutDeferredVerification()
    {
        (int exit, JsonElement json, _) = Run(Drawing("0|REGION|5|B1|0|ACAD_TABLE|5|A1|141|1|142|1"), Out("out.dxf"), "2018");
        Assert.Equal(1, exit);
        Assert.False(json.GetProperty("ok").GetBoolean());
        // Refused entities are reported by their ACadSharp type names, in input order.
        Assert.Equal(new[] { "Region", "TableEntity" }, json.GetProperty("unsupported").EnumerateArray().Select(e => e.GetString()));
        // Nothing is written when the run is refused.
        Assert.False(File.Exists(Out("out.dxf")));
    }

    [Fact]
    public void DeferredVerificationLowersTablesAndReportsRegions()
    {
        // Table A1 points at block *T1, which holds a line and a text. A2 has no block, two
        // columns of width 10 and three rows, with four of its six cells holding text. A3 points
        // at *T3, which holds only a circle, and has one cell. REGION B1 carries data in group 1,
        // while B2 carries none.
        string input = Drawing("0|SECTION|2|BLOCKS|0|BLOCK|2|*T1|0|LINE|11|5|0|TEXT|40|1|1|x|0|ENDBLK|0|BLOCK|2|*T3|0|CIRCLE|40|1|0|ENDBLK|0|ENDSEC|"
            + "0|SECTION|2|ENTITIES|0|ACAD_TABLE|5|A1|2|*T1|141|2|142|5|171|1|1|x|140|1|"
            + "0|ACAD_TABLE|5|A2|10|100|11|1|141|10|141|10|142|30|142|40|142|50|171|1|1|Name|140|2.5|171|1|1|Qty|140|2.5|171|1|"
            + "171|1|1|Bolt|140|2.5|171|1|1|4|140|2.5|171|1|"
            + "0|ACAD_TABLE|5|A3|2|*T3|10|200|141|5|142|5|171|1|1|c|140|1|0|REGION|5|B1|70|1|1|koo o n o|0|REGION|5|B2|70|1|0|ENDSEC");
        (int exit, JsonElement json, _) = Run(input, Out("out.dxf"), "2018", "--defer-verify");
        Assert.Equal(0, exit);
        // With --defer-verify the output is not read back, so outputCount is null.
        Assert.Equal(JsonValueKind.Null, json.GetProperty("outputCount").ValueKind);
        Assert.Equal(3, json.GetProperty("importCounts").GetProperty("ACAD_TABLE").GetInt32());
        // Each table becomes an INSERT of a block named BCAD_TABLE_ followed by the table's
        // handle.
        Assert.Equal(3, Records(Out("out.dxf")).Count(r => r.Type == "INSERT" && Get(r, 2).StartsWith("BCAD_TABLE_")));
        // The first table's block of a line and a text is reused; the others are built from their cells.
        Assert.Equal(new[] { "LINE", "TEXT" }, Block(Out("out.dxf"), "BCAD_TABLE_A1"));
        // Two columns and three rows give 3 vertical and 4 horizontal border lines, 7 in all, plus
        // one text per non-empty cell, 4 here. Order() is used because the order of entities
        // inside the block is not fixed by the test.
        Assert.Equal(new[] { "LINE", "LINE", "LINE", "LINE", "LINE", "LINE", "LINE", "TEXT", "TEXT", "TEXT", "TEXT" }, Block(Out("out.dxf"), "BCAD_TABLE_A2").Order());
        // One cell gives 4 border lines and 1 text, so A3's block of a circle is not what ends up
        // in the output.
        Assert.Equal(new[] { "LINE", "LINE", "LINE", "LINE", "TEXT" }, Block(Out("out.dxf"), "BCAD_TABLE_A3").Order());

        // The region with data appears once in exportInvalid, with its handle and its data encoded
        // as base64.
        JsonElement region = json.GetProperty("exportInvalid").EnumerateArray().Single();
        Assert.Equal("B1", region.GetProperty("handle").GetString());
        Assert.Equal("400 0 1 0", Encoding.UTF8.GetString(Convert.FromBase64String(region.GetProperty("acis_data_base64").GetString())));
        JsonElement unresolved = json.GetProperty("exportRepaired").EnumerateArray().Single();
        // The region without data is listed under exportRepaired instead.
        Assert.Equal(("REGION", "B2"), (unresolved.GetProperty("type").GetString(), unresolved.GetProperty("handle").GetString()));
    }

    /// <summary>
    /// Handles 10 to 15 are a line, a circle, an arc, a two-vertex polyline, a degree-1 spline with
    /// knots 0, 0, 1, 1 and two control points, and a second arc with thickness 2 in group 39.
    /// </summary>
    private const string Plain = "0|LINE|5|10|11|1|21|1|0|CIRCLE|5|11|40|1|0|ARC|5|12|40|1|51|90|0|LWPOLYLINE|5|13|10|0|20|0|10|1|20|0|"
        + "0|SPLINE|5|14|71|1|40|0|40|0|40|1|40|1|10|0|20|0|30|0|10|1|20|1|30|0|0|ARC|5|15|39|2|40|1|51|90|";

    [Fact]
    public void SplitsPlainGeometryToTheBinaryFile()
    {
        // A model-space record with handle 1F owns a sort table that gives each of the six
        // entities a sort handle from 50 to 55.
        string input = Drawing("0|SECTION|2|TABLES|0|TABLE|2|BLOCK_RECORD|0|BLOCK_RECORD|5|1F|2|*Model_Space|0|ENDTAB|0|ENDSEC|0|SECTION|2|ENTITIES|"
            + Plain + "0|ENDSEC|0|SECTION|2|OBJECTS|0|SORTENTSTABLE|5|40|100|AcDbSortentsTable|330|1F|"
            + "331|10|5|50|331|11|5|51|331|12|5|52|331|13|5|53|331|14|5|54|331|15|5|55|0|ENDSEC");
        (int exit, JsonElement json, _) = Run(input, Out("out.dxf"), "2018", "--defer-verify", "--split-lines", Out("split.bin"), "--split-min", "1");
        Assert.Equal(0, exit);
        // Five entities move to the binary file. Only the arc with thickness, handle 15, stays in
        // the DXF.
        Assert.Equal(5, json.GetProperty("splitLines").GetInt32());
        Assert.All(new[] { "LINE", "CIRCLE", "ARC", "LWPOLYLINE", "SPLINE" }, k => Assert.Equal(1, json.GetProperty("tuiDescentUsed").GetProperty(k).GetInt32()));
        var records = Records(Out("out.dxf"));
        Assert.Equal("15", Get(records.Single(r => r.Type is "LINE" or "CIRCLE" or "ARC" or "LWPOLYLINE" or "SPLINE"), 5));
        // Sort-table entries for the split entities are dropped along with those entities.
        Assert.Equal(new[] { "15" }, records.Single(r => r.Type == "SORTENTSTABLE").Pairs.Where(p => p.Code == 331).Select(p => p.Value));
        using (BinaryReader reader = new BinaryReader(File.OpenRead(Out("split.bin"))))
        {
            Assert.Equal("BLN3", Encoding.ASCII.GetString(reader.ReadBytes(4)));
            // Total entities, strings, then lines, circles, arcs, polylines, vertices, splines, spline doubles.
            Assert.Equal(new[] { 6, 2, 1, 1, 1, 1, 2, 1, 10 }, Enumerable.Range(0, 9).Select(_ => reader.ReadInt32()));
        }

        // The old file is deleted first, so the File.Exists check shows that the second run wrote
        // none.
        File.Delete(Out("split.bin"));
        (_, json, _) = Run(input, Out("out.dxf"), "2018", "--defer-verify", "--split-lines", Out("split.bin"), "--split-min", "7");
        Assert.Equal(0, json.GetProperty("splitLines").GetInt32());
        Assert.False(File.Exists(Out("split.bin")));
        Assert.Equal(6, Records(Out("out.dxf")).Count(r => r.Type is "LINE" or "CIRCLE" or "ARC" or "LWPOLYLINE" or "SPLINE"));
    }

    [Fact]
    public void SplitKeepsWhatTheBinaryRecordCannotCarry()
    {
        // Kept: thickness, transparency, colour book, extension dictionary, reactors, invisible, bulge,
        // width, tilted circle normal, rational spline. Split: flipped circle normal, tilted line normal.
        string input = Drawing("0|SECTION|2|ENTITIES|0|LINE|5|20|39|1|0|LINE|5|21|440|33554687|0|LINE|5|22|430|RAL$1000|"
            + "0|LINE|5|23|102|{ACAD_XDICTIONARY|360|99|102|}|0|LINE|5|24|102|{ACAD_REACTORS|330|99|102|}|0|LINE|5|25|60|1|"
            + "0|LWPOLYLINE|5|26|10|0|20|0|42|1|10|1|20|0|0|LWPOLYLINE|5|27|10|0|20|0|40|1|10|1|20|0|0|CIRCLE|5|28|210|1|230|0|40|1|"
            + "0|SPLINE|5|29|71|1|40|0|40|0|40|1|40|1|10|0|20|0|30|0|41|2|10|1|20|1|30|0|41|1|"
            + "0|CIRCLE|5|2A|230|-1|40|1|0|LINE|5|2B|210|0.6|230|0.8|0|ENDSEC|0|SECTION|2|OBJECTS|0|DICTIONARY|5|99|0|ENDSEC");
        (int exit, JsonElement json, _) = Run(input, Out("out.dxf"), "2018", "--defer-verify", "--split-lines", Out("split.bin"), "--split-min", "1");
        Assert.Equal(0, exit);
        Assert.Equal(2, json.GetProperty("splitLines").GetInt32());
        Assert.Equal(new[] { "20", "21", "22", "23", "24", "25", "26", "27", "28", "29" },
            Records(Out("out.dxf")).Where(r => r.Type is "LINE" or "CIRCLE" or "LWPOLYLINE" or "SPLINE").Select(r => Get(r, 5)));
    }

    [Fact]
    public void ExportsDynamicBlocks()
    {
        // Block record 10 named DYN has an evaluation graph of eight nodes, 30 to 37. Inserts 40
        // and 41 both reach record 10 through their representation data. Only insert 40 has the
        // AppDataCache, which holds xrecord 55 under key 1 and xrecord 56 under key 3.
        string input = Drawing("0|SECTION|2|TABLES|0|TABLE|2|BLOCK_RECORD|0|BLOCK_RECORD|5|10|102|{ACAD_XDICTIONARY|360|20|102|}|2|DYN|0|ENDTAB|0|ENDSEC|"
            + "0|SECTION|2|BLOCKS|0|BLOCK|5|11|2|DYN|0|LINE|5|12|11|10|0|CIRCLE|5|13|40|1|0|ENDBLK|0|ENDSEC|0|SECTION|2|ENTITIES|"
            + "0|INSERT|5|40|102|{ACAD_XDICTIONARY|360|50|102|}|2|DYN|0|INSERT|5|41|102|{ACAD_XDICTIONARY|360|60|102|}|2|DYN|0|ENDSEC|"
            + "0|SECTION|2|OBJECTS|0|DICTIONARY|5|20|3|ACAD_ENHANCEDBLOCK|360|21|"
            + "0|ACAD_EVALUATION_GRAPH|5|21|360|30|360|31|360|32|360|33|360|34|360|35|360|36|360|37|"
            + "0|BLOCKLINEARPARAMETER|5|30|90|1|1011|10|305|Length|177|1|96|1|141|5|142|20|143|5|"
            + "0|BLOCKFLIPPARAMETER|5|31|90|2|1021|5|305|Flip|307|Normal|308|Flipped|"
            + "0|BLOCKVISIBILITYPARAMETER|5|32|90|3|305|Visibility|331|12|331|13|303|Both|332|12|332|13|303|LineOnly|332|12|"
            + "0|BLOCKSTRETCHACTION|5|33|90|4|92|1|301|UpdatedDistance|140|1|1011|8|1021|-1|1011|12|1021|-1|1011|12|1021|1|1011|8|1021|1|331|12|94|1|"
            + "0|BLOCKMOVEACTION|5|34|90|5|331|13|92|1|301|UpdatedDistance|"
            + "0|BLOCKFLIPACTION|5|35|90|6|331|12|92|2|301|UpdatedFlip|92|1|301|UpdatedBase|0|BLOCKLINEARGRIP|5|36|90|7|0|BLOCKPOLARSTRETCHACTION|5|37|90|8|"
            + "0|DICTIONARY|5|50|3|AcDbBlockRepresentation|360|51|0|DICTIONARY|5|51|3|AcDbRepData|360|52|3|AppDataCache|360|53|"
            + "0|ACDB_BLOCKREPRESENTATION_DATA|5|52|340|10|0|DICTIONARY|5|53|3|ACAD_ENHANCEDBLOCKDATA|360|54|0|DICTIONARY|5|54|3|1|360|55|3|3|360|56|"
            + "0|XRECORD|5|55|100|AcDbXrecord|10|0|20|0|30|0|10|3|20|4|30|0|0|XRECORD|5|56|100|AcDbXrecord|1|LineOnly|"
            + "0|DICTIONARY|5|60|3|AcDbBlockRepresentation|360|61|0|DICTIONARY|5|61|3|AcDbRepData|360|62|0|ACDB_BLOCKREPRESENTATION_DATA|5|62|340|10|0|ENDSEC");
        (int exit, JsonElement json, _) = Run(input, Out("out.dxf"), "2018", "--dyn-blocks", Out("dyn.json"));
        Assert.Equal(0, exit);
        Assert.Equal(1, json.GetProperty("dynBlocks").GetInt32());
        JsonElement file = JsonDocument.Parse(File.ReadAllText(Out("dyn.json"))).RootElement;
        JsonElement def = file.GetProperty("defs").GetProperty("DYN");
        // Only the linear, flip and visibility parameters become rules, in graph order.
        Assert.Equal(new[] { "linear", "flip", "visibility" }, def.GetProperty("rules").EnumerateArray().Select(r => r.GetProperty("kind").GetString()));
        JsonElement linear = def.GetProperty("rules")[0];
        // Group 177 value 1 maps to Midpoint. The distance 10 comes from the second point's X of
        // 10, and the maximum 20 comes from group 142.
        Assert.Equal(("Midpoint", 10.0, 20.0), (linear.GetProperty("k").GetString(), linear.GetProperty("d").GetDouble(), linear.GetProperty("set").GetProperty("max").GetDouble()));
        // State Both lists entities 12 and 13, and state LineOnly lists only 12.
        Assert.Equal(new[] { 2, 1 }, def.GetProperty("rules")[2].GetProperty("states").EnumerateArray().Select(s => s.GetProperty("entities").GetArrayLength()));
        JsonElement stretch = def.GetProperty("actions")[0], move = def.GetProperty("actions")[1];
        // The stretch action's first connection, id 1, gives its paramId. Its four 1011 and 1021
        // pairs give four boundary points, and entity 12 is bound with point index 1.
        Assert.Equal((1, 4, "12", 1), (stretch.GetProperty("paramId").GetInt32(), stretch.GetProperty("boundary").GetArrayLength(),
            stretch.GetProperty("binds")[0].GetProperty("h").GetString(), stretch.GetProperty("binds")[0].GetProperty("points")[0].GetInt32()));
        Assert.Equal(("move", 1, "13"), (move.GetProperty("kind").GetString(), move.GetProperty("paramId").GetInt32(), move.GetProperty("entities")[0].GetString()));
        // Only the stretch and move actions are exported. The flip action and one plain expression
        // node are counted under unsupported instead.
        Assert.Equal(2, def.GetProperty("actions").GetArrayLength());
        Assert.Equal("{\"BlockFlipAction.LinkedAxis\":1,\"EvaluationExpression\":1}", file.GetProperty("unsupported").GetRawText());
        // Keys are parameter ids. Id 1 gets 5, the distance from (0, 0, 0) to (3, 4, 0) in xrecord
        // 55. Id 3 gets the state name in xrecord 56, and flip id 2 has no stored value.
        Assert.Equal("{\"2\":null,\"1\":5,\"3\":\"LineOnly\"}", file.GetProperty("inserts").GetProperty("40").GetProperty("defaults").GetRawText());
        // Insert 41 has no AppDataCache, so only the flip parameter's null default is listed.
        Assert.Equal("{\"2\":null}", file.GetProperty("inserts").GetProperty("41").GetProperty("defaults").GetRawText());

        Assert.Equal(0, Run(Sample, Out("out.dxf"), "2018", "--dyn-blocks", Out("none.json")).Exit);
        // A drawing without dynamic blocks still gets an empty version-1 file, compared here as
        // exact text.
        Assert.Equal("{\"version\":1,\"defs\":{},\"inserts\":{},\"unsupported\":{}}", File.ReadAllText(Out("none.json")));
    }

    [Fact]
    public void KeepsTheOrdinateDirectionAsGroup51()
    {
        (int exit, _, _) = Run(Drawing("0|DIMENSION|5|D1|70|6|51|90|0|DIMENSION|5|D2|70|6"), Out("out.dxf"), "2018");
        Assert.Equal(0, exit);
        var dimensions = Records(Out("out.dxf")).Where(r => r.Type == "DIMENSION").ToList();
        var rotated = dimensions.Single(r => Get(r, 5) == "D1").Pairs;
        // Group 51 must come directly after the AcDbDimension subclass marker.
        Assert.Equal((51, "90"), rotated[rotated.IndexOf((100, "AcDbDimension")) + 1]);
        Assert.DoesNotContain(dimensions.Single(r => Get(r, 5) == "D2").Pairs, p => p.Code == 51);
    }

    [Fact]
    public void LargeRadialDimensionIsRefusedForDwgOutputOnly()
    {
        // The LINE before it gives the drawing an ordinary entity as well as the large radial
        // dimension.
        string input = Drawing("0|LINE|11|1|0|LARGE_RADIAL_DIMENSION|5|E1");
        (int exit, JsonElement json, _) = Run(input, Out("out.dwg"), "2018");
        Assert.Equal(1, exit);
        Assert.StartsWith("LARGE_RADIAL_DIMENSION", json.GetProperty("message").GetString());
        (exit, json, _) = Run(input, Out("out.dxf"), "2018");
        Assert.Equal(0, exit);
        // DXF output accepts the entity and reports it as the first warning.
        Assert.Contains("LARGE_RADIAL_DIMENSION", json.GetProperty("warnings")[0].GetString());
    }

    [Fact]
    public void AReadBackWithAnotherCountFails()
    {
        // A table without a block cannot be written, and it is no direct block reference.
        (int exit, JsonElement json, _) = Run(Drawing("0|LINE|11|1|0|ACAD_TABLE|5|A1|141|1|142|1"), Out("out.dwg"), "2018");
        Assert.Equal(1, exit);
        Assert.Equal("Entity count changed during output verification:", json.GetProperty("message").GetString());
        Assert.False(json.GetProperty("ok").GetBoolean());
        // The input has the line and the table, 2 entities, but reading the written DWG back finds
        // only the line.
        Assert.Equal((2, 1), (json.GetProperty("inputCount").GetInt32(), json.GetProperty("outputCount").GetInt32()));
    }
}
