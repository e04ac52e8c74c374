/*
 * Draws a live chart of X and Y error against elapsed seconds, with the two errors in separate
 * vertical bands and an RMS label for each. Callers push samples through AddErrorPoint from any
 * thread, and each one is run on the UI thread. There it is appended to both series, AdjustAxes
 * slides the time window, and AdjustScale fits the error axes and the RMS labels to the points in
 * view. The window width is kept in currentRange. A zoom on the time axis changes it, and later
 * samples keep that width. Reset clears both series and makes the next sample the new time zero.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using System;
using System.Linq;
using System.Windows.Forms;

namespace RalviLor.Display
{
  public class ErrorPlot
  {
    private Panel plotPanel;
    private PlotView plot;
    private LineSeries xErrorSeries;
    private LineSeries yErrorSeries;
    private double frameAxisLength;
    private DateTime plotStart;

    private Label xRMSLabel;
    private Label yRMSLabel;
    private Button resetButton;

    /// <summary>
    /// Stays true until a sample sets plotStart, and every plotted time is seconds since that
    /// sample.
    /// </summary>
    private bool firstPoint = true;
    /// <summary>
    /// Width in seconds of the time window that AdjustAxes shows; it starts at 10 and takes the
    /// visible span after a zoom.
    /// </summary>
    private double currentRange = 10;

    public ErrorPlot(Panel panel)
    {
      plotPanel = panel;

      xRMSLabel = new Label();
      xRMSLabel.Text = "RMS (X): 0.000\"";
      xRMSLabel.BackColor = System.Drawing.SystemColors.ControlLightLight;
      xRMSLabel.Location = new System.Drawing.Point(30, 140);
      xRMSLabel.Size = new System.Drawing.Size(100, 12);

      yRMSLabel = new Label();
      yRMSLabel.Text = "RMS (Y): 0.000\"";
      yRMSLabel.BackColor = System.Drawing.SystemColors.ControlLightLight;
      yRMSLabel.Location = new System.Drawing.Point(30, 154);
      yRMSLabel.Size = new System.Drawing.Size(100, 12);

      resetButton = new Button();
      resetButton.Text = "Reset";
      resetButton.Size = new System.Drawing.Size(50, 23);
      resetButton.Location = new System.Drawing.Point(235, 145);
      resetButton.BackColor = System.Drawing.SystemColors.ControlLightLight;
      resetButton.FlatStyle = FlatStyle.Flat;
      
      resetButton.Click += new EventHandler(resetButton_Click);

      plotPanel.Controls.Add(plot);
      plotPanel.Controls.Add(xRMSLabel);
      plotPanel.Controls.Add(yRMSLabel);
      plotPanel.Controls.Add(resetButton);

      PreparePlot();

      plot.Model.MouseEnter += plotModel_MouseEnter;
    }

    private void plotModel_MouseEnter(object sender, OxyMouseEventArgs e)
    {
      // Takes focus only when the panel's form is the active window, so hovering does not pull
      // focus away from another window.
      if (Form.ActiveForm == plotPanel.TopLevelControl) plot.Focus();
    }


    
    private void resetButton_Click(object sender, EventArgs e)
    {
      xErrorSeries.Points.Clear();
      yErrorSeries.Points.Clear();

      xRMSLabel.Text = "RMS (X): 0.000\"";
      yRMSLabel.Text = "RMS (Y): 0.000\"";

      // Makes the next sample the new time zero.
      firstPoint = true;
      plot.InvalidatePlot(true);
    }



    public void AddErrorPoint(DateTime sample, double xError, double yError)
    {
      // This runs on the caller's thread before any marshalling, so the origin is fixed by the
      // first call even if the UI is busy.
      if (firstPoint)
      {
        plotStart = sample;
        firstPoint = false;
      }

      // The series and axes belong to the UI thread, so calls from other threads go through
      // Invoke, which waits until the point is plotted.
      if (plot.InvokeRequired)
      {
        plot.Invoke(new MethodInvoker(() => { AddPointToPlot((sample - plotStart).TotalSeconds, xError, yError); }));
      }
      else
      {
        AddPointToPlot((sample - plotStart).TotalSeconds, xError, yError);
      }
    }


    private void AddPointToPlot(double sample, double xError, double yError)
    {
      xErrorSeries.Points.Add(new DataPoint(sample, xError));
      yErrorSeries.Points.Add(new DataPoint(sample, yError));

      AdjustAxes();
      // AdjustScale reads the time axis's actual bounds to pick the visible points, so the bounds
      // AdjustAxes sets are made actual first.
      ((IPlotModel)plot.Model).Update(true);
      AdjustScale();

      plot.InvalidatePlot(true);
    }

    

    private void AdjustAxes()
    {
      // Discards any user zoom or pan so that the window set below replaces it.
      plot.Model.ResetAllAxes();
      
      var currentTime = xErrorSeries.Points.Last().X;

      // With currentRange 10, a last point at 25.3 s gives a window of 15.3 to 26.3, and a last
      // point at 4 s gives 0 to 11.
      if (currentTime > currentRange)
      {
        plot.Model.Axes[2].Maximum = xErrorSeries.Points.Last().X + 1;
        plot.Model.Axes[2].Minimum = xErrorSeries.Points.Last().X - currentRange;
      }
      else
      {
        plot.Model.Axes[2].Maximum = currentRange + 1;
        plot.Model.Axes[2].Minimum = 0;
      }

    }

    private void AdjustScale()
    {
      var minTime = plot.Model.Axes[2].ActualMinimum;
      var maxTime = plot.Model.Axes[2].ActualMaximum;

      // Only points strictly inside the visible time window count, for both the scale and the RMS.
      var xList = xErrorSeries.Points.Where(a => a.X > minTime && a.X < maxTime).Select(a => a.Y).ToList();
      var yList = yErrorSeries.Points.Where(a => a.X > minTime && a.X < maxTime).Select(a => a.Y).ToList();

      if (xList.Count() == 0 && yList.Count() == 0)
        return;

      // The largest absolute error is rounded up to a whole number.
      double xRangeMax = Math.Ceiling(Math.Max(Math.Abs(xList.Max()), Math.Abs(xList.Min())));
      double yRangeMax = Math.Ceiling(Math.Max(Math.Abs(yList.Max()), Math.Abs(yList.Min())));


      // The bound is raised to an even number of at least 2: a peak of 2.3 gives ceiling 3, then
      // 4, and a peak of 0.4 gives 1, then 2.
      xRangeMax = xRangeMax < 2 ? 2 : (xRangeMax % 2 == 0 ? xRangeMax : xRangeMax + 1);
      yRangeMax = yRangeMax < 2 ? 2 : (yRangeMax % 2 == 0 ? yRangeMax : yRangeMax + 1);

      plot.Model.Axes[0].Minimum = -xRangeMax;
      plot.Model.Axes[0].Maximum = xRangeMax;
      // The step is half the bound, so a bound of 4 puts ticks at -4, -2, 0, 2 and 4, and a bound
      // of 2 uses a step of 1.
      plot.Model.Axes[0].MajorStep = Math.Ceiling(xRangeMax / 2);

      plot.Model.Axes[1].Minimum = -yRangeMax;
      plot.Model.Axes[1].Maximum = yRangeMax;
      plot.Model.Axes[1].MajorStep = Math.Ceiling(yRangeMax / 2);

      // RMS covers only the visible points, so it follows the window rather than the whole
      // history.
      xRMSLabel.Text = "RMS (X): " + xList.RootMeanSquare().ToString("F3") + "\"";
      yRMSLabel.Text = "RMS (Y): " + yList.RootMeanSquare().ToString("F3") + "\"";
    }



    private void PreparePlot()
    {
      plot = new PlotView();
      plot.BackColor = System.Drawing.SystemColors.ControlLightLight;

      plot.Model = CreateErrorPlotModel();
      plot.Model.MouseUp += Model_MouseUp;
      plot.Model.PlotType = PlotType.XY;

      plot.Dock = DockStyle.Fill;
      plotPanel.Controls.Add(plot);

      // YAxisKey puts each series in its own band; neither series names an x axis, so both use the
      // time axis.
      xErrorSeries = new LineSeries
      {
        Color = OxyColors.SkyBlue,
        MarkerType = MarkerType.Circle,
        MarkerSize = 2,
        MarkerStroke = OxyColors.Blue,
        MarkerFill = OxyColors.Blue,
        LineJoin = LineJoin.Bevel,
        MarkerStrokeThickness = 1,
        YAxisKey = "X"
      };

      yErrorSeries = new LineSeries
      {
        Color = OxyColors.SkyBlue,
        MarkerType = MarkerType.Circle,
        MarkerSize = 2,
        MarkerStroke = OxyColors.Blue,
        MarkerFill = OxyColors.Blue,
        LineJoin = LineJoin.Bevel,
        MarkerStrokeThickness = 1,
        YAxisKey = "Y"
      };



      // Zero reference lines, one per band, tied to the same axis keys as the series.
      LineAnnotation xZero = new LineAnnotation
      {
        StrokeThickness = 1,
        Color = OxyColors.LightSeaGreen,
        Type = LineAnnotationType.Horizontal,
        LineStyle = LineStyle.Solid,
        Y = 0,
        YAxisKey = "X",
      };

      LineAnnotation yZero = new LineAnnotation
      {
        StrokeThickness = 1,
        Color = OxyColors.LightSeaGreen,
        Type = LineAnnotationType.Horizontal,
        LineStyle = LineStyle.Solid,
        Y = 0,
        YAxisKey = "Y",
      };

      plot.Model.Annotations.Add(xZero);
      plot.Model.Annotations.Add(yZero);

      plot.Model.Series.Add(xErrorSeries);
      plot.Model.Series.Add(yErrorSeries);
    }

    private void Model_MouseUp(object sender, OxyMouseEventArgs e)
    {

    }

    public PlotModel CreateErrorPlotModel()
    {
      PlotModel model = new PlotModel();

      // Set margins
      model.PlotMargins = new OxyThickness(30, 0, 6, 48);
      model.IsLegendVisible = false;

      // Set axes 

      var yErrorXAxis = new LinearAxis
      {
        StartPosition = 0.55,
        EndPosition = 1,
        Maximum = 3,
        Minimum = -3,
        Position = AxisPosition.Left,
        TitleFontSize = 10,
        Title = "X\"",
        FontSize = 10,
        Key = "X",
        IsZoomEnabled = false,
        IsPanEnabled = false,
        MajorStep = 2
      };
      // The order of adding fixes the indexes: this axis is Axes[0], the Y band is Axes[1] and
      // time is Axes[2], which is how AdjustAxes and AdjustScale reach them.
      model.Axes.Add(yErrorXAxis);

      var yErrorYAxis = new LinearAxis
      {
        EndPosition = 0.45,
        StartPosition = 0,
        Maximum = 3,
        Minimum = -3,
        Position = AxisPosition.Left,
        TitleFontSize = 10,
        FontSize = 10,
        MajorStep = 2,
        Title = "Y\"",
        Key = "Y",
        IsZoomEnabled = false,
        IsPanEnabled = false,
      };
      model.Axes.Add(yErrorYAxis);

      // AbsoluteMinimum 0 stops zooming or panning before time zero; the two error axes have zoom
      // and pan turned off.
      var axisTime = new LinearAxis
      {
        Maximum = 20,
        Minimum = -0.5,
        AbsoluteMinimum = 0,
        Position = AxisPosition.Bottom,
        TitleFontSize = 10,
        FontSize = 10,
        Title = "time (s)",
        Key = "frame",
        IsZoomEnabled = true,
        
      };

      model.Axes.Add(axisTime);

      axisTime.AxisChanged += axisTime_AxisChanged;

      
      frameAxisLength = axisTime.Maximum - axisTime.Minimum;




      return model;
    }

    private void axisTime_AxisChanged(object sender, AxisChangedEventArgs e)
    {
      // A zoom changes the kept window width, so later samples keep showing this span.
      if (e.ChangeType == AxisChangeTypes.Zoom)
      {
        currentRange = plot.Model.Axes[2].ActualMaximum - plot.Model.Axes[2].ActualMinimum;
        AdjustScale();
      }
      // A pan moves the window without changing its width, so only the error scale and RMS are
      // refitted.
      if (e.ChangeType == AxisChangeTypes.Pan)
      {
        
        AdjustScale();
      }
    }

  }
}
