/*
 * Minimises a boolean expression over single-letter variables with the Quine–McCluskey method and
 * returns it as a sum of products. The input is either a sum of products such as ab'+a'b or, when
 * it contains '(', a product of parenthesised sums; an apostrophe after a letter marks its
 * complement. DoSimplify evaluates the expression on every truth-table row, groups the true rows
 * (minterms) into Bucket arrays by number of 1 bits, and merges neighbours pass after pass,
 * keeping every pass on a BucketStore stack. It then pops the passes to collect prime implicants,
 * picks the essential ones plus a greedy cover for the rest, and turns each chosen Implicant back
 * into a term. On input and output, 'a' stands for the least significant bit of a row number, 'b'
 * for the next bit, and so on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace elvezo.Database
{
    public static class ExpressionSimplifier
    {
        /// <summary>
        /// Classifies a character: 1 for a lowercase letter (a variable), 2 for the complement
        /// mark, 3 and 4 for the opening and closing parenthesis, 5 for '+', and 0 for anything
        /// else, which both evaluation loops skip.
        /// </summary>
        static int Check(char c)
        {
            if ((c >= 'a') && (c <= 'z'))
            {
                return 1;
            }
            else if (c == '\'')
            {
                return 2;
            }
            else if (c == '(')
            {
                return 3;
            }
            else if (c == ')')
            {
                return 4;
            }
            else if (c == '+')
            {
                return 5;
            }
            else
            {
                return 0;
            }
        }
        ///<summary>整数を２進数で表したとき、１の数をカウントする</summary>
        static int NumberOf1(int m)
        {
            // Zero and negative inputs skip the loop and give 0; 6 (binary 110) adds 0, 1, 1 and
            // gives 2.
            int count = 0;
            while (m > 0)
            {
                count += m & 1;//2で割ったあまり。16で割った余りの１桁目を判定したい場合、16で割ったあまりと2で割ったときの余りが等価なのでこれを利用。
                m >>= 1;//2で割る
            }
            return count;
        }
        ///<summary>super_set が sub_set を含んでいるか調べる。</summary>
        static bool IsSuperSet(Implicant super_set, Implicant sub_set)
        {
            // Counts equal pairs across the two arrays. When neither array repeats a value, the
            // count equals sub_set._size exactly when every element of sub_set also appears in
            // super_set, so an implicant is a superset of itself.
            int super_set_size = super_set._size;
            int sub_set_size = sub_set._size;
            int counter = 0;
            for (int i = 0; i < super_set_size; i++)
            {
                for (int j = 0; j < sub_set_size; j++)
                {
                    if (super_set._array[i] == sub_set._array[j])
                        counter++;
                }
            }

            if (counter == sub_set_size)
                return true;
            else
                return false;
        }
        /// <summary>
        /// count is the number of variables, and letters from 'a' to 'a' + count - 1 are expected.
        /// In the general case the result is a string of terms, each followed by ' + '; it is '0'
        /// when no row is true and '1' when no chosen term keeps a literal.
        /// </summary>
        public static string DoSimplify(string expression, int count)
        {
            string Answer = "";//解答。式として、次どうり。
                               //a'b+ab ただし、ドットは使わないようにすること
            int bit = 1 << count;
            int n = 2 * count;
            bool[,] Arr1 = new bool[bit, n];//かくテーブルの値を確保しておく場所。
            for (int i = 0; i < bit; i++)
            {//Boolean型配列初期化
                int k = i;
                // Fills each row from its number: the least significant bit goes into column n - 2
                // and higher bits move left, each true/false column followed by its inverse.
                // Example with count = 2 and row 1: columns 2/3 get true/false (variable a) and
                // columns 0/1 get false/true (variable b).
                for (int j = n - 2; j >= 0; j -= 2)
                {
                    /* 2で割った余りを求め、
                     * 余りが1なら Arrのj番目は T
                     * 0なら Arrのj番目は F */
                    Arr1[i, j] = ((k % 2) == 1) ? true : false;
                    /* Arrのj番目と反対の値（T または F） */
                    Arr1[i, j + 1] = !Arr1[i, j];

                    /* 2で割った修正を得る*/
                    k = k / 2;
                }
            }
            bool flag = false;
            // Any '(' anywhere switches evaluation to the product-of-sums form; otherwise the
            // expression is read as a sum of products.
            for (int i = 0; i < expression.Length; i++)
            {
                if (expression[i] == '(')
                {
                    flag = true;
                    break;
                }
            }
            // EVALの値
            bool[] EVAL = new bool[bit];
            for (int i = 0; i < bit; i++)
            {
                EVAL[i] = false;
            }

            if (!flag)
            {
                for (int i = 0; i < bit; i++)
                {
                    bool temp = true;
                    bool changed = false;
                    for (int j = 0; j < expression.Length; j++)
                    {
                        if (Check(expression[j]) == 1)
                        {
                            // Maps a letter to its column pair: 'a' gives (count - 1) * 2, the
                            // last pair, which holds the least significant bit. An apostrophe
                            // right after the letter moves to the complement column and is
                            // consumed. For count = 2, "b'" gives column 1.
                            int m = count - expression[j] + 'a' - 1;
                            m = m * 2;
                            // Looks at j + 1 only when it lies inside the expression.
                            if (j + 1 < expression.Length && Check(expression[j + 1]) == 2)
                            {
                                m++; j++;
                            }
                            // Literals inside one product are ANDed into temp, and each '+' closes
                            // the product.
                            temp = temp && Arr1[i, m];
                        }
                        else if ((Check(expression[j]) == 5) && (!changed))
                        {
                            // The first '+' stores the first product directly, which equals ORing
                            // it into the initial false; later '+' signs OR further products in
                            // and restart temp at true.
                            EVAL[i] = temp;
                            temp = true;
                            changed = true;
                        }
                        else if (Check(expression[j]) == 5)
                        {
                            if (changed == true)
                            {
                                EVAL[i] = EVAL[i] || temp;
                                temp = true;
                            }
                        }
                    }
                    // Folds in the product after the last '+', or the only product when there is
                    // no '+'.
                    EVAL[i] = EVAL[i] || temp;
                }
            }
            else
            {
                for (int i = 0; i < bit; i++)
                {
                    // In the product-of-sums form, literals are ORed into temp inside each pair of
                    // parentheses; '(' and '+' are skipped because the OR is implied.
                    bool temp = false;
                    bool changed = false;
                    for (int j = 0; j < expression.Length; j++)
                    {
                        if (Check(expression[j]) == 3)
                        {
                        }
                        else if (Check(expression[j]) == 1)
                        {
                            int m = count - expression[j] + 'a' - 1;
                            m = m * 2;
                            if (Check(expression[j + 1]) == 2)
                            {
                                m++; j++;
                            }
                            temp = temp || Arr1[i, m];
                        }
                        else if ((Check(expression[j]) == 4) && (!changed))
                        {
                            // The first ')' stores its sum, which equals ANDing it into an initial
                            // true; every later ')' ANDs its sum in. Literals after the last ')'
                            // do not reach EVAL[i].
                            EVAL[i] = temp;
                            changed = true;
                            temp = false;
                        }
                        else if (Check(expression[j]) == 4)
                        {
                            if (changed == true)
                            {
                                EVAL[i] = EVAL[i] && temp;
                                temp = false;
                            }
                        }
                    }
                }
            }

            // N counts the true rows, and A and kijun both receive their row numbers in ascending
            // order. A is later overwritten with -1 as minterms get covered, while kijun keeps the
            // original values for sizing the output.
            int N = 0;/* 数値が入っているbitの数 */
            for (int i = 0; i < bit; i++)
            {
                if (EVAL[i] == true)
                    N++;
            }
            int[] A = new int[N];/* EVALのTrueに当たる所をコピー */
            int index = 0;
            int[] kijun = new int[N];
            for (int i = 0; i < bit; i++)
            {
                if (EVAL[i] == true)
                {
                    kijun[index] = i;
                    A[index] = i;
                    index++;
                }
            }
            // No row is true: the expression is constant false.
            if (N == 0)
            {
                return "0";
            }
            // Only row 0 is true: every variable is false, and the answer is the product of all
            // complemented variables.
            if ((N == 1) && (A[N - 1] == 0))
            {
                // The letters run from high to low, so count = 3 gives c'b'a'.
                for (int i = count - 1; i >= 0; i--)
                {
                    Answer = Answer + (char)('a' + i) + '\'';
                }
                return Answer;
            }


            // After this point A[N - 1] is the largest minterm, and it is at least 1 because the
            // single all-zero case has already returned.
            Array.Sort(A);
            /* バケットとインプリケント
             * バケットは、仲間分けに使う。
             */
            int y = ((int)Math.Ceiling(Math.Log2(A[N - 1]))) + 2;/* 変数の個数 */
            Bucket[] buc = new Bucket[y];
            for (int i = 0; i < y; i++)
            { /* インスタンス初期化 */
                buc[i] = new Bucket();
            }
            for (int i = 0; i < N; i++)
            {
                // Each minterm starts as a one-element implicant in the bucket for its number of 1
                // bits.
                Implicant A_i = new Implicant(1);
                A_i._array[0] = A[i];
                buc[NumberOf1(A[i])]._implicants.Add(A_i);
            }

            BucketStore bucStore = new BucketStore();
            bool continue_loop;/* バケットからインプリケントが一つでもとれたかを知る変数 */
            // Each pass saves the current buckets on the stack, then merges every implicant of
            // bucket i - 1 with every implicant of bucket i into tempbuc[i - 1]. The loop stops
            // after the first pass that finds no mergeable pair, so the top of the stack can be an
            // array of empty buckets.
            do
            {
                continue_loop = false;/* ループする必要はとりあえず無いだろう。 */
                bucStore._store.Push(buc);
                Bucket[] tempbuc = new Bucket[y];
                for (int i = 0; i < y; i++)
                { tempbuc[i] = new Bucket(); }
                for (int i = 1; i < y; i++)
                {
                    foreach (var A_i in buc[i - 1]._implicants)
                    {
                        foreach (var A_j in buc[i]._implicants)
                        {
                            // A_IとA_Jが組み合わせ対象か調べる
                            bool isnotcb = false;
                            // Two implicants of equal size, with sorted elements, merge only when
                            // every position differs by a power of two, tested by log2 of the
                            // difference being a whole number. Example: {1} and {3} differ by 2
                            // and merge into {1, 3}; {1} and {6} differ by 5 and do not.
                            for (int k = 0; k < A_i._size; k++)
                            {
                                int ki = A_j._array[k] - A_i._array[k];
                                if (Math.Ceiling(Math.Log2(ki)) != Math.Floor(Math.Log2(ki)))
                                {
                                    isnotcb = true;
                                    break;
                                }
                            }
                            if (!isnotcb)
                            {
                                // The merged implicant holds both element lists, sorted, so its
                                // size doubles with each pass.
                                Implicant A_K = new Implicant(2 * A_i._size, A_i, A_j);
                                // overlap turns false when the merged list repeats a value,
                                // meaning the two inputs shared a minterm. overlap2 turns false
                                // when an identical list is already in the target bucket. Either
                                // case skips the add, but continue_loop is still set.
                                bool overlap = true;
                                for (int t = 1; t < A_K._size; t++)
                                {
                                    if (A_K._array[t - 1] == A_K._array[t])
                                    {
                                        overlap = false;
                                        break;
                                    }
                                }
                                bool overlap2 = true;
                                if (tempbuc[i - 1]._implicants.Count != 0)
                                {
                                    foreach (var Aa in tempbuc[i - 1]._implicants)
                                    {
                                        int counter = 0;
                                        for (int t = 0; t < A_K._size; t++)
                                        {
                                            if (Aa._array[t] == A_K._array[t])
                                                counter++;
                                        }
                                        if (counter == A_K._size)
                                        {
                                            overlap2 = false;
                                            break;
                                        }
                                    }
                                }
                                if (overlap & overlap2)
                                {
                                    tempbuc[i - 1]._implicants.Add(A_K);
                                }
                                continue_loop = true;
                            }
                        }
                    }
                }
                // The merged buckets become the input of the next pass, each keeping the index of
                // the lower group it came from.
                buc = new Bucket[y];
                for (int i = 0; i < y; i++)
                {
                    buc[i] = new Bucket();
                    buc[i]._implicants = tempbuc[i]._implicants;
                }
            } while (continue_loop);

            Bucket primeImplicant = new Bucket();
            {
                Bucket[] popbuc;
                bool m_bool;
                do
                {
                    // Pops passes until one with a non-empty bucket is found and pushes it back.
                    // It is pushed once per non-empty bucket, and the extra copies are dropped
                    // later because IsSuperSet finds each of their implicants covering itself.
                    m_bool = true;
                    popbuc = bucStore._store.Pop();
                    for (int i = 0; i < y; i++)
                    {
                        if (popbuc[i]._implicants.Count != 0)
                        {
                            m_bool = false;
                            bucStore._store.Push(popbuc);
                        }
                    }
                } while (m_bool);
                // Every implicant of the most merged non-empty pass is prime, since none of them
                // merged any further.
                popbuc = bucStore._store.Pop();
                for (int i = 0; i < y; i++)
                {
                    foreach (var Ai in popbuc[i]._implicants)
                    {
                        primeImplicant._implicants.Add(Ai);
                    }
                }

                // Smaller implicants from earlier passes are kept only when no collected implicant
                // contains all of their minterms, which leaves those that never merged.
                while (bucStore._store.Count > 0)
                {
                    popbuc = bucStore._store.Pop();
                    for (int i = 0; i < y; i++)
                    {
                        foreach (var Ai in popbuc[i]._implicants)
                        {
                            bool isRedundunt = false;
                            foreach (var Ap in primeImplicant._implicants)
                            {
                                if (IsSuperSet(Ap, Ai))
                                {
                                    isRedundunt = true;
                                    break;
                                }
                            }
                            if (!isRedundunt)
                            {
                                primeImplicant._implicants.Add(Ai);
                            }
                        }
                    }
                }

                /* essentialsを求める
                 * まず、一つのインプリケントしか含んでいないmintermをもつインプリケントを抜き出す。
                 * そのインプリケントは、黙ってessential Implicantに入れる。
                 * 取ったインプリケントが含んでいるmintermを全て知る。
                 * 数の集合 N から mintermを一つづつ全部引けてたら、だっしゅーつ
                 * Nから引けなかったら？ 主項から引けるだけ引く。でもかならずひけるはず。余った数配列を主項から別の数配列を引いて減らしていくわけ。
                 */

                Bucket essentialImplicant = new Bucket();
                // counter counts how many primes contain A[i]; exactly one makes that prime
                // essential, and Contains keeps it from being added twice.
                for (int i = 0; i < N; i++)
                {
                    int counter = 0;
                    bool isSingleCover = true;
                    Implicant temp = null;
                    foreach (var Ai in primeImplicant._implicants)
                    {
                        for (int j = 0; j < Ai._size; j++)
                        {
                            if (Ai._array[j] == A[i])
                            {
                                counter++;
                                temp = Ai;
                            }
                            if (counter > 1)
                            {
                                isSingleCover = false; break;
                            }
                        }
                    }
                    if (isSingleCover && counter == 1 && !essentialImplicant._implicants.Contains(temp))
                    {
                        essentialImplicant._implicants.Add(temp);
                    }
                }
                int counter2;
                // Minterms covered by the chosen implicants are set to -1 in A, primes covering no
                // remaining minterm are dropped, and the prime covering the most remaining
                // minterms is added. This repeats until every entry of A is -1 or no prime is
                // left.
                do
                {
                    foreach (var Ai in essentialImplicant._implicants)
                    {
                        for (int i = 0; i < Ai._size; i++)
                        {
                            int temp = Ai._array[i];
                            for (int j = 0; j < N; j++)
                            {
                                if (temp == A[j])
                                {
                                    A[j] = -1; break;
                                }
                            }
                        }
                    }
                    List<Implicant> Anti_essentialImplicant = new List<Implicant>();
                    foreach (var Ai in primeImplicant._implicants)
                    {
                        int procounter = 0;
                        for (int i = 0; i < Ai._size; i++)
                        {
                            for (int j = 0; j < N; j++)
                            {
                                if (Ai._array[i] == A[j])
                                {
                                    procounter++; break;
                                }
                            }
                            if (procounter > 0)
                                break;
                        }
                        if (procounter == 0)
                        {
                            Anti_essentialImplicant.Add(Ai);
                        }
                    }
                    for (int i = 0; i < Anti_essentialImplicant.Count; i++)
                    {
                        primeImplicant._implicants.Remove(Anti_essentialImplicant[i]);
                    }
                    // distance starts at -1, so the first prime always wins the first comparison;
                    // on a tie the earlier prime stays, because only a larger count replaces it.
                    int distance = -1;
                    bool foundBest = false;
                    Implicant now = null;
                    if (primeImplicant._implicants.Count <= 0)
                    {
                        break;
                    }
                    foreach (var Ai in primeImplicant._implicants)
                    {
                        int temp_counter = 0;
                        for (int i = 0; i < N; i++)
                        {
                            for (int j = 0; j < Ai._size; j++)
                            {
                                if (Ai._array[j] == A[i])
                                {
                                    temp_counter++;
                                }
                            }
                        }
                        if (temp_counter > distance)
                        {
                            distance = temp_counter;
                            now = Ai;
                            foundBest = true;
                        }
                    }
                    if (foundBest)
                    {
                        essentialImplicant._implicants.Add(now);
                    }

                    for (int i = 0; i < now._size; i++)
                    {
                        for (int j = 0; j < N; j++)
                        {
                            if (A[j] == now._array[i])
                            {
                                A[j] = -1; break;
                            }
                        }
                    }
                    // counter2 counts the minterms still uncovered; the loop ends when it reaches
                    // zero.
                    counter2 = 0;
                    for (int i = 0; i < N; i++)
                    {
                        if (A[i] != -1)
                        {
                            counter2++;
                        }
                    }
                } while (counter2 != 0);
                // Removes an implicant whose element list equals another one's, compared position
                // by position on the sorted arrays.
                Implicant eliminate = null;
                foreach (var Ai in essentialImplicant._implicants)
                {
                    bool here_is_setinset = false;
                    foreach (var Aj in essentialImplicant._implicants)
                    {
                        if ((Ai != Aj) && (Ai._size == Aj._size))
                        {
                            int counter = 0;
                            for (int i = 0; i < Ai._size; i++)
                            {
                                if (Ai._array[i] == Aj._array[i])
                                {
                                    counter++;
                                }
                            }
                            if (counter == Ai._size)
                            {
                                eliminate = Aj;
                                here_is_setinset = true;
                                break;
                            }
                        }
                    }
                    if (here_is_setinset)
                    {
                        essentialImplicant._implicants.Remove(eliminate);
                    }
                }
                bool MorE = false;
                foreach (var Ai in essentialImplicant._implicants)
                {
                    int size = Ai._size;
                    // maxdigit is the number of binary digits written per term: ceil(log2) of the
                    // largest minterm, one more when that minterm is an exact power of two, and
                    // never fewer than count. Example: largest minterm 4 gives 2 + 1 = 3 digits.
                    int maxdigit = (int)Math.Ceiling(Math.Log2(kijun[N - 1]));
                    /* Math.Ceiling: 整数に切り上げて Math.Floor：整数に切り下げて*/
                    if (Math.Ceiling(Math.Log2(kijun[N - 1])) == Math.Floor(Math.Log2(kijun[N - 1])))
                    {
                        maxdigit++;//should help 11,12,14 combinations
                    }
                    maxdigit = Math.Max(maxdigit, count);
                    int[,] TEMP = new int[size, maxdigit];
                    for (int i = 0; i < size; i++)
                    {
                        for (int j = 0; j < maxdigit; j++)
                        {
                            TEMP[i, j] = 0;
                        }
                    }
                    // Writes each minterm in binary into its row of TEMP, with the least
                    // significant digit in the last column; columns never reached stay 0.
                    for (int i = 0; i < Ai._size; i++)
                    {
                        int h = Ai._array[i];
                        int t = maxdigit - 1;
                        while (h != 0)
                        {
                            TEMP[i, t] = h % 2;
                            h /= 2;
                            t--;
                        }
                    }
                    int[] result = new int[maxdigit];
                    // For each digit column, all 1 keeps the plain variable, all 0 keeps the
                    // complemented one, and a mix (-1) drops the variable from the term. Example:
                    // {1, 3} with two digits gives columns 0/1 (mixed) and 1/1, so the term is a.
                    for (int i = 0; i < maxdigit; i++)
                    {
                        /* 列を一個一個算出する。 */
                        bool zerof = false;/* 列に0があるのは'の付いた変数だけ1があるのは'の付いてない変数 */
                        bool onef = false;
                        for (int j = 0; j < size; j++)
                        {
                            if (TEMP[j, i] == 0)
                            {
                                zerof = true;
                            }
                            else
                            {
                                onef = true;
                            }
                        }
                        if (zerof & onef)
                        {
                            result[i] = -1;
                        }
                        else if (zerof == false && onef != false)
                        {
                            result[i] = 1;
                        }
                        /* '0'なのが一つでもあると'0'なのでだめなんですね。*/
                        else if (zerof && onef == false)
                        {
                            result[i] = 0;
                        }
                    }
                    bool Onecode = false;
                    for (int i = 0; i < maxdigit; i++)
                    {
                        // Columns are named from the right, so the last column is 'a', matching
                        // the truth-table columns where 'a' is the least significant bit.
                        char largebit = (char)(maxdigit - i - 1 + 'a');
                        if (result[i] == 0)
                        {
                            Onecode = true;
                            MorE = true;
                            Answer = Answer + largebit + '\'';
                        }
                        else if (result[i] == 1)
                        {
                            Onecode = true;
                            Answer = Answer + largebit;
                            MorE = true;
                        }
                    }
                    if (Onecode)
                    {
                        // Every term that has a literal is followed by ' + ', the last one
                        // included. Example: ab'+a'b with count = 2 has minterms 1 and 2 and
                        // returns "b'a + ba' + ".
                        Answer = Answer + " + ";
                    }
                }
                // MorE stays false only when no chosen term kept a literal, and the result is then
                // '1'.
                if (!MorE)
                {
                    Answer = "1";
                }
                return Answer;
            }
        }

    }
    /// <summary>
    /// A set of minterm numbers: it starts with one number, and each merge doubles its size.
    /// </summary>
    class Implicant
    {
        public int[] _array;
        public int _size;
        /*Constructor*/
        public Implicant(int size)
        {
            /* 要素数の確保*/
            _size = size;
            _array = new int[size];
        }
        /// <summary>
        /// Merge constructor: it copies i1 to the front and i2 after it, then sorts. size must be
        /// i1._size + i2._size, and both inputs must be the same size, because i2 is placed at
        /// offset i2._size.
        /// </summary>
        public Implicant(int size, Implicant i1, Implicant i2)
        {
            _size = size;
            _array = new int[_size];
            for (int i = 0; i < i1._size; i++)
            {
                _array[i] = i1._array[i];
            }
            for (int i = 0; i < i2._size; i++)
            {
                _array[i + i2._size] = i2._array[i];
            }
            // Sorting lets callers compare two implicants position by position and find shared
            // minterms as adjacent equal values.
            Array.Sort(_array);
        }
    }
    class Bucket
    {
        /*１の数を同じとしたグループ分けを行うために必要 
         * 添え字 0 は 0のbit(0000)が何個あるかを指す。
         * また、Listには同じ数のBitをもつ数値がリストで収められる。通常ここには、主項が含まれる。
         */
        public List<Implicant> _implicants = new List<Implicant>();
    }
    /// <summary>
    /// DoSimplify pushes one bucket array per merge pass, so popping returns the passes from the
    /// most merged back to the single minterms.
    /// </summary>
    class BucketStore
    {
        /*子バケットの保存場所　
         * */
        public Stack<Bucket[]> _store = new Stack<Bucket[]>();
    }
}
