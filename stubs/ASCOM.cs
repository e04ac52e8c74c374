// Stand-in for ASCOM: the DriverAccess Telescope with a simulated mount behind it, the
// DeviceInterface types it uses, and the NOVAS astrometry that TelescopeControl calls (precession
// between two equinoxes, IAU 1976). Only the members that TelescopeControl calls. The mount is a
// device that isn't here; the astrometry does its real work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ASCOM.DeviceInterface;

namespace ASCOM.DeviceInterface
{
    public enum PierSide
    {
        pierEast,
        pierWest
    }

    public enum TelescopeAxes
    {
        axisPrimary,
        axisSecondary
    }

    public enum GuideDirections
    {
        guideNorth,
        guideSouth,
        guideEast,
        guideWest
    }

    public interface IRate
    {
        double Minimum { get; }
        double Maximum { get; }
    }

    public interface IAxisRates : IEnumerable
    {
        IRate this[int index] { get; }
    }
}

namespace ASCOM.DriverAccess
{
    /// <summary>
    /// The simulated mount at the stand-in's site. RA in hours, Dec and angles in degrees.
    /// </summary>
    public class Telescope : IDisposable
    {
        public const string SimulatorDriverId = "RalviLor.Simulator.Telescope";
        public const double SiteLatitude = -32.3783, SiteLongitude = 20.8105;
        /// <summary>
        /// Half the sidereal rate, in degrees per second.
        /// </summary>
        public const double GuideRate = 7.5 / 3600;

        private class Rate : IRate
        {
            public double Minimum { get; set; }
            public double Maximum { get; set; }
        }

        /// <summary>
        /// One-based, as ASCOM's collections are.
        /// </summary>
        private class AxisRateList : List<IRate>, IAxisRates
        {
            IRate IAxisRates.this[int index]
            {
                get { return this[index - 1]; }
            }
        }

        /// <summary>
        /// Throws as for an unregistered driver unless the ID is the simulator's.
        /// </summary>
        public Telescope(string telescopeId)
        {
            if (telescopeId != SimulatorDriverId)
                throw new ArgumentException("The driver " + telescopeId + " is not registered.");
            // Starts on the meridian, 30 degrees from the zenith.
            RightAscension = LocalSiderealTime();
            Declination = SiteLatitude + 30;
        }

        public bool Connected { get; set; }
        private bool tracking;

        public bool Tracking
        {
            get { return tracking; }
            set { CheckConnected(); tracking = value; }
        }
        public bool AtPark { get; private set; }
        public double RightAscension { get; private set; }
        public double Declination { get; private set; }

        public double Altitude
        {
            get
            {
                double h = HourAngleRadians(), d = Radians(Declination), phi = Radians(SiteLatitude);
                return Degrees(Math.Asin(Math.Sin(phi) * Math.Sin(d) + Math.Cos(phi) * Math.Cos(d) * Math.Cos(h)));
            }
        }

        /// <summary>
        /// From north through east.
        /// </summary>
        public double Azimuth
        {
            get
            {
                double h = HourAngleRadians(), d = Radians(Declination), phi = Radians(SiteLatitude);
                double fromSouth = Math.Atan2(Math.Sin(h), Math.Cos(h) * Math.Sin(phi) - Math.Tan(d) * Math.Cos(phi));
                return (Degrees(fromSouth) + 540) % 360;
            }
        }

        /// <summary>
        /// East of the pier while looking west of the meridian, west of it while looking east.
        /// </summary>
        public PierSide SideOfPier
        {
            get { return HourAngleRadians() >= 0 ? PierSide.pierEast : PierSide.pierWest; }
        }

        /// <summary>
        /// Blocks while the mount moves, then stands at the coordinates.
        /// </summary>
        public void SlewToCoordinates(double rightAscension, double declination)
        {
            CheckConnected();
            if (rightAscension < 0 || rightAscension >= 24 || declination < -90 || declination > 90)
                throw new ArgumentOutOfRangeException("rightAscension", "Coordinates out of range: " + rightAscension + ", " + declination);
            Thread.Sleep(300);
            RightAscension = rightAscension;
            Declination = declination;
        }

        public void Unpark()
        {
            AtPark = false;
        }

