// Stands in for Android.Media.ExifInterface: keeps the JPEG's EXIF (IFD0, Exif and GPS directories) and rewrites it with the GPS tags set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Android.Media
{
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagGpsLatitude = "GPSLatitude";
        public const string TagGpsLatitudeRef = "GPSLatitudeRef";
        public const string TagGpsLongitude = "GPSLongitude";
        public const string TagGpsLongitudeRef = "GPSLongitudeRef";

        // Tag number and TIFF type (2 ASCII, 5 RATIONAL) of each GPS attribute.
        static readonly Dictionary<string, (ushort Tag, ushort Type)> GpsTags = new Dictionary<string, (ushort, ushort)>
        {
            { TagGpsLatitudeRef, (1, 2) },
            { TagGpsLatitude, (2, 5) },
            { TagGpsLongitudeRef, (3, 2) },
            { TagGpsLongitude, (4, 5) }
        };

        static readonly int[] TypeSizes = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };

        readonly string path;
        readonly Dictionary<string, string> attributes = new Dictionary<string, string>();

        public ExifInterface(string filename)
        {
            path = filename;
            if (!File.Exists(filename))
                throw new FileNotFoundException(filename + ": open failed: ENOENT (No such file or directory)", filename);
        }

        public void SetAttribute(string tag, string value)
        {
            // Only the four GPS tags listed in GpsTags reach the file on SaveAttributes. Any other
            // tag set here is stored in this stub and never written, unlike Android's
            // ExifInterface, which writes every attribute it supports.
            attributes[tag] = value;
        }

        public void SaveAttributes()
        {
            var jpeg = File.ReadAllBytes(path);
            if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
                throw new IOException("ExifInterface only supports saving attributes on JPEG formats.");
            var output = new MemoryStream();
            output.Write(jpeg, 0, 2);
            byte[] oldTiff = null;
            var segments = new List<byte[]>();
            int pos = 2;
            while (pos + 4 <= jpeg.Length && jpeg[pos] == 0xFF && jpeg[pos + 1] != 0xDA)
            {
                int length = (jpeg[pos + 2] << 8) | jpeg[pos + 3];
                var segment = jpeg.Skip(pos).Take(length + 2).ToArray();
                if (jpeg[pos + 1] == 0xE1 && length > 8 && Encoding.ASCII.GetString(segment, 4, 6) == "Exif\0\0")
                    oldTiff = segment.Skip(10).ToArray();
                else
                    segments.Add(segment);
                pos += length + 2;
            }
            int insertAt = segments.Count > 0 && segments[0][1] == 0xE0 ? 1 : 0;
            var tiff = WriteTiff(oldTiff);
            var app1 = new MemoryStream();
            app1.Write(new byte[] { 0xFF, 0xE1, (byte)((tiff.Length + 8) >> 8), (byte)(tiff.Length + 8) }, 0, 4);
            app1.Write(Encoding.ASCII.GetBytes("Exif\0\0"), 0, 6);
            app1.Write(tiff, 0, tiff.Length);
            segments.Insert(insertAt, app1.ToArray());
            foreach (var segment in segments)
                output.Write(segment, 0, segment.Length);
            output.Write(jpeg, pos, jpeg.Length - pos);
            File.WriteAllBytes(path, output.ToArray());
        }

        class Entry
        {
            public ushort Tag;
            public ushort Type;
            public uint Count;
            public byte[] Value;
        }

        byte[] WriteTiff(byte[] old)
        {
            bool little = old != null && old.Length >= 8 && old[0] == (byte)'I';
            var ifd0 = new List<Entry>();
            var exif = new List<Entry>();
            var gps = new List<Entry>();
            if (old != null && old.Length >= 8)
            {
                ifd0 = ReadIfd(old, (int)U32(old, 4, little), little);
                var exifPointer = ifd0.FirstOrDefault(e => e.Tag == 0x8769);
                var gpsPointer = ifd0.FirstOrDefault(e => e.Tag == 0x8825);
                if (exifPointer != null)
                    exif = ReadIfd(old, (int)U32(exifPointer.Value, 0, little), little).Where(e => e.Tag != 0xA005).ToList();
                if (gpsPointer != null)
                    gps = ReadIfd(old, (int)U32(gpsPointer.Value, 0, little), little);
                ifd0.RemoveAll(e => e.Tag == 0x8769 || e.Tag == 0x8825);
            }
            foreach (var attribute in attributes.Where(a => GpsTags.ContainsKey(a.Key)))
            {
                var (tag, type) = GpsTags[attribute.Key];
                gps.RemoveAll(e => e.Tag == tag);
                gps.Add(type == 2 ? Ascii(tag, attribute.Value) : Rationals(tag, attribute.Value, little));
            }
            if (gps.Count > 0 && !gps.Any(e => e.Tag == 0))
                gps.Add(new Entry { Tag = 0, Type = 1, Count = 4, Value = new byte[] { 2, 2, 0, 0 } });
            if (exif.Count > 0)
                ifd0.Add(new Entry { Tag = 0x8769, Type = 4, Count = 1, Value = new byte[4] });
            if (gps.Count > 0)
                ifd0.Add(new Entry { Tag = 0x8825, Type = 4, Count = 1, Value = new byte[4] });
            int exifOffset = 8 + IfdSize(ifd0);
            int gpsOffset = exifOffset + (exif.Count > 0 ? IfdSize(exif) : 0);
            foreach (var pointer in ifd0.Where(e => e.Tag == 0x8769 || e.Tag == 0x8825))
                pointer.Value = Bytes((uint)(pointer.Tag == 0x8769 ? exifOffset : gpsOffset), 4, little);
            var tiff = new MemoryStream();
            tiff.Write(little ? new byte[] { 0x49, 0x49, 42, 0 } : new byte[] { 0x4D, 0x4D, 0, 42 }, 0, 4);
            tiff.Write(Bytes(8, 4, little), 0, 4);
            WriteIfd(tiff, ifd0, little);
            if (exif.Count > 0)
                WriteIfd(tiff, exif, little);
            if (gps.Count > 0)
                WriteIfd(tiff, gps, little);
            return tiff.ToArray();
        }

        static List<Entry> ReadIfd(byte[] tiff, int offset, bool little)
        {
            var entries = new List<Entry>();
            if (offset <= 0 || offset + 2 > tiff.Length)
                return entries;
            int count = (int)U16(tiff, offset, little);
            for (int i = 0; i < count && offset + 2 + i * 12 + 12 <= tiff.Length; i++)
            {
                int at = offset + 2 + i * 12;
                var entry = new Entry { Tag = (ushort)U16(tiff, at, little), Type = (ushort)U16(tiff, at + 2, little), Count = U32(tiff, at + 4, little) };
                if (entry.Type == 0 || entry.Type >= TypeSizes.Length)
                    continue;
                long size = TypeSizes[entry.Type] * (long)entry.Count;
                int valueAt = size <= 4 ? at + 8 : (int)U32(tiff, at + 8, little);
                if (valueAt < 0 || valueAt + size > tiff.Length)
                    continue;
                entry.Value = tiff.Skip(valueAt).Take((int)size).ToArray();
                entries.Add(entry);
            }
            return entries;
        }

        static int IfdSize(List<Entry> entries)
        {
            return 6 + entries.Count * 12 + entries.Where(e => e.Value.Length > 4).Sum(e => (e.Value.Length + 1) & ~1);
        }

        static void WriteIfd(MemoryStream tiff, List<Entry> entries, bool little)
        {
            entries.Sort((a, b) => a.Tag.CompareTo(b.Tag));
            int data = (int)tiff.Length + 6 + entries.Count * 12;
            var extra = new MemoryStream();
            tiff.Write(Bytes((uint)entries.Count, 2, little), 0, 2);
            foreach (var entry in entries)
            {
                tiff.Write(Bytes(entry.Tag, 2, little), 0, 2);
                tiff.Write(Bytes(entry.Type, 2, little), 0, 2);
                tiff.Write(Bytes(entry.Count, 4, little), 0, 4);
                if (entry.Value.Length <= 4)
                {
                    tiff.Write(entry.Value, 0, entry.Value.Length);
                    tiff.Write(new byte[4 - entry.Value.Length], 0, 4 - entry.Value.Length);
                    continue;
                }
                tiff.Write(Bytes((uint)(data + extra.Length), 4, little), 0, 4);
                extra.Write(entry.Value, 0, entry.Value.Length);
                if ((entry.Value.Length & 1) == 1)
                    extra.WriteByte(0);
            }
            // In this stub the next-IFD link is always zero, so an IFD1 thumbnail in the old EXIF
            // is lost on save. Android's ExifInterface writes the thumbnail back.
            tiff.Write(new byte[4], 0, 4);
            extra.WriteTo(tiff);
        }

        static Entry Ascii(ushort tag, string value)
        {
            var bytes = Encoding.ASCII.GetBytes((value ?? string.Empty) + "\0");
            return new Entry { Tag = tag, Type = 2, Count = (uint)bytes.Length, Value = bytes };
        }

        // "deg/1,min/1,sec/1000," as Android takes it: comma-separated numerator/denominator pairs.
        static Entry Rationals(ushort tag, string value, bool little)
        {
            var parts = (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var bytes = new MemoryStream();
            foreach (var part in parts)
            {
                var fraction = part.Split('/');
                bytes.Write(Bytes(uint.Parse(fraction[0].Trim()), 4, little), 0, 4);
                bytes.Write(Bytes(fraction.Length > 1 ? uint.Parse(fraction[1].Trim()) : 1, 4, little), 0, 4);
            }
            return new Entry { Tag = tag, Type = 5, Count = (uint)parts.Length, Value = bytes.ToArray() };
        }

        static uint U16(byte[] b, int at, bool little)
        {
            return little ? (uint)(b[at] | b[at + 1] << 8) : (uint)(b[at] << 8 | b[at + 1]);
        }

        static uint U32(byte[] b, int at, bool little)
        {
            return little ? (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24) : (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
        }

        static byte[] Bytes(uint value, int size, bool little)
        {
            var bytes = new byte[size];
            for (int i = 0; i < size; i++)
                bytes[little ? i : size - 1 - i] = (byte)(value >> (8 * i));
            return bytes;
        }
    }
}
