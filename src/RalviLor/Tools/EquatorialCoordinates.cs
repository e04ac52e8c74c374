/*
 * Holds a sky position as right ascension in hours and declination in degrees, and derives
 * degrees, radians and colon-separated text from those two fields on every read. Objects come from
 * numbers, from colon-separated strings via private parsers that throw, or from a fixed-width ID
 * string; the static TryParse methods check ranges and return false instead of throwing. Four
 * static methods estimate the separation of two points after converting both to radians; three
 * return degrees, while ComputeAngularDistanceQ returns its value in radians.
 */
using System;
using System.Globalization;
using System.Linq;

namespace RalviLor.Tools
{
    public class EquatorialCoordinates
    {

		/// <summary>
		/// Only these two fields are stored, so every setter writes one of them and all the other
		/// units follow from it.
		/// </summary>
		double rightAscension; // in hours
		double declination; // in degrees

        /// <summary>
        /// One hour of right ascension is 15 degrees, so 6 h reads as 90 and setting 90 stores 6.
        /// </summary>
        public double RightAscensionDegrees {
			get {
				return rightAscension * 15.0;
			}
			set {
				rightAscension = value / 15.0;
			}
		}

		public double RightAscensionHours {
			get {
				return rightAscension;
			}
			set {
				rightAscension = value;
			}
		}

		public double DeclinationDegrees {
			get {
				return declination;
			}
			set {
				declination = value;
			}
		}

		public double DeclinationRadians {
			get {
				return declination * Math.PI / 180.0;
			}
			set {
				declination = value * 180.0 / Math.PI;
			}
		}

		/// <summary>
		/// Read-only; right ascension in radians can be set only through the hours or degrees
		/// properties.
		/// </summary>
		public double RightAscensionRadians {
			get {
				return rightAscension * 15.0 * Math.PI / 180.0;
			}
		}

		public string DeclinationDMS {
			get {
				
				string format1 = "00.00";
				string format2 = "00";
				double dec = Math.Abs(declination);
				// The parts are built from the absolute value, and the sign is added back as text.
				// They are taken from whole hundredths of a second, so 59.996 s carries into the
				// minutes.
				long cs = (long)Math.Floor(dec*360000+0.5);
				// Example: 12.5 gives cs = 4500000, so dd = 12, mm = 750 % 60 = 30, ss = 0, which
				// prints "12:30:00.00".
				int dd = (int)(cs/360000);
				int mm = (int)(cs/6000%60);
				double ss = cs%6000/100.0;
				// The sign test uses the stored value, so -0.001 keeps its sign even with zero
				// degrees and prints "-0:00:03.60".
				if (declination < 0)
					return "-"+dd.ToString()+":"+mm.ToString(format2)+":"+ss.ToString(format1);
				return dd.ToString()+":"+mm.ToString(format2)+":"+ss.ToString(format1);
			}
		}

		public string RightAscensionHMS {
			get {
				
				string format1 = "00.00";
				string format2 = "00";
				double ra = rightAscension;
				// Taken from whole hundredths of a second, so 59.996 s carries into the minutes.
				long cs = (long)Math.Floor(ra*360000+0.5);
				// Hours are not wrapped: 23.999999 rounds to cs = 8640000 and prints
				// "24:00:00.00". Flooring the double quotient keeps rest non-negative for negative
				// input, so -0.5 gives hh = -1, rest = 180000 and "-1:30:00.00".
				int hh = (int)Math.Floor(cs/360000.0);
				long rest = cs-hh*360000L;
				int mm = (int)(rest/6000);
				double ss = rest%6000/100.0;
				return hh.ToString()+":"+mm.ToString(format2)+":"+ss.ToString(format1);
			}
		}

		public override string ToString() {
			return RightAscensionHMS + "  " + DeclinationDMS;
		}

		public EquatorialCoordinates(double RA, double Dec) {
			this.rightAscension = RA;
			this.declination = Dec;
		}


		/// <summary>
		/// Takes atan2 of the sine term (the length of a cross-product expression) and the cosine
		/// term (a dot product), which keeps precision near 0 and 180 degrees where acos alone
		/// loses it; the result lies between 0 and 180.
		/// </summary>
		public static double ComputeAngularDistance(EquatorialCoordinates point1, EquatorialCoordinates point2) {
			
			double RA1 = point1.RightAscensionDegrees*Math.PI/180.0;
			double Dec1 = point1.DeclinationDegrees*Math.PI/180.0;
			double RA2 = point2.RightAscensionDegrees*Math.PI/180.0;
			double Dec2 = point2.DeclinationDegrees*Math.PI/180.0;
			double x1 = Math.Sqrt((Math.Cos(Dec2)*Math.Sin(RA1-RA2))*(Math.Cos(Dec2)*Math.Sin(RA1-RA2)) + (Math.Cos(Dec1)*Math.Sin(Dec2) - Math.Cos(Dec2)*Math.Sin(Dec1)*Math.Cos(RA1-RA2))*(Math.Cos(Dec1)*Math.Sin(Dec2) - Math.Cos(Dec2)*Math.Sin(Dec1)*Math.Cos(RA1-RA2)));
			double x2 = Math.Sin(Dec1)*Math.Sin(Dec2) + Math.Cos(Dec1)*Math.Cos(Dec2)*Math.Cos(RA1-RA2);
			double angularDistance = Math.Atan2(x1,x2)*180.0/Math.PI;
			return angularDistance;
		}


