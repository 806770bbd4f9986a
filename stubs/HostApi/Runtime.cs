// Stand-in for the CAD host's managed runtime (Autodesk.AutoCAD.Runtime): extension-application
// and command attributes, the host's exception, its runtime class information, which here
// is read off the CLR types, and its conversion of distances and angles to display text.
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>A condition attribute on a command class or method; the command exists only when it evaluates true.</summary>
    public interface ICondition
    {
        bool Evaluate();
    }

    [Flags]
    public enum CommandFlags
    {
        UsePickSet = 2,
        Redraw = 4,
        Session = 0x200000,
        NoHistory = 0x800000,
        NoUndoMarker = 0x1000000,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public enum ErrorStatus
    {
        InvalidInput = 3,
        NullObjectId = 5,
        KeyNotFound = 54,
        WasErased = 86,
        InvalidKey = 167,
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public class RXObject : IDisposable
    {
        public static RXClass GetClass(Type type) => RXClass.For(type);
        public bool IsDisposed { get; private set; }
        public void Dispose() { IsDisposed = true; }
    }

    /// <summary>Runtime class of an object: one per CLR type.</summary>
    public sealed class RXClass
    {
        private static readonly Dictionary<Type, RXClass> _classes = new();
        private readonly Type _type;
        private RXClass(Type type) { _type = type; }

        internal static RXClass For(Type type)
        {
            lock (_classes)
            {
                if (!_classes.TryGetValue(type, out var c))
                    _classes[type] = c = new RXClass(type);
                return c;
            }
        }

        public bool IsDerivedFrom(RXClass other) => other._type.IsAssignableFrom(_type);
    }

    /// <summary>
    /// Formats distances (in drawing units; engineering and architectural read them as inches) and
    /// angles (in radians) as the host shows them. "Current" takes the format from the working
    /// drawing; AngleToString also measures from the drawing's base angle in its direction.
    /// </summary>
    public static class Converter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static Database? Db => HostApplicationServices.WorkingDatabase;

        public static string DistanceToString(double value, DistanceUnitFormat format, int precision)
        {
            if (format == DistanceUnitFormat.Current) format = (DistanceUnitFormat)(Db?.Lunits ?? 2);
            if (precision < 0) precision = Db?.Luprec ?? 4;
            precision = Math.Min(precision, 8);
            string sign = value < 0 ? "-" : "";
            double v = Math.Abs(value);
            return format switch
            {
                DistanceUnitFormat.Scientific => Scientific(value, precision),
                DistanceUnitFormat.Engineering => sign + FeetInches(v, precision, fractional: false),
                DistanceUnitFormat.Architectural => sign + FeetInches(v, precision, fractional: true),
                DistanceUnitFormat.Fractional => sign + Fraction(v, precision),
                DistanceUnitFormat.Decimal => value.ToString("F" + precision, Inv),
                _ => throw new Exception(ErrorStatus.InvalidInput, $"Unknown distance format {format}"),
            };
        }

        public static string AngleToString(double radians, AngularUnitFormat format, int precision)
        {
            double a = radians - (Db?.Angbase ?? 0);
            if (Db?.Angdir == true) a = -a;
            return RawAngleToString(a, format, precision);
        }

        public static string RawAngleToString(double radians, AngularUnitFormat format, int precision)
        {
            if (format == AngularUnitFormat.Current) format = (AngularUnitFormat)(Db?.Aunits ?? 0);
            if (precision < 0) precision = Db?.Auprec ?? 0;
            precision = Math.Min(precision, 8);
            double a = radians % (2 * Math.PI);
            if (a < 0) a += 2 * Math.PI;
            double degrees = a * 180 / Math.PI;
            return format switch
            {
                AngularUnitFormat.Degrees => degrees.ToString("F" + precision, Inv),
                AngularUnitFormat.DegreesMinutesSeconds => Dms(degrees, precision),
                AngularUnitFormat.Grads => (a * 200 / Math.PI).ToString("F" + precision, Inv) + "g",
                AngularUnitFormat.Radians => a.ToString("F" + precision, Inv) + "r",
                AngularUnitFormat.Surveyor => Bearing(degrees, precision),
                _ => throw new Exception(ErrorStatus.InvalidInput, $"Unknown angle format {format}"),
            };
        }

        /// <summary>A mantissa of one digit before the point, and a signed two-digit exponent: 1.2500E+01.</summary>
        private static string Scientific(double value, int precision)
        {
            if (value == 0) return 0.0.ToString("F" + precision, Inv) + "E+00";
            int exp = (int)Math.Floor(Math.Log10(Math.Abs(value)));
            double mantissa = Math.Round(value / Math.Pow(10, exp), precision);
            if (Math.Abs(mantissa) >= 10) { mantissa /= 10; exp++; }
            return mantissa.ToString("F" + precision, Inv) + (exp < 0 ? "E-" : "E+") + Math.Abs(exp).ToString("00", Inv);
        }

        /// <summary>Whole feet, then inches: decimal inches (engineering, 1'-6.50") or fractional inches (architectural, 1'-6 1/2").</summary>
        private static string FeetInches(double inches, int precision, bool fractional)
        {
            // Round the inches first, so that 11.99999" carries into the next foot.
            double steps = fractional ? Math.Pow(2, precision) : Math.Pow(10, precision);
            double rounded = Math.Round(inches * steps) / steps;
            long feet = (long)Math.Floor(rounded / 12 + 1e-12);
            double rest = Math.Max(0, rounded - feet * 12);
            return $"{feet}'-" + (fractional ? Fraction(rest, precision) : rest.ToString("F" + precision, Inv)) + "\"";
        }

        /// <summary>A whole number and a reduced fraction whose denominator is at most 2^precision: 6 1/2, 3/4, 7.</summary>
        private static string Fraction(double value, int precision)
        {
            long denominator = 1L << precision;
            long units = (long)Math.Round(value * denominator);
            long whole = units / denominator, numerator = units % denominator;
            if (numerator == 0) return whole.ToString(Inv);
            while (numerator % 2 == 0) { numerator /= 2; denominator /= 2; }
            return whole == 0 ? $"{numerator}/{denominator}" : $"{whole} {numerator}/{denominator}";
        }

        /// <summary>Degrees, minutes and seconds: precision 0 gives 45d, 1-2 add minutes (45d30'), 3-4 seconds (45d30'15"), more gives decimal seconds.</summary>
        private static string Dms(double degrees, int precision)
        {
            if (precision == 0) return Math.Round(degrees).ToString(Inv) + "d";
            if (precision <= 2)
            {
                long minutes = (long)Math.Round(degrees * 60);
                return $"{minutes / 60}d{minutes % 60}'";
            }
            int secondDecimals = Math.Max(0, precision - 4);
            double scale = Math.Pow(10, secondDecimals);
            long units = (long)Math.Round(degrees * 3600 * scale);
            long perDegree = (long)(3600 * scale), perMinute = (long)(60 * scale);
            long d = units / perDegree, m = units % perDegree / perMinute;
            double s = units % perMinute / scale;
            return $"{d}d{m}'{s.ToString("F" + secondDecimals, Inv)}\"";
        }

        /// <summary>A surveyor's bearing: the angle east or west of north or south (N 45d0' E), or just N, S, E or W.</summary>
        private static string Bearing(double degrees, int precision)
        {
            // Round to the precision's finest step first, so that a direction a hair off an axis reads as the axis.
            double step = precision == 0 ? 1 : precision <= 2 ? 1.0 / 60 : 1.0 / 3600 / Math.Pow(10, Math.Max(0, precision - 4));
            degrees = Math.Round(degrees / step) * step % 360;
            if (degrees == 0) return "E";
            if (degrees == 90) return "N";
            if (degrees == 180) return "W";
            if (degrees == 270) return "S";
            (string from, double off, string to) = degrees switch
            {
                < 90 => ("N", 90 - degrees, "E"),
                < 180 => ("N", degrees - 90, "W"),
                < 270 => ("S", 270 - degrees, "W"),
                _ => ("S", degrees - 270, "E"),
            };
            return $"{from} {Dms(off, Math.Max(precision, 1))} {to}";
        }
    }
}
