/*
 * Checks that CheckInConfigDecoder.Decode turns the server's JSON reply into a CheckInConfig.
 * Times arrive as Unix seconds and must come back as UTC DateTime values, with operations sorted
 * by capture time. Every malformed reply must throw CheckInConfigParseException with a message
 * naming what was wrong.
 */
using System;
using EACapture.Models;
using EACapture.Services;
using Xunit;

namespace EACapture.Tests
{
    public class CheckInConfigDecoderTests
    {
        [Fact]
        public void GoodReplyGivesUtcTimesAndJobsInCaptureTimeOrder()
        {
            // The jobs are given latest first, at 600 and then 60 seconds after CurrentTime, to
            // show that the decoder sorts them.
            CheckInConfig config=CheckInConfigDecoder.Decode(
                "{\"CurrentTime\":1700000000,\"HostID\":\"h1\",\"UserMessage\":\"hi\",\"Operations\":["+
                "{\"CaptureTune\":\"http://t/b\",\"CaptureTime\":1700000600,\"UploadPut\":\"http://u/b\",\"UploadDelay\":30},"+
                "{\"CaptureTune\":\"http://t/a\",\"CaptureTime\":1700000060,\"UploadPut\":\"http://u/a\",\"UploadDelay\":10}]}");

            // 1700000000 Unix seconds is exactly this instant in UTC.
            Assert.Equal(new DateTime(2023,11,14,22,13,20,DateTimeKind.Utc),config.CurrentTime);
            Assert.Equal(DateTimeKind.Utc,config.CurrentTime.Kind);
            Assert.Equal("h1",config.HostID);
            Assert.Equal("hi",config.UserMessage);
            Assert.Equal(new[]{"http://t/a","http://t/b"},config.Operations.ConvertAll(o=>o.CaptureTune));
            // 1700000060 minus 1700000000 gives 60 seconds after CurrentTime.
            Assert.Equal(config.CurrentTime.AddSeconds(60),config.Operations[0].CaptureTime);
            Assert.Equal("http://u/a",config.Operations[0].UploadPut);
            Assert.Equal(10,config.Operations[0].UploadDelay);
        }

        [Theory]
        [InlineData("{\"CurrentTime\":1700000000}","Operations")]
        [InlineData("{\"CurrentTime\":1,\"Operations\":[{\"CaptureTime\":2,\"UploadPut\":\"http://u\"}]}","CaptureTune")]
        [InlineData("{\"CurrentTime\":1,\"Operations\":[{\"CaptureTune\":\"http://t\",\"CaptureTime\":2}]}","UploadPut")]
        [InlineData("{\"CurrentTime\":99999999999999,\"Operations\":[]}","CurrentTime")]
        [InlineData("{not json","valid JSON")]
        [InlineData(" ","empty")]
        public void BadReplyThrowsParseException(string json,string messagePart)
        {
            CheckInConfigParseException ex=Assert.Throws<CheckInConfigParseException>(()=>CheckInConfigDecoder.Decode(json));
            Assert.Contains(messagePart,ex.Message);
        }
    }
}