		/// <summary>
		/// Planar estimate: the right ascension gap is scaled by the cosine of the mean declination
		/// and combined with the declination gap by Pythagoras, so it is close only for nearby
		/// points.
		/// </summary>
		public static double ComputeAngularDistanceQ(EquatorialCoordinates point1, EquatorialCoordinates point2) {
			
			double RA1 = point1.RightAscensionDegrees*Math.PI/180.0;
			double Dec1 = point1.DeclinationDegrees*Math.PI/180.0;
			double RA2 = point2.RightAscensionDegrees*Math.PI/180.0;
			double Dec2 = point2.DeclinationDegrees*Math.PI/180.0;

			double x2 = Dec1-Dec2;
			double x1 = (RA1-RA2)*Math.Cos(((Dec1+Dec2)/2));
			double angularDistance = Math.Sqrt(x2*x2+x1*x1);
			
			return angularDistance;
		}


		public static double ComputeAngularDistanceHaversine(EquatorialCoordinates point1, EquatorialCoordinates point2) {
			// see https://en.wikipedia.org/wiki/Great-circle_distance
			// part Computational formulas

			double RA1 = point1.RightAscensionDegrees*Math.PI/180.0;
			double Dec1 = point1.DeclinationDegrees*Math.PI/180.0;
			double RA2 = point2.RightAscensionDegrees*Math.PI/180.0;
			double Dec2 = point2.DeclinationDegrees*Math.PI/180.0;

			double DeltaRA = RA2-RA1;
			double DeltaDec = Dec2-Dec1;

			// Rounding can push sqrt(q) just above 1 for nearly opposite points; Math.Min caps it
			// so Asin does not return NaN.
			double q = Math.Sin(0.5*DeltaDec)*Math.Sin(0.5*DeltaDec) + Math.Cos(Dec1)*Math.Cos(Dec2)*Math.Sin(DeltaRA*0.5)*Math.Sin(DeltaRA*0.5);
			double angularDistance = 2.0*Math.Asin(Math.Min(1.0, Math.Sqrt(q)));

			return angularDistance*180.0/Math.PI;
		}


		/// <summary>
		/// Only the first point's declination scales the right ascension gap, so swapping the two
		/// points can change the result.
		/// </summary>
		public static double ComputeAngularDistanceSimple(EquatorialCoordinates point1, EquatorialCoordinates point2) {
			
			double RA1 = point1.RightAscensionRadians;
			double Dec1 = point1.DeclinationRadians;
			double RA2 = point2.RightAscensionRadians;
			double Dec2 = point2.DeclinationRadians;

			double DeltaX = (RA2-RA1)*Math.Cos(Dec1);
			double DeltaY = Dec2-Dec1;

			double angularDistance = Math.Sqrt(DeltaX*DeltaX+DeltaY*DeltaY);
			return angularDistance*180.0/Math.PI;
		}

		
		/// <summary>
		/// Right ascension is parsed first, so a bad RA string throws before the declination string
		/// is looked at.
		/// </summary>
		public EquatorialCoordinates (string RAstring, string DECstring) {
			try {
				this.rightAscension = ParseRA(RAstring);
				this.declination = ParseDEC(DECstring);
			} catch (Exception e) {
				throw e;
			}
		}


		/// <summary>
		/// Any failure, including fewer than three parts, becomes one generic exception; parts
		/// after the third are ignored and no range is checked, so "25:00:00" gives 25. Example:
		/// "12:30:36" gives 12 + 0.5 + 0.01 = 12.51.
		/// </summary>
		private double ParseRA (string RAstring) {
			string[] splCoords;
			splCoords = RAstring.Split(':');
			try {
				string sHour = splCoords[0];
				string sMin = splCoords[1];
				string sSec = splCoords[2];
				double hour = Convert.ToDouble(sHour, CultureInfo.InvariantCulture);
				double mins = Convert.ToDouble(sMin, CultureInfo.InvariantCulture);
				double secs = Convert.ToDouble(sSec, CultureInfo.InvariantCulture);
				return hour + mins/60.0 + secs/3600.0;
			} catch {
				throw new Exception("Error parsing RA");
			}
		}


