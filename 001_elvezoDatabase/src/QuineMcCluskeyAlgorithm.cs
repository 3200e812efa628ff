namespace elvezo.Database;

/// <summary>
/// Minimises a truth table to a sum of products with the Quine-McCluskey method: rows whose output
/// is True are the minterms, rows whose output is DontCare may be used for merging but need no
/// cover. The result has one row per chosen product term, DontCare marking a dropped input.
/// </summary>
public static class QuineMcCluskeyAlgorithm
{
    public static List<List<LogicState>> MinimizeTruthTable(TruthTable table)
    {
        var minterms = new List<List<LogicState>>();
        var terms = new List<List<LogicState>>();
        for (int i = 0; i < table.InputStates.Count; i++)
        {
            if (table.OutputStates[i] == LogicState.False)
                continue;
            terms.Add(table.InputStates[i]);
            if (table.OutputStates[i] == LogicState.True)
                minterms.Add(table.InputStates[i]);
        }

        var primes = FindPrimeImplicants(terms);
        return ChooseCover(primes, minterms);
    }

    // Merges terms that differ in exactly one fixed input until nothing merges; the terms that
    // never merged are the prime implicants.
    private static List<List<LogicState>> FindPrimeImplicants(List<List<LogicState>> terms)
    {
        var primes = new List<List<LogicState>>();
        var current = Distinct(terms);
        while (current.Count > 0)
        {
            var next = new List<List<LogicState>>();
            var merged = new bool[current.Count];
            for (int i = 0; i < current.Count; i++)
            {
                for (int j = i + 1; j < current.Count; j++)
                {
                    var combined = Combine(current[i], current[j]);
                    if (combined == null)
                        continue;
                    merged[i] = merged[j] = true;
                    next.Add(combined);
                }
            }
            for (int i = 0; i < current.Count; i++)
            {
                if (!merged[i])
                    primes.Add(current[i]);
            }
            current = Distinct(next);
        }
        return primes;
    }

    // Takes every essential prime implicant, then greedily the one covering most remaining minterms.
    private static List<List<LogicState>> ChooseCover(List<List<LogicState>> primes, List<List<LogicState>> minterms)
    {
        var chosen = new List<List<LogicState>>();
        var remaining = new List<List<LogicState>>(minterms);
        foreach (var minterm in minterms)
        {
            var covering = primes.Where(p => Covers(p, minterm)).ToList();
            if (covering.Count == 1 && !chosen.Contains(covering[0]))
                chosen.Add(covering[0]);
        }
        remaining.RemoveAll(m => chosen.Any(p => Covers(p, m)));

        while (remaining.Count > 0)
        {
            var best = primes.Where(p => !chosen.Contains(p))
                .OrderByDescending(p => remaining.Count(m => Covers(p, m)))
                .First();
            chosen.Add(best);
            remaining.RemoveAll(m => Covers(best, m));
        }

        // Keep the order in which the terms appear among the primes, so the output is stable.
        return primes.Where(chosen.Contains).ToList();
    }

    private static List<LogicState> Combine(List<LogicState> a, List<LogicState> b)
    {
        int diff = -1;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] == b[i])
                continue;
            if (a[i] == LogicState.DontCare || b[i] == LogicState.DontCare || diff >= 0)
                return null;
            diff = i;
        }
        if (diff < 0)
            return null;
        var combined = new List<LogicState>(a);
        combined[diff] = LogicState.DontCare;
        return combined;
    }

    private static bool Covers(List<LogicState> implicant, List<LogicState> minterm)
    {
        for (int i = 0; i < implicant.Count; i++)
        {
            if (implicant[i] != LogicState.DontCare && implicant[i] != minterm[i])
                return false;
        }
        return true;
    }

    private static List<List<LogicState>> Distinct(List<List<LogicState>> terms)
    {
        var result = new List<List<LogicState>>();
        foreach (var term in terms)
        {
            if (!result.Any(r => r.SequenceEqual(term)))
                result.Add(term);
        }
        return result;
    }
}
