using System;
using VkApi;
using Xunit;

namespace Tests
{
    public class TimeTests
    {
        [Fact]
        public void ConvertsBothWays()
        {
            // A single part is read as seconds.
            Assert.Equal(5, Time.Convert("5"));
            Assert.Equal(3 * 3600 + 2 * 60 + 1, Time.Convert("3:02:01"));
            Assert.Equal("59", Time.Convert(59));
            // Minutes have no leading zero; seconds are always two digits.
            Assert.Equal("1:05", Time.Convert(65));
            Assert.Equal("1:00:05", Time.Convert(3605));
            Assert.Equal(3605, Time.Convert(Time.Convert(3605)));
        }

        [Fact]
        public void MoreThanThreePartsIsRefused()
        {
            // More than three parts throws.
            Assert.Throws<Exception>(() => Time.Convert("1:2:3:4"));
        }
    }
}
