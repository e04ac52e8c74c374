/*
 * Extension methods for a list of doubles that give the arithmetic mean and the root mean square.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalviLor.Display
{
  public static class MyListExtensions
  {
    public static double Mean(this List<double> values)
    {
      // An empty list returns 0 instead of dividing by zero.
      return values.Count == 0 ? 0 : values.Mean(0, values.Count);
    }

    static double Mean(this IList<double> values, int start, int end)
    {
      double s = 0;
      for (int i = start; i < end; i++)
      {
        s += values[i];
      }
      return s / (end - start);
    }

    public static double RootMeanSquare(this List<double> values)
    {
      if (values.Count == 0)
        return 0;

      return values.RootMeanSquare(0, values.Count);
    }

    private static double RootMeanSquare(this IList<double> values, int start, int end)
    {
      double s = 0;
      for (int i = start; i < end; i++)
      {
        s += values[i] * values[i];
      }

      // For example, [3, -4] gives sqrt((9 + 16) / 2), about 3.536.
      return Math.Sqrt(s / (end - start));
    }
  }

}
