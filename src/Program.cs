/*
 * Converts a CAD drawing between DWG and DXF with ACadSharp, rewrites it at a chosen file version,
 * and reports the outcome as one JSON object on standard output. Main parses the arguments, reads
 * the input and counts its entities, then can run dynamic-block, import-decomposition and
 * line-splitting passes before writing the output. After writing, it either rereads the output to
 * confirm the entity count or skips that check. Reader and writer notifications go through one
 * local handler into a shared warnings list, and that handler also raises a flag that stops
 * DXF-to-DWG conversion of large radial dimensions. Each stage's elapsed milliseconds are stored
 * under a fixed key in a timings dictionary, which is part of every JSON object printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;

class Program
{
    /// <summary>
    /// Returns 2 for bad arguments, 1 when a check fails or any exception is thrown, and 0 after a
    /// successful write; arguments 0 to 2 are the input path, output path and version key, and
    /// options start at index 3.
    /// </summary>
    static int Main(string[] args)
    {
        // Registers code-page encodings so the readers can decode text stored in legacy code
        // pages, which .NET Core does not provide by default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var deferVerify = false;
        string splitLines = null;
        string dynBlocks = null;
        // This minimum is passed to LineSplit.Split, and only a non-negative integer after
        // --split-min replaces it.
        var splitMin = 20000;
        // With fewer than three arguments the loop never runs and the usage message is printed.
        var invalid = args.Length < 3;
        for (var i = 3; i < args.Length && !invalid; i++)
        {
            if (args[i] == "--defer-verify")
            {
                deferVerify = true;
            }
            else if (args[i] == "--split-lines" && i + 1 < args.Length)
            {
                splitLines = args[++i];
            }
            else if (args[i] == "--split-min" && i + 1 < args.Length && int.TryParse(args[++i], out var parsedSplitMin) && parsedSplitMin >= 0)
            {
                splitMin = parsedSplitMin;
            }
            else if (args[i] == "--dyn-blocks" && i + 1 < args.Length)
            {
                dynBlocks = args[++i];
            }
            else
            {
                // An unknown option, or an option given as the last argument without its value,
                // ends parsing as a usage error.
                invalid = true;
            }
        }
        // Line splitting is accepted only together with --defer-verify, so a split output never
        // goes through the entity-count check.
        if (invalid || splitLines != null && !deferVerify)
        {
            Console.Error.WriteLine("input output version [--defer-verify [--split-lines path [--split-min n]]] [--dyn-blocks path] required");
            return 2;
        }
        var timings = new Dictionary<string, double>();
        var total = Stopwatch.StartNew();
        var engineVersion = "ACadSharp 3.8.0";
        var engine = "acadsharp";
        var warnings = new List<string>();
        // Set at the start of the try block, before any reader can raise a notification; the
        // Notification handler switches it on.
        bool unsupportedJogged;
        // If any of these types is present, a verified DXF export stops before anything is
        // written.
        var deferredOutputTypes = new HashSet<string>(new[] { "Region", "TableEntity" });
        try
        {
            // Maps the version argument to ACadSharp's version enum; any other key throws and is
            // reported by the catch block.
            var versions = new Dictionary<string, ACadVersion>
            {
                ["2000"] = ACadVersion.AC1015,
                ["2004"] = ACadVersion.AC1018,
                ["2010"] = ACadVersion.AC1024,
                ["2013"] = ACadVersion.AC1027,
                ["2018"] = ACadVersion.AC1032,
            };
            if (!versions.TryGetValue(args[2], out var version))
            {
                throw new Exception("Unsupported version");
            }
            unsupportedJogged = false;
            var inputExtension = Path.GetExtension(args[0]).ToLowerInvariant();
            var outputExtension = Path.GetExtension(args[1]).ToLowerInvariant();
            var stage = Stopwatch.StartNew();
            // The reader is chosen by the input extension, compared case-insensitively, and it
            // sends its notifications to the shared handler.
            var document = inputExtension == ".dwg"
                ? DwgReader.Read(args[0], Notification)
                : inputExtension == ".dxf"
                    ? DxfReader.Read(args[0], Notification)
                    : throw new Exception("Unsupported input");
            stage.Stop();
            timings["dwg_parse"] = stage.Elapsed.TotalMilliseconds;
            // Only the read above can have set the flag by this point, so this guard runs after
            // parsing and before any output is written.
            if (inputExtension == ".dxf" && outputExtension == ".dwg" && unsupportedJogged)
            {
                throw new Exception("LARGE_RADIAL_DIMENSION requires the staged radial-dimension fallback; use the Pelveria CAD conversion entry point.");
            }
            // Captured before any pass changes the entity list, because the verification below
            // compares against it.
            var inputCount = document.Entities.Count;
            // Applied to the document before any write, so the output takes the requested version.
            document.Header.Version = version;
            // These Inserts are expected to be missing from the reread output, so they are counted
            // apart from all other entities.
            var directBlockRefs = document.Entities.Where(IsDirectBlockRef)
                .GroupBy(e => e.GetType().Name).ToDictionary(g => g.Key, g => g.Count());
            // Despite its name, this counts every other entity by class name, not only entities
            // that fail to write.
            var unwrittable = document.Entities.Where(e => !IsDirectBlockRef(e)).GroupBy(e => e.GetType().Name)
                .ToDictionary(g => g.Key, g => g.Count());
            if (outputExtension == ".dxf" && !deferVerify)
            {
                // Sorted so the message lists the types in a stable order.
                var unsupported = unwrittable.Keys.Where(deferredOutputTypes.Contains).OrderBy(k => k).ToList();
                if (unsupported.Any())
                {
                    total.Stop();
                    timings["csharp_total"] = total.Elapsed.TotalMilliseconds;
                    var unsupportedMessage = "Entity types not writable by this engine: " + string.Join(", ", unsupported);
                    Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { ok = false, message = unsupportedMessage, inputCount, unwrittable, unsupported, warnings, engineVersion, engine, timings }));
                    return 1;
                }
            }
            var dynCount = 0;
            if (dynBlocks != null)
            {
                stage = Stopwatch.StartNew();
                dynCount = DynBlocks.Write(document, dynBlocks);
                stage.Stop();
                timings["dyn_blocks"] = stage.Elapsed.TotalMilliseconds;
            }
            var importCounts = new Dictionary<string, int>();
            var exportInvalid = new List<object>();
            var exportRepaired = new List<object>();
            // Only the deferred DXF path runs import decomposition, which fills the collections
            // passed to it and may add warnings.
            if (outputExtension == ".dxf" && deferVerify)
            {
                stage = Stopwatch.StartNew();
                ImportDecomposition.Apply(document, importCounts, exportInvalid, exportRepaired, warnings);
                stage.Stop();
                timings["import_decomposition"] = stage.Elapsed.TotalMilliseconds;
            }
            // Taken after decomposition and keyed by DXF object name rather than by class name.
            var objectCounts = document.Entities.Where(e => !IsDirectBlockRef(e)).GroupBy(e => e.ObjectName)
                .ToDictionary(g => g.Key, g => g.Count());
            var splitCount = 0;
            // With a DWG output the split option is accepted but ignored, and splitCount stays 0.
            if (splitLines != null && outputExtension == ".dxf")
            {
                stage = Stopwatch.StartNew();
                splitCount = LineSplit.Split(document, splitLines, splitMin);
                // Stage timings recorded by the splitter are merged in, and a splitter key that
                // matches an existing key overwrites it.
                foreach (var item in LineSplit.Timings)
                {
                    timings[item.Key] = item.Value;
                }
                stage.Stop();
                timings["split_lines"] = stage.Elapsed.TotalMilliseconds;
            }
            stage = Stopwatch.StartNew();
            if (outputExtension == ".dwg")
            {
                // Both writers report to the same handler, and the "dxf_write" timing key below is
                // used for DWG output too.
                DwgWriter.Write(args[1], document, null, Notification);
            }
            else if (outputExtension == ".dxf")
            {
                DimensionDxfWriter.Write(args[1], document, Notification);
            }
            else
            {
                throw new Exception("Unsupported output");
            }
            stage.Stop();
            timings["dxf_write"] = stage.Elapsed.TotalMilliseconds;
            // Deferred mode reports success without rereading the output, setting outputCount to
            // null and verificationSkipped to true.
            if (deferVerify)
            {
                total.Stop();
                timings["csharp_total"] = total.Elapsed.TotalMilliseconds;
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { inputCount, outputCount = (int?)null, verificationSkipped = true, unwrittable, objectCounts, importCounts, exportInvalid, exportRepaired, directBlockRefs, splitLines = splitCount, dynBlocks = dynCount, tuiDescentUsed = LineSplit.Counts, warnings, engineVersion, engine, timings }));
                return 0;
            }
            stage = Stopwatch.StartNew();
            var output = outputExtension == ".dwg"
                ? DwgReader.Read(args[1], Notification)
                : DxfReader.Read(args[1], Notification);
            stage.Stop();
            timings["dxf_verify_read"] = stage.Elapsed.TotalMilliseconds;
            // For example, 120 input entities with 5 direct block references must come back as
            // 115; any other count fails, and the failure report counts the reread entities by
            // class name.
            if (output.Entities.Count != inputCount - directBlockRefs.Values.Sum())
            {
                total.Stop();
                timings["csharp_total"] = total.Elapsed.TotalMilliseconds;
                var failureMessage = "Entity count changed during output verification:";
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { ok = false, message = failureMessage, inputCount, outputCount = output.Entities.Count, unwrittable, directBlockRefs, objectCounts = output.Entities.GroupBy(e => e.GetType().Name).ToDictionary(g => g.Key, g => g.Count()), warnings, engineVersion, engine, timings }));
                return 1;
            }
            total.Stop();
            timings["csharp_total"] = total.Elapsed.TotalMilliseconds;
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { inputCount, outputCount = output.Entities.Count, unwrittable, directBlockRefs, dynBlocks = dynCount, warnings, engineVersion, engine, timings }));
            return 0;
        }
        catch (Exception error)
        {
            // Any exception, including the unsupported version, input and output errors thrown
            // above, ends here with ok false and exit code 1.
            total.Stop();
            timings["csharp_total"] = total.Elapsed.TotalMilliseconds;
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { ok = false, message = error.Message, engineVersion, engine, timings, warnings }));
            return 1;
        }

        // This local handler is passed to every read and write call, so every notification is kept
        // in warnings in the order it arrives.
        void Notification(object sender, NotificationEventArgs e)
        {
            warnings.Add(e.Message);
            if (e.Message.Contains("LARGE_RADIAL_DIMENSION", StringComparison.Ordinal))
            {
                unsupportedJogged = true;
            }
        }
    }

    /// <summary>
    /// True for an Insert whose Block is null; the explicit TableEntity test keeps tables out of
    /// this group even when they pass the Insert check.
    /// </summary>
    internal static bool IsDirectBlockRef(Entity e)
    {
        return e is Insert i && !(e is TableEntity) && i.Block == null;
    }
}
