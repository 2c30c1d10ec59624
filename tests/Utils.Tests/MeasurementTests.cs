using Utils;
using Xunit;

namespace Utils.Tests
{
	public class MeasurementTests
	{
		[Fact]
		public void UnitsConvert()
		{
			// At 96 DPI, 72 points is one inch, which is 25.4 mm.
			Assert.Equal(25.4m, Measurement.Convert(96, Measurement.Unit.Point_72i, 72, Measurement.Unit.Millimeter));
			Assert.Equal(72m, Measurement.Convert(96, Measurement.Unit.Millimeter, 25.4m, Measurement.Unit.Point_72i));
			var m = new Measurement { ValueUnit = Measurement.Unit.Inch, DPI = 300 };
			m.FromMM(25.4m);
			// 25.4 mm is 1 inch, which is 300 pixels at 300 DPI.
			Assert.Equal(300m, m.ToPixel());
		}
	}
}
