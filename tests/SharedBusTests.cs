/*
 * Drives the shared bus's static stores directly. Context, book and runtime-status snapshots are
 * published under a three-part key separated by bars and read back through the TryGet methods.
 * Lookups ignore case and surrounding spaces. A key whose last part is unknown serves as a twin
 * when its first two parts match, but an exact key takes precedence. Retire, a new historical
 * producer run and the historical request registry each change what later reads return.
 */
using System;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace AKFlowBook.Tests
{
    // AKTradeCoreSharedBus as another script reads it: publish under a transport key, read back.
    // Static state: each test uses its own keys; the class runs its tests one after another.
    public class SharedBusTests
    {
        /// <summary>
        /// Fills only the context fields these tests vary: key, producer run, bar index, source and
        /// publish times in nanoseconds, and the historical flag.
        /// </summary>
        private static AKTradeCoreContextSnapshot Ctx(string key, string run, int bar, long sourceNs, long publishNs, bool historical = false)
        {
            return new AKTradeCoreContextSnapshot { TransportKey = key, ProducerRunId = run, BarIndex = bar, SourceUtcNs = sourceNs, PublishUtcNs = publishNs, IsHistorical = historical };
        }

        [Fact]
        public void PublishedSnapshotsAreReadBackByNormalizedKeyAndUnknownKeysMiss()
        {
            // The three snapshots and the lookups below use differently cased and padded forms of
            // one key, so every match depends on normalization.
            var ctx = Ctx(" nq 03-27|1 Minute|Rithmic ", "run-a", 5, 100, 200);
            var book = new AKTradeCoreBookSnapshot { TransportKey = "NQ 03-27|1 MINUTE|RITHMIC", ProducerRunId = "run-a", Version = 3 };
            var status = new AKTradeCoreRuntimeStatusSnapshot { TransportKey = "nq 03-27|1 minute|rithmic", ProducerRunId = "run-a", Version = 7, Status = "LIVE" };
            // The stamp is read first because earlier tests may already have raised it; three
            // publishes must raise it by at least three.
            long stamp = AKTradeCoreSharedBus.PublishStamp;
            AKTradeCoreSharedBus.PublishContext(ctx);
            AKTradeCoreSharedBus.PublishBook(book);
            AKTradeCoreSharedBus.PublishRuntimeStatus(status);

            Assert.True(AKTradeCoreSharedBus.TryGetContext("NQ 03-27|1 MINUTE|RITHMIC", out var c) && ReferenceEquals(c, ctx));
            Assert.True(AKTradeCoreSharedBus.TryGetBook("nq 03-27|1 minute|rithmic", out var b) && ReferenceEquals(b, book));
            Assert.True(AKTradeCoreSharedBus.TryGetRuntimeStatus("Nq 03-27|1 Minute|Rithmic", out var s) && ReferenceEquals(s, status));
            Assert.True(AKTradeCoreSharedBus.PublishStamp >= stamp + 3);
            // Context exposes the context published most recently.
            Assert.Same(ctx, AKTradeCoreSharedBus.Context);
            // MarketPrefixOf trims the key, upper-cases it and keeps the first two parts with a
            // trailing separator, dropping the last part.
            Assert.Equal("NQ 03-27|1 MINUTE|", AKTradeCoreSharedBus.MarketPrefixOf(" nq 03-27|1 minute|x "));

            // A different first part misses, and the out value is set to null.
            Assert.False(AKTradeCoreSharedBus.TryGetContext("NQ 06-27|1 MINUTE|RITHMIC", out c));
            Assert.Null(c);
            // A different second part misses as well.
            Assert.False(AKTradeCoreSharedBus.TryGetBook("NQ 03-27|5 MINUTE|RITHMIC", out b));
            Assert.False(AKTradeCoreSharedBus.TryGetRuntimeStatus("unknown", out s));
        }

        [Fact]
        public void UnknownConnectionTwinIsFoundAndTheNewestTwinWins()
        {
            var older = Ctx("CL 05-27|TICK|UNKNOWN", "r1", 1, 10, 1000);
            // Both keys normalize to the same form ending in UNKNOWN, so publishing the second
            // replaces the first in the store.
            var newer = Ctx("CL 05-27|TICK|unknown", "r1", 2, 20, 2000);
            AKTradeCoreSharedBus.PublishContext(older);
            // Nothing is published under the requested last part, so the lookup falls back to the
            // UNKNOWN twin.
            Assert.True(AKTradeCoreSharedBus.TryGetContext("CL 05-27|TICK|RITHMIC", out var c));
            Assert.Same(older, c);
            AKTradeCoreSharedBus.PublishContext(newer); // same normalized key: replaces the older one
            Assert.True(AKTradeCoreSharedBus.TryGetContext("CL 05-27|TICK|RITHMIC", out c));
            Assert.Same(newer, c);
            // Twins must agree on the first two parts.
            Assert.False(AKTradeCoreSharedBus.TryGetContext("CL 05-27|RANGE|RITHMIC", out c));
            // An exact key wins over a twin.
            var exact = Ctx("CL 05-27|TICK|RITHMIC", "r1", 3, 30, 10);
            // The exact key carries the smallest publish time (10) and still wins, so an exact
            // match is chosen before any twin, whatever their recency.
            AKTradeCoreSharedBus.PublishContext(exact);
            Assert.True(AKTradeCoreSharedBus.TryGetContext("CL 05-27|TICK|RITHMIC", out c));
            Assert.Same(exact, c);
        }

        [Fact]
        public void RetireRemovesOnlyTheNamedRun()
        {
            const string key = "GC 08-27|1 MINUTE|RITHMIC";
            // Context, book and status all go out under run-1, so Retire's effect on each store
            // can be checked.
            AKTradeCoreSharedBus.PublishContext(Ctx(key, "run-1", 1, 1, 1));
            AKTradeCoreSharedBus.PublishBook(new AKTradeCoreBookSnapshot { TransportKey = key, ProducerRunId = "run-1" });
            AKTradeCoreSharedBus.PublishRuntimeStatus(new AKTradeCoreRuntimeStatusSnapshot { TransportKey = key, ProducerRunId = "run-1", Version = 1 });

            // Retiring with another run id, or with a null run id, leaves run-1's snapshots in
            // place.
            AKTradeCoreSharedBus.Retire(key, "run-2");
            AKTradeCoreSharedBus.Retire(key, null);
            Assert.True(AKTradeCoreSharedBus.TryGetContext(key, out _));

            // The lower-cased key still matches, and the matching run removes all three kinds of
            // snapshot.
            AKTradeCoreSharedBus.Retire(key.ToLowerInvariant(), "run-1");
            Assert.False(AKTradeCoreSharedBus.TryGetContext(key, out _));
            Assert.False(AKTradeCoreSharedBus.TryGetBook(key, out _));
            Assert.False(AKTradeCoreSharedBus.TryGetRuntimeStatus(key, out _));
        }

        [Fact]
        public void HistoricalContextsAreDedupedPerSourceTimeOrderedAndResetByANewRun()
        {
            const string key = "ES 09-27|1 MINUTE|RITHMIC";
            // Historical contexts are kept per key in source-time order; a repeat of source time
            // 100 replaces its entry instead of adding one.
            AKTradeCoreSharedBus.PublishContext(Ctx(key, "h1", 0, 100, 1, true));
            AKTradeCoreSharedBus.PublishContext(Ctx(key, "h1", 1, 200, 2, true));
            var republished = Ctx(key, "h1", 0, 100, 3, true); // same source time, later publish: replaces bar 0
            AKTradeCoreSharedBus.PublishContext(republished);
            AKTradeCoreSharedBus.PublishContext(Ctx(key, "h1", 2, 300, 4, false)); // live: not retained

            // A limit of ten returns only the two entries that exist, oldest source time first.
            var all = AKTradeCoreSharedBus.GetHistoricalContexts(key, 10);
            Assert.Equal(2, all.Length);
            Assert.Same(republished, all[0]);
            Assert.Equal(200, all[1].SourceUtcNs);
            // A limit of one keeps the newest by source time, and a limit of zero gives an empty
            // array.
            Assert.Single(AKTradeCoreSharedBus.GetHistoricalContexts(key, 1)); // newest only
            Assert.Equal(200, AKTradeCoreSharedBus.GetHistoricalContexts(key, 1)[0].SourceUtcNs);
            Assert.Empty(AKTradeCoreSharedBus.GetHistoricalContexts(key, 0));
            // The bus records which producer run the retained history came from.
            Assert.Equal("h1", AKTradeCoreSharedBus.HistoricalProducerRunOf(key));

            AKTradeCoreSharedBus.PublishContext(Ctx(key, "h2", 7, 700, 5, true)); // a new producer run drops the old history
            var after = AKTradeCoreSharedBus.GetHistoricalContexts(key, 10);
            Assert.Single(after);
            Assert.Equal(7, after[0].BarIndex);
            Assert.Equal("h2", AKTradeCoreSharedBus.HistoricalProducerRunOf(key));
        }

        [Fact]
        public void RuntimeStatusesAfterAVersionIncludeTheLatest()
        {
            const string key = "YM 09-27|1 MINUTE|RITHMIC";
            AKTradeCoreRuntimeStatusSnapshot last = null;
            for (int v = 1; v <= 4; v++)
            {
                // Versions 1 to 4 are published for one key under one run.
                last = new AKTradeCoreRuntimeStatusSnapshot { TransportKey = key, ProducerRunId = "r", Version = v };
                AKTradeCoreSharedBus.PublishRuntimeStatus(last);
            }
            // The result holds this key's statuses with versions above 2, in ascending order and
            // ending at the latest.
            var after2 = AKTradeCoreSharedBus.GetRuntimeStatusesAfter(last, 2);
            Assert.Equal(new long[] { 3, 4 }, Array.ConvertAll(after2, s => s.Version));
            // A null reference status yields an empty array.
            Assert.Empty(AKTradeCoreSharedBus.GetRuntimeStatusesAfter(null, 0));
            var foreign = new AKTradeCoreRuntimeStatusSnapshot { TransportKey = "NOT|PUBLISHED|KEY", Version = 9 };
            // For a key that was never published, the passed status comes back as the only
            // element.
            Assert.Same(foreign, Assert.Single(AKTradeCoreSharedBus.GetRuntimeStatusesAfter(foreign, 8)));
        }

        [Fact]
        public void HistoricalCapacityIsTheLargestLiveRequestClampedToTheMaximum()
        {
            // Capacity depends on every registered request, so the starting value is captured and
            // must be restored after unregistering.
            int before = AKTradeCoreSharedBus.HistoricalCapacity;
            AKTradeCoreSharedBus.RegisterHistoricalRequest("test-requester", 1000000);
            // A request above the maximum is clamped to 200000.
            Assert.Equal(200000, AKTradeCoreSharedBus.HistoricalCapacity);
            AKTradeCoreSharedBus.UnregisterHistoricalRequest("test-requester");
            Assert.Equal(before, AKTradeCoreSharedBus.HistoricalCapacity);
            AKTradeCoreSharedBus.RegisterHistoricalRequest("small", 10); // small spans get headroom, up to the default
            // A ten-bar request yields at least 2010, so the capacity adds headroom beyond what
            // was requested.
            Assert.True(AKTradeCoreSharedBus.HistoricalCapacity >= 2010);
            AKTradeCoreSharedBus.UnregisterHistoricalRequest("small");
            Assert.Equal(before, AKTradeCoreSharedBus.HistoricalCapacity);
        }
    }
}
