/*
 * Checks that StringHelpers.RangeToList expands comma-separated numbers and inclusive ranges into
 * one list, drops repeated values, and returns an empty list for empty input.
 */
using System.Collections.Generic;
using Janus.Utils;
using Xunit;

public class StringHelpersTests
{
    [Fact]
    public void RangeToListTakesNumbersAndRangesAndDropsDuplicates()
    {
        Assert.Equal(new List<int> { 1, 3, 4, 5, 9 }, StringHelpers.RangeToList("1,3-5,9"));
        Assert.Equal(new List<int> { 3, 4, 5, 6, 7 }, StringHelpers.RangeToList("3-7"));
        Assert.Equal(new List<int> { 5 }, StringHelpers.RangeToList("5,5"));
        Assert.Empty(StringHelpers.RangeToList(""));
    }
}
