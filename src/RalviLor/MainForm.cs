/*
 * Builds the guiding window and drives it from a UI-thread timer. The constructor lays out the
 * frame view, the error plot, the toolbar and the status strip. It wires FrameDisplay events back
 * to the controller and starts the timer once the form is shown. Each tick takes the camera's
 * latest frame, detects stars, redraws, and plots the offset of the tracking-box star nearest the
 * slit centre. Toolbar calls, ticks and shutdown steps all go through Program.Run, so an exception
 * is logged and the window keeps running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RalviLor.Devices;
using RalviLor.Display;
using RalviLor.Tools;

namespace RalviLor
{
    /// <summary>
    /// The main window: the live guide-camera view with slit, tracking box and stars, the guiding
    /// error plot, and a toolbar of camera, lamp and telescope calls.
    /// </summary>
    public class MainForm : Form
    {
        private readonly Controller controller;
        private readonly RalviLorConfig config;
        private readonly FrameDisplay frameDisplay;
        private readonly ErrorPlot errorPlot;
        private readonly Timer liveTimer = new Timer();

        public MainForm(Controller controller, RalviLorConfig config)
        {
            this.controller = controller;
            this.config = config;
            Text = "RalviLor - " + controller.selectedCameraName;
            ClientSize = new Size(900, 720);

            Panel framePanel = new Panel { Dock = DockStyle.Fill };
            // The RMS labels are 12 pixels high, so the error panel's controls take a small font.
            Panel errorPanel = new Panel { Dock = DockStyle.Bottom, Height = 180, Font = new Font(Font.FontFamily, 7f) };
            ToolStrip toolStrip = new ToolStrip();
            StatusStrip statusStrip = new StatusStrip();
            ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
            statusStrip.Items.Add(statusLabel);
            // The fill panel comes first in the list so WinForms docks it last, after the strips
            // and the error panel have taken their edges, leaving it only the remaining space.
            Controls.AddRange(new Control[] { framePanel, errorPanel, toolStrip, statusStrip });

            frameDisplay = new FrameDisplay(framePanel, controller.slit);
            frameDisplay.ArcSecPerPixel = config.ArcSecPerPixel;
            frameDisplay.MouseMoveEvent += ppv => statusLabel.Text = "x " + ppv.X.ToString("F1") + ", y " + ppv.Y.ToString("F1") + ": " + ppv.Value;
            // LiveTick reads controller.slit anew on each tick, so a newly defined slit applies
            // from the next frame on.
            frameDisplay.DefineSlitEvent += newSlit => controller.slit = newSlit;
            errorPlot = new ErrorPlot(errorPanel);

            AddButton(toolStrip, "Define slit", frameDisplay.StartDefineSlit);
            AddButton(toolStrip, "Define box", frameDisplay.StartDefineBox);
            AddButton(toolStrip, "Camera settings", () => controller.Camera.Configure());
            AddButton(toolStrip, "ThAr lamp", () => controller.rcu.SetRCUMode(RCUController.RCUMode.ThArLamp));
            AddButton(toolStrip, "Flat lamp", () => controller.rcu.SetRCUMode(RCUController.RCUMode.FlatLamp));
            AddButton(toolStrip, "Lamps off", () => controller.rcu.SetRCUMode(RCUController.RCUMode.Off));
            AddButton(toolStrip, "Connect telescope", () => controller.tc.Connect(config.ASCOMTelescopeDriver));
            AddButton(toolStrip, "Slew", () => controller.tc.SlewJ2000(new EquatorialCoordinates(config.DefaultRA, config.DefaultDE)));

            liveTimer.Interval = config.DefaultLivePeriod;
            liveTimer.Tick += (s, e) => Program.Run("UI", LiveTick);
            // Starting the timer on Shown keeps ticks from running before the window is on screen.
            Shown += (s, e) => liveTimer.Start();
        }

        private static void AddButton(ToolStrip toolStrip, string text, Action call)
        {
            toolStrip.Items.Add(text, null, (s, e) => Program.Run("UI", call));
        }

        /// <summary>
        /// Shows the latest frame with its stars and plots the guiding error: the centre of the star
        /// in the tracking box nearest the slit centre, less the slit centre, in arcseconds. A frame
        /// with no star in the box adds no point.
        /// </summary>
        private void LiveTick()
        {
            Frame frame = controller.Camera.LatestFrame;
            ImageProcessor processor = new ImageProcessor(frame.Pixels, frame.Width, frame.Height);
            List<StarEntry> stars = processor.BlobDetectFull(config.StarDetectionThreshold, config.StarDetectionMinimumPixelsPerStar, 65535);
            frameDisplay.SetFrame(frame, controller.Camera.ColorSystem, stars);

            // Read once so the box test, the ordering and the error below all use one slit.
            Slit.Slit slit = controller.slit;
            // The box test is inclusive on both axes: a box 40 wide around centre x 320.5 admits
            // stars from x 300.5 to 340.5. Among those, the smallest squared distance to the
            // centre wins.
            StarEntry star = stars.Where(s => Math.Abs(s.xCoordinate - slit.xCenterCoordinate) <= slit.trackingBoxWidth / 2.0
                && Math.Abs(s.yCoordinate - slit.yCenterCoordinate) <= slit.trackingBoxHeight / 2.0)
                .OrderBy(s => Math.Pow(s.xCoordinate - slit.xCenterCoordinate, 2) + Math.Pow(s.yCoordinate - slit.yCenterCoordinate, 2)).FirstOrDefault();
            // For example, a star at x 322.5 with the centre at 320.5 and 0.5 arcsec per pixel
            // plots an x error of 1.0 arcsec.
            if (star != null)
                errorPlot.AddErrorPoint(DateTime.Now, (star.xCoordinate - slit.xCenterCoordinate) * config.ArcSecPerPixel,
                    (star.yCoordinate - slit.yCenterCoordinate) * config.ArcSecPerPixel);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopping the timer first keeps a tick from reading the camera while it shuts down.
            // Each step runs in its own Run, so a failing camera shutdown still lets the telescope
            // disconnect and the base close proceed.
            liveTimer.Stop();
            Program.Run("Camera", controller.Camera.Shutdown);
            Program.Run("SCOPE", () => controller.tc.Disconnect(config.StopTracking));
            base.OnFormClosing(e);
        }
    }
}
