// Stands in for the ExifLib package: reads a JPEG's GPS tags through MetadataExtractor.
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;

namespace ExifLib
{
    public enum ExifGpsLatitudeRef
    {
        North,
        South
    }

    public enum ExifGpsLongitudeRef
    {
        East,
        West
    }

    public class JpegInfo
    {
        public double[] GpsLatitude = new double[3];
        public ExifGpsLatitudeRef GpsLatitudeRef;
        public double[] GpsLongitude = new double[3];
        public ExifGpsLongitudeRef GpsLongitudeRef;
    }

    public static class ExifReader
    {
        // A photo without GPS tags reads as 0/0, the app's "no location".
        public static JpegInfo ReadJpeg(Stream stream)
        {
            var info = new JpegInfo();
            var gps = JpegMetadataReader.ReadMetadata(stream).OfType<GpsDirectory>().FirstOrDefault();
            if (gps == null)
                return info;
            var latitude = gps.GetRationalArray(GpsDirectory.TagLatitude);
            var longitude = gps.GetRationalArray(GpsDirectory.TagLongitude);
            if (latitude != null && latitude.Length == 3)
                info.GpsLatitude = latitude.Select(r => r.ToDouble()).ToArray();
            if (longitude != null && longitude.Length == 3)
                info.GpsLongitude = longitude.Select(r => r.ToDouble()).ToArray();
            if (gps.GetString(GpsDirectory.TagLatitudeRef) == "S")
                info.GpsLatitudeRef = ExifGpsLatitudeRef.South;
            if (gps.GetString(GpsDirectory.TagLongitudeRef) == "W")
                info.GpsLongitudeRef = ExifGpsLongitudeRef.West;
            return info;
        }
    }
}
