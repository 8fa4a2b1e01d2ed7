/*
 * Tests of the two jobs and the helpers they rest on.
 */
using System;
using OrderStatusLib;
using Xunit;

public class OrderStatusTests
{
    [Fact]
    public void ConvertersFollowTheirComments()
    {
        Assert.True(Helper.ConvToBool("Yes"));
        Assert.True(Helper.ConvToBool("on"));
        Assert.True(Helper.ConvToBool("2"));
        Assert.False(Helper.ConvToBool("0"));
        Assert.False(Helper.ConvToBool("no"));
        Assert.Equal(0, Helper.ConvToInt("12.5"));
        Assert.Equal(0, Helper.ConvToInt(DBNull.Value));
        Assert.Equal(12, Helper.ConvToInt("12"));
        Assert.False(Helper.IsNumeric(null));
        Assert.Equal("", Helper.ConvToString(DBNull.Value));
    }
}
