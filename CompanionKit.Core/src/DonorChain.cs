/*
 * Picks which entry of an ordered list of donor probe results to use. Resolve returns the first
 * Exact match it meets. A Substring match is taken at once only when it is the last probe and no
 * earlier Substring was seen. Otherwise the earliest Substring is kept as a fallback and returned
 * with Revisit set.
 */
using System.Collections.Generic;

namespace CompanionKit.Core
{
    public struct DonorChainPick
    {
        public int UsedIndex;
        public bool Revisit;

        public DonorChainPick(int usedIndex, bool revisit)
        {
            UsedIndex = usedIndex;
            Revisit = revisit;
        }
    }

    public static class DonorChain
    {
        public static bool AcceptSubstringAt(int chainIndex, int chainCount, bool haveEarlierFallback)
        {
            bool isLast = chainIndex >= chainCount - 1;
            return isLast && !haveEarlierFallback;
        }

        public static DonorChainPick Resolve(IReadOnlyList<DonorMatch> probes)
        {
            int n = probes != null ? probes.Count : 0;
            int earlierFallback = -1;
            for (int i = 0; i < n; i++)
            {
                DonorMatch m = probes[i];
                if (m == DonorMatch.Exact)
                    return new DonorChainPick(i, false);
                if (m == DonorMatch.Substring)
                {
                    if (AcceptSubstringAt(i, n, earlierFallback >= 0))
                        return new DonorChainPick(i, false);
                    if (earlierFallback < 0)
                        earlierFallback = i;
                }
            }
            // For example, [Substring, None, Exact] gives index 2, and [Substring, Substring]
            // gives index 0 with Revisit. No match at all, or a null list, gives -1.
            return earlierFallback >= 0 ? new DonorChainPick(earlierFallback, true)
                                        : new DonorChainPick(-1, false);
        }
    }
}
