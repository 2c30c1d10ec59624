using System.Collections.Generic;
using Xunit;

namespace Utils.Tests
{
	public class PageRangeAndConditionTests
	{
		[Fact]
		public void PageRangeToIndexesAndCompactForm()
		{
			// Pages are 1-based and the indexes 0-based, so "last" of 10 pages becomes 9.
			Assert.True(PageRangeWrapper.FromStringToIndexes("1-3, 5,last", 10, out var idx, true));
			Assert.Equal(new List<int> { 0, 1, 2, 4, 9 }, idx);
			Assert.True(PageRangeWrapper.ToCompactForm("7,1-3,4", 10, out var compact));
			// Adjacent ranges merge, but "7" keeps its place in front.
			Assert.Equal("7,1-4", compact);
			Assert.True(PageRangeWrapper.IsAllPages("1-10", 10));
			// An empty range means every page.
			Assert.Equal(10, PageRangeWrapper.CalculateTotalPages("", 10));
			Assert.True(PageRangeWrapper.TryExpandPageRangeMacros("{odd},10-12", 12, out _, out idx));
			// {odd} gives pages 1..11 of 12, and 10-12 follows unsorted, so index 10 appears
			// twice.
			Assert.Equal(new List<int> { 0, 2, 4, 6, 8, 10, 9, 10, 11 }, idx);
		}

		[Theory]
		[InlineData("3-1", 10, 3)]      // reversed range is swapped
		[InlineData("8-12", 10, 3)]     // clipped at the last page
		[InlineData("last2-last", 10, 3)]
		[InlineData("0", 10, 0)]        // page numbers start at 1
		[InlineData("2-x", 10, 0)]
		[InlineData("last11", 10, 0)]
		public void PageRangeCounts(string range, int pages, int expected)
		{
			Assert.Equal(expected, PageRangeWrapper.CalculateTotalPages(range, pages));
		}

		/// <summary>
		/// A difference of 0.005 counts as equal, while 0.1 does not.
		/// </summary>
		[Theory]
		[InlineData(FuzzyComparison.Condition.EQ, 1.000, 1.005, true)]
		[InlineData(FuzzyComparison.Condition.NE, 1.000, 1.005, false)]
		[InlineData(FuzzyComparison.Condition.GT, 1.005, 1.000, false)]
		[InlineData(FuzzyComparison.Condition.GT, 1.100, 1.000, true)]
		[InlineData(FuzzyComparison.Condition.GE, 0.995, 1.000, true)]
		[InlineData(FuzzyComparison.Condition.LT, 0.995, 1.000, false)]
		[InlineData(FuzzyComparison.Condition.LE, 1.100, 1.000, false)]
		public void FuzzyConditionsTolerateSmallDifferences(FuzzyComparison.Condition c, double lhs, double rhs, bool expected)
		{
			Assert.Equal(expected, FuzzyComparison.ConditionIsTrue(c, (decimal)lhs, (decimal)rhs));
		}
	}
}
