namespace RalviLor.Slit
{
    /// <summary>
    /// The spectrograph slit in image pixels, given by its two corners, with the tracking box
    /// centred on it.
    /// </summary>
    public class Slit
    {
        public Slit(int topLeftX, int topLeftY, int bottomRightX, int bottomRightY, int trackingBoxWidth, int trackingBoxHeight)
        {
            TopLeftX = topLeftX;
            TopLeftY = topLeftY;
            BottomRightX = bottomRightX;
            BottomRightY = bottomRightY;
            this.trackingBoxWidth = trackingBoxWidth;
            this.trackingBoxHeight = trackingBoxHeight;
        }

        public int TopLeftX { get; private set; }
        public int TopLeftY { get; private set; }
        public int BottomRightX { get; private set; }
        public int BottomRightY { get; private set; }
        public int trackingBoxWidth { get; private set; }
        public int trackingBoxHeight { get; private set; }

        /// <summary>
        /// Centre between the two corners, e.g. corners 300 and 341 give 320.5.
        /// </summary>
        public double xCenterCoordinate { get { return (TopLeftX + BottomRightX) / 2.0; } }
        public double yCenterCoordinate { get { return (TopLeftY + BottomRightY) / 2.0; } }

        public int slitWidth { get { return BottomRightX - TopLeftX; } }
        public int slitHeight { get { return BottomRightY - TopLeftY; } }
    }
}
