/*
 * Writes a CAD document to a DXF text file and adds each ordinate dimension's nonzero horizontal
 * direction, in degrees, as group code 51. Write first gathers those directions by entity handle.
 * If there are any, it sends the DXF writer's output through DirectionStream. That stream passes
 * every byte through unchanged while it tracks the alternating code and value lines, and after the
 * AcDbDimension subclass marker of a listed entity it inserts the extra pair.
 */
using ACadSharp.IO;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

internal static class DimensionDxfWriter
{
    public static void Write(string path, CadDocument doc, NotificationEventHandler notice)
    {
        // Keyed by entity handle, with values in degrees, so a direction of π/2 radians is stored
        // as 90.
        var directions = new Dictionary<ulong, double>();

        foreach (BlockRecord block in doc.BlockRecords)
        {
            foreach (Entity entity in block.Entities)
            {
                if (entity is DimensionOrdinate ordinate
                    && ordinate.HorizontalDirection != 0)
                {
                    directions.Add(ordinate.Handle, ordinate.HorizontalDirection * 180 / Math.PI);
                }
            }
        }

        // With nothing to add, the document is written directly without the filtering stream.
        if (directions.Count == 0)
        {
            DxfWriter.Write(path, doc, false, null, notice);
            return;
        }

        using var output = File.Create(path);
        using var stream = new DirectionStream(output, directions);
        DxfWriter.Write(stream, doc, false, null, notice);
    }

    private sealed class DirectionStream : Stream
    {
        private readonly Stream output;
        private readonly Dictionary<ulong, double> directions;
        /// <summary>
        /// Holds the current line, up to 256 bytes; length may reach 257 to mark a longer line,
        /// which is then treated as empty.
        /// </summary>
        private readonly byte[] line;
        private int length;
        /// <summary>
        /// Lines alternate between group code and value, starting with a code; code keeps the last
        /// parsed group code, or -1 if that line was not an integer.
        /// </summary>
        private bool valueLine;
        private int code = -1;
        private ulong handle;

        public DirectionStream(Stream output, Dictionary<ulong, double> directions)
        {
            this.output = output;
            this.directions = directions;
            this.line = new byte[256];
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() => output.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            Write(buffer.AsSpan(offset, count));
        }

        /// <summary>
        /// Scans each newline-terminated line, and a line split across calls keeps accumulating in
        /// the fields. Bytes are forwarded in runs; when a completed line yields an appendix,
        /// everything up to and including its newline is written before the appendix.
        /// </summary>
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            int start = 0;
            for (int position = 0; position < buffer.Length;)
            {
                int remaining = buffer.Length - position;
                int newline = buffer.Slice(position, remaining).IndexOf((byte)'\n');
                int count = newline < 0 ? remaining : newline;
                int copy = Math.Min(count, Math.Max(0, this.line.Length - length));
                // Value bytes are copied only when EndLine will read them: handles after code 5,
                // and subclass markers of listed entities.
                if (!valueLine || code == 5 || (code == 100 && directions.ContainsKey(handle)))
                {
                    buffer.Slice(position, copy).CopyTo(this.line.AsSpan(Math.Min(length, this.line.Length)));
                }
                length = Math.Min(this.line.Length + 1, length + count);
                position += count;

                if (newline < 0)
                {
                    break;
                }

                position++;
                string appendix = EndLine();
                if (appendix != null)
                {
                    output.Write(buffer.Slice(start, position - start));
                    output.Write(Encoding.ASCII.GetBytes(appendix));
                    start = position;
                }
            }

            // The rest, including any unfinished line, goes out unchanged.
            output.Write(buffer.Slice(start, buffer.Length - start));
        }

        private string EndLine()
        {
            // An overlong line yields an empty value, so it never parses or matches.
            var value = length <= line.Length ? line.AsSpan(0, length) : ReadOnlySpan<byte>.Empty;
            // Trimming every byte up to space also drops the carriage return of CRLF line ends.
            while (!value.IsEmpty && value[0] <= ' ')
            {
                value = value.Slice(1);
            }
            while (!value.IsEmpty && value[value.Length - 1] <= ' ')
            {
                value = value.Slice(0, value.Length - 1);
            }
            length = 0;
            string appendix = null;

            if (!valueLine)
            {
                code = Utf8Parser.TryParse(value, out int parsedCode, out int consumed, '\0') && consumed == value.Length
                    ? parsedCode
                    : -1;
            }
            else if (code == 0)
            {
                // Code 0 starts a new entity, so the previous handle must not carry over.
                handle = 0;
            }
            else if (code == 5)
            {
                Utf8Parser.TryParse(value, out handle, out _, 'X');
            }
            else if (code == 100 && directions.TryGetValue(handle, out double direction)
                && value.SequenceEqual("AcDbDimension"u8))
            {
                // For a direction of 90 this yields " 51" and "90" as two CRLF-terminated lines,
                // placed directly after the AcDbDimension line.
                appendix = " 51\r\n"
                    + direction.ToString("R", CultureInfo.InvariantCulture)
                    + "\r\n";
            }

            valueLine = !valueLine;
            return appendix;
        }
    }
}
