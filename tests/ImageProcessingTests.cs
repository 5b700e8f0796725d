/*
 * Uses xUnit to pin down what each ImageProcessing step yields on small synthetic bitmaps and
 * arrays, from reducing a bitmap to gray values, through filtering and edge detection, to finding
 * four markers and resampling a photo between corners. Arrays are laid out row by row, so the
 * value at column c, row r of a w-wide image sits at c + r * w, as the index sums in the tests
 * show. Expected numbers are worked out by hand from the inputs, so changing a step's scaling or
 * border handling means recomputing them here.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Xunit;

namespace AutoRegistration.Tests
{
    public class ImageProcessingTests
    {
        /// <summary>
        /// xUnit creates a new instance of this class for each test, so this object carries nothing
        /// from one test to the next.
        /// </summary>
        private readonly ImageProcessing processing = new ImageProcessing();

        // A bitmap of the given format whose first row starts with 'bytes'; the rest is 0
        private static Bitmap BitmapWithBytes(int width, int height, PixelFormat format, params byte[] bytes)
        {
            Bitmap bitmap = new Bitmap(width, height, format);
            BitmapData bd = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, format);
            // Clears every row, including the padding that Stride adds, so everything after the
            // given bytes reads as 0.
            Marshal.Copy(new byte[bd.Stride * height], 0, bd.Scan0, bd.Stride * height);
            // Writes the bytes from the start of the first row; their count must not exceed Stride
            // * height.
            Marshal.Copy(bytes, 0, bd.Scan0, bytes.Length);
            bitmap.UnlockBits(bd);
            return bitmap;
        }

        // Job 1: each value is the mean of a 2x2 block over its three colour bytes
        [Fact]
        public void CreateDiminishedArray_AveragesBlocks()
        {
            Bitmap bitmap = new Bitmap(4, 2, PixelFormat.Format24bppRgb);
            bitmap.SetPixel(0, 0, Color.FromArgb(30, 60, 90));
            bitmap.SetPixel(1, 1, Color.FromArgb(12, 0, 0));
            bitmap.SetPixel(3, 0, Color.FromArgb(240, 240, 240));
            double[] array = new double[2];

            // Factor 2 turns the 4x2 bitmap into two blocks of four pixels: the left sums 30 + 60
            // + 90 + 12 = 192 over 12 bytes, giving 16, and the right holds only 240 * 3 = 720,
            // giving 60.
            Assert.True(processing.CreateDiminishedArray(bitmap, array, 2));
            Assert.Equal((30 + 60 + 90 + 12) / 12.0, array[0], 6);
            Assert.Equal(720 / 12.0, array[1], 6);
        }

        // 8-bit pixels are read as one byte, 32-bit as four with the fourth skipped
        [Theory]
        [InlineData(PixelFormat.Format8bppIndexed, new byte[] { 0, 90 }, 90.0)]
        [InlineData(PixelFormat.Format32bppRgb, new byte[] { 0, 0, 0, 255, 30, 60, 90, 255 }, 60.0)]
        public void CreateDiminishedArray_ReadsOtherFormats(PixelFormat format, byte[] bytes, double expected)
        {
            double[] array = new double[2];

            // Factor 1 keeps one value per pixel, so array[1] is the second pixel: 90 for the
            // 8-bit byte, and (30 + 60 + 90) / 3 = 60 for the 32-bit pixel, where counting the 255
            // would give 108.75.
            Assert.True(processing.CreateDiminishedArray(BitmapWithBytes(2, 1, format, bytes), array, 1));
            Assert.Equal(expected, array[1], 6);
        }

        [Fact]
        public void CreateDiminishedArray_RefusesNullAndOtherFormats()
        {
            double[] array = new double[4];

            // Null and a 16-bit 565 bitmap are both refused with false rather than an exception.
            Assert.False(processing.CreateDiminishedArray(null, array, 1));
            Assert.False(processing.CreateDiminishedArray(new Bitmap(2, 2, PixelFormat.Format16bppRgb565), array, 1));
        }

        // Job 2
        [Fact]
        public void CropArray_CopiesGrayPatch()
        {
            Bitmap bitmap = new Bitmap(6, 6, PixelFormat.Format24bppRgb);
            // Each pixel's gray is col * 10 + row, so a value names its place: 32 is column 3, row
            // 2.
            for (int row = 0; row < 6; row++)
                for (int col = 0; col < 6; col++)
                    bitmap.SetPixel(col, row, Color.FromArgb(col * 10 + row, col * 10 + row, col * 10 + row));
            double[] array = new double[4];

            // The expected 2x2 patch starts at column 3, row 2 and is filled row by row: 32 and 42
            // from row 2, then 33 and 43 from row 3.
            Assert.True(processing.CropArray(bitmap, array, 2, 3, 2));
            Assert.Equal(new double[] { 32, 42, 33, 43 }, array);
        }

        // Job 3: the largest value becomes 255, the others scale with it and are truncated
        [Fact]
        public void CreateBitmapFromArray_ScalesToLargest()
        {
            // 510 is the largest value, so every value is multiplied by 255 / 510 = 0.5: 100
            // becomes 50, and 255 becomes 127.5, truncated to 127. Index 1 lands at (1, 0) and
            // index 2 at (0, 1).
            Bitmap bitmap = processing.CreateBitmapFromArray(new double[] { 510, 100, 0, 255 }, 2, 2);

            Assert.Equal(PixelFormat.Format24bppRgb, bitmap.PixelFormat);
            Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(50, 50, 50).ToArgb(), bitmap.GetPixel(1, 0).ToArgb());
            Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), bitmap.GetPixel(0, 1).ToArgb());
            Assert.Equal(Color.FromArgb(127, 127, 127).ToArgb(), bitmap.GetPixel(1, 1).ToArgb());
            // A null array gives a null bitmap rather than an exception.
            Assert.Null(processing.CreateBitmapFromArray(null, 2, 2));

            // No positive value: nothing to scale, and negative values are black
            bitmap = processing.CreateBitmapFromArray(new double[] { 0, -10, 0, 0 }, 2, 2);
            Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(0, 0, 0).ToArgb(), bitmap.GetPixel(1, 0).ToArgb());
        }

        // Job 4: the mean spreads an impulse, the median removes it from a ramp; borders keep their values
        [Fact]
        public void NoiseFilters_SpreadOrRemoveImpulse()
        {
            double[] smooth = new double[25];
            smooth[12] = 90; smooth[0] = 9;
            double[] median = new double[25];
            // A ramp of col + row runs from 0 at the top left to 8 at the bottom right; the
            // centre's 4 is then replaced by an impulse of 90.
            for (int i = 0; i < 25; i++) median[i] = i % 5 + i / 5;
            median[12] = 90;

            // The expected centre of 10 holds only if each mean uses unfiltered values. Index 12's
            // window holds just the 90, and 90 / 9 = 10, whereas the already averaged 11, 10, 10
            // and 10 at indices 6, 7, 8 and 11 would raise it.
            processing.InPlace3x3Smooth(smooth, 5, 5);
            processing.InPlace3x3Median(median, 5, 5);

            Assert.Equal(10, smooth[12], 6);
            // Index 6, at column 1, row 1, sees both the corner 9 and the centre 90: (9 + 90) / 9
            // = 11.
            Assert.Equal(11, smooth[6], 6);
            Assert.Equal(9, smooth[0]);
            // The centre's window holds 2, 3, 4, 3, 90, 5, 4, 5, 6; sorted, the fifth of nine is
            // 4, so the impulse vanishes and the ramp's own value returns.
            Assert.Equal(4, median[12]);
            Assert.Equal(0, median[0]);
        }

        // Job 5: the largest response sits on the point; negative responses and the border are 0
        [Fact]
        public void InPlaceKeepPeaks_KeepsBrightPoint()
        {
            double[] array = new double[169];
            // A single point of 100 sits at column 6, row 6 of a 13x13 array, with every other
            // value 0.
            array[6 + 6 * 13] = 100;

            processing.InPlaceKeepPeaks(array, 13, 13);

            // 300 and 150 are 3 and 1.5 times the point's value, at the point and one column over.
            Assert.Equal(300, array[6 + 6 * 13], 6);
            Assert.Equal(150, array[7 + 6 * 13], 6);
            Assert.Equal(0, array[9 + 6 * 13]); // -0.5 * 100 before the clip
            Assert.Equal(0, array[2 + 6 * 13]);
        }

        // Job 6: a vertical step gives 255 beside it, 0 on the flat parts and the border;
        // an impulse shows each Sobel weight on one neighbour
        [Fact]
        public void Sobel_FindsEdges()
        {
            double[] step = new double[30];
            for (int row = 0; row < 5; row++)
                for (int col = 3; col < 6; col++) step[col + row * 6] = 100;
            double[] edges = new double[30];

            // At columns 2 and 3 the horizontal Sobel sum is 100 + 200 + 100 = 400, the largest
            // anywhere, and it maps to 255. Columns 1 and 4 see no change across their windows and
            // give 0.
            processing.Sobel(step, 6, 5, 1.0, edges);

            double[] expected = { 0, 0, 255, 255, 0, 0 };
            for (int col = 0; col < 6; col++) Assert.Equal(expected[col], edges[col + 2 * 6], 6);
            Assert.Equal(0, edges[2]);

            double[] impulse = new double[25];
            impulse[12] = 50;
            // The 30-value edges array is reused, and only the 3x3 around index 12 is checked.
            processing.Sobel(impulse, 5, 5, 1.0, edges);

            // Beside the impulse one Sobel sum gets weight 2, so 2 * 50 = 100, the largest, which
            // maps to 255. A diagonal gets weight 1 in both sums, sqrt(50² + 50²) = 70.7, which
            // scales to 255 / sqrt(2). At the impulse itself the sums cancel to 0.
            double diagonal = 255 / System.Math.Sqrt(2);
            expected = new[] { diagonal, 255, diagonal, 255, 0, 255, diagonal, 255, diagonal };
            // i walks the 3x3 around index 12 row by row: 6 + i % 3 + i / 3 * 5 gives indices 6 to
            // 8, 11 to 13 and 16 to 18.
            for (int i = 0; i < 9; i++) Assert.Equal(expected[i], edges[6 + i % 3 + i / 3 * 5], 6);
        }

        [Fact]
        public void Sobel_MultiplierBelowOneLeavesOutput()
        {
            double[] input = new double[25];
            input[12] = 50;
            double[] edges = new double[25];
            // Filling with 7 makes any write visible.
            for (int i = 0; i < 25; i++) edges[i] = 7;

            // With a multiplier of 0.5 the test expects no value of edges to change.
            processing.Sobel(input, 5, 5, 0.5, edges);

            Assert.All(edges, value => Assert.Equal(7, value));
        }

        // A centre is valid only where the mean edge strength around it is low
        [Fact]
        public void IsItValidMarker_NeedsFlatInterior()
        {
            double[] edges = new double[400];
            // The edge map is 0 in columns 0 to 9 and 100 in columns 10 to 19, the same on every
            // row.
            for (int row = 0; row < 20; row++)
                for (int col = 10; col < 20; col++) edges[col + row * 20] = 100;

            // Only the fourth argument changes between the calls, and the map differs only across
            // columns, so it picks the column: 4 lies in the zero half, 15 among the 100s.
            Assert.True(processing.IsItValidMarker(edges, 20, 20, 4, 10, 100, 6));
            Assert.False(processing.IsItValidMarker(edges, 20, 20, 15, 10, 100, 6));
        }

        // Job 7: four white circles on a dark ground, found in the order of the quarters;
        // the second case puts the first circle nearer the corner than half the 96-pixel crop
        [Theory]
        [InlineData(120, 100)]
        [InlineData(40, 30)]
        public void IdentifyMarkerPositions_FindsFourCircles(int first_x, int first_y)
        {
            // Centres run top left, top right, bottom right, bottom left, and the markers must
            // come back in that order.
            Point[] centres = { new Point(first_x, first_y), new Point(520, 110), new Point(510, 380), new Point(130, 370) };
            Bitmap bitmap = new Bitmap(640, 480, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Black);
                // Each circle is 50 pixels across, inside the 40 to 80 diameter bounds passed
                // below.
                foreach (Point centre in centres) graphics.FillEllipse(Brushes.White, centre.X - 25, centre.Y - 25, 50, 50);
            }
            Point[] markers = new Point[4];

            processing.IdentifyMarkerPositions(bitmap, 40, 80, markers);

            // Each found centre may miss its circle's centre by up to 2 pixels on each axis.
            for (int i = 0; i < 4; i++)
            {
                Assert.InRange(markers[i].X, centres[i].X - 2, centres[i].X + 2);
                Assert.InRange(markers[i].Y, centres[i].Y - 2, centres[i].Y + 2);
            }
        }

        // Job 8: a photo taken at a slant, where the upper and lower marker lines are not parallel
        [Fact]
        public void GetCornerPositions_FollowsSlantedLines()
        {
            Point[] reference = { new Point(100, 100), new Point(700, 100), new Point(700, 500), new Point(100, 500) };
            // The left markers stay at x = 100 and the right at x = 700, so x keeps its scale. The
            // top line drops 30 over 600 pixels and the bottom 150, so the vertical scale grows to
            // the right.
            Point[] selected = { new Point(100, 105), new Point(700, 135), new Point(700, 675), new Point(100, 525) };
            Point[] corners = new Point[4];

            // At x = 800 the lines extend to y = 140 and y = 700, 560 pixels for the reference's
            // 400, a scale of 1.4. So y = 600 maps to 140 + 500 * 1.4 = 840 and y = 0 to 140 - 100
            // * 1.4 = 0. At x = 0 the lines sit at 100 and 500, leaving 0 and 600.
            processing.GetCornerPositions(800, 600, reference, selected, corners);

            Assert.Equal(new[] { new Point(0, 0), new Point(800, 0), new Point(800, 840), new Point(0, 600) }, corners);
        }

        // Job 9: corners shifted by (5, 3) bring a spot back by (5, 3), gray from its first byte
        [Fact]
        public void GeometricTransformation_SamplesInsideCorners()
        {
            Bitmap input = new Bitmap(40, 30, PixelFormat.Format24bppRgb);
            input.SetPixel(20, 15, Color.FromArgb(10, 50, 200));
            Bitmap output = new Bitmap(40, 30, PixelFormat.Format24bppRgb);
            // The corners span the input's own 40x30 size offset by (5, 3), so output pixel (15,
            // 12) takes input pixel (20, 15).
            Point[] corners = { new Point(5, 3), new Point(45, 3), new Point(45, 33), new Point(5, 33) };

            processing.GeometricTransformation(input, output, corners);

            // A 24bppRgb pixel stores blue first, so the gray is the blue 200. Both neighbours
            // stay black, so the spot is not spread.
            Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), output.GetPixel(15, 12).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), output.GetPixel(16, 12).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), output.GetPixel(15, 13).ToArgb());
        }

        [Fact]
        public void GeometricTransformation_LeavesOutputWithoutCornersOr32bppRgb()
        {
            Bitmap input = new Bitmap(40, 30, PixelFormat.Format24bppRgb);
            input.SetPixel(20, 15, Color.White);
            Bitmap output = new Bitmap(40, 30, PixelFormat.Format24bppRgb);
            output.SetPixel(20, 15, Color.Red);
            // The first two corners coincide, and the test expects the output untouched, so its
            // red pixel survives.
            Point[] corners = { new Point(0, 0), new Point(0, 0), new Point(40, 30), new Point(0, 30) };

            processing.GeometricTransformation(input, output, corners);
            Assert.Equal(Color.Red.ToArgb(), output.GetPixel(20, 15).ToArgb());

            Bitmap input32 = new Bitmap(40, 30, PixelFormat.Format32bppRgb);
            input32.SetPixel(20, 15, Color.White);
            // With a proper top-right corner the only change left is the 32bppRgb input, and the
            // output again keeps its red.
            corners[1] = new Point(40, 0);
            processing.GeometricTransformation(input32, output, corners);
            Assert.Equal(Color.Red.ToArgb(), output.GetPixel(20, 15).ToArgb());
        }
    }
}
