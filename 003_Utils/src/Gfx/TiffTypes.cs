/*
 * Names numeric codes from the TIFF format, namely compression schemes, monochrome photometric
 * handling, and the FillOrder tag with its values, so callers can pass or compare them as typed
 * integers.
 */
namespace Utils.Gfx
{
    public enum TiffCompression : int
    {
        cmprsNone = 1,
        cmprsFAX_MH = 2,
        cmprsFAX_T4 = 3,
        cmprsFAX_T6 = 4,
        cmprsLZW = 5,
        cmprsOJPEG = 6,
        cmprsJPEG = 7,
        cmprsAdobeFlate = 8,
        cmprsJBIG_FX_BW = 9,
        cmprsJBIG_FX_CLR = 10,
        cmprsABIC = 32010,
        cmprsNeXT = 32766,
        cmprsFAX_MH_WA = 32771,
        cmprsPackbits = 32773,
        cmprsThunderScan = 32809,
        cmprsKodakRADC = 32867,
        cmprsIT8CTPAD = 32895,
        cmprsIT8LW = 32896,
        cmprsIT8MP = 32897,
        cmprsIT8BL = 32898,
        cmprsPixarFilm = 32908,
        cmprsPixarLog = 32909,
        cmprsFlate = 32946,
        cmprsDCS = 32947,
        cmprsJBIG = 34661,
        cmprsSGILog = 34676,
        cmprsSGILog24 = 34677,
        cmprsJP2000 = 34712,
        cmprsJBIG2 = 34715,
        cmprsNikonCCD = 34713,
        cmprsMODI_BLC = 34718,
        cmprsMODI_VECTOR = 34719,
        cmprsMODI_PTC = 34720,
        cmprsKodakCCD = 65000,
        cmprsPentaxCCD = 65535,
        /// <summary>
        /// -1 lies outside the unsigned 16-bit range of TIFF compression codes, so it cannot
        /// collide with a real scheme.
        /// </summary>
        cmprsAuto = -1,
    }

    public enum TiffPhotometricMONO : int
    {
        AsIs = 0,
        ToMinIsWhite = 1,
        ToMinIsBlack = 2,
    }

    public enum TiffTags : int
    {
        tagFillOrder = 266,
        /// <summary>
        /// 1 and 2 are values of tag 266 (bit order within each byte, high bit first or low bit
        /// first), not tag numbers.
        /// </summary>
        fillorderMSB2LSB = 1,
        fillorderLSB2MSB = 2,
    }
}
