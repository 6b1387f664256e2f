/*
 * Tests whether a chronological series of values has a positive mean beyond chance, then combines
 * many such p-values. A block sign-flip test sums consecutive values into blocks and counts the
 * sign assignments, either all of them or random draws, whose mean reaches the observed mean.
 * Benjamini–Hochberg and Simes adjustments then work across keys or stat rows. Separate helpers
 * split ordinal-sorted values into train and test parts with an embargo gap, and measure drawdown
 * over a stat's stress sequence. The tests increment counter fields shared on the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.Indicators
{
    public partial class RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED: Indicator
    {
private double V292M2SExactOrMonteCarloBlockSignFlipPValue(List<double> chronologicalValues,string seedKey,out int effectiveBlocks,out double minimumAttainableP)
{
    effectiveBlocks=0;
    minimumAttainableP=1.0;

    if(chronologicalValues==null||chronologicalValues.Count==0)
        return 1.0;

    int n=chronologicalValues.Count;
    // Block length is clamped to 1..n; with n=10 and a setting of 3, the blocks hold 3, 3, 3 and 1
    // values.
    int blockLength=Math.Min(Math.Max(1,V292ComposerBlockLengthDays),n);

    List<double> blocks=new List<double>();
    List<int> blockSizes=new List<int>();
    for(int start=0;start<n;start+=blockLength)
    {
        int size=Math.Min(blockLength,n-start);
        double sum=0.0;
        for(int k=0;k<size;k++)
            sum+=chronologicalValues[start+k];
        blocks.Add(sum);
        blockSizes.Add(size);
    }

    effectiveBlocks=blocks.Count;
    double observed=chronologicalValues.Average();
    // A non-positive observed mean returns 1.0 without testing, but effectiveBlocks is still
    // reported.
    if(observed<=0.0||effectiveBlocks<1)
        return 1.0;

    long extreme=0L;
    long total=0L;

    // Up to 20 blocks, every one of the 2^blocks sign patterns is enumerated, one bit per block.
    // The all-positive mask reproduces the observed mean, so extreme is at least 1; with 3 blocks
    // the smallest p is 1/8.
    if(effectiveBlocks<=20)
    {
        long combinations=1L<<effectiveBlocks;
        for(long mask=0;mask<combinations;mask++)
        {
            double signedMean=0.0;
            for(int b=0;b<effectiveBlocks;b++)
            {
                double sign=((mask&(1L<<b))!=0)?1.0:-1.0;
                signedMean+=sign*blocks[b];
            }

            // Dividing by n, not by the block count, keeps the flipped mean on the same per-value
            // scale as observed. The small tolerance counts rounding ties as extreme.
            if(signedMean/n>=observed-0.000000000001)
                extreme++;
        }

        total=combinations;
        minimumAttainableP=1.0/Math.Max(1.0,(double)total);
        v292M2SExactSignFlipTests++;
    }
    else
    {
        // At least 999 draws; with 999 the total is 1000, so p cannot fall below 0.001.
        int iterations=Math.Max(999,V292ComposerEmpiricalRepetitions);
        // The seed comes from a hash of seedKey, so the same key replays the same signs.
        uint rng=(uint)(V266StableHash("SIGNFLIP|"+seedKey)+1);

        // Include the observed labelling as one exact valid replication.
        extreme=1L;
        total=iterations+1L;

        for(int iteration=0;iteration<iterations;iteration++)
        {
            double signedMean=0.0;
            for(int b=0;b<effectiveBlocks;b++)
            {
                rng=unchecked(1664525u*rng+1013904223u);
                // The sign comes from the top bit of each generator step.
                double sign=(((rng>>31)&1u)==1u)?1.0:-1.0;
                signedMean+=sign*blocks[b];
            }

            if(signedMean/n>=observed-0.000000000001)
                extreme++;
        }

        minimumAttainableP=1.0/Math.Max(1.0,(double)total);
        v292M2SMonteCarloSignFlipTests++;
    }

    v292M2SEmpiricalPValueTests++;
    return V260Clamp(extreme/Math.Max(1.0,(double)total),minimumAttainableP,1.0);
}

private Dictionary<string,double> V292M2SBhQByKey(Dictionary<string,double> pValues)
{
    Dictionary<string,double> q=new Dictionary<string,double>(StringComparer.Ordinal);
    if(pValues==null||pValues.Count==0)
        return q;

    // Ordinal key order breaks ties between equal p-values, so the result is repeatable.
    List<KeyValuePair<string,double>> ordered=pValues.OrderBy(x=>x.Value).ThenBy(x=>x.Key,StringComparer.Ordinal).ToList();

    double running=1.0;
    // Step-up from the largest p: q_i is the minimum over j≥i of p_j·m/j. Sorted p of 0.01, 0.03,
    // 0.04 give q of 0.03, 0.04, 0.04.
    for(int i=ordered.Count-1;i>=0;i--)
    {
        double raw=Math.Min(running,ordered[i].Value*ordered.Count/Math.Max(1,i+1));
        q[ordered[i].Key]=V260Clamp(raw,0.0,1.0);
        running=raw;
    }

    return q;
}

private double V292M2SSimesP(IEnumerable<double> values)
{
    List<double> p=(values==null?Enumerable.Empty<double>():values).OrderBy(x=>x).ToList();
    if(p.Count==0)
        return 1.0;

    double value=1.0;
    // Simes takes the minimum of p_(i)·m/i; for p of 0.02 and 0.5 it returns 0.04.
    for(int i=0;i<p.Count;i++)
        value=Math.Min(value,p[i]*p.Count/Math.Max(1,i+1));

    return V260Clamp(value,0.0,1.0);
}

private void V292M2SApplyBhQ(List<V286M2SStat> rows,Func<V286M2SStat,double> pSelector,Action<V286M2SStat,double> qSetter)
{
    if(rows==null||rows.Count==0)
        return;

    // Same step-up as V292M2SBhQByKey, with ties broken by FilterDimension and then FilterValue.
    List<V286M2SStat> ordered=rows.OrderBy(pSelector).ThenBy(x=>x.FilterDimension).ThenBy(x=>x.FilterValue).ToList();
    double running=1.0;
    for(int i=ordered.Count-1;i>=0;i--)
    {
        double raw=Math.Min(running,pSelector(ordered[i])*ordered.Count/Math.Max(1,i+1));
        raw=V260Clamp(raw,0.0,1.0);
        qSetter(ordered[i],raw);
        running=raw;
    }
}

private void V292M2SPurgedChronologicalSplit(Dictionary<string,double> values,out int trainDays,out double trainMean,out int testDays,out double testMean,out int embargoDays)
{
    trainDays=testDays=embargoDays=0;
    trainMean=testMean=0.0;
    // Fewer than 6 values leaves all outputs at zero.
    if(values==null||values.Count<6)
        return;

    List<string> keys=values.Keys.OrderBy(x=>x,StringComparer.Ordinal).ToList();
    // With 10 keys and a weight of 0.1, embargo is 1 and usable is 9. A threshold of 0.5 gives
    // train 4 and test indices 5..9.
    embargoDays=Math.Max(1,(int)Math.Ceiling(keys.Count*V354PersistenceWeight));
    int usable=Math.Max(2,keys.Count-embargoDays);
    trainDays=Math.Max(1,(int)Math.Floor(usable*V252OfiThreshold));
    int testStart=Math.Min(keys.Count,trainDays+embargoDays);

    double trainSum=0,testSum=0;
    for(int i=0;i<trainDays&&i<keys.Count;i++)
        trainSum+=values[keys[i]];
    for(int i=testStart;i<keys.Count;i++)
        testSum+=values[keys[i]];

    testDays=Math.Max(0,keys.Count-testStart);
    trainMean=trainDays<=0?0.0:trainSum/trainDays;
    testMean=testDays<=0?0.0:testSum/testDays;
}

private void V292M2SDrawdown(V286M2SStat s,out double maxDrawdown,out int maxLosingStreak)
{
    maxDrawdown=0.0;maxLosingStreak=0;
    if(s==null)
        return;

    // Peak starts at 0, so losses from the very first value count as drawdown.
    double equity=0.0,peak=0.0;
    int streak=0;
    for(int i=0;i<s.StressSequence.Count;i++)
    {
        double v=s.StressSequence[i];
        equity+=v;
        peak=Math.Max(peak,equity);
        maxDrawdown=Math.Max(maxDrawdown,peak-equity);
        // A zero value extends the losing streak.
        if(v<=0.0)
        {
            streak++;
            maxLosingStreak=Math.Max(maxLosingStreak,streak);
        }
        else
        {
            streak=0;
        }
    }
}
    }
}
