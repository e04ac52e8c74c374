using ASCOM.Astrometry;
using ASCOM.Astrometry.NOVAS;
using ASCOM.DeviceInterface;
using ASCOM.DriverAccess;
using ASCOM.Helper;
using RalviLor.Tools;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace RalviLor.Devices
{
	/// <summary>
	/// A class for the conrol of the astronomical telescope and mount
	/// </summary>
	public  class TelescopeControl
	{
		/// <summary>
		/// Null until Connect creates a driver object. Disconnect disposes it and sets it back to
		/// null.
		/// </summary>
		private Telescope T;
		/// <summary>
		/// Holds the last chosen or requested driver ID. It is set even when the connection then
		/// fails.
		/// </summary>
		string telescopeID = null;

		/// <summary>
		/// This is the default constructor for the TelescopeControl class.
		/// </summary>
		public TelescopeControl()
		{
			// No further code is required for instantiation.

		}

		/// <summary>
		/// This destructor is called automatically by .NET when the TelescopeControl object is destroyed.
		/// </summary>
		~TelescopeControl()
		{
		}

		/// <summary>
		/// Check if telescope is conencted
		/// </summary>
		/// <returns>if conected return true, else false</returns>
		public bool IsConnected()
		{
			// A null T throws here and is caught, so a scope that was never connected reads as not
			// connected.
			bool value = false; // Default to false

			try
			{
				value = T.Connected;  // This will give an exception if the scope chooser hasn't been run before.
			}
			catch
			{
				// ignored
			}

			return value;
		}

		/// <summary>
		/// Choose the ASCOM telescope driver to use        
		/// </summary>
		/// <returns>the selected driver ID</returns>
		public string SelectScope()
		{

			// The chooser is created from its class ID. The cast gives the interface, and the
			// dynamic variable resolves Choose at run time.
			Type ASCOMChooserType = Marshal.GetTypeFromCLSID(new Guid("BDE110B3-5859-440C-8ABA-AD9A9D5F7481"));  // Force early binding

			dynamic chooser = (ASCOM.Helper._Chooser)Activator.CreateInstance(ASCOMChooserType);

			telescopeID = chooser.Choose("");

			return telescopeID;
		}

		/// <summary>
		/// Connect to the given ASCOM telescope driver
		/// </summary>
		/// <param name="requestedDriver">ASCOM device ID to be connected to, if blank will promp to choose</param>
		/// <returns>connected driver ID</returns>
		public string Connect(string requestedDriver)
		{

			// A null argument is not treated as blank. It is used as the driver ID.
			if (requestedDriver == "")
			{
				// No driver has been given so promt for a choice
				Type ASCOMChooserType = Marshal.GetTypeFromCLSID(new Guid("BDE110B3-5859-440C-8ABA-AD9A9D5F7481"));  // Force early binding

				dynamic chooser = (ASCOM.Helper._Chooser)Activator.CreateInstance(ASCOMChooserType);

				telescopeID = chooser.Choose("");

				// Callers can tell the outcomes apart: an empty string means no driver was picked,
				// and null means the connection failed.
				if (telescopeID == "")
					return "";   // No driver selected return then
			}
			else
			{
				// Driver ID has been given so use that
				telescopeID = requestedDriver;
			}


			// Connect to the given driver
			Logger.WriteLine("SCOPE", "Attemting to connect to " + telescopeID);

			// A driver from an earlier call is released first. Any exception from creating the
			// driver or setting Connected is logged and reported as a failure. T may then hold an
			// unconnected driver.
			Disconnect(false);
			try
			{
				// Create new telescope driver object
				T = new Telescope(telescopeID);

				// connect the scope            
				T.Connected = true;
			}
			catch
			{
				Logger.WriteLine("SCOPE", "Connection to " + telescopeID + " failed");
				return null;        // Telescope not connected so return
			}

			// A driver can accept Connected = true without throwing and still report false.
			if (!T.Connected)
			{
				Logger.WriteLine("SCOPE", "Connection to " + telescopeID + " failed");
				return null;        // Telescope not connected so return
			}

			// All done, telesoce connected lets bail
			return telescopeID;
		}

		
		/// <summary>
		/// Disconnect from the currently connected telescope driver
		/// </summary>
		/// <param name="stopTracking">If true stop tracking, else leave as it was</param>
		public void Disconnect(bool stopTracking = true)
		{
			// Tracking must be cleared before Connected, because the driver refuses commands once
			// it is disconnected; a driver left unconnected by Connect is only released.
			if (T != null)
			{
				// Disconnect from the driver, it can now be used by other programs
				if (stopTracking && T.Connected) 
					T.Tracking = false;               
				
				T.Connected = false;

				T.Dispose();  // Release com object
				T = null;

				Logger.WriteLine("SCOPE", "Disconnected");
			}
		}

		/// <summary>
		///  Convert from J2000 to Jnow to allow the telescope to point at items in J2000 coordinates.
		/// </summary>
		/// <param name="coordinates">coordinates to be converted</param>
		/// <returns></returns>
		public EquatorialCoordinates J2000ToJnow(EquatorialCoordinates coordinates)
		{
			// Create NOVAS31 object
			var novas = new NOVAS31();

			// Set up for basic transform - no corrections yet:

			var refSys = new CatEntry3();
			refSys.RA = coordinates.RightAscensionHours;                                 
			refSys.Dec = coordinates.DeclinationDegrees;

			// Set initial place
			OnSurface initLoc;
			initLoc.Height = 1850;
			initLoc.Latitude = -32.3783;
			initLoc.Longitude = 20.8105;
			initLoc.Pressure = 1013.25;
			initLoc.Temperature = 21;

			// Get Jd
			var dt = DateTime.UtcNow;

			// Hours go in as a fraction of the day, e.g. 14:30:36 gives 14 + 0.5 + 0.01 = 14.51.
			double julianDate = novas.JulianDate((short)dt.Year, (short)dt.Month, (short)dt.Day, (double)dt.Hour + dt.Minute / 60f + dt.Second / 3600f);

			// 67.184 s / 3600 / 24 adds about 0.000778 days.
			double julianDateTerToTB = julianDate + (67.184 / 3600) / 24;       // Transform from UTC to TT


			CatEntry3 outref;
			outref = new CatEntry3();

			// Do the transform
			novas.TransformCat(TransformationOption3.ChangeEquatorAndEquinoxAndEpoch, 2000.0 , refSys, julianDateTerToTB, "test", ref outref);

			// The result keeps right ascension in hours and declination in degrees.
			return new EquatorialCoordinates(outref.RA, outref.Dec );

		}


		/// <summary>
		///  Convert from jnow to J2000 to allow the telescope to point at items in J2000 coordinates.
		/// </summary>
		/// <param name="coordinates">coordinates to be converted</param>
		/// <returns></returns>
		public EquatorialCoordinates JnowToJ2000(EquatorialCoordinates coordinates)
		{
			// Create NOVAS31 object
			var novas = new NOVAS31();

			// Set up for basic transform - no corrections yet:
			CatEntry3 refSys, j2000Sys;
			
			refSys = new CatEntry3();
			j2000Sys = new CatEntry3();

			refSys.RA = coordinates.RightAscensionHours;                                 
			refSys.Dec = coordinates.DeclinationDegrees;

			// Set initial place
			OnSurface initLoc;
			initLoc.Height = 1850;
			initLoc.Latitude = -32.3783;
			initLoc.Longitude = 20.8105;
			initLoc.Pressure = 1013.25;
			initLoc.Temperature = 21;

			// Get Jd
			var dt = DateTime.UtcNow;
			// Same UTC-to-TT date as in J2000ToJnow, used here as the source date instead of the
			// target.
			double julianDate = novas.JulianDate((short)dt.Year, (short)dt.Month, (short)dt.Day, (double)dt.Hour + dt.Minute / 60f + dt.Second / 3600f);

			// Transform from UTC to TT
			double julianDateTerToTB = julianDate + (67.184 / 3600) / 24;

			// Do the transform
			novas.TransformCat(TransformationOption3.ChangeEquatorAndEquinoxAndEpoch, julianDateTerToTB , refSys, 2000.0f, "test", ref j2000Sys);

			
			// The output is at epoch 2000.0. NOVAS reads date values below 10000 as Julian years,
			// not Julian dates.
			return new EquatorialCoordinates(j2000Sys.RA, j2000Sys.Dec);



		}


		/// <summary>
		/// Get the telescope currect coordinates
		/// </summary>
		/// <returns>The current coordinates</returns>
		public EquatorialCoordinates TelescopePosition()
		{
			// Both checks are needed: T is null before the first Connect, and Connected is false
			// after a failed connect.
			if (T == null)
				throw new InvalidOperationException("Telescope not connected.");

			if (!T.Connected)
				throw new InvalidOperationException("Telescope not connected.");

			// These are returned as the driver reports them, with no conversion to J2000.
			return new EquatorialCoordinates(T.RightAscension, T.Declination);

		}

		/// <summary>
		/// Get the altitude (height) of the currently pointing to location
		/// </summary>
		/// <returns>double altitude angle in degrees</returns>
		public double TelescopeAltitude()
		{
			if (T == null)
				throw new InvalidOperationException("Telescope not connected.");

			if (!T.Connected)
				throw new InvalidOperationException("Telescope not connected.");

            return T.Altitude;
		}

		/// <summary>
		/// Get the azimuth (horizontal angle) of the currently pointing to location
		/// </summary>
		/// <returns>double azimuth angle in degrees</returns>
		public double TelescopeAzimuth()
		{
			if (T == null)
				throw new InvalidOperationException("Telescope not connected.");

			if (!T.Connected)
				throw new InvalidOperationException("Telescope not connected.");

			return T.Azimuth;

		}

		public string TelescopePierSide()
		{
			if (T == null)
				throw new InvalidOperationException("Telescope not connected.");

			if (!T.Connected)
				throw new InvalidOperationException("Telescope not connected.");

			// Any value other than east or west, including an unknown side, gives "Unknown".
			if (T.SideOfPier == PierSide.pierEast)
				return "East";
			else if (T.SideOfPier == PierSide.pierWest)
				return "West";				
			else
				return "Unknown";
		}

		/// <summary>
		/// slew the telescope to the given J2000 coordinates
		/// if this is a german mount telescope you are responsible for moving to the pier side 
		/// specified by the IsDERotatorPointingReversed property and calling FlipDERotator if necessary        
		/// </summary>
		/// <param name="eq">coordinates in J2000 to be slewed to, coordinates will be converted to JNow</param>
		public void SlewJ2000(EquatorialCoordinates eq)
		{
			if (T == null)
				throw new InvalidOperationException("Telescope not connected.");

			if (!T.Connected)
				throw new InvalidOperationException("Telescope not connected.");

			// convert from J2000 to Jnow
			EquatorialCoordinates nowCoords = J2000ToJnow(eq);

			// The slew runs on a background task, so this method returns before the mount arrives.
			// Both tracking settings are made while it may still be moving.
			Logger.WriteLine("SCOPE", "Will start slew to JNow ra = " + nowCoords.RightAscensionHMS + "   dec = " + nowCoords.DeclinationDMS);

			// Set tracking to ON to lock on to the object
			T.Tracking = true;

			// Start slewing
			SlewToCoordinates(nowCoords.RightAscensionHours, nowCoords.DeclinationDegrees);

			// Make sure tracking is still on, that it wasnt disabled after slew
			T.Tracking = true;

			
		}


		/// <summary>
		/// Reads the axis rates reported by the telescope.
		/// The requested rate is not applied.
		/// </summary>
		/// <param name="degreesPerSecond">desired slew rate</param>
		public void SetSlewSpeed(double degreesPerSecond)
		{
			if (T == null)
				throw new InvalidOperationException("Telescope not connected.");

			if (!T.Connected)
				throw new InvalidOperationException("Telescope not connected.");



			// The axis rate collection is one-based.
			var minimum = T.AxisRates(TelescopeAxes.axisPrimary)[1].Minimum.ToString();
			var maximum = T.AxisRates(TelescopeAxes.axisPrimary)[1].Maximum.ToString();

			foreach (var rates in T.AxisRates(TelescopeAxes.axisPrimary))
			{
			   
			}

			foreach (var rates in T.AxisRates(TelescopeAxes.axisSecondary))
			{
			   
			}

			
		}

		/// <summary>
		/// slew the telescope to the given Jnow coordinates
		/// if this is a german mount telescope you are responsible for moving to the pier side 
		/// specified by the IsDERotatorPointingReversed property and calling FlipDERotator if necessary
		/// </summary>
		/// <param name="RA">ra coordindate to slew to string format shuuld follow RAHMS 01h02m03s</param>
		/// <param name="DEC">dec coordinate to slew to string format shuuld follow DECDMS 011d13m12s</param>
		public void SlewJNow(string RA, string DEC)
		{
			// Every failure, including a malformed string or a missing driver, is logged and passed
			// on to the caller. Errors of the slew itself, on its task, are only logged.
			try
			{
			   var eq = new EquatorialCoordinates(RA, DEC);
				
				Logger.WriteLine("SCOPE", "Will start slew to JNow RA = " + eq.RightAscensionHMS + "   DEC = " + eq.DeclinationDMS);              

				// Turn on the tracking
				T.Tracking = true;

				// Start slewing to coordinates
				SlewToCoordinates(eq.RightAscensionHours, eq.DeclinationDegrees);

			}
			catch(Exception ex)
			{
				Logger.WriteLine("SCOPE", ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// slew the telescope to the given Jnow coordinates
		/// if this is a german mount telescope you are responsible for moving to the pier side 
		/// specified by the IsDERotatorPointingReversed property and calling FlipDERotator if necessary
		/// </summary>
		/// <param name="JNow">coordinates in JNow to slew to</param>
		public void SlewJNow(EquatorialCoordinates JNow)
		{
		    // Requires a successful Connect first; there is no connection check here.
		    Logger.WriteLine("SCOPE", "Will start slew to JNow RA = " + JNow.RightAscensionHMS + "   DEC = " + JNow.DeclinationDMS);
			
		    T.Tracking = true;

		    SlewToCoordinates(JNow.RightAscensionHours, JNow.DeclinationDegrees);

            T.Tracking = true; 
		}

        /// <summary>
        /// Runs on the caller's thread. The driver call returns only when the slew ends, then Slew
        /// repeats the same target and logs completion. Errors from the first call reach the
        /// caller, but errors inside Slew are only logged.
        /// </summary>
        public void SlewJNowSync(EquatorialCoordinates JNow)
        {
            Logger.WriteLine("SCOPE", "Will start slew to JNow RA = " + JNow.RightAscensionHMS + "   DEC = " + JNow.DeclinationDMS);

            T.Tracking = true;        
            T.SlewToCoordinates(JNow.RightAscensionHours, JNow.DeclinationDegrees);

            Slew(JNow.RightAscensionHours, JNow.DeclinationDegrees);

            T.Tracking = true;
        }

        /// <summary>
        /// Slew to given coordinates - coordinates should be Jnow
        /// </summary>
        /// <param name="ra">Right ascension in hours</param>
        /// <param name="dec">Declination in degrees</param>
        private void SlewToCoordinates(double ra, double dec)
        {
            // Returns at once. The continuation runs only if the task faults, and it marks every
            // inner exception handled so none is rethrown.
            Task.Factory.StartNew(() => Slew(ra, dec)).ContinueWith(tsk =>
            {
                // Flattening unwraps nested aggregates, so each underlying exception is logged
                // separately.
                AggregateException exc = tsk.Exception.Flatten();
                exc.Handle(ex =>
                {
                    Logger.WriteLine("UI", "[UI002b] " + ex.Message);

                    return true;
                });
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

		/// <summary>
		/// Slew to given coordinates - Coordinates should be Jnow
		/// </summary>
		/// <param name="ra">Right ascension in hours</param>
		/// <param name="dec">Declination in degrees</param>
		private void Slew(double ra, double dec)
		{
			// Errors are logged, not thrown, so the task completes normally even when the slew
			// fails.
			try
			{
				T.Tracking = true;

				// This driver call blocks until the slew finishes, which is why callers run Slew
				// on a task.
				T.SlewToCoordinates(ra, dec);

				T.Tracking = true;

				Logger.WriteLine("SCOPE", "Slew complete, telescope tracking");
			}
			catch (Exception ex)
			{
				Logger.WriteLine("UI", "[UI002c] " + ex.Message);               
			}            
		}

		#region tracking enabled disable

		/// <summary>
		/// True is the telescope is tracking else false
		/// </summary>
		public bool Tracking
		{
			get 
			{
				// Reads false when no driver exists or it is disconnected, and setting is then
				// silently ignored.
				if (T != null && T.Connected)
				{
					return T.Tracking;
				}
				else
				{
					return false;
				}
			}
			set
			{
				if (T != null && T.Connected)
				{ 
					T.Tracking = value; 
				};
			}
		}
		#endregion

		#region pulse guide

		/// <summary>
		/// T must be non-null, since it is dereferenced before any task starts. The pulse time is
		/// passed through in milliseconds. Each call starts its own task, so pulses can overlap.
		/// </summary>
		public void PulseGuide(PulseGuideDirection pulseGuideDirection, int pulseTime)
		{
			if (T.Connected)
			{
				Task.Factory.StartNew(() => DoPulseGuide(pulseGuideDirection,pulseTime)).ContinueWith(tsk =>
				{
					AggregateException exc = tsk.Exception.Flatten();
					exc.Handle(ex =>
					   {
						   Logger.WriteLine("UI", "[UI020a] " + ex.Message);
						   return true;
					   });
				}, TaskContinuationOptions.OnlyOnFaulted);
			}
		}

		public void DoPulseGuide(PulseGuideDirection pulseGuideDirection, int pulseTime)
		{
			if (T.Connected)
			{
				// A parked mount rejects guide pulses, so it is unparked first.
				if (T.AtPark)
				{ 
					T.Unpark();                 
				}
				// Directions are mapped by name. A value outside the four cases sends nothing.
				if (pulseGuideDirection == PulseGuideDirection.guideNorth)
					T.PulseGuide(GuideDirections.guideNorth, pulseTime);
				else if (pulseGuideDirection == PulseGuideDirection.guideEast)
					T.PulseGuide(GuideDirections.guideEast, pulseTime); 
				else if (pulseGuideDirection == PulseGuideDirection.guideWest)
					T.PulseGuide(GuideDirections.guideWest, pulseTime); 
				else if (pulseGuideDirection == PulseGuideDirection.guideSouth)
					T.PulseGuide(GuideDirections.guideSouth, pulseTime);
			}
		}

	  

		#endregion

	}
}
