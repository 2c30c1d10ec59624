/*
 * Holds a length as a value, a unit and a DPI, and converts it between pixels, inches,
 * millimetres, centimetres and three units defined as 1/72, 1/6 and 1/100 inch. Every conversion
 * goes through the static Convert, which calls DoConvert and turns any exception into
 * decimal.MinValue. The To methods read the current value without changing it, the From methods
 * overwrite Value while keeping ValueUnit, and ConvertTo changes both.
 */
using System;

namespace Utils
{
    public class Measurement
    {
        /// <summary>
        /// Members without an explicit value are numbered from 0 in declaration order, and Unknown
        /// is -1. Percent and Unknown have no conversion cases in DoConvert.
        /// </summary>
        public enum Unit
        {
            Pixel,
            Percent,
            Inch,
            Millimeter,
            Centimeter,
            Point_72i,
            Pica,
            Point_100i,
            Unknown = -1
        }

        public decimal Value { get; set; } = 0.0m;
        public Unit ValueUnit { get; set; } = Unit.Inch;
        /// <summary>
        /// Used only in conversions to or from Pixel; the default of 96 makes 1 inch equal 96
        /// pixels.
        /// </summary>
        public decimal DPI { get; set; } = 96.0m;

        public decimal ToMM() { return Convert(DPI, ValueUnit, Value, Unit.Millimeter); }
        public decimal ToCM() { return Convert(DPI, ValueUnit, Value, Unit.Centimeter); }
        public decimal ToInch() { return Convert(DPI, ValueUnit, Value, Unit.Inch); }
        public decimal ToPixel() { return Convert(DPI, ValueUnit, Value, Unit.Pixel); }
        /// <summary>
        /// Converts the argument, read in ValueUnit, not Value. Adding 0.5 before the int cast
        /// rounds halves up for positive results: 1.3 inch at 96 DPI is 124.8 px, 125.3 after the
        /// add, and 125 after the cast.
        /// </summary>
        public int ToPixelInt(decimal val) { return (int)(Convert(DPI, ValueUnit, val, Unit.Pixel) + 0.5m); }
        public void FromMM(decimal valueMM) { Value = Convert(DPI, Unit.Millimeter, valueMM, ValueUnit); }
        public void FromCM(decimal valueCM) { Value = Convert(DPI, Unit.Centimeter, valueCM, ValueUnit); }
        public void FromInch(decimal valueInch) { Value = Convert(DPI, Unit.Inch, valueInch, ValueUnit); }
        public void FromPixel(decimal valuePixel) { Value = Convert(DPI, Unit.Pixel, valuePixel, ValueUnit); }
        /// <summary>
        /// Unlike the To methods, this rewrites the object: Value is converted first using the old
        /// ValueUnit, and only then is ValueUnit replaced.
        /// </summary>
        public decimal ConvertTo(Unit unit)
        {
            Value = Convert(DPI, ValueUnit, Value, unit);
            ValueUnit = unit;
            return Value;
        }

        public static decimal Convert(decimal dpi, Unit from, decimal value, Unit to)
        {
            // An exception, such as a decimal division by a zero DPI when converting from Pixel,
            // or a decimal overflow, yields decimal.MinValue, so results should be checked for it.
            try { return DoConvert(dpi, from, value, to); }
            catch { }
            return decimal.MinValue;
        }
        /// <summary>
        /// Most cases go through inches, expressing the source in inches and then scaling. For
        /// example, 12 Point_72i at 96 DPI is 12 / 72 * 96 = 16 px, and 3 Pica is 3 / 6 = 0.5 inch.
        /// Any pair without a case, including same-unit, Percent and Unknown, breaks out of the
        /// switches and returns the value unchanged.
        /// </summary>
        public static decimal DoConvert(decimal dpi, Unit from, decimal value, Unit to)
        {
            switch(from)
            {
                case Unit.Point_72i:
                    switch (to)
                    {
                        case Unit.Millimeter: return value / 72 * 25.4m;
                        case Unit.Centimeter: return value / 72 * 2.54m;
                        case Unit.Inch:       return value / 72;
                        case Unit.Pixel:      return value / 72 * dpi;
                    } break;
                case Unit.Pica:
                    switch (to)
                    {
                        case Unit.Millimeter: return value /  6 * 25.4m;
                        case Unit.Centimeter: return value /  6 *  2.54m;
                        case Unit.Inch:       return value /  6;
                        case Unit.Pixel:      return value /  6 * dpi;
                    } break;
                case Unit.Point_100i:
                    switch (to)
                    {
                        case Unit.Millimeter: return value / 100 * 25.4m;
                        case Unit.Centimeter: return value / 100 * 2.54m;
                        case Unit.Inch:       return value / 100;
                        case Unit.Pixel:      return value / 100 * dpi;
                    } break;
                case Unit.Millimeter:
                    switch (to)
                    {
                        case Unit.Centimeter: return value / 10.0m;
                        case Unit.Inch:       return value / 25.4m;
                        case Unit.Pixel:      return value / 25.4m * dpi;
                        case Unit.Point_72i:  return value / 25.4m * 72;
                        case Unit.Pica:       return value / 25.4m * 6;
                        case Unit.Point_100i: return value / 25.4m * 100;
                    } break;
                case Unit.Centimeter:
                    switch(to)
                    {
                        case Unit.Millimeter: return value * 10.0m;
                        case Unit.Inch:       return value / 2.54m;
                        case Unit.Pixel:      return value / 2.54m * dpi;
                        case Unit.Point_72i:  return value / 2.54m * 72;
                        case Unit.Pica:       return value / 2.54m * 6;
                        case Unit.Point_100i: return value / 2.54m * 100;
                    } break;
                case Unit.Inch:
                    switch(to)
                    {
                        case Unit.Millimeter: return value *  25.4m;
                        case Unit.Centimeter: return value * 2.54m;
                        case Unit.Pixel:      return value * dpi;
                        case Unit.Point_72i:  return value * 72;
                        case Unit.Pica:       return value * 6;
                        case Unit.Point_100i: return value * 100;
                    } break;
                case Unit.Pixel:
                    switch(to)
                    {
                        case Unit.Millimeter: return value / dpi * 25.4m;
                        case Unit.Centimeter: return value / dpi * 2.54m;
                        case Unit.Inch:       return value / dpi;
                        case Unit.Point_72i:  return value / dpi * 72;
                        case Unit.Pica:       return value / dpi * 6;
                        case Unit.Point_100i: return value / dpi * 100;
                    } break;
            }
            return value;
        }
        public string GetShortName() { return GetShortName(ValueUnit); }
        /// <summary>
        /// Unknown and any value outside the named members give "?".
        /// </summary>
        public static string GetShortName(Measurement.Unit unit)
        {
            switch (unit)
            {
                case Measurement.Unit.Percent     : return "%";
                case Measurement.Unit.Inch        : return "inch";
                case Measurement.Unit.Millimeter  : return "mm";
                case Measurement.Unit.Centimeter  : return "cm";
                case Measurement.Unit.Pixel       : return "px";
                case Measurement.Unit.Point_72i   : return "pt72";
                case Measurement.Unit.Pica        : return "pica";
                case Measurement.Unit.Point_100i  : return "pt100";
            }
            return "?";
        }
    }
}
