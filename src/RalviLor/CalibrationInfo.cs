namespace RalviLor
{
    /// <summary>
    /// The image-to-sky calibration: a 2x2 rotation matrix and the pixel scale.
    /// </summary>
    public class CalibrationInfo
    {
        public CalibrationInfo(double[,] matrix, double arcSecPerPixel)
        {
            Matrix = matrix;
            ArcSecPerPixel = arcSecPerPixel;
        }

        public double[,] Matrix { get; private set; }
        public double ArcSecPerPixel { get; private set; }
    }
}
