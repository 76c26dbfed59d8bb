/*
 * Tests DurableOutbox, a receipt queue kept in a JSON file. The tests cover enqueueing that is
 * idempotent by receipt id and capped at 256 records, and flushing oldest first. A flush drops
 * permanent rejections and stops at other failures. The outbox refuses to overwrite a store it
 * cannot read, and receipt ids are stable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace AuraVS.Tests
{
    public class DurableOutboxTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder under the
        /// temp path; only the unreadable-store test creates it itself.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "outbox-" + Guid.NewGuid().ToString("N"), "outbox.json");

        [Fact]
        public async Task EnqueueIsIdempotentRejectsReuseAndStopsAt256NewIds()
        {
            var outbox = new DurableOutbox(_path);
            await outbox.EnqueueAsync("r0", "/a", "{}", CancellationToken.None);
            // A second enqueue with the same id, endpoint and body adds nothing, but the same id
            // with another body is refused as bad data.
            await outbox.EnqueueAsync("r0", "/a", "{}", CancellationToken.None);
            Assert.Equal(1, await outbox.CountAsync(CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => outbox.EnqueueAsync("r0", "/a", "{\"x\":1}", CancellationToken.None));

            // r0 plus r1 to r255 make 256 records, so the next new id is refused while a known id
            // with its first body is still accepted; a fresh instance on the same file sees all
            // 256.
            for (var i = 1; i < 256; i++)
            {
                await outbox.EnqueueAsync("r" + i, "/a", "{}", CancellationToken.None);
            }

            await Assert.ThrowsAsync<InvalidOperationException>(() => outbox.EnqueueAsync("r256", "/a", "{}", CancellationToken.None));
            await outbox.EnqueueAsync("r7", "/a", "{}", CancellationToken.None);
            Assert.Equal(256, await new DurableOutbox(_path).CountAsync(CancellationToken.None));
        }

        [Fact]
        public async Task FlushSendsOldestFirstDropsRejectionsAndKeepsTheHeadOnOtherFailures()
        {
            var outbox = new DurableOutbox(_path);
            foreach (var id in new[] { "first", "stale", "third", "fourth" })
            {
                await outbox.EnqueueAsync(id, "/hub/" + id, "{\"id\":\"" + id + "\"}", CancellationToken.None);
            }

            var sent = new List<string>();
            var rejected = new List<string>();
            // first is sent and removed, stale is dropped and reported through the callback, and
            // third fails with an IOException that ends the flush and keeps it at the head, so
            // fourth is never tried and two records remain.
            await Assert.ThrowsAsync<IOException>(() => outbox.FlushAsync((endpoint, body, token) =>
            {
                sent.Add(endpoint);
                if (endpoint == "/hub/stale") throw new PermanentDeliveryRejectionException("410");
                if (endpoint == "/hub/third") throw new IOException("hub down");
                return Task.CompletedTask;
            }, CancellationToken.None, (id, error) => rejected.Add(id)));

            Assert.Equal(new[] { "/hub/first", "/hub/stale", "/hub/third" }, sent);
            Assert.Equal(new[] { "stale" }, rejected);
            Assert.Equal(2, await outbox.CountAsync(CancellationToken.None));
            sent.Clear();
            await outbox.FlushAsync((endpoint, body, token) => { sent.Add(endpoint); return Task.CompletedTask; }, CancellationToken.None);
            Assert.Equal(new[] { "/hub/third", "/hub/fourth" }, sent);
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("{\"version\":2,\"records\":[]}")]
        public async Task AnUnreadableOrOtherVersionStoreThrowsInsteadOfResetting(string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, content);
            // Both the unparsable text and the version-2 store must throw, and the file must be
            // left exactly as written.
            await Assert.ThrowsAnyAsync<Exception>(() => new DurableOutbox(_path).CountAsync(CancellationToken.None));
            Assert.Equal(content, File.ReadAllText(_path));
        }

        [Fact]
        public void StableReceiptIdKeepsDifferentSplitsApart()
        {
            var id = DurableOutbox.StableReceiptId("vs", "ab", "c");
            Assert.Equal(id, DurableOutbox.StableReceiptId("vs", "ab", "c"));
            // Splitting the same characters differently gives another id, so the parts are not
            // joined as plain text; the id is the prefix, an underscore and 64 lowercase hex
            // digits.
            Assert.NotEqual(id, DurableOutbox.StableReceiptId("vs", "a", "bc"));
            Assert.Matches("^vs_[0-9a-f]{64}$", id);
        }
    }
}