		/// <summary>
		/// The string is split before the try, so a null string throws instead of returning false.
		/// Each part is range-checked, then the sum must not exceed 24 hours.
		/// </summary>
		public static bool TryParseRA (string RAstring, out double RA) {
			string[] splCoords;
			RA = 0;
			splCoords = RAstring.Split(':');
			try
			{
				string sHour = splCoords[0];
				string sMin = splCoords[1];
				string sSec = splCoords[2];
				double hour = Convert.ToDouble(sHour, CultureInfo.InvariantCulture);
				if ((hour < 0) || (hour > 23))
					return false;
				double mins = Convert.ToDouble(sMin, CultureInfo.InvariantCulture);
				if ((mins < 0) || (mins > 59))
					return false;
				double secs = Convert.ToDouble(sSec, CultureInfo.InvariantCulture);
				if ((secs < 0) || (secs > 60))
					return false;

				RA = hour + mins/60.0 + secs/3600.0;
				if ((RA < 0) || (RA > 24))
					return false;
				return true;
			}
			catch
			{
				return false;
			}
		}


		/// <summary>
		/// The sign is read from the text, because "-00:30:00" converts its degree part to zero and
		/// its sign would be lost; minutes and seconds are then subtracted, giving -0.5. Unlike
		/// ParseRA, conversion errors reach the caller unwrapped.
		/// </summary>
		private double ParseDEC (string DECstring) {
			string[] splDCoords;
			splDCoords = DECstring.Split(':');
			if (splDCoords.Length == 3) {
				string sDeg = splDCoords[0];
				string sMin = splDCoords[1];
				string sSec = splDCoords[2];
				double deg = Convert.ToDouble(sDeg, CultureInfo.InvariantCulture);
				double mins = Convert.ToDouble(sMin, CultureInfo.InvariantCulture);
				double secs = Convert.ToDouble(sSec, CultureInfo.InvariantCulture);
				
				if (sDeg[0] == '-')
					return deg - mins/60.0 - secs/3600.0;
				else
					return deg + mins/60.0 + secs/3600.0;
			} else {
				throw new Exception("Bad Dec string format.");
			}
		}



		public static bool TryParseDEC (string DECstring, out double DE) {
			string[] splDCoords;
			DE = 0;
			splDCoords = DECstring.Split(':');
			try {
				string sDeg = splDCoords[0];
				string sMin = splDCoords[1];
				string sSec = splDCoords[2];
				double deg = Convert.ToDouble(sDeg, CultureInfo.InvariantCulture);
				if ((deg<-90) || (deg>90))
					return false;
				double mins = Convert.ToDouble(sMin, CultureInfo.InvariantCulture);
				if ((mins<0) || (mins>59))
					return false;
				double secs = Convert.ToDouble(sSec, CultureInfo.InvariantCulture);
				if ((secs<0) || (secs>60))
					return false;

				if (sDeg[0] == '-')
					DE = deg - mins/60.0 - secs/3600.0;
				else
					DE = deg + mins/60.0 + secs/3600.0;

				// Catches totals past the pole that pass the per-part checks, such as "90:30:00"
				// giving 90.5.
				if ((DE < -90) || (DE > 90))
					return false;

				return true;

			} catch {

				DE = 0;
				return false;
			}
		}



		/// <summary>
		/// Right ascension comes from the first six digits before the sign, read as HHMMSS; for
		/// "123456-2030.0" that is 12 + 34/60 + 56/3600.
		/// </summary>
		public static double ASASIDToRA (string ASASID) {
			string[] split = ASASID.Split(new char[]{'+','-'});
			string RAString = split[0];
			string HH = RAString.Substring(0,2);
			string MM = RAString.Substring(2,2);
			string SS = RAString.Substring(4,2);
			double RA = Convert.ToDouble(HH)+Convert.ToDouble(MM)/60.0+Convert.ToDouble(SS)/3600.0;
			return RA;
		}



		public static double ASASIDToDE (string ASASID) {
			string[] split = ASASID.Split(new char[]{'+','-'});
			string DecString = split[1];
			string DD = DecString.Substring(0,2);
			// The four characters after the two degree digits are minutes, read with the invariant
			// culture, so "2030.0" gives 20 + 30.0/60.
			string T = DecString.Substring(2,4);
			double DE;
			// The sign must be the seventh character, right after the six right ascension digits;
			// "123456-2030.0" gives -20.5.
			if (ASASID[6] == '-')
				DE = -Convert.ToDouble(DD)-Convert.ToDouble(T, CultureInfo.InvariantCulture)/60.0;
			else
				DE = Convert.ToDouble(DD)+Convert.ToDouble(T, CultureInfo.InvariantCulture)/60.0;
			return DE;
		}

		public static EquatorialCoordinates ASASIDToEquatorialCoordinates (string ASASID) {
			return new EquatorialCoordinates(ASASIDToRA(ASASID), ASASIDToDE(ASASID));
		}

	}
}