        public void PulseGuide(GuideDirections direction, int duration)
        {
            CheckConnected();
            double move = GuideRate * duration / 1000;
            if (direction == GuideDirections.guideNorth)
                Declination += move;
            else if (direction == GuideDirections.guideSouth)
                Declination -= move;
            else if (direction == GuideDirections.guideEast)
                RightAscension = (RightAscension + move / 15 + 24) % 24;
            else
                RightAscension = (RightAscension - move / 15 + 24) % 24;
        }

        public IAxisRates AxisRates(TelescopeAxes axis)
        {
            return new AxisRateList { new Rate { Minimum = 0, Maximum = 4 } };
        }

        public void Dispose()
        {
            Connected = false;
        }

        private void CheckConnected()
        {
            if (!Connected)
                throw new InvalidOperationException("The telescope is not connected.");
        }

        private double HourAngleRadians()
        {
            double hours = (LocalSiderealTime() - RightAscension + 36) % 24 - 12;
            return Radians(hours * 15);
        }

        private static double LocalSiderealTime()
        {
            double days = (DateTime.UtcNow - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
            double gmst = 18.697374558 + 24.06570982441908 * days;
            return ((gmst + SiteLongitude / 15) % 24 + 24) % 24;
        }

        private static double Radians(double degrees)
        {
            return degrees * Math.PI / 180;
        }

        private static double Degrees(double radians)
        {
            return radians * 180 / Math.PI;
        }
    }
}

namespace ASCOM.Astrometry
{
    /// <summary>
    /// A catalogue entry: RA in hours, Dec in degrees.
    /// </summary>
    public struct CatEntry3
    {
        public double RA;
        public double Dec;
    }

    public struct OnSurface
    {
        public double Height;
        public double Latitude;
        public double Longitude;
        public double Pressure;
        public double Temperature;
    }

    public enum TransformationOption3
    {
        ChangeEquatorAndEquinoxAndEpoch
    }
}

namespace ASCOM.Astrometry.NOVAS
{
    public class NOVAS31
    {
        /// <summary>
        /// Julian date of a Gregorian calendar date and hour (UT).
        /// </summary>
        public double JulianDate(short year, short month, short day, double hour)
        {
            int y = month <= 2 ? year - 1 : year;
            int m = month <= 2 ? month + 12 : month;
            int b = 2 - y / 100 + y / 400;
            return Math.Floor(365.25 * (y + 4716)) + Math.Floor(30.6001 * (m + 1)) + day + b - 1524.5 + hour / 24;
        }

        /// <summary>
        /// Precesses the entry from the mean equator and equinox of one date to those of the other.
        /// A date below 10000 is a Julian year (2000.0 is J2000), others are TT Julian dates.
        /// </summary>
        public short TransformCat(TransformationOption3 option, double dateInCat, CatEntry3 inCat, double dateNewCat, string newCatId, ref CatEntry3 newCat)
        {
            double jd1 = dateInCat < 10000 ? 2451545.0 + (dateInCat - 2000) * 365.25 : dateInCat;
            double jd2 = dateNewCat < 10000 ? 2451545.0 + (dateNewCat - 2000) * 365.25 : dateNewCat;
            double T = (jd1 - 2451545.0) / 36525, t = (jd2 - jd1) / 36525;
            double arcsec = Math.PI / 180 / 3600;
            double zeta = ((2306.2181 + 1.39656 * T - 0.000139 * T * T) * t + (0.30188 - 0.000344 * T) * t * t + 0.017998 * t * t * t) * arcsec;
            double z = ((2306.2181 + 1.39656 * T - 0.000139 * T * T) * t + (1.09468 + 0.000066 * T) * t * t + 0.018203 * t * t * t) * arcsec;
            double theta = ((2004.3109 - 0.85330 * T - 0.000217 * T * T) * t - (0.42665 + 0.000217 * T) * t * t - 0.041833 * t * t * t) * arcsec;
            double ra = inCat.RA * 15 * Math.PI / 180 + zeta, dec = inCat.Dec * Math.PI / 180;
            double a = Math.Cos(dec) * Math.Sin(ra);
            double b = Math.Cos(theta) * Math.Cos(dec) * Math.Cos(ra) - Math.Sin(theta) * Math.Sin(dec);
            double c = Math.Sin(theta) * Math.Cos(dec) * Math.Cos(ra) + Math.Cos(theta) * Math.Sin(dec);
            newCat = inCat;
            newCat.RA = ((Math.Atan2(a, b) + z) * 180 / Math.PI / 15 + 24) % 24;
            newCat.Dec = Math.Asin(c) * 180 / Math.PI;
            return 0;
        }
    }
}
