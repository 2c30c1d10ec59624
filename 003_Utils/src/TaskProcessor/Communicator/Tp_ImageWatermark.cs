/*
 * Adds an image source to the shared watermark settings: either a path to an image file or image
 * bytes kept in the settings themselves, chosen by embedImage. Get, Set, Assign and Equals each
 * run the base version first and then handle these three fields in the same IniFile section.
 * IsDataFilledIn checks only the source that embedImage selects.
 */
using System;
using System.Linq;
using System.Text;

using System.Windows;

using Utils;


using System.Xml.Serialization;

namespace TaskProcessor.Communicator
{
    public class Tp_ImageWatermark : Tp_WatermarkBase
    {
        public string imagePath;
        public bool embedImage = false;
        /// <summary>
        /// Image bytes used when embedImage is true; Set saves them as a blob entry only when they
        /// are non-empty.
        /// </summary>
        public byte[] embeddedImageData = null;

        public static Tp_ImageWatermark FromIni(IniFile ini, string section)
        {
            Tp_ImageWatermark _rslt = new Tp_ImageWatermark();
            _rslt.Get(ini, section);
            return _rslt;
        }

        public Tp_ImageWatermark Clone() { return this.Clone<Tp_ImageWatermark>(); }

        public override void Assign(in Tp_WatermarkBase _rhs)
        {
            Tp_ImageWatermark rhs = _rhs as Tp_ImageWatermark;
            if (rhs != null)
            {
                base.Assign(rhs);
                imagePath = rhs.imagePath;
                embedImage = rhs.embedImage;
                // ToArray gives this object its own copy of the bytes, so the two watermarks do
                // not share one buffer; a null source stays null.
                embeddedImageData = rhs.embeddedImageData?.ToArray() ?? null;
            }
        }

        /// <summary>
        /// This should be overridden to load additional settings
        /// Make sure to call to Tp_Base.Get in your override
        /// </summary>
        public override void Get(IniFile ini, string section, string name = "")
        {
            base.Get(ini, section, name);
            imagePath = ini.GetString(section, "ImagePath");
            embedImage = ini.GetBool(section, "EmbedImage");
            embeddedImageData = ini.GetBlobRef(section, "EmbeddedImageData");
        }

        /// <summary>
        /// This should be overridden to save additional settings
        /// Make sure to call to Tp_Base.Set in your override
        /// </summary>
        public override void Set(IniFile ini, string section, string name = "")
        {
            base.Set(ini, section, name);

            ini.SetString(section, "ImagePath", imagePath);
            ini.SetBool(section, "EmbedImage", embedImage);

            // Removing the entry when there are no bytes keeps a blob saved earlier from being
            // loaded back later.
            if (embeddedImageData.IsNullOrEmpty()) ini.RemoveEntry(section, "EmbeddedImageData");
            else ini.SetBlob(section, "EmbeddedImageData", embeddedImageData);
        }

        public override bool Equals(in Tp_WatermarkBase _rhs)
        {
            Tp_ImageWatermark rhs = _rhs as Tp_ImageWatermark;
            return rhs != null && (
                base.Equals(rhs) && 
                imagePath == rhs.imagePath &&
                embedImage == rhs.embedImage &&
                embeddedImageData.ByteArrayEquals(rhs.embeddedImageData)
            );
        }

        /// <summary>
        /// With embedImage true only the bytes are checked and imagePath may be empty; with it
        /// false only imagePath is checked.
        /// </summary>
        public override bool IsDataFilledIn(out string details)
        {
            details = null;
            if (embedImage)
            {
                if (embeddedImageData.IsNullOrEmpty())
                {
                    details = "Embedded image data is missing";
                    return false;
                }
            }
            else if (imagePath.IsNullOrEmpty())
            {
                details = "The path to the image is missing";
                return false;
            }
            return true;
        }
    }
}
