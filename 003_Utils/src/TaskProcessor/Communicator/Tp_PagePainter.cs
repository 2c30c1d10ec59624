/*
 * Describes one rectangle drawing operation on a range of pages. It holds a Command, the position
 * and size in a chosen unit, pen and brush colours, a pen width, a corner radius and a z-order
 * flag. Get and Set map each field to its own named ini key, except the rectangle, which is four
 * indexed values under Rect. Clone, Assign and Equals cover all twelve fields, and IsDataFilledIn
 * rejects a rectangle without positive width and height.
 */
using System.Windows;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_PagePainter : Tp_Base
    {
        public enum Command
        {
            FillRectangle = 0,  // fills Rect with a specified brush.
            DrawRectangle = 1,  // outlines Rect with a specified pen.
            Rectangle     = 2
        }

        /// <summary>
        /// "all" is the default page range text and is also the fallback in Get.
        /// </summary>
        public string           pageRange     = "all";
        public Command          command       = Command.FillRectangle;
        public decimal          penWidth      = 1.0m;
        public Measurement.Unit units         = Measurement.Unit.Percent;
        public uint             penColor      = 0xFF000000;
        public uint             brushColor    = 0xFFFFFFFF;
        public decimal          x = 0.0m;
        public decimal          y = 0.0m;
        public decimal          width = 0.0m;
        public decimal          height = 0.0m;
        public decimal          roundRadius = 0.0m;
        public bool             zOrderForeground = true;

        #region Public methods

        public static Tp_PagePainter FromIni(IniFile ini, string section)
        {
            Tp_PagePainter profile = new Tp_PagePainter();
            profile.Get(ini, section);
            return profile;
        }

        public Tp_PagePainter Clone()
        {
            return new Tp_PagePainter() {
                pageRange  = this.pageRange,
                command    = this.command,
                penColor = this.penColor,
                brushColor = this.brushColor,
                penWidth   = this.penWidth,
                x = this.x,
                y = this.y,
                width = this.width,
                height = this.height,
                roundRadius = this.roundRadius,
                units = this.units, zOrderForeground
                 = this.zOrderForeground
            };
        }

        public override void Get(IniFile ini, string section, string name = "")
        {
            pageRange  = ini.GetString(section, "PageRange",  "all");
            // Command and Units are stored as integers and cast back without a range check.
            command    = (Command)ini.GetInt(section, "Command",  (int)Command.FillRectangle);

            penColor   = ini.GetUInt(section, "PenColor",     0xFF000000);
            brushColor = ini.GetUInt(section, "BrushColor",   0xFFFFFFFF);
            penWidth   = ini.GetFloat(section, "PenWidth",     1.0m);

            // The rectangle is one entry with four indexed values, x, y, width, height, in the
            // same order as the array Set writes.
            x = ini.GetFloat(section, "Rect", 0.0m, 0);
            y = ini.GetFloat(section, "Rect", 0.0m, 1);
            width  = ini.GetFloat(section, "Rect", 0.0m, 2);
            height = ini.GetFloat(section, "Rect", 0.0m, 3);
            roundRadius = ini.GetFloat(section, "RoundRadius", 0.0m);

            units      = (Measurement.Unit)ini.GetInt(section, "Units", (int)Measurement.Unit.Percent);

            zOrderForeground = ini.GetBool(section, "ZOrderForeground", true);
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetString(section, "PageRange",  pageRange);
            ini.SetInt   (section, "Command",    (int)command);

            // Colours are written as eight hex digits.
            ini.SetUInt (section, "PenColor",     this.penColor,   0, "{0:X8}");
            ini.SetUInt (section, "BrushColor",   this.brushColor, 0, "{0:X8}");
            ini.SetFloat(section, "PenWidth",     this.penWidth);

            ini.SetFloats(section, "Rect", new decimal[] { this.x, this.y, this.width, this.height });
            ini.SetFloat(section, "RoundRadius", this.roundRadius);

            ini.SetInt(section, "Units",     (int)this.units);
            ini.SetBool(section, "ZOrderForeground", zOrderForeground);
        }

        public void Assign(in Tp_PagePainter rhs)
        {
            if (rhs != null)
            {
                this.pageRange     = rhs.pageRange;
                this.command       = rhs.command;
                this.penColor      = rhs.penColor;
                this.brushColor    = rhs.brushColor;
                this.penWidth      = rhs.penWidth;
                this.x             = rhs.x;
                this.y             = rhs.y;
                this.width         = rhs.width;
                this.height = rhs.height;
                this.roundRadius = rhs.roundRadius;
                this.units         = rhs.units;
                this.zOrderForeground = rhs.zOrderForeground;
            }
        }

        public bool Equals(in Tp_PagePainter rhs) {
            // Page ranges are compared through PageRangeWrapper.ArePageRangesEqual instead of by
            // string, and every other field must match exactly.
            return rhs != null
                && PageRangeWrapper.ArePageRangesEqual(this.pageRange, rhs.pageRange)
                && this.command    == rhs.command
                && this.penColor == rhs.penColor
                && this.brushColor == rhs.brushColor
                && this.penWidth   == rhs.penWidth
                && this.x          == rhs.x
                && this.y          == rhs.y
                && this.width      == rhs.width
                && this.height     == rhs.height
                && this.roundRadius == rhs.roundRadius
                && this.units      == rhs.units
                && this.zOrderForeground == rhs.zOrderForeground;
        }

        #endregion
        #region Tp_Base overriden methods

        /// <summary>
        /// Returns false with a message in details when width or height is zero or negative. For
        /// example, width 0 and height 50 give "Invalid Rectangle size: (x, y) 0 x 50". Otherwise
        /// details stays null and the result is true.
        /// </summary>
        public override bool IsDataFilledIn(out string details)
        {
            details = null;
            /// Obviously all commands need positive size
            if (this.width <= 0.0m || this.height <= 0.0m) {
                // All three defined commands are listed, so any of them with a non-positive size
                // fails.
                if (this.command == Command.FillRectangle || this.command == Command.DrawRectangle || this.command == Command.Rectangle)
                {
                    details = $"Invalid Rectangle size: ({x}, {y}) {width} x {height}";
                    return false;
                }
            }
            return  true;
        }
        #endregion

    } // class

} // namespace
