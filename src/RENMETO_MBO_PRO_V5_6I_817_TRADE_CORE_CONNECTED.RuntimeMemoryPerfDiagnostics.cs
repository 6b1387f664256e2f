/*
 * Formats runtime diagnostics as space-separated name=value text. The sources are memory and GC
 * state, the key ranges of per-bar dictionaries, per-series timing, callback and thread counters,
 * error and fallback counters, and a count of the chart's draw objects by tag family. Most
 * counters are read with Interlocked or Volatile. The path and source slot tables are read and
 * written only under v428PathLock, and V428Slot fills their slots from the front. V428Diag runs on
 * each published context to bump those counters, and on minutes divisible by 30 it appends the
 * diagnostics. A draw summary is queued on the chart dispatcher, and the v428DrawPending flag
 * keeps at most one queued at a time.
 */
using NinjaTrader.NinjaScript;
using System;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED : Indicator
    {
        private string V428MemText()
        {
            var t=new System.Text.StringBuilder(640);
            // Heap size comes from GC.GetTotalMemory(false), so no collection is forced, and is
            // divided by 1048576 to give MB; 52428800 bytes prints 50. A negative post-gen2 value
            // is treated as unset and printed as NaN.
            t.Append("heap_mb=").Append(V428N(GC.GetTotalMemory(false)/1048576.0))
                .Append(" heap_g2_mb=").Append(V428N(System.Threading.Interlocked.Read(ref v428HeapPostG2)<0L?double.NaN:System.Threading.Interlocked.Read(ref v428HeapPostG2)/1048576.0))
                .Append(" gc=").Append(GC.CollectionCount(0)).Append('/').Append(GC.CollectionCount(1)).Append('/').Append(GC.CollectionCount(2))
                .Append(" srv=").Append(System.Runtime.GCSettings.IsServerGC?1:0)
                .Append(" draw=").Append(System.Threading.Volatile.Read(ref v428DrawCount));
            // The counts object is read once, so bar, N and Bars all come from the same instance
            // even if another thread swaps the reference. The name loop stops at the shorter of N
            // and the name table, so a length mismatch never indexes out of range.
            var c=System.Threading.Volatile.Read(ref v428Counts);
            if(c!=null){t.Append(" bar=").Append(c.Bar);for(int i=0;i<c.N.Length&&i<V428CountNames.Length;i++)t.Append(' ').Append(V428CountNames[i]).Append('=').Append(c.N[i]);t.Append(" bars=");for(int i=0;i<c.Bars.Length;i++){if(i>0)t.Append('/');t.Append(c.Bars[i]);}}
            return t.ToString();
        }
        private string V428KeysText()
        {
            // The current bar is captured once, so every span below is measured against the same
            // bar.
            int c=CurrentBar;var t=new System.Text.StringBuilder(640);t.Append("cur=").Append(c);
            V428Range<V238ResearchFeatureSnapshot>(t,"feat",v238FeatureByBar,c);
            V428Range<V238ResearchSetupAudit>(t,"audit",v238SetupAuditByBar,c);
            V428Range<System.Collections.Generic.List<V238SetupOption>>(t,"opt",v238SetupOptionsByBar,c);
            V428Range<System.Collections.Generic.List<V238SetupOption>>(t,"opt_b",v254BaseSetupOptionsByBar,c);
            V428Range<System.Collections.Generic.List<V238SetupOption>>(t,"opt_a",v254AdditiveSetupOptionsByBar,c);
            V428Range<BarOfSnapshot>(t,"snaps",snapshots,c);
            V428Range<V216QBarState>(t,"qstates",v216QBarStates,c);
            V428Range<System.Collections.Generic.List<V358BigTradeVisual>>(t,"parents",v363HistoricalParentsByBar,c);
            V428Range<UnifiedMarketContext>(t,"frozen",v251FrozenDecisionContextByBar,c);
            t.Append(" rendered=");
            // The rendered set is scanned like V428Range. If enumeration throws, for example
            // because another thread changed the set mid-loop, the output shows skip:TypeName and
            // keys_skip in V428MiscText goes up by one.
            try{int n=0,mn=int.MaxValue,mx=int.MinValue;foreach(int b in v216QCompletedFlowRenderedBars){n++;if(b<mn)mn=b;if(b>mx)mx=b;}if(n==0)t.Append('0');else t.Append(n).Append('[').Append(mn).Append("..").Append(mx).Append(']').Append("span=").Append(c-mn);}catch(Exception e){t.Append("skip:").Append(e.GetType().Name);System.Threading.Interlocked.Increment(ref v428KeySkips);}
            return t.ToString();
        }
        /// <summary>
        /// Writes name=count[min..max]span=cur-min for one per-bar dictionary. Keys 100, 101 and
        /// 105 with cur=110 give 3[100..105]span=10, and an empty dictionary gives 0.
        /// </summary>
        private void V428Range<T>(System.Text.StringBuilder sb,string name,System.Collections.Generic.Dictionary<int,T> d,int cur)
        {
            sb.Append(' ').Append(name).Append('=');
            // A null dictionary prints null rather than 0, so a missing store is not confused with
            // an empty one.
            if(d==null){sb.Append("null");return;}
            try{int n=0,mn=int.MaxValue,mx=int.MinValue;foreach(int k in d.Keys){n++;if(k<mn)mn=k;if(k>mx)mx=k;}if(n==0)sb.Append('0');else sb.Append(n).Append('[').Append(mn).Append("..").Append(mx).Append("]span=").Append(cur-mn);}catch(Exception e){sb.Append("skip:").Append(e.GetType().Name);System.Threading.Interlocked.Increment(ref v428KeySkips);}
        }
        private string V428PerfText()
        {
            int j,p;var t=new System.Text.StringBuilder(768);
            // Counters use stride 8 per half: p=h*8+j, where h=0 is core_h and h=1 is core_r, and
            // only the first v428NBips slots are printed. The average is
            // ticks*V428MsPerTick*1000/count in microseconds, so 2 ms over 4 calls prints 500. A
            // zero count prints NaN.
            for(int h=0;h<2;h++){t.Append(h==0?"core_h":" core_r");for(j=0;j<v428NBips;j++){p=h*8+j;long cc=System.Threading.Interlocked.Read(ref v428CoreN[p]);t.Append(" b").Append(j).Append("=n").Append(cc).Append(",avg_us").Append(V428N(cc>0?System.Threading.Interlocked.Read(ref v428CoreTicks[p])*V428MsPerTick*1000.0/cc:double.NaN)).Append(",max_ms").Append(V428N(System.Threading.Interlocked.Read(ref v428CoreMax[p])*V428MsPerTick));}}
            // The 20 pipe values are copied under the lock, so each printed block is one
            // consistent set.
            var pipe=new double[20];lock(v428PipeLock)Array.Copy(v428Pipe,pipe,pipe.Length);
            // Each half is 10 doubles starting at o=0 or o=10: count, sum, max, then seven phase
            // values. The average is sum/count, or NaN when the count is zero.
            for(int h=0;h<2;h++){int o=h*10;double cc=pipe[o];t.Append(h==0?" pipe_h n=":" pipe_r n=").Append(V428N(cc)).Append(" avg=").Append(V428N(cc>0?pipe[o+1]/cc:double.NaN)).Append(" max=").Append(V428N(pipe[o+2])).Append(" ph_ms=").Append(V428N(pipe[o+3])).Append('/').Append(V428N(pipe[o+4])).Append('/').Append(V428N(pipe[o+5])).Append('/').Append(V428N(pipe[o+6])).Append('/').Append(V428N(pipe[o+7])).Append('/').Append(V428N(pipe[o+8])).Append('/').Append(V428N(pipe[o+9]));}
            t.Append(" load_ms=").Append(V428N(v428LoadMs)).Append(" rt_ms=").Append(V428N(System.Threading.Volatile.Read(ref v428RtMs))).Append(" trans_ms=").Append(V428N(System.Threading.Volatile.Read(ref v428TransMs))).Append(" hist_bars=").Append(v428HistBip0AtTransition).Append(" hist_calls=").Append(v428HistBip0Calls).Append(" tick_replay=").Append(v428TickReplay);return t.ToString();
        }
        private string V428ThrText()
        {
            var t=new System.Text.StringBuilder(640);
            // Prints the three cb counters, then the sum of the nine overlap slots, then each of
            // those slots in order.
            t.Append("cb=").Append(System.Threading.Interlocked.Read(ref v428CbN[0])).Append('/').Append(System.Threading.Interlocked.Read(ref v428CbN[1])).Append('/').Append(System.Threading.Interlocked.Read(ref v428CbN[2]));long ov=0;for(int i=0;i<9;i++)ov+=System.Threading.Interlocked.Read(ref v428Ovl[i]);t.Append(" ovl=").Append(ov).Append(" m=");for(int i=0;i<9;i++){if(i>0)t.Append(',');t.Append(System.Threading.Interlocked.Read(ref v428Ovl[i]));}t.Append(" nest=").Append(System.Threading.Interlocked.Read(ref v428Nest)).Append(" fan=").Append(System.Threading.Interlocked.Read(ref v428DepthFanRef)).Append('/').Append(System.Threading.Interlocked.Read(ref v428DepthFanEq));
            // Each callback kind owns 8 thread-id slots at p*8. Zero marks an empty slot, - means
            // none are filled, and a +N suffix shows how many ids did not fit.
            for(int p=0;p<3;p++){t.Append(p==0?" tid_bar=":(p==1?" tid_md=":" tid_depth="));bool any=false;for(int j=0;j<8;j++){int v=System.Threading.Volatile.Read(ref v428Tids[p*8+j]);if(v!=0){if(any)t.Append(',');t.Append(v);any=true;}}if(!any)t.Append('-');long over=System.Threading.Interlocked.Read(ref v428TidsOver[p]);if(over>0)t.Append("+").Append(over);}
            for(int p=0;p<3;p++){t.Append(p==0?" bip_bar=":(p==1?" bip_md=":" bip_depth="));for(int j=0;j<v428NBips;j++){if(j>0)t.Append('/');t.Append(System.Threading.Interlocked.Read(ref v428CbBip[p*8+j]));}}
            t.Append(" in_ms=").Append(V428N(System.Threading.Interlocked.Read(ref v428CbTicks[0])*V428MsPerTick)).Append('/').Append(V428N(System.Threading.Interlocked.Read(ref v428CbTicks[1])*V428MsPerTick)).Append('/').Append(V428N(System.Threading.Interlocked.Read(ref v428CbTicks[2])*V428MsPerTick)).Append(" max_ms=").Append(V428N(System.Threading.Interlocked.Read(ref v428CbMaxTicks[0])*V428MsPerTick)).Append('/').Append(V428N(System.Threading.Interlocked.Read(ref v428CbMaxTicks[1])*V428MsPerTick)).Append('/').Append(V428N(System.Threading.Interlocked.Read(ref v428CbMaxTicks[2])*V428MsPerTick));
            t.Append(" pub=").Append(System.Threading.Interlocked.Read(ref v428Pub[0])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Pub[1])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Pub[2])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Pub[3])).Append(" pub_tid_diff=").Append(System.Threading.Interlocked.Read(ref v428PubTidDiff));
            // Names fill from the front via V428Slot, so the loop stops at the first null. Each
            // entry prints the total count and the count published off the bar thread.
            lock(v428PathLock)for(int i=0;i<v428PathName.Length&&v428PathName[i]!=null;i++)t.Append(" path_").Append(v428PathName[i]).Append('=').Append(v428PathN[i]).Append('/').Append(v428PathOff[i]);
            return t.ToString();
        }
        private string V428MiscText()
        {
            var t=new System.Text.StringBuilder(384);
            // Lookup slots 0 to 4 print as lookup_h and slots 5 to 9 as lookup_r. fb prints total,
            // non-zero BarsInProgress, time mismatch and off-thread, as counted in V428Diag.
            t.Append("tx_fail=").Append(System.Threading.Interlocked.Read(ref v2957ContextTransactionFailureCount)).Append(" tx_recov=").Append(System.Threading.Interlocked.Read(ref v2957ContextTransactionRecoveryCount)).Append(" err_bar=").Append(System.Threading.Volatile.Read(ref v53OnBarErrors)).Append(" err_md=").Append(System.Threading.Volatile.Read(ref v53OnMarketDataErrors)).Append(" err_depth=").Append(System.Threading.Volatile.Read(ref v53OnDepthErrors)).Append(" err_mod=").Append(System.Threading.Volatile.Read(ref v237ModuleErrorCount)).Append(" fb=").Append(System.Threading.Interlocked.Read(ref v428FbN)).Append('/').Append(System.Threading.Interlocked.Read(ref v428FbBip)).Append('/').Append(System.Threading.Interlocked.Read(ref v428FbTimeMis)).Append('/').Append(System.Threading.Interlocked.Read(ref v428FbOff))
                .Append(" lookup_h=").Append(System.Threading.Interlocked.Read(ref v428Lk[0])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Lk[1])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Lk[2])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Lk[3])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Lk[4])).Append(" lookup_r=").Append(System.Threading.Interlocked.Read(ref v428Lk[5])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Lk[6])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Lk[7])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Lk[8])).Append('/').Append(System.Threading.Interlocked.Read(ref v428Lk[9]))
                .Append(" v398_hist_mut=").Append(System.Threading.Interlocked.Read(ref v428V398HistMut)).Append(" v398_hist_load=").Append(v428V398HistLoad).Append(" v398_hist_load_chg=").Append(v428V398HistLoadChg)
                .Append(" keys_skip=").Append(System.Threading.Interlocked.Read(ref v428KeySkips)).Append(" d28_err=").Append(System.Threading.Interlocked.Read(ref v428Err)).Append(" v410_err=").Append(V410ErrSum());
            // The source names share v428PathLock with the path table and also stop at the first
            // null slot.
            lock(v428PathLock)for(int i=0;i<v428SrcName.Length&&v428SrcName[i]!=null;i++)t.Append(" src_").Append(v428SrcName[i]).Append('=').Append(v428SrcN[i]);
            return t.ToString();
        }
        // DRAW object-set summary: enumerates DrawObjects on the chart dispatcher, read-only,
        // with at most one snapshot pending at a time.
        private void V428RequestDrawSnapshot()
        {
            try
            {
                var cc=ChartControl;
                if(cc==null||cc.Dispatcher==null)
                    return;
                // Exchange sets the flag and returns its old value. A 1 means a snapshot is
                // already queued, so this request is dropped; the UI method clears the flag in its
                // finally block.
                if(System.Threading.Interlocked.Exchange(ref v428DrawPending,1)==1)
                    return;
                cc.Dispatcher.InvokeAsync(V428DrawSnapshotUi);
            }
            catch(Exception ex)
            {
                // If queuing fails, the flag is reset here; otherwise every later request would be
                // dropped.
                System.Threading.Volatile.Write(ref v428DrawPending,0);
                V428CountErr(ex);
            }
        }
        private void V428DrawSnapshotUi()
        {
            try
            {
                if(DrawObjects==null)
                    return;
                // The enumeration is copied into a list first, and the total and the loop both use
                // that one list.
                var objs=DrawObjects.ToList();
                var groups=new System.Collections.Generic.Dictionary<string,int>(System.StringComparer.Ordinal);
                int attached=0;
                int other=0;
                foreach(var d in objs)
                {
                    var dt=d as NinjaTrader.NinjaScript.DrawingTools.DrawingTool;
                    // Objects that are not DrawingTool instances have no tag to group by, so they
                    // only count toward other.
                    if(dt==null){other++;continue;}
                    if(dt.IsAttachedToNinjaScript)attached++;
                    string g=V428TagGroup(dt.Tag);
                    int c;
                    // At most 64 families are kept. A new family after that is counted in other
                    // instead of getting its own entry.
                    if(groups.TryGetValue(g,out c))groups[g]=c+1;
                    else if(groups.Count<64)groups[g]=1;
                    else other++;
                }
                System.Threading.Volatile.Write(ref v428DrawCount,objs.Count);
                System.Threading.Interlocked.Exchange(ref v428DrawUtcTicks,System.DateTime.UtcNow.Ticks);
                var pairs=new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,int>>(groups);
                // Families are sorted by count, largest first, and only the top 16 are printed, so
                // the line stays bounded.
                pairs.Sort((a,b)=>b.Value.CompareTo(a.Value));
                var t=new System.Text.StringBuilder(512);
                t.Append("DRAW total=").Append(objs.Count).Append(" attached=").Append(attached)
                    .Append(" other=").Append(other).Append(" groups=").Append(groups.Count);
                for(int i=0;i<pairs.Count&&i<16;i++)
                    t.Append(' ').Append(pairs[i].Key).Append('=').Append(pairs[i].Value);
                V428Log(t.ToString(),false,false);
            }
            catch(Exception ex){V428CountErr(ex);}
            finally{System.Threading.Volatile.Write(ref v428DrawPending,0);}
        }
        // Stable family key from a draw tag: the tag is cut, within its first 24 characters, at the first
        // separator that is followed by a digit or '-' (e.g. "FBV2_READABILITY_789##" -> FBV2_READABILITY).
        private static string V428TagGroup(string tag)
        {
            if(string.IsNullOrEmpty(tag))
                return "(none)";
            int n=Math.Min(tag.Length,24);
            // The scan starts at index 1, so a separator at index 0 never cuts the key to an empty
            // string.
            for(int i=1;i<n;i++)
            {
                char ch=tag[i];
                if((ch=='_'||ch==' '||ch=='|'||ch==':'||ch=='@'||ch=='#')
                    &&i+1<tag.Length&&(char.IsDigit(tag[i+1])||tag[i+1]=='-')){n=i;break;}
            }
            string g=tag.Substring(0,n);
            // Spaces and = are replaced with _, so a family key cannot split the space-separated
            // name=value output.
            return g.IndexOf(' ')<0&&g.IndexOf('=')<0?g:g.Replace(' ','_').Replace('=','_');
        }
        private void V428Diag(V410Ctx k)
        {
            if(k==null)return;
            var s=k.Sb;if(s==null)return;
            // src is 0 on the bar thread. Off it, when t428Owner equals this instance's v428Id and
            // t428Kind is 2 or 3, src becomes 1 or 2. Every other case lands in 3, and the result
            // indexes the four pub counters.
            int src=3;
            if(k.OnBarThread)src=0;
            else if(t428Owner==v428Id){if(t428Kind==2||t428Kind==3)src=t428Kind-1;}
            System.Threading.Interlocked.Increment(ref v428Pub[src]);
            // Counted when a thread id is recorded in v428InTid[0] and it differs from the
            // publishing thread.
            if(System.Threading.Volatile.Read(ref v428InTid[0])!=0&&System.Threading.Volatile.Read(ref v428InTid[0])!=System.Threading.Thread.CurrentThread.ManagedThreadId)
                System.Threading.Interlocked.Increment(ref v428PubTidDiff);
            string sid=System.Threading.Volatile.Read(ref v410PubPath);var snap=k.Snap;string ds=snap==null?null:snap.DeltaSource;
            // The lock is taken only when there is a path id or a live delta source to record.
            if(sid!=null||(k.Live&&ds!=null))lock(v428PathLock)
            {
                // PathN counts every publish on this path, and PathOff counts only those with src
                // other than 0. A full table (-1) leaves the publish uncounted.
                if(sid!=null){int si=V428Slot(v428PathName,sid);if(si>=0){v428PathN[si]++;if(src!=0)v428PathOff[si]++;}}
                if(k.Live&&ds!=null){int si=V428Slot(v428SrcName,ds);if(si>=0)v428SrcN[si]++;}
            }
            if(snap!=null&&string.Equals(ds,"PRIMARY_OHLC_CONTEXT_FALLBACK",StringComparison.Ordinal))
            {
                System.Threading.Interlocked.Increment(ref v428FbN);
                if(k.OnBarThread)
                {
                    if(BarsInProgress!=0)System.Threading.Interlocked.Increment(ref v428FbBip);
                    var b0=BarsArray!=null&&BarsArray.Length>0?BarsArray[0]:null;
                    // BarIndex is range-checked against the primary series before GetTime. The
                    // mismatch counter goes up only when that bar's time differs from the snapshot
                    // time.
                    if(b0!=null&&snap.BarIndex>=0&&snap.BarIndex<b0.Count&&b0.GetTime(snap.BarIndex).Ticks!=snap.Time.Ticks)
                        System.Threading.Interlocked.Increment(ref v428FbTimeMis);
                }
                else System.Threading.Interlocked.Increment(ref v428FbOff);
            }
            // The diagnostics are appended only when Minute is divisible by 30. Minutes 0 and 30
            // append, and 15 returns here.
            if(k.Minute%30!=0)return;
            V428AppendDiag(s,k.Live);
        }
        /// <summary>
        /// Linear lookup that claims the first null slot for a new key, so filled slots stay
        /// contiguous. Keys longer than 32 characters are stored as their 32-character prefix and
        /// later match on that prefix. It returns -1 when the table is full and nothing matches. It
        /// writes into the array, and every call shown runs under v428PathLock.
        /// </summary>
        private static int V428Slot(string[] names,string key)
        {
            for(int i=0;i<names.Length;i++)
            {
                if(names[i]==null){names[i]=key.Length>32?key.Substring(0,32):key;return i;}
                if(string.Equals(names[i],key,StringComparison.Ordinal)
                    ||(key.Length>32&&string.Equals(names[i],key.Substring(0,32),StringComparison.Ordinal)))return i;
            }
            return -1;
        }
    }
}
