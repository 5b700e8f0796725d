using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AutoRegistration
{
    /// <summary>
    /// Image helpers for marker registration. Every image here is a one-dimensional array in
    /// row-major order, so pixel (col, row) sits at index col + row * width.
    /// </summary>
    public class ImageProcessing
    {
        // Create a single-color array from an input image
        // The input and output are by references: no images or arrays are copied when calling functions
        // The output array must have the equal or larger length than the number of pixels of the diminished image
        // Any existing values stored in the input array would be lost upon calling this function
        // Function returns 'false' if any of the input/output parameters is 'null' or not properly initialized
        // It also returns 'false' for an unrecognized color format (it accepts only 8-bit, 24-bit amd 32-bit)
        public bool CreateDiminishedArray(Bitmap input_bmp, double[] array, int diminish)
        {
            // A null or empty input gives false before any lock is taken. The output array's
            // length is not checked here.
            bool validParameters = input_bmp != null && input_bmp.Width != 0 && input_bmp.Height != 0 && array != null;

            if (!validParameters) return false;

            // Only the first three bytes of each pixel are read. In 32-bit formats the fourth byte
            // is skipped.
            int numBytesPerPixel = 0;
            if (input_bmp.PixelFormat == PixelFormat.Format8bppIndexed) numBytesPerPixel = 1;
            else if (input_bmp.PixelFormat == PixelFormat.Format24bppRgb) numBytesPerPixel = 3;
            else if (input_bmp.PixelFormat == PixelFormat.Format32bppRgb ||
                input_bmp.PixelFormat == PixelFormat.Format32bppArgb) numBytesPerPixel = 4;
            else return false;

            // Now we extract the bytes from the input bitmap
            Rectangle rect = new Rectangle(0, 0, input_bmp.Width, input_bmp.Height);
            // Locking the bitmap in memory implies that its address will not change
            BitmapData bd = input_bmp.LockBits(rect, ImageLockMode.ReadOnly, input_bmp.PixelFormat);
            // The address of the first pixel is called scan0
            IntPtr scan0 = bd.Scan0;
            // The stride is the length of a row of pixels in the memory, which may be larger 
            // than the width of the bitmap, because the stride is required to be a multiple 
            //  of 4
            int stride = (bd.Width * numBytesPerPixel + 3) / 4 * 4;
            // Stride is worked out from the width, rounded up to a multiple of 4, rather than read
            // from bd.Stride. For example, a 24-bit image 101 pixels wide gives 303 bytes, which
            // rounds up to 304.
            int num_total = stride * bd.Height; // Total number of bytes in the input bitmap
            // Creating an array that will store the bytes from the bitmap
            // Later we only need to take account of 'numBytesPerPixel' bytes per pixel
            byte[] searching_bytes = new byte[num_total];
            // Copy bytes from the bitmap into our array
            Marshal.Copy(scan0, searching_bytes, 0, num_total);

            // Integer division drops any leftover edge pixels. For example, 1023 / 4 gives 255
            // output columns, and the last 3 input columns are never read.
            int width = input_bmp.Width / diminish; int height = input_bmp.Height / diminish;

            // It will be needed to average neighbouring color bytes in case of color images
            // So each element of the diminished array will be an average color: a grayscale
            // 'numBytesPerPixel' is the number of bytes referring to each pixel
            // e.g. for 8-bit image, it is 1
            // for 24-bit image, it is 3, because the 3 bytes are blue (Here, 'blue' refers to min significant
            // red green are the next two bytes
            // For 32-bit images, it is 4, the fourth byte is negleted in our application
            float divisor = diminish * diminish;
            // The divisor turns a block sum into a mean. For diminish 4 on a colour image it is 4
            // * 4 * 3 = 48, so the result stays in 0..255.
            divisor *= numBytesPerPixel == 1 ? 1.0F : 3.0F;

            // With diminish 1 each output value is a single pixel, so the block loops are skipped.
            if (diminish == 1)
            {
                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        double average_value = 0.0;

                        switch (numBytesPerPixel)
                        {
                            case 1: // In grayscale, because each pixel represented by a single byte, this is simple
                                average_value = searching_bytes[col + row * stride];
                                break;

                            case 3: // For rgb: we average the three neighbouring bytes
                            case 4:
                                average_value += searching_bytes[numBytesPerPixel * col + row * stride];
                                average_value += searching_bytes[numBytesPerPixel * col + 1 + row * stride];
                                average_value += searching_bytes[numBytesPerPixel * col + 2 + row * stride];
                                break;
                            default: break;
                        }

                        // Simple average
                        array[col + row * width] = average_value / divisor;
                    }
                }
            }
            else
            {
                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        double average_value = 0.0;

                        // The block for output (col, row) covers input columns col * diminish up
                        // to col * diminish + diminish - 1, and the same for rows.
                        switch (numBytesPerPixel)
                        {
                            case 1:
                                for (int offset_row = 0; offset_row < diminish; offset_row++)
                                {
                                    for (int offset_col = 0; offset_col < diminish; offset_col++)
                                    {
                                        average_value += searching_bytes[col * diminish + offset_col + (row * diminish + offset_row) * stride];
                                    }
                                }
                                break;
                            case 3:
                            case 4:
                                for (int offset_row = 0; offset_row < diminish; offset_row++)
                                {
                                    for (int offset_col = 0; offset_col < diminish; offset_col++)
                                    {
                                        average_value += searching_bytes[numBytesPerPixel * (col * diminish + offset_col) + (row * diminish + offset_row) * stride];
                                        average_value += searching_bytes[numBytesPerPixel * (col * diminish + offset_col) + 1 + (row * diminish + offset_row) * stride];
                                        average_value += searching_bytes[numBytesPerPixel * (col * diminish + offset_col) + 2 + (row * diminish + offset_row) * stride];
                                    }
                                }
                                break;
                            default: break;
                        }

                        array[col + row * width] = average_value / divisor;
                    }
                }
            }

            // Release the lock
            input_bmp.UnlockBits(bd);

            return true;
        }

        /// <summary>
        /// Builds a 24-bit gray bitmap, scaled so that the largest array value becomes 255.
        /// </summary>
        public Bitmap CreateBitmapFromArray(double[] Input_Array, int width, int height)
        {
            // Null or zero-sized input gives null. The array must hold at least width * height
            // values.
            bool valid = Input_Array != null && width != 0 && height != 0;
            if (!valid) return null;

            // Compute maximum pixel value: Normalize to attain intensities in range 0 to 255 (B/W 0 - 255)
            double max = 0;
            // max starts at 0, so an array of only negative or zero values leaves max at 0.
            for (int i = 0; i < width * height; i++)
            {
                if (Input_Array[i] > max) max = Input_Array[i]; // Skip adding negative values, however unnecessary
            }

            // For example, a maximum of 510 gives a multiplier of 0.5, so 510 maps to 255 and 100
            // maps to 50.
            double multiplier = 255 / max; // Multiply with this value to scale to [0 - 255]

            // We will convert 'Input_Array' into a bitmap
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb); // We cannot localize its address, forced to use C# built-in 'setpixel()' function

            // Create a bitmap off the input array
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    // Normalize the value to [0 - 255]
                    double val = Input_Array[col + row * width];
                    val *= multiplier;
                    // Values above 255 are clamped, and negative values, or NaN where max is 0,
                    // give 0. The cast truncates toward zero rather than rounding.
                    int val_int = val > 255 ? 255 : val > 0 ? (int)val : 0;
                    bitmap.SetPixel(col, row, Color.FromArgb(val_int, val_int, val_int)); // Set the pixel to the normalized value, in the range 0-255
                }
            }
            return bitmap;
        }

        /// <summary>
        /// 3x3 Sobel gradient magnitude. The result is scaled so the strongest edge maps to 255 *
        /// multiplier, then clamped at 255. Edge_Array must hold width * height values.
        /// </summary>
        public void Sobel(double[] Input_Array, int width, int height, double multiplier, double[] Edge_Array)
        {
            // Check conditions of input/output parameters
            var valid = Input_Array != null && Edge_Array != null && width != 0 && height != 0;
            if (!valid) return;
            // A multiplier below 1 leaves Edge_Array unchanged.
            if (multiplier < 1.0) return; // Is never needed less than 1.0

            int num = width * height;

            // Create a temporary array to store approximation to grayscale derivative in x direction
            double[] xDeriv = new double[num];

            // The top and bottom rows, and the first and last columns, have no full 3x3
            // neighbourhood, so their derivative is set to 0.
            for (int col = 0; col < width; col++)
            {
                xDeriv[col] = 0;
                xDeriv[col + (height - 1) * width] = 0;
            }

            for (int row = 1; row < height - 1; row++)
            {
                xDeriv[row * width] = 0;

                // Horizontal kernel: the right column minus the left column, with weights 1, 2, 1
                // from top to bottom.
                for (int col = 1; col < width - 1; col++)
                {
                    double temporary_calc = 0;
                    temporary_calc -= Input_Array[col - 1 + (row - 1) * width];
                    temporary_calc += Input_Array[col + 1 + (row - 1) * width];

                    temporary_calc -= 2 * Input_Array[col - 1 + row * width];
                    temporary_calc += 2 * Input_Array[col + 1 + row * width];

                    temporary_calc -= Input_Array[col - 1 + (row + 1) * width];
                    temporary_calc += Input_Array[col + 1 + (row + 1) * width];

                    xDeriv[col + row * width] = temporary_calc;
                }

                xDeriv[width - 1 + row * width] = 0;
            }

            // Approximation to grayscale derivative in y direction
            double[] yDeriv = new double[num];

            for (int col = 0; col < width; col++)
            {
                yDeriv[col] = 0;
                yDeriv[col + (height - 1) * width] = 0;
            }

            for (int row = 1; row < height - 1; row++)
            {
                yDeriv[row * width] = 0;

                // Vertical kernel: the bottom row minus the top row, with weights 1, 2, 1 from
                // left to right.
                for (int col = 1; col < width - 1; col++)
                {
                    double temporary_calc = 0;
                    temporary_calc -= Input_Array[col - 1 + (row - 1) * width];
                    temporary_calc -= 2 * Input_Array[col + (row - 1) * width];
                    temporary_calc -= Input_Array[col + 1 + (row - 1) * width];

                    temporary_calc += Input_Array[col - 1 + (row + 1) * width];
                    temporary_calc += 2 * Input_Array[col + (row + 1) * width];
                    temporary_calc += Input_Array[col + 1 + (row + 1) * width];

                    yDeriv[col + row * width] = temporary_calc;
                }

                yDeriv[width - 1 + row * width] = 0;
            }

            // Approximation of 2D gradient into edge array
            double[] edge = new double[num];
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    // Gradient magnitude, sqrt(gx^2 + gy^2). For example, gx = 3 and gy = 4 give
                    // 5.
                    edge[col + row * width] = Math.Sqrt(Math.Pow(xDeriv[col + row * width], 2) + Math.Pow(yDeriv[col + row * width], 2));
                }
            }

            // Calculate maximum pixel value in the image
            double max = 0;

            for (int i = 0; i < num; i++)
            {
                if (edge[i] > max) max = edge[i];
            }

            // We scale the edge values (against saturation limit) and apply multiplier
            // Without any edge max is 0, and the output is all 0.
            double multiplier2 = max > 0 ? 255 / max : 0;

            // With multiplier 2, edges at half the maximum or stronger all clamp to 255. This
            // raises the contrast of weak edges.
            multiplier2 *= multiplier;

            for (int i = 0; i < num; i++)
            {
                double converted = multiplier2 * edge[i];
                // Output values always lie in 0..255.
                Edge_Array[i] = converted > 255 ? 255 : converted;
            }
        }

        // Smoothing the exact original array.
        // This function is called usually before 'Sobel' in case the image is too noisy
        public void InPlace3x3Smooth(double[] Array, int width, int height)
        {
            // 3x3 box mean, written back into the same array. Border rows and columns keep their
            // original values.
            if (Array == null || width == 0 || height == 0) return;

            int num = width * height;
            double[] cloned_array = new double[num];

            // The filter reads from this copy so that pixels already smoothed in this pass do not
            // feed into their neighbours.
            for (int i = 0; i < num; i++) cloned_array[i] = Array[i];

            for (int row = 1; row < height - 1; row++)
            {
                for (int col = 1; col < width - 1; col++)
                {
                    double sum;
                    // Row 1
                    sum = cloned_array[col - 1 + (row - 1) * width];
                    sum += cloned_array[col + (row - 1) * width];
                    sum += cloned_array[col + 1 + (row - 1) * width];
                    // Row 2
                    sum += cloned_array[col - 1 + row * width];
                    sum += cloned_array[col + row * width];
                    sum += cloned_array[col + 1 + row * width];
                    // Row 3
                    sum += cloned_array[col - 1 + (row + 1) * width];
                    sum += cloned_array[col + (row + 1) * width];
                    sum += cloned_array[col + 1 + (row + 1) * width];
                    // Save the smooth version
                    Array[col + row * width] = sum / 9;
                }
            }
        }

        // A median filter, which is a non-linear filter, works better in many cases
        public void InPlace3x3Median(double[] Array, int width, int height)
        {
            // 3x3 median, written in place. Border rows and columns keep their original values.
            if (Array == null || width == 0 || height == 0) return;

            int num = width * height;
            double[] cloned_array = new double[num];

            // The filter reads from this copy so that the output does not depend on scan order.
            for (int i = 0; i < num; i++) cloned_array[i] = Array[i];

            // Holds the 3x3 neighbourhood of the current element
            double[] values = new double[9];

            for (int row = 1; row < height - 1; row++)
            {
                for (int col = 1; col < width - 1; col++)
                {
                    // Save all values of the 3x3 neighbour
                    values[0] = cloned_array[col - 1 + (row - 1) * width];
                    values[1] = cloned_array[col + (row - 1) * width];
                    values[2] = cloned_array[col + 1 + (row - 1) * width];

                    values[3] = cloned_array[col - 1 + row * width];
                    values[4] = cloned_array[col + row * width];
                    values[5] = cloned_array[col + 1 + row * width];

                    values[6] = cloned_array[col - 1 + (row + 1) * width];
                    values[7] = cloned_array[col + (row + 1) * width];
                    values[8] = cloned_array[col + 1 + (row + 1) * width];

                    // Now sort them in ascending order using bubble sort
                    bool changes = true;
                    // Bubble sort on the nine neighbours. The loop repeats until a full pass makes
                    // no swap.
                    while (changes)
                    {
                        changes = false;
                        for (int i = 0; i < 8; i++)
                        {
                            if (values[i] > values[i + 1])
                            {
                                double temp = values[i];
                                values[i] = values[i + 1];
                                values[i + 1] = temp;
                                changes = true;
                            }
                        }
                    }

                    // Save the 5th value after sorting: this is the median
                    Array[col + row * width] = values[4];
                }
            }
        }

        // A possible example application is to locate CT scan markers
        // They are white spheres
        // Appearance of these circles closely resemble a peak pattern
        // This function applies a 7x7 kernel on the input
        public void InPlaceKeepPeaks(double[] Array, int width, int height)
        {
            // Sparse 7x7 kernel that strengthens bright central peaks. A positive centre cross is
            // surrounded by negative samples three pixels out.
            if (Array == null || width == 0 || height == 0) return;

            int num = width * height;
            double[] cloned_array = new double[num];

            for (int i = 0; i < num; i++)
            {
                cloned_array[i] = Array[i];
                // The output starts at zero, so the 3-pixel border stays 0 after the filter.
                Array[i] = 0.0;
            }

            for (int row = 3; row < height - 3; row++)
            {
                for (int col = 3; col < width - 3; col++)
                {
                    // These are not the unique selection of factors
                    double temp = 0.0;

                    temp -= 0.5 * cloned_array[col - 1 + (row - 3) * width];
                    temp -= 0.5 * cloned_array[col + (row - 3) * width];
                    temp -= 0.5 * cloned_array[col + 1 + (row - 3) * width];

                    temp -= 0.5 * cloned_array[col - 3 + (row - 1) * width];
                    temp += 0.7 * cloned_array[col - 1 + (row - 1) * width];
                    temp += 1.5 * cloned_array[col + (row - 1) * width];
                    temp += 0.7 * cloned_array[col + 1 + (row - 1) * width];
                    temp -= 0.5 * cloned_array[col + 3 + (row - 1) * width];

                    temp -= 0.5 * cloned_array[col - 3 + row * width];
                    temp += 1.5 * cloned_array[col - 1 + row * width];
                    temp += 3.0 * cloned_array[col + row * width];
                    temp += 1.5 * cloned_array[col + 1 + row * width];
                    temp -= 0.5 * cloned_array[col + 3 + row * width];

                    temp -= 0.5 * cloned_array[col - 3 + (row + 1) * width];
                    temp += 0.7 * cloned_array[col - 1 + (row + 1) * width];
                    temp += 1.5 * cloned_array[col + (row + 1) * width];
                    temp += 0.7 * cloned_array[col + 1 + (row + 1) * width];
                    temp -= 0.5 * cloned_array[col + 3 + (row + 1) * width];

                    temp -= 0.5 * cloned_array[col - 1 + (row + 3) * width];
                    temp -= 0.5 * cloned_array[col + (row + 3) * width];
                    temp -= 0.5 * cloned_array[col + 1 + (row + 3) * width];

                    // Negative responses are clipped to 0, so only peaks remain.
                    if (temp < 0.0) temp = 0.0;

                    Array[col + row * width] = temp;
                }
            }
        }

        /// <summary>
        /// Accepts a candidate centre (i, j) only when the mean edge strength in the surrounding
        /// window is no more than 5% of score. The window spans radius / 2 each side, clipped to
        /// the image.
        /// </summary>
        public bool IsItValidMarker(double[] Edge_Array, int width, int height, int i, int j, double score, int radius)
        {
            // This factor may be selected slightly different
            const double ratio = 0.05;

            bool valid = Edge_Array != null && width != 0 && height != 0;
            if (!valid) return false;

            double sum = 0;

            // i is the column and j is the row. For example, radius 10 at (100, 50) gives columns
            // 95..104 and rows 45..54, because the upper bounds are exclusive.
            int i1 = Math.Max(0, i - radius / 2);
            int i2 = Math.Min(width - 1, i + radius / 2);
            int j1 = Math.Max(0, j - radius / 2);
            int j2 = Math.Min(height - 1, j + radius / 2);

            // Near a corner of the image the clipped window can have zero width. The division
            // below then gives infinity or NaN, and the comparison returns true.
            double num = (i2 - i1) * (j2 - j1);

            for (int row = j1; row < j2; row++)
            {
                for (int col = i1; col < i2; col++)
                {
                    sum += Edge_Array[col + row * width];
                }
            }

            sum /= num;

            // A circle centre should sit in a flat interior. A high mean edge means the point lies
            // on a textured area.
            return !(sum > ratio * score);
        }

        // Locate the positions of the 4 circular markers in the image that are likely to
        // be the markers
        // Positions are stored in Markers[num_corners]
        // 'Edge_Array' is a one-dimensional array, its dimensions are 'width' x 'height'
        // It is the output of the edge detector, such as the Sobel function
        // Please notice that I assume that the markers are white circles on a dark background
        public void DetectCircularMarkers(double[] Edge_Array, int width, int height, int Min_Diameter, int Max_Diameter, Point[] Markers)
        {
            // Hough-style circle vote over edge pixels, run once for each radius from Min_Diameter
            // / 2 up to Max_Diameter / 2 - 1. Markers must hold at least 4 points: 0 top-left, 1
            // top-right, 2 bottom-right, 3 bottom-left.
            var valid = Edge_Array != null && width != 0 && height != 0 && Max_Diameter > Min_Diameter;
            if (!valid) return;
            // Invalid input leaves Markers unchanged.
            if (Markers == null) return;

            // Edge pixels below this strength cast no vote.
            double originalLowerThreshold = 5; // There will be another threshold limit adjusted for smaller circle sizes

            int num = width * height;

            double[] score_array = new double[num];

            // These scores keep their value across radii, so each quadrant ends with the best
            // candidate found at any radius.
            double[] scores = new double[4]; // Save the values of the scores for 4 markers in the 4 dorders of the input image

            for (int i = 0; i < 4; i++) scores[i] = 0.0;

            // The circle is stepped in about pi * Max_Diameter angles, which stays under the 4 *
            // Max_Diameter offset pairs allocated here. For example, Max_Diameter 40 gives about
            // 126 steps against room for 160 pairs.
            int num_offsets = Max_Diameter * 4; // Maximum width of the ring we consider is the maximum number of offsets we need to keep in the memory
            int num_offsets_found = 0;
            int[] offsets = new int[2 * num_offsets]; // This array will store the relative (from the center of the circle) of the (x,y)-coordinates of pixels that would satisfy the function in the loop

            for (int radius = Min_Diameter / 2; radius < Max_Diameter / 2; radius++)
            {
                for (int i = 0; i < 2 * num_offsets; i++) offsets[i] = 0; // Point to zero relative offset
                // The step size is in degrees. Smaller radii produce many repeated rounded points.
                double angle = 0.0; double pi = 3.14159265359; double angleIncrement = 360.0 / (pi * Max_Diameter);
                num_offsets_found = 0;
                while (angle < 360.0)
                {
                    double rangle = angle * 2.0 * pi / 360.0;
                    double xvalue = radius * Math.Cos(rangle);
                    double yvalue = radius * Math.Sin(rangle);
                    // Adding 0.5 and then truncating rounds half up only for positive values.
                    // Negative values are pushed toward zero.
                    int xround = (int)(xvalue + 0.5);
                    int yround = (int)(yvalue + 0.5);

                    // Lines above indicate how relative (from the center) coordinates ar erounded
                    bool new_point = true;

                    // Only a repeat of the immediately preceding point is dropped. Repeats that
                    // are not next to each other are still kept.
                    if (num_offsets_found > 0)
                    {
                        if (offsets[2 * (num_offsets_found - 1)] == xround && offsets[2 * (num_offsets_found - 1) + 1] == yround)
                        {
                            new_point = false;
                        }
                    }

                    if (new_point)
                    {
                        offsets[2 * num_offsets_found] = xround;
                        offsets[2 * num_offsets_found + 1] = yround;
                        num_offsets_found++;
                    }

                    angle += angleIncrement;
                }

                // Re-Initialize the 2D array we stored the score (number of pixels as the output of the edge detector that fall on the circumference
                // of candidate circle)
                for (int i = 0; i < num; i++)
                {
                    // The vote array is cleared for each radius, so scores from different radii
                    // are compared only through the normalised per-quadrant maxima.
                    score_array[i] = 0.0;
                }

                for (int row = 0; row < height; row++)
                {
                    for (int col = 0; col < width; col++)
                    {
                        // In the one-dimensionalized array the Euclidean address is 'col + row * width'
                        double val = Edge_Array[col + row * width];
                        // Skip the pixel (col,row) when it is not an edge
                        if (val < originalLowerThreshold) continue;

                        for (int offset_i = 0; offset_i < num_offsets_found; offset_i++)
                        {
                            int i_offset = col + offsets[2 * offset_i];
                            int j_offset = row + offsets[2 * offset_i + 1];

                            // Locate the circle on the center (col,row) at current 'offset_i' on the circumference of ring
                            if (i_offset < 0 || j_offset < 0 || i_offset > width - 1 || j_offset > height - 1)
                            {
                                continue;
                            }

                            // Increment: Because this is the whole point of our function
                            score_array[i_offset + j_offset * width] += val;
                        }
                    }
                }

                // This will pass a cone-shaped kernel through the score array, so that we have the maximum at the center of a circle
                InPlaceKeepPeaks(score_array, width, height);

                // Now start a crude exhaustive search to find the largest edge score in each of the four corners
                for (int row = 0; row < height / 2; row++)
                {
                    for (int col = 0; col < width / 2; col++)
                    {
                        // The score is divided by the radius because the number of circumference
                        // points grows with it. Without this, larger radii would always win.
                        double score_candidate = score_array[col + row * width] / radius;
                        // Keep the largest score, so that we will identify the position of the candidate circle
                        if (score_candidate > scores[0])
                        {
                            // This is a stopper: Because markers are sometimes overwhelmed by the noise
                            // This 'stopper' would exit the identification for that marker and preserve its score as is
                            if (IsItValidMarker(Edge_Array, width, height, col, row, score_candidate, radius))
                            {
                                scores[0] = score_candidate;
                                Markers[0].X = col;
                                Markers[0].Y = row;
                            }
                        }
                    }
                }

                // Next quarter-point
                for (int row = 0; row < height / 2; row++)
                {
                    for (int col = width / 2; col < width; col++)
                    {
                        double score_candidate = score_array[col + row * width] / radius;

                        if (score_candidate > scores[1])
                        {
                            if (IsItValidMarker(Edge_Array, width, height, col, row, score_candidate, radius))
                            {
                                scores[1] = score_candidate;
                                Markers[1].X = col;
                                Markers[1].Y = row;
                            }
                        }
                    }
                }

                // Bottom-right quadrant, stored at index 2. This matches the 1 2 / 4 3 order used
                // by GetCornerPositions.
                for (int row = height / 2; row < height; row++)
                {
                    for (int col = width / 2; col < width; col++)
                    {
                        double score_candidate = score_array[col + row * width] / radius;

                        if (score_candidate > scores[2])
                        {
                            if (IsItValidMarker(Edge_Array, width, height, col, row, score_candidate, radius))
                            {
                                scores[2] = score_candidate;
                                Markers[2].X = col;
                                Markers[2].Y = row;
                            }
                        }
                    }
                }

                for (int row = height / 2; row < height; row++)
                {
                    for (int col = 0; col < width / 2; col++)
                    {
                        double score_candidate = score_array[col + row * width] / radius;

                        if (score_candidate > scores[3])
                        {
                            if (IsItValidMarker(Edge_Array, width, height, col, row, score_candidate, radius))
                            {
                                scores[3] = score_candidate;
                                Markers[3].X = col;
                                Markers[3].Y = row;
                            }
                        }
                    }
                }
            }
        }

        // This function crops the original image to localize to the single marker we have already located
        // We copy bytes from the original image into the square region of size 'crop_size' x 'crop_size'
        // the terminology originates from cropping a huge bitmap to smaller than the original
        // The output of this function is located to a new array, such that, re-dimensioning it to square crop_size x crop_size matrix
        // would display a version cropped from the original image
        public bool CropArray(Bitmap input_bmp, double[] array, int crop_size, int left_top_x, int left_top_y)
        {
            bool validParameters = input_bmp != null && input_bmp.Width != 0 && input_bmp.Height != 0 && array != null && crop_size != 0;
            if (!validParameters) return false;

            int numBytesPerPixel = 0;
            if (input_bmp.PixelFormat == PixelFormat.Format8bppIndexed) numBytesPerPixel = 1;
            else if (input_bmp.PixelFormat == PixelFormat.Format24bppRgb) numBytesPerPixel = 3;
            else if (input_bmp.PixelFormat == PixelFormat.Format32bppRgb ||
                input_bmp.PixelFormat == PixelFormat.Format32bppArgb) numBytesPerPixel = 4;
            else return false;

            // Now we extract the bytes from the input bitmap
            Rectangle rect = new Rectangle(0, 0, input_bmp.Width, input_bmp.Height);
            BitmapData bd = input_bmp.LockBits(rect, ImageLockMode.ReadOnly, input_bmp.PixelFormat);
            IntPtr scan0 = bd.Scan0;
            int stride = (bd.Width * numBytesPerPixel + 3) / 4 * 4;
            int num_total = stride * bd.Height;
            byte[] searching_bytes = new byte[num_total];
            Marshal.Copy(scan0, searching_bytes, 0, num_total);

            // Release the lock
            input_bmp.UnlockBits(bd);

            // It will be needed to average neighbouring color bytes in case of color images
            // So each element of the cropped array will be an average color: a grayscale
            // 'numBytesPerPixel' is the number of bytes referring to each pixel
            // e.g. for 8-bit image, it is 1 
            // for 24-bit image, it is 3, because the 3 bytes are blue (Here, 'blue' refers to min significant
            // red green are the next two bytes
            // For 32-bit images, it is 4, the fourth byte is negleted in our application
            float divisor = numBytesPerPixel == 1 ? 1.0F : 3.0F;

            // Lets create the output image
            for (int row = 0; row < crop_size; row++)
            {
                for (int col = 0; col < crop_size; col++)
                {

                    double average_value = 0;

                    switch (numBytesPerPixel)
                    {
                        case 1: // In grayscale, because each pixel represented by a single byte, this is simple
                            average_value = searching_bytes[col + left_top_x + (row + left_top_y) * stride];
                            break;

                        case 3: // For rgb: we average the three neighbouring bytes
                        case 4:
                            average_value += searching_bytes[numBytesPerPixel * (col + left_top_x) + (row + left_top_y) * stride];
                            average_value += searching_bytes[numBytesPerPixel * (col + left_top_x) + 1 + (row + left_top_y) * stride];
                            average_value += searching_bytes[numBytesPerPixel * (col + left_top_x) + 2 + (row + left_top_y) * stride];
                            break;
                        default: break;
                    }

                    // Simple average
                    array[col + row * crop_size] = average_value / divisor;
                }
            }

            return true;
        }

        /// <summary>
        /// Refines one marker at full resolution by voting inside the cropped edge patch. The
        /// result is written to Markers[marker_index] in full-image coordinates.
        /// </summary>
        public void GetAdjustedCircularMarker(double[] Cropped_Edge_Array, int left_top_x, int left_top_y, int crop_size, int Min_Diameter, int Max_Diameter, int marker_index, Point[] Markers)
        {
            if (Cropped_Edge_Array == null || crop_size == 0 || Max_Diameter <= Min_Diameter) return;
            if (Markers == null) return;

            // The threshold is higher than the coarse pass's 5, because the patch's Sobel output
            // is rescaled to the patch's own strongest edge.
            double originalLowerThreshold = 30; // There will be another threshold limit adjusted for smaller circle sides

            int num = crop_size * crop_size;
            // Here the scores are counts, so unsigned short is used instead of double
            ushort[] score_array = new ushort[num];

            // The best score carries across radii, and there is no radius normalisation. Larger
            // radii, which have more circumference points, can therefore outscore smaller ones.
            double score = 0.0;

            int num_offsets = Max_Diameter * 4; // Maximum width of the ring we consider is the maximum number of offsets we need to keep in the memory
            int num_offsets_found = 0;
            int[] offsets = new int[2 * num_offsets]; // This array will store the relative (from the center of the circle) of the (x,y)-coordinates of pixels that would satisfy the function in the loop

            for (int radius = Min_Diameter / 2; radius < Max_Diameter / 2; radius++)
            {
                for (int i = 0; i < 2 * num_offsets; i++) offsets[i] = 0; // Point to zero relative offset
                double angle = 0.0; double pi = 3.14159265359; double angleIncrement = 360.0 / (pi * Max_Diameter);
                num_offsets_found = 0;
                while (angle < 360.0)
                {
                    double rangle = angle * 2.0 * pi / 360.0;
                    double xvalue = radius * Math.Cos(rangle);
                    double yvalue = radius * Math.Sin(rangle);
                    int xround = (int)(xvalue + 0.5);
                    int yround = (int)(yvalue + 0.5);

                    // Lines above indicate how relative (from the center) coordinates ar erounded
                    bool new_point = true;

                    if (num_offsets_found > 0)
                    {
                        if (offsets[2 * (num_offsets_found - 1)] == xround && offsets[2 * (num_offsets_found - 1) + 1] == yround)
                        {
                            new_point = false;
                        }
                    }

                    if (new_point)
                    {
                        offsets[2 * num_offsets_found] = xround;
                        offsets[2 * num_offsets_found + 1] = yround;
                        num_offsets_found++;
                    }

                    angle += angleIncrement;
                }

                // Re-Initialize the 2D array we stored the score (number of pixels as the output of the edge detector that fall on the circumference
                // of candidate circle)
                for (int i = 0; i < num; i++)
                {
                    score_array[i] = 0;
                }

                for (int row = 0; row < crop_size; row++)
                {
                    for (int col = 0; col < crop_size; col++)
                    {
                        // In the one-dimensionalized array the Euclidean address is 'col + row * width'
                        double val = Cropped_Edge_Array[col + row * crop_size];
                        // Skip the pixel (col,row) when it is not an edge
                        if (val < originalLowerThreshold) continue;

                        for (int offset_i = 0; offset_i < num_offsets_found; offset_i++)
                        {
                            int i_offset = col + offsets[2 * offset_i];
                            int j_offset = row + offsets[2 * offset_i + 1];

                            // Locate the circle on the center (col,row) at current 'offset_i' on the circumference of ring
                            if (i_offset < 0 || j_offset < 0 || i_offset > crop_size - 1 || j_offset > crop_size - 1)
                            {
                                continue;
                            }

                            // Increment: Because this is the whole point of our function
                            score_array[i_offset + j_offset * crop_size]++; // Here we simply add 1 instead of the edge value at the current pixel
                        }
                    }
                }

                for (int row = 0; row < crop_size; row++)
                {
                    for (int col = 0; col < crop_size; col++)
                    {
                        // Strict > keeps the first maximum in scan order when there are ties. If
                        // no vote is cast, the marker keeps its coarse position.
                        if (score_array[col + row * crop_size] > score)
                        {
                            score = score_array[col + row * crop_size];
                            Markers[marker_index].X = left_top_x + col;
                            Markers[marker_index].Y = left_top_y + row;
                        }
                    }
                }
            }
        }

        // All the 4 markers are always expected (by this function) to be available to this var
        public void IdentifyMarkerPositions(Bitmap Input_Bitmap, int Min_Diameter, int Max_Diameter, Point[] Markers)
        {
            // Diminish the input as is required
            // It is because we are not interested in too tiny features from the input image
            // The tasks of filtering and edge detection can be performed upon much smaller image
            int diminish = 4; // Diminish by a factor of 4 each of the input image's width and height

            // 1.0 keeps Sobel's plain 255-normalisation, with no extra contrast gain.
            double multiplier = 1.0; // Is required for enhancing contrast in the Sobel function

            int width = Input_Bitmap.Width / diminish; int height = Input_Bitmap.Height / diminish;
            int num = width * height; // Total number of samples

            double[] Input_Array = new double[num];

            // An unsupported pixel format or an empty bitmap returns with Markers unchanged.
            if (!CreateDiminishedArray(Input_Bitmap, Input_Array, diminish))
            {
                return;
            }

            double[] Edge_Array = new double[num];
            Sobel(Input_Array, width, height, multiplier, Edge_Array);

            // The diameters are reduced by the same factor as the image. For example, Max_Diameter
            // 80 becomes 20.
            DetectCircularMarkers(Edge_Array, width, height, Min_Diameter / diminish, Max_Diameter / diminish, Markers);

            // Now crop the original image to the size needed
            // Typically, here the square part is somewhat larger than the maximum width of the circle
            // The circles are known to be centered at 'Markers[i]' for i = 0,..,num_corners - 1

            int crop_size = Max_Diameter + 4 * diminish; // Won't lose too much by the diminishing process
            // 4 * diminish adds a 16-pixel margin. For example, Max_Diameter 80 gives an 96x96
            // crop, which covers the up to 4-pixel position error from the reduced image.
            double[] cropped_original_array = new double[crop_size * crop_size]; // The res of the Sobel output too
            double[] cropped_Edge_Array = new double[crop_size * crop_size];

            int left_top_x, left_top_y;

            for (int i = 0; i < 4; i++)
            {
                // Adjust the i-th position before cropping
                Markers[i].X *= diminish;
                // Coarse positions are scaled back to full resolution. Each marker must be
                // converted only once, because this loop changes Markers in place.
                Markers[i].Y *= diminish;

                // The crop is centred on the coarse position, and moved inside the bitmap where a
                // marker lies closer than crop_size / 2 to the image edge.
                left_top_x = Math.Max(0, Math.Min(Markers[i].X - crop_size / 2, Input_Bitmap.Width - crop_size));
                left_top_y = Math.Max(0, Math.Min(Markers[i].Y - crop_size / 2, Input_Bitmap.Height - crop_size));

                CropArray(Input_Bitmap, cropped_original_array, crop_size, left_top_x, left_top_y);

                // Filter the image by smoothing before edge detection
                InPlace3x3Smooth(cropped_original_array, 
                    crop_size, crop_size);

                // Apply edge detection on the cropped array
                multiplier = 1.0;
                Sobel(cropped_original_array, crop_size, crop_size, multiplier, cropped_Edge_Array);

                // Passing the crop's top-left corner lets the refined centre be stored in
                // full-image coordinates.
                GetAdjustedCircularMarker(cropped_Edge_Array, left_top_x, left_top_y, crop_size, Min_Diameter, Max_Diameter, i, Markers);
            }
        }

        // 'Reference_Markers' are the positions of the grid in the reference, where we want to adjust our bidirectional pattern later.
        // 'Selected_Markers' are positions of the markers in the the bidirectional pattern that has been imaged using a digital camera and stored in the memory
        // The extension function to this geometric transformation is that:
        //       'Corner_Positions' gives the new positions of the 'width' x 'height' pixels, where neighbouring pixels are events at subsequent offsets of
        // the vector connecting the two markers
        // Markers are always in this order:
        // 1 2
        // 4 3
        public void GetCornerPositions(int width, int height, Point[] Reference_Markers, Point[] Selected_Markers, Point[] Corner_Positions)
        {
            // Lines through markers 1 and 2 and through markers 4 and 3
            double a = (double)(Reference_Markers[0].Y - Reference_Markers[1].Y) / (Reference_Markers[0].X - Reference_Markers[1].X);
            double b = Reference_Markers[0].Y - a * Reference_Markers[0].X;

            double c = (double)(Reference_Markers[3].Y - Reference_Markers[2].Y) / (Reference_Markers[3].X - Reference_Markers[2].X);
            // d is the intercept of the lower line, computed with its own slope c.
            double d = Reference_Markers[3].Y - c * Reference_Markers[3].X;

            // Linear equation of the upper line
            // y = a * x + b

            // Linear equation of the lower line
            // y = c * x + d

            // Start from a simpler calculation
            double upperylengthratio = b / (d - b);
            // f and g are the upper and lower line heights at x = width. The ratios express how
            // far the image's top and bottom edges lie beyond the marker lines, measured in units
            // of the marker separation.
            double f = a * width + b;
            double g = c * width + d;
            double upperxlengthratio = f / (g - f);
            double lowerxlengthratio = (height - g) / (g - f);

            double lowerylengthratio = (height - d) / (d - b);

            // Now in the selected marker coordinates
            a = (double)(Selected_Markers[0].Y - Selected_Markers[1].Y) / (Selected_Markers[0].X - Selected_Markers[1].X);
            b = Selected_Markers[0].Y - a * Selected_Markers[0].X;

            c = (double)(Selected_Markers[3].Y - Selected_Markers[2].Y) / (Selected_Markers[3].X - Selected_Markers[2].X);
            d = Selected_Markers[3].Y - c * Selected_Markers[3].X;

            // Position 1
            Corner_Positions[0].Y = (int)(b - upperylengthratio * (d - b) + 0.5);
            // Position 2
            f = a * width + b;
            g = c * width + d;
            Corner_Positions[1].Y = (int)(f - upperxlengthratio * (g - f) + 0.5);
            // Position 3
            Corner_Positions[2].Y = (int)(g + lowerxlengthratio * (g - f) + 0.5);
            // Position 4
            Corner_Positions[3].Y = (int)(d + lowerylengthratio * (d - b) + 0.5);

            // Do the sime procedure with x and y coordinates exchanged -- in a similar way we could think of the tilted pattern in which the coordinates are x,y exchanged.
            double anew = (double)(Reference_Markers[0].X - Reference_Markers[3].X) / (Reference_Markers[0].Y - Reference_Markers[3].Y);
            double cnew = Reference_Markers[0].X - anew * Reference_Markers[0].Y;

            double bnew = (double)(Reference_Markers[1].X - Reference_Markers[2].X) / (Reference_Markers[1].Y - Reference_Markers[2].Y);
            double dnew = Reference_Markers[1].X - bnew * Reference_Markers[1].Y;

            // Linear equation of the left line
            // x = anew*y + cnew

            // Linear equation of the right line
            // x = bnew*y + dnew

            double fnew = cnew / (dnew - cnew);
            double gnew = anew * height + cnew;
            double hnew = bnew * height + dnew;

            double leftylengthratio = (width - dnew) / (dnew - cnew);
            double rightylengthratio = (width - hnew) / (hnew - gnew);

            double rightxlengthratio = gnew / (hnew - gnew);

            // Now the same for the selected markers
            // 'anew' corresponds to the left line, 'bnew' corresponds to the right line
            anew = (double)(Selected_Markers[0].X - Selected_Markers[3].X) / (Selected_Markers[0].Y - Selected_Markers[3].Y);
            cnew = Selected_Markers[0].X - anew * Selected_Markers[0].Y;

            bnew = (double)(Selected_Markers[1].X - Selected_Markers[2].X) / (Selected_Markers[1].Y - Selected_Markers[2].Y);
            dnew = Selected_Markers[1].X - bnew * Selected_Markers[1].Y;

            // Flipping of x and y coordinates
            // Position 1
            Corner_Positions[0].X = (int)(cnew - fnew * (dnew - cnew) + 0.5);
            // Position 3
            gnew = anew * height + cnew;
            hnew = bnew * height + dnew;
            Corner_Positions[2].X = (int)(hnew + rightylengthratio * (hnew - gnew) + 0.5);
            // Position 2
            Corner_Positions[1].X = (int)(dnew + leftylengthratio * (dnew - cnew) + 0.5);
            // Position 4
            Corner_Positions[3].X = (int)(gnew - rightxlengthratio * (hnew - gnew) + 0.5);
        }

        // Use 'Corner_Positions', do a bilinear interpolation, then save the results into 'Output_Bitmap'
        public void GeometricTransformation(Bitmap Input_Bitmap, Bitmap Output_Bitmap, Point[] Corner_Positions)
        {
            if (Input_Bitmap == null || Input_Bitmap.Width == 0 || Input_Bitmap.Height == 0) return;
            if (Output_Bitmap == null || Output_Bitmap.Width == 0 || Output_Bitmap.Height == 0) return;
            // All-zero first two corners are treated as "no corners computed", and nothing is
            // drawn.
            if (Corner_Positions == null || Corner_Positions[0].X == 0 && Corner_Positions[0].Y == 0 && Corner_Positions[1].X == 0 && Corner_Positions[1].Y == 0)
            {
                return;
            }

            int bytesPerPixel = 0;

            // 32bppRgb is not accepted here, unlike CreateDiminishedArray, so such input leaves
            // the output untouched.
            if (Input_Bitmap.PixelFormat == PixelFormat.Format8bppIndexed) bytesPerPixel = 1;
            else if (Input_Bitmap.PixelFormat == PixelFormat.Format24bppRgb) bytesPerPixel = 3;
            else if (Input_Bitmap.PixelFormat == PixelFormat.Format32bppArgb) bytesPerPixel = 4;
            else return;

            Rectangle rect = new Rectangle(0, 0, Input_Bitmap.Width, Input_Bitmap.Height);
            BitmapData bd = Input_Bitmap.LockBits(rect, ImageLockMode.ReadOnly, Input_Bitmap.PixelFormat);
            IntPtr scan0 = bd.Scan0;

            int stride = (bd.Width * bytesPerPixel + 3) / 4 * 4;
            int num1 = stride * bd.Height;

            byte[] Origin_Bytes = new byte[num1];
            Marshal.Copy(scan0, Origin_Bytes, 0, num1);

            Rectangle rect2 = new Rectangle(0, 0, Output_Bitmap.Width, Output_Bitmap.Height);
            BitmapData bd2 = Output_Bitmap.LockBits(rect2, ImageLockMode.ReadWrite, Output_Bitmap.PixelFormat);
            IntPtr scan02 = bd2.Scan0;
            int stride2 = (bd2.Width * 3 + 3) / 4 * 4;
            int num2 = stride2 * bd2.Height;

            byte[] Transformed_Bytes = new byte[num2];
            // The existing output bytes are copied in first, so pixels that map outside the input
            // keep their previous content.
            Marshal.Copy(scan02, Transformed_Bytes, 0, num2);

            // Apply the transformation
            double x11 = Corner_Positions[0].X;
            double y11 = Corner_Positions[0].Y;
            double x12 = Corner_Positions[1].X;
            double y12 = Corner_Positions[1].Y;
            // These are per-row steps along the left edge (0 to 3) and right edge (1 to 2). For
            // example, going from y 10 to y 510 over 250 output rows gives 2 per row.
            double dxy11Incrementleftright = (double)(Corner_Positions[3].X - Corner_Positions[0].X) / Output_Bitmap.Height;
            double dyy11Incrementleftright = (double)(Corner_Positions[3].Y - Corner_Positions[0].Y) / Output_Bitmap.Height;
            double dxy12Incrementleftright = (double)(Corner_Positions[2].X - Corner_Positions[1].X) / Output_Bitmap.Height;
            double dyy12Incrementleftright = (double)(Corner_Positions[2].Y - Corner_Positions[1].Y) / Output_Bitmap.Height;

            double xx11 = x11; double yy11 = y11;
            double xx12 = x12; double yy12 = y12;

            int i1, i2, j1, j2;
            double A1, A2, A3, A4;
            double value;

            for (int row = 0; row < Output_Bitmap.Height; row++)
            {
                // Set the control variables for the inner loop
                double xx01 = xx11;
                double yy01 = yy11;
                // The per-column step along the current row runs from the left-edge point to the
                // right-edge point.
                double dx01 = (xx12 - xx11) / Output_Bitmap.Width; // Upper marker positions
                double dy01 = (yy12 - yy11) / Output_Bitmap.Width;

                for (int column = 0; column < Output_Bitmap.Width; column++)
                {
                    // Check whether we are permitted to proceed
                    bool valid = true;
                    // A 1-pixel margin keeps i2 and j2 inside the input. Samples that fail this
                    // test are skipped and leave the output pixel unchanged.
                    if ((int)xx01 < 1 || (int)(xx01 + 1) > Input_Bitmap.Width - 2 || (int)yy01 < 1 || (int)(yy01 + 1) > Input_Bitmap.Height - 2)
                    {
                        valid = false;
                    }

                    if (valid)
                    {
                        // The core of the geometric transformation:
                        // the first byte of each pixel is interpolated and written into all three output bytes (gray)
                        i1 = (int)xx01; j1 = (int)yy01;
                        i2 = (int)(xx01 + 1.0); j2 = (int)(yy01 + 1.0);
                        // A1 and A3 are the fractional offsets. For example, x = 10.25 weights
                        // pixel 10 by 0.75 and pixel 11 by 0.25.
                        A1 = xx01 - i1;
                        A2 = 1.0 - A1;
                        A3 = yy01 - j1;
                        A4 = 1.0 - A3;
                        // Only the first byte of each pixel (blue in 24/32-bit formats) is
                        // sampled, and the result is written to all three output bytes as gray.
                        double value0 = A2 * Origin_Bytes[bytesPerPixel * i1 + j1 * stride] +
                            A1 * Origin_Bytes[bytesPerPixel * i2 + j1 * stride];
                        double value1 = A2 * Origin_Bytes[bytesPerPixel * i1 + j2 * stride] +
                            A1 * Origin_Bytes[bytesPerPixel * i2 + j2 * stride];
                        value = A4 * value0 + A3 * value1;

                        if (value < 0) value = 0;
                        if (value > 255) value = 255.0;

                        Transformed_Bytes[3 * column + row * stride2] = (Byte)value;
                        Transformed_Bytes[3 * column + 1 + row * stride2] = (Byte)value;
                        Transformed_Bytes[3 * column + 2 + row * stride2] = (Byte)value;
                    }

                    xx01 += dx01;
                    yy01 += dy01;
                }

                x11 += dxy11Incrementleftright; y11 += dyy11Incrementleftright;
                x12 += dxy12Incrementleftright; y12 += dyy12Incrementleftright;

                xx11 = x11; yy11 = y11;
                xx12 = x12; yy12 = y12;
            }

            // The bytes must be copied back before UnlockBits, or the output bitmap keeps its old
            // pixels.
            Marshal.Copy(Transformed_Bytes, 0, scan02, num2);

            Input_Bitmap.UnlockBits(bd);
            Output_Bitmap.UnlockBits(bd2);
        }
    }
}
