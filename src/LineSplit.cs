/*
 * Split gives every top-level entity of the document a kind byte through Kind, and stops unless
 * enough entities qualify. It then writes a header, a string table, every entity's handle and kind
 * byte, and one section per kind. After that it removes the written entities from the document and
 * from the model-space sort table. Timings and Counts are static, shared across calls and
 * overwritten by each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

/// <summary>
/// Writes every plain line, circle, arc, lightweight polyline and spline of
/// the document to a little-endian binary file and removes them from the
/// document. Layer and linetype names go into a shared string table that the
/// entries refer to by id.
/// </summary>
internal static class LineSplit
{
    /// <summary>
    /// Milliseconds per phase of the last Split, keyed split_select, split_write and split_remove.
    /// Each value covers one phase only, because Lap restarts the stopwatch.
    /// </summary>
    public static readonly Dictionary<string, double> Timings = new();

    /// <summary>
    /// Per-type counts of the last Split that wrote a file. These are left unchanged when Split
    /// returns 0.
    /// </summary>
    public static readonly Dictionary<string, int> Counts = new();

    // 0 = none, 1 = line, 2 = circle, 3 = arc, 4 = lwpolyline, 5 = spline
    private const byte None = 0, LineKind = 1, CircleKind = 2, ArcKind = 3, PolylineKind = 4, SplineKind = 5;

    private static bool Finite(XYZ p) =>
        double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);

    // 256 ByLayer, 0 ByBlock, 0x01000000|rgb true colour, 1-255 ACI.
    private static int? ColourCode(Color c)
    {
        // Example: RGB (255, 128, 0) gives 0x01FF8000. The set high byte keeps true-colour codes
        // apart from ACI indexes and from 256.
        if (c.IsTrueColor) return unchecked((int)0x01000000) | (c.R << 16) | (c.G << 8) | c.B;

        if (c.IsByLayer) return 256;

        if (c.IsByBlock) return 0;

        if (c.Index >= 1 && c.Index <= 255) return c.Index;

        // Any other index yields null, which makes PlainEntity reject the entity.
        return null;
    }

    /// <summary>
    /// PlainNormal and FlippedNormal compare exactly. ImporterPlanar instead accepts X and Y within
    /// 1e-9 and any positive Z, not only 1.
    /// </summary>
    private static bool PlainNormal(XYZ n) => n.X == 0 && n.Y == 0 && n.Z == 1;

    private static bool FlippedNormal(XYZ n) => n.X == 0 && n.Y == 0 && n.Z == -1;

    private static bool ImporterPlanar(XYZ n) => Math.Abs(n.X) <= 1e-9 && Math.Abs(n.Y) <= 1e-9 && n.Z > 0;

    private static bool PlainEntity(Entity e)
    {
        // Accepts only visible entities with a finite linetype scale, no book colour, transparency
        // exactly ByLayer, named layer and linetype, an encodable colour, and no extension
        // dictionary or reactors.
        if (!double.IsFinite(e.LineTypeScale) || e.IsInvisible || e.BookColor != null) return false;

        if (e.Transparency.IsByBlock || !e.Transparency.IsByLayer) return false;

        if (e.Layer?.Name == null || e.LineType?.Name == null || ColourCode(e.Color) == null) return false;

        if (e.XDictionary != null || e.Reactors.Any()) return false;

        return true;
    }

    // Kind plus flag bits: 1 = flipped normal, 2 = off-axis line normal.
    private static byte Kind(Entity e, out short flags)
    {
        flags = 0;
        switch (e)
        {
            // A line with a finite but off-axis normal is still exported, with flag 2. Arcs,
            // circles and polylines instead need a normal of exactly (0,0,1) or (0,0,-1), and the
            // latter sets flag 1.
            case Line l:
                if (!Finite(l.Normal)) return None;
                if (!ImporterPlanar(l.Normal)) flags = 2;
                if (l.Thickness != 0 || !Finite(l.StartPoint) || !Finite(l.EndPoint) || !PlainEntity(e)) return None;
                return LineKind;
            case Arc a:
                if (FlippedNormal(a.Normal)) flags = 1;
                else if (!PlainNormal(a.Normal)) return None;
                if (a.Thickness != 0 || !Finite(a.Center) || !double.IsFinite(a.Radius)
                    || !double.IsFinite(a.StartAngle) || !double.IsFinite(a.EndAngle) || !PlainEntity(e))
                    return None;
                return ArcKind;
            case Circle c:
                if (FlippedNormal(c.Normal)) flags = 1;
                else if (!PlainNormal(c.Normal)) return None;
                if (c.Thickness != 0 || !Finite(c.Center) || !double.IsFinite(c.Radius) || !PlainEntity(e)) return None;
                return CircleKind;
            case LwPolyline p:
                if (FlippedNormal(p.Normal)) flags = 1;
                else if (!PlainNormal(p.Normal)) return None;
                if (p.Thickness != 0 || p.Vertices.Count < 2) return None;
                if (!double.IsFinite(p.ConstantWidth) || !double.IsFinite(p.Elevation)) return None;
                // Any bulge or per-vertex width rejects the polyline, so exported polylines
                // consist of straight segments.
                foreach (var v in p.Vertices)
                    if (v.Bulge != 0 || v.StartWidth != 0 || v.EndWidth != 0
                        || !double.IsFinite(v.Location.X) || !double.IsFinite(v.Location.Y)) return None;
                if (!PlainEntity(e)) return None;
                return PolylineKind;
            case Spline s:
                if (!PlainNormal(s.Normal) || s.FitPoints.Count > 0 || s.Weights.Count > 0
                    || s.ControlPoints.Count < 2) return None;
                // The knot vector must have control points + degree + 1 entries, so 4 control
                // points at degree 3 need exactly 8 knots. Splines always keep flags 0.
                if (s.Degree < 1 || s.Knots.Count != s.ControlPoints.Count + s.Degree + 1) return None;
                if (s.ControlPoints.Any(p => !Finite(p)) || s.Knots.Any(k => !double.IsFinite(k))) return None;
                if (!PlainEntity(e)) return None;
                return SplineKind;
        }

        return None;
    }

    public static int Split(CadDocument doc, string path, int minimum)
    {
        Stopwatch sw = Stopwatch.StartNew();
        List<Entity> entities = doc.Entities.ToList();
        // state holds each entity's kind, with None for entities that stay in the document. Kind
        // fills flags for every entity, including rejected ones.
        byte[] state = new byte[entities.Count];
        short[] flags = new short[entities.Count];
        int lines = 0, circles = 0, arcs = 0, polylines = 0, splines = 0;
        int vertexTotal = 0, splineTotal = 0;
        for (int i = 0; i < entities.Count; i++)
        {
            byte k = Kind(entities[i], out flags[i]);
            state[i] = k;
            if (k == None) continue;
            switch (k)
            {
                case LineKind: lines++; break;
                case CircleKind: circles++; break;
                case ArcKind: arcs++; break;
                case PolylineKind:
                    polylines++;
                    vertexTotal += ((LwPolyline)entities[i]).Vertices.Count;
                    break;
                case SplineKind:
                {
                    Spline sp = (Spline)entities[i];
                    splines++;
                    // splineTotal counts the doubles of the spline data section, 3 per control
                    // point plus one per knot. For example, 4 control points and 8 knots add 20.
                    splineTotal += sp.ControlPoints.Count * 3 + sp.Knots.Count;
                    break;
                }
            }
        }

        Lap("split_select");
        int selected = lines + circles + arcs + polylines + splines;
        // Returns before the file is created, so Counts keeps its previous values. At least one
        // entity must qualify even when minimum is 0 or less.
        if (selected < minimum || selected == 0) return 0;

        Dictionary<string, int> strings = new(StringComparer.Ordinal);
        List<string> table = new();
        (int Layer, int LineType)[] ids = new (int, int)[entities.Count];
        // Ids are assigned in first-seen order with ordinal comparison, so names differing only in
        // case get separate ids. Layer and LineType are non-null here because PlainEntity required
        // their names.
        for (int i = 0; i < entities.Count; i++)
            if (state[i] != None)
                ids[i] = (StringId(entities[i].Layer.Name), StringId(entities[i].LineType.Name));

        using (BufferedStream fs = new(File.Create(path), 1 << 20))
        using (BinaryWriter w = new(fs, new UTF8Encoding(false)))
        {
            // Header: the four ASCII bytes BLN3, then nine 32-bit integers. These give the entity
            // count, the string count, the per-kind counts, and the vertex and spline totals that
            // size the two data sections.
            w.Write(Encoding.ASCII.GetBytes("BLN3"));
            w.Write(entities.Count);
            w.Write(table.Count);
            w.Write(lines);
            w.Write(circles);
            w.Write(arcs);
            w.Write(polylines);
            w.Write(vertexTotal);
            w.Write(splines);
            w.Write(splineTotal);
            foreach (string s in table)
            {
                // Each string is written as a 32-bit byte count followed by its UTF-8 bytes, not
                // in BinaryWriter's own length-prefixed string form.
                byte[] b = Encoding.UTF8.GetBytes(s);
                w.Write(b.Length);
                w.Write(b);
            }

            // Handles and kind bytes cover every entity, selected or not, in document order. The
            // n-th record of a kind section therefore belongs to the n-th entity carrying that
            // kind byte.
            foreach (Entity e in entities) w.Write(e.Handle);
            w.Write(state);
            for (int i = 0; i < entities.Count; i++)
            {
                if (state[i] != LineKind) continue;
                Line l = (Line)entities[i];
                // Meta writes 24 bytes (three ints, two shorts and one double), so each line
                // record takes 72 bytes.
                Meta(i, w);
                w.Write(l.StartPoint.X); w.Write(l.StartPoint.Y); w.Write(l.StartPoint.Z);
                w.Write(l.EndPoint.X); w.Write(l.EndPoint.Y); w.Write(l.EndPoint.Z);
            }

            for (int i = 0; i < entities.Count; i++)
            {
                if (state[i] != CircleKind) continue;
                Circle c = (Circle)entities[i];
                Meta(i, w);
                w.Write(c.Center.X); w.Write(c.Center.Y); w.Write(c.Center.Z);
                w.Write(c.Radius);
            }

            for (int i = 0; i < entities.Count; i++)
            {
                if (state[i] != ArcKind) continue;
                Arc a = (Arc)entities[i];
                Meta(i, w);
                w.Write(a.Center.X); w.Write(a.Center.Y); w.Write(a.Center.Z);
                w.Write(a.Radius);
                w.Write(MathHelper.RadToDeg(a.StartAngle, true, true));
                w.Write(MathHelper.RadToDeg(a.EndAngle, true, true));
            }

            for (int i = 0; i < entities.Count; i++)
            {
                if (state[i] != PolylineKind) continue;
                LwPolyline p = (LwPolyline)entities[i];
                Meta(i, w);
                w.Write(p.Vertices.Count);
                w.Write(p.IsClosed ? 1 : 0);
                w.Write(p.ConstantWidth);
                w.Write(p.Elevation);
            }

            // Vertices follow in a separate section, in the same polyline order, as splitting X,Y
            // pairs. A reader slices them by each header's vertex count, and the section holds
            // vertexTotal pairs.
            for (int i = 0; i < entities.Count; i++)
            {
                if (state[i] != PolylineKind) continue;
                foreach (LwPolyline.Vertex v in ((LwPolyline)entities[i]).Vertices)
                {
                    w.Write(v.Location.X);
                    w.Write(v.Location.Y);
                }
            }

            for (int i = 0; i < entities.Count; i++)
            {
                if (state[i] != SplineKind) continue;
                Spline sp = (Spline)entities[i];
                Meta(i, w);
                w.Write(sp.Degree);
                w.Write((int)sp.Flags);
                w.Write(sp.ControlPoints.Count);
                w.Write(sp.Knots.Count);
                w.Write(sp.KnotTolerance);
                w.Write(sp.ControlPointTolerance);
                w.Write(sp.FitTolerance);
            }

            // Each spline writes its control points as X,Y,Z and then its knots, so this section
            // holds splineTotal doubles in all.
            for (int i = 0; i < entities.Count; i++)
            {
                if (state[i] != SplineKind) continue;
                Spline sp = (Spline)entities[i];
                foreach (XYZ p in sp.ControlPoints)
                {
                    w.Write(p.X);
                    w.Write(p.Y);
                    w.Write(p.Z);
                }

                foreach (double k in sp.Knots) w.Write(k);
            }
        }

        Lap("split_write");

        Counts["LINE"] = lines;
        Counts["CIRCLE"] = circles;
        Counts["ARC"] = arcs;
        Counts["LWPOLYLINE"] = polylines;
        Counts["SPLINE"] = splines;

        // When the collection's private entry set is found and contains the entity, it is removed
        // from that set directly. Otherwise the collection's own Remove is called.
        HashSet<Entity> entries = Entries(doc.Entities);
        HashSet<Entity> removed = new(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < entities.Count; i++)
        {
            if (state[i] == None) continue;
            removed.Add(entities[i]);
            if (entries?.Remove(entities[i]) != true) doc.Entities.Remove(entities[i]);
        }

        SortEntitiesTable sortTable = doc.ModelSpace.SortEntitiesTable;
        if (sortTable != null)
        {
            // The sort table is rebuilt without the removed entities, keeping the order and sort
            // handles of the rest. The lookup uses reference equality.
            List<(Entity Entity, ulong SortHandle)> kept = sortTable.Where(s => !removed.Contains(s.Entity))
                .Select(s => (s.Entity, s.SortHandle)).ToList();
            sortTable.Clear();
            foreach ((Entity e, ulong h) in kept) sortTable.Add(e, h);
        }

        Lap("split_remove");

        return selected;

        void Lap(string key)
        {
            Timings[key] = sw.Elapsed.TotalMilliseconds;
            sw.Restart();
        }

        int StringId(string s)
        {
            if (!strings.TryGetValue(s, out int id))
            {
                id = table.Count;
                strings[s] = id;
                table.Add(s);
            }

            return id;
        }

        // Writes the fields every entry shares: layer and linetype ids,
        // colour code, lineweight, flags and linetype scale.
        void Meta(int i, BinaryWriter w)
        {
            Entity e = entities[i];
            w.Write(ids[i].Layer);
            w.Write(ids[i].LineType);
            // Value cannot fail here, because only entities whose ColourCode is non-null get a
            // state other than None.
            w.Write(ColourCode(e.Color).Value);
            w.Write((short)e.LineWeight);
            w.Write(flags[i]);
            w.Write(e.LineTypeScale);
        }
    }

    // Finds the private entry set behind the entity collection, or null.
    private static HashSet<Entity> Entries(object collection)
    {
        // Base types are walked because GetField with NonPublic does not return private fields
        // declared on a base class.
        for (Type t = collection.GetType(); t != null; t = t.BaseType)
            if (t.GetField("_entries", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(collection)
                    is HashSet<Entity> entries)
                return entries;

        return null;
    }
}
