/*
 * Exercises the search-engine URL helpers, the per-name lock and the process-wide stop.
 */
using Pelteria.PlagiarismAnalyzer.SearchEngines;
using System;
using System.Threading;
using TorteZo.Infrastructure;
using Xunit;

namespace Pelteria.Tests
{
    public class InfrastructureTests
    {
        [Fact]
        public void UrlNormalizer_ComparesValidatesEncodesAndSearches()
        {
            // Containment ignores the scheme difference and letter case and accepts the first URL
            // as a path prefix of the second.
            Assert.True(UrlNormalizer.UrlContains("HTTP://Example.org/A", "https://example.org/a/b"));
            Assert.False(UrlNormalizer.UrlContains("example.org/b", "https://example.org/a"));

            Assert.True(UrlNormalizer.IsValid("https://example.org/a", out var isFile));
            Assert.False(isFile);
            Assert.True(UrlNormalizer.IsValid("file:///srv/notes.txt", out isFile));
            Assert.True(isFile);
            Assert.False(UrlNormalizer.IsValid("not-a-url", out isFile));

            var text = "a b&c=ü/d?e";
            // Encoding with a named encoding and then decoding must give back the original text,
            // spaces, reserved characters and non-ASCII included; an unknown encoding name throws.
            Assert.Equal(text, UrlNormalizer.DecodeUrl(UrlNormalizer.EncodeUrl(text, "utf-8")));
            Assert.Throws<ArgumentException>(() => UrlNormalizer.EncodeUrl(text, "no-such-encoding"));

            Assert.Equal(4, UrlNormalizer.GetIndexFirstOcurrence("the cat sat", out var word, "sat", "the", "cat"));
            Assert.Equal("cat", word);
        }

        [Fact]
        public void NamedTimeLock_SameNameWaitsOtherNameDoesNot()
        {
            var first = new NamedTimeLock("resource");
            var entered = new ManualResetEventSlim();
            var waiter = new Thread(() =>
            {
                using (new NamedTimeLock("resource"))
                {
                    entered.Set();
                }
            });
            var other = new Thread(() => new NamedTimeLock("other").Dispose());
            waiter.Start();
            other.Start();

            Assert.True(other.Join(5000));
            // While first holds "resource", the other name finishes at once, but the second
            // "resource" holder is still waiting after 300 ms.
            Assert.False(entered.Wait(300));

            first.Dispose();
            Assert.True(waiter.Join(5000));
            // All entries are removed once no holder remains.
            Assert.Equal(0, NamedTimeLock.CountDict);
        }

        [Fact]
        public void AppLifetime_StopCancelsLinkedSources()
        {
            using var linked = AppLifetime.CreateLinkedTokenSource();
            // Stop cancels sources linked before it was called.
            AppLifetime.Stop();
            Assert.True(linked.IsCancellationRequested);
        }
    }
}
