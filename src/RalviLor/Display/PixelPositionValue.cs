/*
 * Holds a double X and Y position with an integer value, all of them settable.
 */
namespace RalviLor.Display
{
  public class PixelPositionValue
    {
    public PixelPositionValue(double x, double y, int value)
    {
        X = x;
        Y = y;
        Value = value;
    }
    public double X { get; set; }
    public double Y { get; set; }
    public int Value { get; set; }
  }


}
