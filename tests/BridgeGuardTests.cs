/*
 * Checks the bridge guard's helpers through their results alone. Context JSON is built from a head
 * and two optional raw bodies, each embedded or replaced by null. A raw body must be one
 * well-formed object within a size cap. Sender gates and a JSON escaper are checked on chosen
 * flags and ticks.
 */
using System;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

namespace AKFlowBook.Tests
{
    public class BridgeGuardTests
    {
        [Fact]
        public void ContextJsonEmbedsSafeBodiesAndNullsUnsafeOnes()
        {
            // The akr body holds a "}" inside a string and is still embedded as-is, so braces in
            // strings are read as text; a null ak410 becomes a literal null.
            Assert.Equal("{\"a\":1,\"akr\":{\"x\":[1,{\"y\":\"}\"}]},\"ak410\":null}",
                AKTradeCoreBridgeGuard.FinishContextJson("{\"a\":1", "{\"x\":[1,{\"y\":\"}\"}]}", null));

            // The counter keeps counting across calls, so it is read first and the check only
            // needs it to grow.
            long rejected = AKTradeCoreBridgeGuard.AkrRejected;
            // The akr body has one extra closing brace, so it is nulled while the well-formed
            // ak410 still goes in.
            Assert.Equal("{\"a\":1,\"akr\":null,\"ak410\":{\"k\":2}}",
                AKTradeCoreBridgeGuard.FinishContextJson("{\"a\":1", "{\"x\":1}}", "{\"k\":2}"));
            Assert.True(AKTradeCoreBridgeGuard.AkrRejected > rejected);

            // ak410 gets what is left of the line budget after the head and akr.
            long dropped = AKTradeCoreBridgeGuard.OversizeDropped;
            // The head leaves about 2000 bytes, yet a 1500-character ak410 is dropped, so it gets
            // less than that raw remainder; the same body fits after a short head.
            string bigHead = "{\"h\":\"" + new string('h', AKTradeCoreBridgeGuard.LineBudgetBytes - 2000) + "\"";
            string ak410 = "{\"v\":\"" + new string('v', 1500) + "\"}";
            Assert.EndsWith(",\"ak410\":null}", AKTradeCoreBridgeGuard.FinishContextJson(bigHead, null, ak410));
            Assert.True(AKTradeCoreBridgeGuard.OversizeDropped > dropped);
            Assert.EndsWith(ak410 + "}", AKTradeCoreBridgeGuard.FinishContextJson("{\"a\":1", null, ak410));
        }

        [Fact]
        public void RawObjectCheckRejectsMalformedBodies()
        {
            Assert.True(AKTradeCoreBridgeGuard.IsSafeRawObject("{\"a\":[1,2,{\"b\":\"[\\\"]\"}]}"));
            Assert.False(AKTradeCoreBridgeGuard.IsSafeRawObject("{\"a\":[1,2}]"));      // crossed brackets
            Assert.False(AKTradeCoreBridgeGuard.IsSafeRawObject("{\"a\":1}{\"b\":2}"));  // closes before the end
            Assert.False(AKTradeCoreBridgeGuard.IsSafeRawObject("{\"a\":\"x\ny\"}"));   // control character
            Assert.False(AKTradeCoreBridgeGuard.IsSafeRawObject("{\"a\":\"open}"));      // unterminated string
            Assert.False(AKTradeCoreBridgeGuard.IsSafeRawObject("[1]"));
            // Nesting 61 levels deep is rejected.
            Assert.False(AKTradeCoreBridgeGuard.IsSafeRawObject(new string('{', 61) + new string('}', 61))); // too deep
            long r = 0;
            // The cap is inclusive: the 7-character body fails at caps 3 and 0 and passes at 7.
            // The counter stays 0 after both nulls, so a body over the cap does not add to it.
            Assert.Null(AKTradeCoreBridgeGuard.SafeRawJson("{\"a\":1}", 3, ref r));
            Assert.Null(AKTradeCoreBridgeGuard.SafeRawJson("{\"a\":1}", 0, ref r));
            Assert.Equal("{\"a\":1}", AKTradeCoreBridgeGuard.SafeRawJson("{\"a\":1}", 7, ref r));
            Assert.Equal(0, r);
            // Multi-byte text is measured in UTF-8 bytes once it passes a third of the cap.
            Assert.Null(AKTradeCoreBridgeGuard.SafeRawJson("{\"a\":\"" + new string('\u4e2d', 10) + "\"}", 30, ref r));
        }

        [Fact]
        public void SenderGatesDeferOnlyHistoricalUnchangedWork()
        {
            // Only the first flag set alone defers the poll; the third flag set with it brings the
            // poll back.
            Assert.True(AKTradeCoreBridgeGuard.SenderPollWanted(false, false, false, false));
            Assert.False(AKTradeCoreBridgeGuard.SenderPollWanted(true, false, false, false));
            Assert.True(AKTradeCoreBridgeGuard.SenderPollWanted(true, false, true, false));

            // True needs matching non-empty ids and a false last flag; a differing or empty second
            // id, or a true last flag, each give false.
            Assert.True(AKTradeCoreBridgeGuard.SenderGateBookIsNew(true, "r1", "r1", false));
            Assert.False(AKTradeCoreBridgeGuard.SenderGateBookIsNew(true, "r1", "r2", false));
            Assert.False(AKTradeCoreBridgeGuard.SenderGateBookIsNew(true, "r1", "r1", true));
            Assert.False(AKTradeCoreBridgeGuard.SenderGateBookIsNew(true, "r1", "", false));

            // One tick past the last send is refused and exactly SenderSuppressedMinTicks is
            // allowed. A time earlier than the last is allowed. With the first flag false, any
            // time is allowed.
            long t = 1000000000L;
            Assert.False(AKTradeCoreBridgeGuard.SenderSuppressedAllowed(true, t + 1, t));
            Assert.True(AKTradeCoreBridgeGuard.SenderSuppressedAllowed(true, t + AKTradeCoreBridgeGuard.SenderSuppressedMinTicks, t));
            Assert.True(AKTradeCoreBridgeGuard.SenderSuppressedAllowed(true, t - 1, t)); // clock regression
            Assert.True(AKTradeCoreBridgeGuard.SenderSuppressedAllowed(false, t + 1, t));
        }

        [Fact]
        public void EscapeWritesJsonEscapesForControls()
        {
            Assert.Equal("a\\\"b\\\\c\\n\\t\\u0001", AKTradeCoreBridgeGuard.EscapeWithControls("a\"b\\c\n\t\u0001"));
        }
    }
}
