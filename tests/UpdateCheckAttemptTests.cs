using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BraroLin.Tests
{
    public class UpdateCheckAttemptTests
    {
        // A route whose Condition is false at its turn is not fetched; the next route still runs.
        [Fact]
        public void FirstVerifiedSkipsRouteWhoseConditionIsFalse()
        {
            bool mirrorFetched = false;
            var attempts = new[]
            {
                new UpdateCheckAttempt { Route = "mirror", Condition = () => false, Fetch = () => { mirrorFetched = true; return "m"; } },
                new UpdateCheckAttempt { Route = "direct", Fetch = () => "d" }
            };
            Exception net = null, verify = null;
            string body = UpdateMirror.FirstVerified(attempts, _ => { }, _ => { }, ref net, ref verify);
            Assert.Equal("d", body);
            Assert.False(mirrorFetched);
        }

        // The Failure text of a route goes into its log line; the error itself is still kept.
        [Fact]
        public void FirstVerifiedLogsRouteFailureText()
        {
            var lines = new List<string>();
            var failure = new IOException("reset");
            var attempts = new[]
            {
                new UpdateCheckAttempt { Route = "github", Fetch = () => { throw failure; }, Failure = e => "direct: " + e.Message }
            };
            Exception net = null, verify = null;
            string body = UpdateMirror.FirstVerified(attempts, _ => { }, lines.Add, ref net, ref verify);
            Assert.Null(body);
            Assert.Same(failure, net);
            Assert.Single(lines);
            Assert.EndsWith(" error=direct: reset", lines[0]);
        }
    }
}
