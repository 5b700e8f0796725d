/*
 * Aligns a photo with a reference image. Four markers are found in each image within the given
 * diameter bounds, and the two marker sets locate the reference's corners in the photo. The photo
 * is then resampled between those corners into a 24-bit image of the reference's size, saved as
 * PNG, and the found points are printed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace AutoRegistration.Example
{
    // Registers a photographed marker pattern against its reference image
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Needs five arguments; extra ones are ignored, and fewer print the usage and return
            // 1.
            if (args.Length < 5)
            {
                Console.WriteLine("usage: AutoRegistration.Example.exe REFERENCE PHOTO OUTPUT MIN_DIAMETER MAX_DIAMETER");
                return 1;
            }

            Bitmap reference = new Bitmap(args[0]);
            Bitmap photo = new Bitmap(args[1]);
            // int.Parse throws on non-numeric text instead of returning 1.
            int min_diameter = int.Parse(args[3]);
            int max_diameter = int.Parse(args[4]);

            ImageProcessing processing = new ImageProcessing();
            Point[] Reference_Markers = new Point[4];
            Point[] Selected_Markers = new Point[4];
            processing.IdentifyMarkerPositions(reference, min_diameter, max_diameter, Reference_Markers);
            processing.IdentifyMarkerPositions(photo, min_diameter, max_diameter, Selected_Markers);

            Point[] Corner_Positions = new Point[4];
            // Both marker arrays must be filled before this call, since it works from their
            // positions.
            processing.GetCornerPositions(reference.Width, reference.Height, Reference_Markers, Selected_Markers, Corner_Positions);

            Bitmap output = new Bitmap(reference.Width, reference.Height, PixelFormat.Format24bppRgb);
            processing.GeometricTransformation(photo, output, Corner_Positions);
            output.Save(args[2], ImageFormat.Png);

            Console.WriteLine("reference markers: " + string.Join(" ", Reference_Markers));
            Console.WriteLine("photo markers:     " + string.Join(" ", Selected_Markers));
            Console.WriteLine("corners in photo:  " + string.Join(" ", Corner_Positions));
            return 0;
        }
    }
}
