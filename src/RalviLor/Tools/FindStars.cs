/*
 * Finds stars in a grayscale image held as a flat, row-major int array of pixel values, which
 * every method reads together with the width and height kept in size. A constructor fills that
 * array from a ushort buffer or from the first byte of each 24-bit pixel of a Bitmap.
 * BlobDetectFull marks pixels above a threshold and labels their 4-connected regions in one raster
 * pass, merging labels in a union-find list through JoinLabels and ResolveLabels. It then sums
 * each region into a StarEntry with an intensity-weighted centroid. The overload taking a
 * tolerance first derives the threshold from a pixel histogram in BackgroundEstimate, and
 * BlobDetect runs the same labeling with a fixed threshold of 100 and returns only the label map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

namespace RalviLor.Tools
{
    /// <summary>
    /// Holds the image width in x and the height in y; ImageProcessor uses x as the row length when
    /// turning (x, y) into an index of its flat pixel array.
    /// </summary>
    public class ImageSize
    {
        public int x { get; set; }
        public int y { get; set; }
    }

    /// <summary>
    /// Object container for storing information about a star in an image
    /// </summary>
    public class StarEntry
    {
        /// <summary>
        /// Arguments map in order to x, y, pixelCount, radius, totalCounts and maxCount, which is
        /// the order BlobDetectFull passes them.
        /// </summary>
        public StarEntry(double x, double y, int c, double r, double t, double m)
        {
            xCoordinate = x;
            yCoordinate = y;
            pixelCount = c;
            radius = r;
            totalCounts = t;
            maxCount = m;
        }

        /// <summary>
        /// x-Coordinate of star in image
        /// </summary>
        public double xCoordinate { get; set; }

        /// <summary>
        /// y-Coordinate of star in image
        /// </summary>
        public double yCoordinate { get; set; }

        /// <summary>
        /// Number of pixels on detected star
        /// </summary>
        public int pixelCount { get; set; }

        /// <summary>
        /// Total summed pixel values for star
        /// </summary>
        public double totalCounts { get; set; }

        /// <summary>
        /// Calculated optical radius of star
        /// </summary>
        public double radius { get; set; }

        /// <summary>
        /// Maximum pixel value on star
        /// </summary>
        public double maxCount { get; set; }
    }

    /// <summary>
    /// Contains various image processing tools for performing stellar observations
    /// </summary>
    public class ImageProcessor
    {
        /// <summary>
        /// Set only by the Bitmap constructor and left null when the processor is built from a
        /// ushort array.
        /// </summary>
        private Bitmap originalBitmap = null;
        /// <summary>
        /// One value per pixel in row-major order, so pixel (x, y) sits at y * width + x.
        /// </summary>
        private int[] imagePixels = null;
        private ImageSize size = new ImageSize();

        /// <summary>
        /// Initialize image processing
        /// </summary>
        /// <param name="imageData"> Bitmap array to use for star detection </param>
        /// <param name="width"> Width of input image</param>
        /// <param name="height"> Height of input image</param>
        public ImageProcessor(ushort[] imageData, int width, int height)
        {
            // Each ushort is widened to int; the length comes from imageData, and width and height
            // are stored without being checked against it.
            imagePixels = new int[imageData.Length];
            
            size.x = width;
            size.y = height;

            for (int i = 0; i < imageData.Length; i++)
            {
                imagePixels[i] = imageData[i];
            }
        }

        /// <summary>
        /// Initialize image processing
        /// </summary>
        /// <param name="bm">Bitmap image to load for star detection</param>
        public ImageProcessor(Bitmap bm)
        {
            size.x = bm.Width;
            size.y = bm.Height;

            originalBitmap = bm;

            // Locking as Format24bppRgb makes GDI+ hand back three bytes per pixel whatever the
            // bitmap's own format, which is why PixelSize below is 3.
            BitmapData _bmData = originalBitmap.LockBits(new Rectangle(0, 0, originalBitmap.Width, originalBitmap.Height),
                                                                       ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            imagePixels = new int[originalBitmap.Size.Width * originalBitmap.Size.Height];
            int PixelSize = 3;

            unsafe
            {
                for (int y = 0; y < originalBitmap.Height; y++)
                {
                    // Rows are addressed through Stride rather than width * 3 because GDI+ may pad
                    // each row to a multiple of four bytes.
                    byte* row = (byte*)_bmData.Scan0 + (y * _bmData.Stride);
                    for (int x = 0; x < originalBitmap.Width; x++)
                    {
                        // Only the first byte of each pixel is read, which in the GDI+ 24-bit
                        // layout is the blue component, so pixel values from this constructor lie
                        // in 0 to 255.
                        int val = row[x * PixelSize];
                        imagePixels[(y * originalBitmap.Size.Width) + x] = val;
                    }
                }
            }

            // The locked bits must be released here before the bitmap can be locked or drawn
            // again.
            originalBitmap.UnlockBits(_bmData);
        }

        /// <summary>
        /// Report processor PixelValue at pixel X, Y
        /// </summary>
        public int PixelValue(int x, int y)
        {
            // There is no bounds check: an x at or past the width reads from the start of the next
            // row.
            return imagePixels[y * size.x + x];
        }

        /// <summary>
        /// Report processor PixelIndex at pixel X, Y
        /// </summary>
        public int PixelIndex(int x, int y)
        {
            // A negative index is clamped to 0, while an index past the end of the array is
            // returned unchanged.
            if ((y * size.x + x) >= 0)
            {
                return y * size.x + x;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Sum image pixel values within region
        /// </summary>
        public int SumPixelValuesInRegion(int xMin, int yMin, int xMax, int yMax)
        {
            int sum = 0;

            int start = PixelIndex(xMin, yMin);
            int stop = PixelIndex(xMax, yMax);

            // Covers rows yMin to yMax - 1 and columns xMin to xMax - 1; for width 10 and region
            // (2,1)-(5,4), start is 12 and stop is 45, so rows begin at 12, 22 and 32 and each
            // adds columns 2 to 4.
            while (start < stop - size.x)
            {
                for (int i = 0; i < xMax - xMin; i++)
                {
                    sum += imagePixels[start + i];
                }
                start += size.x;
            }
            return sum;
        }

        /// <summary>
        /// Calculates the "center of mass" for pixel intensity in a given region
        /// </summary>
        public double[] CenterOfMassInRegion(int xMin, int yMin, int xMax, int yMax, int maxCount)
        {
            // Accumulates the total weight and the weight-times-position sums, whose ratios give
            // the centroid.
            double X = 0;
            double Y = 0;
            double M = 0;

            for (int Yi = yMin; Yi < yMax; Yi++)
            {
                for (int Xi = xMin; Xi < xMax; Xi++)
                {
                    // Dividing by maxCount scales every weight by the same factor, so it cancels
                    // in X / M and Y / M and does not move the centroid.
                    double W = (Double)PixelValue(Xi, Yi) / maxCount;
                    M += W;
                    X += W * Xi;
                    Y += W * Yi;
                }
            }

            
            // Adding 0.5 moves the result from a pixel's corner index to its centre.
            return new double[] { X / M + 0.5, Y / M + 0.5 };
        }

        /// <summary>
        /// Splits the image into an xBoxes by yBoxes grid and sums only pixels brighter than 100 in
        /// each box; box sizes use integer division, so with width 100 and 3 boxes each box is 33
        /// wide and column 99 is left out.
        /// </summary>
        public int[] SumBoxes(int xBoxes, int yBoxes)
        {
            int xBoxSize = size.x / xBoxes;
            int yBoxSize = size.y / yBoxes;

            int[] result = new int[xBoxes * yBoxes];

            for (int j = 0; j < yBoxes; j++)
            {
                for (int i = 0; i < xBoxes; i++)
                {
                    // Index of the top-left pixel of box (i, j); the inner loop then steps down
                    // one row per k by adding the width.
                    int index = j * yBoxSize * size.x + i * xBoxSize;
                    int sum = 0;

                    for (int k = 0; k < yBoxSize; k++)
                    {
                        for (int l = 0; l < xBoxSize; l++)
                        {
                            if (imagePixels[index + l] > 100)
                                sum += imagePixels[index + l];
                        }
                        index += size.x;
                    }
                    // Results are stored row by row, box (i, j) at xBoxes * j + i.
                    result[xBoxes * j + i] = sum;
                }
            }

            return result;
        }

        /// <summary>
        /// Pixels strictly above the threshold become 255 and all others 0, in a new array of the
        /// same length.
        /// </summary>
        public int[] BinarizeImage(int[] img, int treshold)
        {
            int[] result = new int[img.Length];

            for (int i = 0; i < img.Length; i++)
            {
                if (img[i] > treshold)
                {
                    result[i] = 255;
                }
                else
                {
                    result[i] = 0;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a label for each pixel, with 0 for background and equal labels for 4-connected
        /// pixels brighter than 100.
        /// </summary>
        public int[] BlobDetect()
        {
            int[] _imgBinarized = BinarizeImage(imagePixels, 100);
            int[] result = new int[imagePixels.Length];
            int _size = size.x;

            // Entry n holds the parent of label n; entry 0 stands for background so real labels
            // start at 1, and each new label is appended as its own index, making it its own root.
            List<int> _indices = new List<int>();
            _indices.Add(0);

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = 0;
            }

            // The first pixel has no neighbours, so a bright one always opens a new label.
            if (_imgBinarized[0] > 0)
            {
                _indices.Add(_indices.Count);
                result[0] = _indices[_indices.Count - 1];
            }

            // In the first row only the left neighbour exists.
            for (int x = 1; x < _size; x++)
            {
                if (_imgBinarized[x] > 0)
                {
                    if (result[x - 1] != 0)
                    {
                        result[x] = result[x - 1];
                    }
                    else
                    {
                        _indices.Add(_indices.Count);
                        result[x] = _indices[_indices.Count - 1];
                    }
                }
            }

            // Each later row starts at index start; its first pixel has only the neighbour above.
            for (int start = _size; start < result.Length; start += _size)
            {
                if (_imgBinarized[start] > 0)
                {
                    if (result[start - _size] != 0)
                    {
                        result[start] = result[start - _size];
                    }
                    else
                    {
                        _indices.Add(_indices.Count);

                        result[start] = _indices[_indices.Count - 1];
                    }
                }

                // Interior pixels look at the left neighbour (x - 1) and the one above (x -
                // _size).
                for (int x = start + 1; x < start + _size; x++)
                {
                    if (_imgBinarized[x] > 0)
                    {
                        // When both neighbours are labelled, the pixel takes the smaller label
                        // and, if the two differ, their regions are joined so they resolve to one
                        // root.
                        if (result[x - 1] != 0 && result[x - _size] != 0)
                        {
                            if (result[x - _size] < result[x - 1])
                            {
                                result[x] = result[x - _size];
                            }
                            else
                            {
                                result[x] = result[x - 1];
                            }

                            int v = result[x - _size];
                            int w = result[x - 1];

                            if (result[x - 1] != result[x - _size])
                            {
                                JoinLabels(_indices, v, w);
                            }
                        }
                        else if (result[x - 1] != 0)
                        {
                            result[x] = result[x - 1];
                        }
                        else if (result[x - _size] != 0)
                        {
                            result[x] = result[x - _size];
                        }
                        else
                        {
                            _indices.Add(_indices.Count);
                            result[x] = _indices[_indices.Count - 1];
                        }
                    }
                }
            }


            // Flattening must happen after the whole pass, since later joins can change the root
            // of labels assigned earlier.
            ResolveLabels(_indices);

            for (int i = 0; i < imagePixels.Length; i++)
            {
                if (result[i] > 0)
                {
                    // Replaces each provisional label with its root, so pixels of one region share
                    // one value.
                    result[i] = _indices[result[i]];
                }
            }

            return result;
        }

    

        /// <summary>
        /// Joins the regions of two labels: the larger root label is pointed at the smaller one,
        /// so every entry points at a label no larger than its own.
        /// </summary>
        private static void JoinLabels(List<int> indices, int a, int b)
        {
            while (indices[a] != a)
                a = indices[a];
            while (indices[b] != b)
                b = indices[b];
            // Because the larger root always points at the smaller, every entry's parent is no
            // larger than its own index; joining labels 7 and 5 whose roots are 3 and 2 sets entry
            // 3 to 2.
            indices[Math.Max(a, b)] = Math.Min(a, b);
        }

        /// <summary>
        /// Points every label at its root label; in rising order each entry's target is already
        /// resolved.
        /// </summary>
        private static void ResolveLabels(List<int> indices)
        {
            // With entries [0, 1, 1, 2], step 2 leaves 1 and step 3 sets entry 3 to the already
            // resolved entry 2, giving [0, 1, 1, 1].
            for (int n = 1; n < indices.Count; n++)
                indices[n] = indices[indices[n]];
        }

        /// <summary>
        /// Builds a histogram of pixel values in buckets 10 wide over 0 to 65999, takes the fullest
        /// bucket as the background level and its half-width at half height as the spread, and
        /// returns a pixel value that many spreads above the background.
        /// </summary>
        private int BackgroundEstimate(double tolerance)
        {
            int minPixel = 0;
            int maxPixel = 66000;
            int gridSize = 10;
            int[] histogram = new int[(maxPixel-minPixel)/gridSize];

            Array.Clear(histogram, 0, histogram.Length);

            foreach (var pixel in imagePixels)
            {
                int bucket = pixel/gridSize;
                histogram[bucket]++;
            }

            // IndexOf picks the lowest bucket when several share the peak count.
            int maxBucket = Array.IndexOf(histogram, histogram.Max());
            int countAtMaxBucket = histogram[maxBucket];

            // The cut-off is half the peak, whatever the tolerance passed in.
            double criticalCountAtTolerance = (double)countAtMaxBucket / 2;

            double FWHM = 0;
            // Scans upward from the peak for the first bucket pair where the count falls through
            // half the peak.
            for (int i = maxBucket; i < histogram.Length -1; i++)
            {
                if (histogram[i + 1] <= criticalCountAtTolerance && histogram[i] >= criticalCountAtTolerance)
                {
                    double y1 = histogram[i];
                    double y2 = histogram[i + 1];
                    double x1 = i;
                    double x2 = i + 1;
                    double y0 = criticalCountAtTolerance;
                    if (y1 == y2)
                    {
                        break;
                    }
                    // Linear interpolation between the two buckets; with a peak of 1000 at bucket
                    // 50 and counts 700 and 300 at buckets 52 and 53, x0 is 52.5 and FWHM is 5
                    // buckets.
                    double x0 = (y0 - y1) * ((x2 - x1) / (y2 - y1)) + x1;
                    FWHM = (x0 - maxBucket) * 2;
                    break;
                }
            }

            // When no crossing is found, or it is under one bucket, the width is set to 3 buckets;
            // widths from 1 to 2 are stretched by 1.5.
            if (FWHM < 1)
            {
                FWHM = 3;
            }
            else if (FWHM < 2)
            {
                FWHM = FWHM * 1.5;
            }

            // Converts buckets back to pixel values; with peak bucket 50, FWHM 5 and tolerance 3
            // the threshold is (51 + 15) * 10 = 660.
            double pixelValue = (maxBucket + 1 + FWHM * tolerance) * gridSize;

            return (int)pixelValue;
        }

        /// <summary>
        /// Derives the detection threshold from the image's own histogram and then runs the
        /// detection below.
        /// </summary>
        public List<StarEntry> BlobDetectFull(int minimumPixelCountPerValidStar, double tolerance, int saturationLimit)
        {
            return BlobDetectFull(BackgroundEstimate(tolerance), minimumPixelCountPerValidStar, saturationLimit);   
        }

        public List<StarEntry> BlobDetectFull(int detectionTreshold, int minimumPixelCountPerValidStar, int saturationLimit)
        {
            // Reports the threshold in use to the console.
            Console.WriteLine("Using background level: " + detectionTreshold.ToString());

            int[] _imgBinarized = BinarizeImage(imagePixels, detectionTreshold);
            int[] _imgOut = new int[imagePixels.Length];

            int _size = size.x;

            List<int> _indices = new List<int>();
            _indices.Add(0);

            for (int i = 0; i < _imgOut.Length; i++)
            {
                _imgOut[i] = 0;
            }

            if (_imgBinarized[0] > 0)
            {
                _indices.Add(_indices.Count);
                _imgOut[0] = _indices[_indices.Count - 1];
            }

            for (int x = 1; x < _size; x++)
            {
                if (_imgBinarized[x] > 0)
                {
                    if (_imgOut[x - 1] != 0)
                    {
                        _imgOut[x] = _imgOut[x - 1];
                    }
                    else
                    {
                        _indices.Add(_indices.Count);
                        _imgOut[x] = _indices[_indices.Count - 1];
                    }
                }
            }

            for (int start = _size; start < _imgOut.Length; start += _size)
            {
                if (_imgBinarized[start] > 0)
                {
                    if (_imgOut[start - _size] != 0)
                    {
                        _imgOut[start] = _imgOut[start - _size];
                    }
                    else
                    {
                        _indices.Add(_indices.Count);

                        _imgOut[start] = _indices[_indices.Count - 1];
                    }
                }

                for (int x = start + 1; x < start + _size; x++)
                {
                    if (_imgBinarized[x] > 0)
                    {
                        // Same labeling as BlobDetect; the differences are the threshold and that
                        // equal labels skip the join.
                        if (_imgOut[x - 1] != 0 && _imgOut[x - _size] != 0)
                        {
                            if (_imgOut[x - _size] < _imgOut[x - 1])
                            {
                                _imgOut[x] = _imgOut[x - _size];
                                // Joins the two blobs by their root labels, so no earlier joining
                                // is lost.
                                JoinLabels(_indices, _imgOut[x - 1], _imgOut[x - _size]);
                            }
                            else if (_imgOut[x - 1] < _imgOut[x - _size])
                            {
                                _imgOut[x] = _imgOut[x - 1];
                                JoinLabels(_indices, _imgOut[x - 1], _imgOut[x - _size]);
                            }
                            else
                            {
                                _imgOut[x] = _imgOut[x - 1];
                            }
                        }
                        else if (_imgOut[x - 1] != 0)
                        {
                            _imgOut[x] = _imgOut[x - 1];
                        }
                        else if (_imgOut[x - _size] != 0)
                        {
                            _imgOut[x] = _imgOut[x - _size];
                        }
                        else
                        {
                            _indices.Add(_indices.Count);
                            _imgOut[x] = _indices[_indices.Count - 1];
                        }
                    }
                }
            }

            ResolveLabels(_indices);

            for (int i = 0; i < imagePixels.Length; i++)
            {
                if (_imgOut[i] > 0)
                {
                    _imgOut[i] = _indices[_imgOut[i]];
                }
            }

            // Collects the distinct final labels in the order they first appear in raster order; a
            // label's position in this list is its star index.
            List<int> _foundSources = new List<int>();

            for (int i = 0; i < _imgOut.Length; i++)
            {
                if (_imgOut[i] != 0)
                {
                    if (!_foundSources.Contains(_imgOut[i]))
                    {
                        _foundSources.Add(_imgOut[i]);
                    }
                }
            }

            int[] _sources = _foundSources.ToArray();

            int[] _count = new int[_sources.Length];
            double[] _totalCounts = new double[_sources.Length];
            double[] _maxCount = new double[_sources.Length];

            double[] _sumX = new double[_sources.Length];
            double[] _sumY = new double[_sources.Length];
            double[] _radius = new double[_sources.Length];

            for (int i = 0; i < _imgOut.Length; i++)
            {
                if (_imgOut[i] != 0)
                {
                    // Recovers the column and row from the flat index.
                    int yPos = (int)Math.Floor((double)i / size.x);
                    int xPos = i - (yPos * size.x);
                    int starIndex = _foundSources.IndexOf(_imgOut[i]);

                    // Pixels at or above saturationLimit are left out of the pixel count, totals
                    // and centroid, but still take part in the maximum below.
                    if (imagePixels[i] < saturationLimit)
                    {
                        _count[starIndex]++;
                        // Totals and weighted positions are divided by saturationLimit, so
                        // totalCounts is in units of that limit.
                        _totalCounts[starIndex] += (double)imagePixels[i] / saturationLimit;
                        _sumX[starIndex] += (double)xPos * imagePixels[i] / saturationLimit;
                        _sumY[starIndex] += (double)yPos * imagePixels[i] / saturationLimit;
                    }

                    if (imagePixels[i] > _maxCount[starIndex]) _maxCount[starIndex] = imagePixels[i];
                }
            }

            List<StarEntry> result = new List<StarEntry>();

            for (int i = 0; i < _sources.Length; i++)
            {
                // Dividing the weighted sums by the total weight gives each star's
                // intensity-weighted centroid in pixel coordinates.
                _sumX[i] = _sumX[i] / _totalCounts[i];
                _sumY[i] = _sumY[i] / _totalCounts[i];

                // The radius grows with the square root of the unsaturated pixel count; 25 pixels
                // give 4 / π * 5 ≈ 6.37.
                _radius[i] = 4 / Math.PI * Math.Sqrt(_count[i]);

                // A star must have strictly more unsaturated pixels than the minimum; smaller
                // regions are dropped.
                if (_count[i] > minimumPixelCountPerValidStar)
                {
                    result.Add(new StarEntry(_sumX[i], _sumY[i], _count[i], _radius[i], _totalCounts[i], _maxCount[i]));
                }
            }
            // Reports how many stars passed the size filter.
            Console.WriteLine("Found stars: " + result.Count().ToString());

            return result;
        }

    }
}
