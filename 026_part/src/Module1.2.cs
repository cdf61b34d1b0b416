internal partial class Module1
{
    /// <summary>
    /// Returns jfn's result for the string's characters and its stored length. The length is read
    /// from offset 16, so the text does not have to be null-terminated. The character pointer comes
    /// from the string's small-buffer layout: if the capacity at offset 20 is 16 or more, the
    /// characters live on the heap and offset 0 holds a pointer to them; otherwise they sit inline
    /// starting at offset 0.
    /// </summary>
    internal static unsafe std.dc* WriteString(std.dc* _Ostr, std.co* _Str)
    {
        sbyte* ptr;
        uint num = *(uint*)((byte*)_Str + 16);
        ptr = (sbyte*)_Str;
        int num2;
        if (16u <= *(uint*)((byte*)_Str + 20))
        {
            num2 = 1;
        }
        else
        {
            num2 = 0;
        }
        // When the capacity test succeeded, ptr is replaced by the heap pointer stored in the
        // first word. Otherwise it stays at the inline buffer.
        if ((byte)num2 != 0)
        {
            ptr = *(sbyte**)_Str;
        }
        return jfn(_Ostr, ptr, num);
    }

    /// <summary>
    /// Frees a 12-byte node after running jda on it. Null is accepted and ignored, which lets
    /// DeleteNodeRange pass slots that hold no node.
    /// </summary>
    internal static unsafe void DeleteNode(std.aeo* x)
    {
        if (x != null)
        {
            jda(x);
            delete((void*)x, 12u);
        }
    }

    internal static unsafe std.afa* ClearPair(std.afa* a)
    {
        *(int*)a = 0;
        *(int*)((byte*)a + 4) = 0;
        return a;
    }

    /// <summary>
    /// Walks 16-byte elements from _First up to, but not including, _Last, and hands the pointer
    /// stored at offset 12 of each element to DeleteNode. An empty range (_First == _Last) does
    /// nothing. _Al is not used.
    /// </summary>
    internal static unsafe void DeleteNodeRange(boost.ael* _First, boost.ael* _Last, std.aen* _Al)
    {
        boost.ael* ptr = _First;
        if (_First != _Last)
        {
            do
            {
                DeleteNode(*(std.aeo**)((byte*)ptr + 12));
                ptr = (boost.ael*)((byte*)ptr + 16);
            }
            while (ptr != _Last);
        }
    }

    internal static unsafe std.dq* SelectStringAllocator(std.dq* a)
    {
        return a;
    }

    /// <summary>
    /// Computes a new element capacity for a buffer of 4-byte elements. The current capacity is
    /// (word at offset 8 minus word at offset 0) / 4. It grows by half, so capacity 10 yields 15.
    /// If 15 is still below _Newsize, _Newsize wins, so a request for 20 returns 20.
    /// </summary>
    internal static unsafe uint CalculateActivationTypeGrowth(std.aeq* a, uint _Newsize)
    {
        uint num = (uint)(*(int*)((byte*)a + 8) - *(int*)a >> 2);
        uint val;
        uint num2 = num >> 1;
        // 1073741823 is the largest count whose size in 4-byte elements still fits in 32 bits.
        // When growing by half would pass that count, the requested size is returned unchanged
        // instead.
        if (num <= 1073741823u - num2)
        {
            val = num2 + num;
        }
        else
        {
            return _Newsize;
        }
        uint result;
        if (val >= _Newsize)
        {
            result = val;
        }
        else
        {
            result = _Newsize;
        }
        return result;
    }

    internal static unsafe pwiz.vendor_api.Thermo.ActivationType* AllocateActivationTypes(std.aey* a, uint _Count)
    {
        uint count = _Count * 4;
        uint val;
        if (1073741823u >= _Count)
        {
            val = count;
        }
        else
        {
            val = uint.MaxValue;
        }
        count = val;
        void* result;
        if (count >= 4096u)
        {
            result = ilt(count);
        }
        else if (count != 0u)
        {
            result = @new(count);
        }
        else
        {
            result = (void*)0;
        }
        return (pwiz.vendor_api.Thermo.ActivationType*)result;
    }

    /// <summary>
    /// Same growth rule as CalculateActivationTypeGrowth, but for 8-byte elements: the capacity is
    /// the pointer difference shifted right by 3, and the overflow limit is 536870911. Capacity 4
    /// with a request of 5 gives 4 + 2 = 6.
    /// </summary>
    internal static unsafe uint CalculateDoubleGrowth(std.mj* a, uint _Newsize)
    {
        uint num = (uint)(*(int*)((byte*)a + 8) - *(int*)a >> 3);
        uint val;
        uint num2 = num >> 1;
        if (num <= 536870911u - num2)
        {
            val = num2 + num;
        }
        else
        {
            return _Newsize;
        }
        uint result;
        if (val >= _Newsize)
        {
            result = val;
        }
        else
        {
            result = _Newsize;
        }
        return result;
    }

    internal static unsafe double* AllocateDoubles(std.mp* a, uint _Count)
    {
        uint count = _Count * 8;
        uint val;
        if (536870911u >= _Count)
        {
            val = count;
        }
        else
        {
            val = uint.MaxValue;
        }
        count = val;
        void* result;
        if (count >= 4096u)
        {
            result = ilt(count);
        }
        else if (count != 0u)
        {
            result = @new(count);
        }
        else
        {
            result = (void*)0;
        }
        return (double*)result;
    }

    internal static unsafe std.mp* SelectDoubleAllocator(std.mp* a)
    {
        return a;
    }

    /// <summary>
    /// Compares the string with a null-terminated C string.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool StringEquals(std.co* a, sbyte* _Ptr)
    {
        int result;
        uint count = strlen(_Ptr);
        sbyte* s = (sbyte*)a;
        int num;
        if (16u <= *(uint*)((byte*)a + 20))
        {
            num = 1;
        }
        else
        {
            num = 0;
        }
        if ((byte)num != 0)
        {
            s = *(sbyte**)a;
        }
        uint num2 = *(uint*)((byte*)a + 16);
        // The lengths are compared before memcmp runs, so differing lengths return false without
        // reading either buffer, and a shorter string is never treated as a prefix match.
        if (num2 == count && memcmp((void*)s, (void*)_Ptr, num2) == 0)
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return (byte)result != 0;
    }

    /// <summary>
    /// Resolves the character pointer with the same small-buffer test used in WriteString: the
    /// inline buffer at offset 0 when the capacity is below 16, otherwise the heap pointer stored
    /// there.
    /// </summary>
    internal static unsafe sbyte* StringData(std.co* a)
    {
        sbyte* s = (sbyte*)a;
        int num;
        if (16u <= *(uint*)((byte*)a + 20))
        {
            num = 1;
        }
        else
        {
            num = 0;
        }
        if ((byte)num != 0)
        {
            s = *(sbyte**)a;
        }
        return s;
    }

    /// <summary>
    /// Measures _Ptr with strlen and passes the pointer and length to jbz. _Ptr must therefore be
    /// null-terminated.
    /// </summary>
    internal static unsafe std.co* AssignCString(std.co* a, sbyte* _Ptr)
    {
        uint count = strlen(_Ptr);
        return jbz(a, _Ptr, count);
    }

    /// <summary>
    /// Builds a [begin, end) pair over a C string. The end points at the terminator, so the
    /// terminator is not part of the range. The pair is written into the first two pointer-sized
    /// words of a.
    /// </summary>
    internal static unsafe boost.yr* MakeRangeFromCString(boost.yr* a, g.ao* arr)
    {
        sbyte* ptr = (sbyte*)arr + strlen((sbyte*)arr);
        *(sbyte**)a = (sbyte*)arr;
        *(sbyte**)((byte*)a + 4) = ptr;
        return a;
    }

    /// <summary>
    /// Builds a sorted copy of the characters in Range. The count is stored at offset 8. Up to 8
    /// characters are kept inline in the first 8 bytes of a. Longer sets get a buffer from nuc, and
    /// a pointer to it is stored at offset 0 instead. The copy is then sorted so the set is in
    /// ascending signed-byte order.
    /// </summary>
    internal static unsafe boost.algorithm.detail.yd* InitializeCharSet(boost.algorithm.detail.yd* a, boost.yr* Range)
    {
        *(int*)((byte*)a + 8) = 0;
        *(int*)a = 0;
        sbyte* ptr;
        uint num = (uint)(*(int*)((byte*)Range + 4) - *(int*)Range);
        *(int*)((byte*)a + 8) = (int)num;
        int num2;
        // The 8-byte cutoff matches the inline space in the first two ints. A 9-character range,
        // for example, takes the nuc path.
        if (num <= 8u)
        {
            num2 = 1;
        }
        else
        {
            num2 = 0;
        }
        if ((byte)num2 != 0)
        {
            ptr = (sbyte*)a;
        }
        else
        {
            void* ptr2 = nuc(num);
            *(void**)a = ptr2;
            ptr = (sbyte*)ptr2;
        }
        CopyChars(*(sbyte**)Range, *(sbyte**)((byte*)Range + 4), ptr);
        std.yp a2 = default(std.yp);
        // Sorting has to happen after the copy and uses the stored count, so it covers exactly the
        // characters just written, whether they are inline or on the heap.
        SortChars(ptr, ptr + *(int*)((byte*)a + 8), a2);
        return a;
    }

    /// <summary>
    /// Copies the element bytes with memmove, so overlapping source and destination are handled.
    /// Returns the position just past the last copied element. _Al is not used.
    /// </summary>
    internal static unsafe pwiz.vendor_api.Thermo.ActivationType* CopyActivationTypes(pwiz.vendor_api.Thermo.ActivationType* _First, pwiz.vendor_api.Thermo.ActivationType* _Last, pwiz.vendor_api.Thermo.ActivationType* _Dest, std.aey* _Al)
    {
        uint num = (uint)((byte*)_Last - (byte*)_First);
        memmove((void*)_Dest, (void*)_First, num);
        return (pwiz.vendor_api.Thermo.ActivationType*)((byte*)_Dest + num);
    }

    /// <summary>
    /// Same byte-wise memmove copy for doubles. The returned pointer is _Dest advanced by the
    /// copied byte count.
    /// </summary>
    internal static unsafe double* CopyDoubles(double* _First, double* _Last, double* _Dest, std.mp* _Al)
    {
        uint num = (uint)((byte*)_Last - (byte*)_First);
        memmove((void*)_Dest, (void*)_First, num);
        return (double*)((byte*)_Dest + num);
    }

    internal static unsafe void DestroyEmptyFunctor(std.vh* a)
    {
    }

    internal static unsafe void DestroyEmptyIterator(std.afe* a)
    {
    }

    /// <summary>
    /// Swaps the three pointer words (first, last, end of storage) of two vectors without touching
    /// the elements. Swapping a vector with itself is skipped.
    /// </summary>
    internal static unsafe void SwapStringVectors(std.bk* a, std.bk* b)
    {
        if (a != b)
        {
            int value = *(int*)a;
            *(int*)a = *(int*)b;
            *(int*)b = value;
            value = *(int*)((byte*)a + 4);
            *(int*)((byte*)a + 4) = *(int*)((byte*)b + 4);
            *(int*)((byte*)b + 4) = value;
            value = *(int*)((byte*)a + 8);
            *(int*)((byte*)a + 8) = *(int*)((byte*)b + 8);
            *(int*)((byte*)b + 8) = value;
        }
    }

    internal static unsafe void TidyContainer(std.afg* a)
    {
        jgx(a);
    }

    internal static unsafe void DestroyRegexHolder(boost.afi* f_)
    {
        DeleteRegexImpl(*(boost.aem**)f_);
    }

    /// <summary>
    /// Returns the difference between the single ints stored in the two iterators.
    /// </summary>
    internal static unsafe int IteratorDifference(std.ek* a, std.ek* _Right)
    {
        return *(int*)a - *(int*)_Right;
    }

    /// <summary>
    /// Binary search over 8-byte entries, ordered by the int at offset 4, for the first entry whose
    /// key is not less than _Val's key. _Pred is not used. For keys [1,3,3,5,7] and a search key of
    /// 3, the result is the entry at index 1.
    /// </summary>
    internal static unsafe boost.re_detail_106700.named_subexpressions.name* LowerBoundByIndex(boost.re_detail_106700.named_subexpressions.name* _First, boost.re_detail_106700.named_subexpressions.name* _Last, boost.re_detail_106700.named_subexpressions.name* _Val, std.yp _Pred)
    {
        int num3;
        int num = (int)((byte*)_Last - (byte*)_First >> 3);
        if (0 < num)
        {
            int num2 = *(int*)((byte*)_Val + 4);
            do
            {
                num3 = num >> 1;
                boost.re_detail_106700.named_subexpressions.name* ptr = (boost.re_detail_106700.named_subexpressions.name*)((byte*)_First + num3 * 8);
                // When the middle key is smaller, the search moves past it. The new count, -1 -
                // num3 + num, is the count left to the right of the middle: with 5 entries and
                // num3 = 2, 2 remain.
                if (*(int*)((byte*)ptr + 4) < num2)
                {
                    _First = (boost.re_detail_106700.named_subexpressions.name*)((byte*)ptr + 8);
                    num = -1 - num3 + num;
                    continue;
                }
                num = num3;
            }
            while (0 < num);
        }
        return _First;
    }

    /// <summary>
    /// Mirror of LowerBoundByIndex that returns the first entry whose key is greater than _Val's
    /// key. For keys [1,3,3,5,7] and a search key of 3, the result is index 3, so [lower, upper)
    /// spans both entries with key 3.
    /// </summary>
    internal static unsafe boost.re_detail_106700.named_subexpressions.name* UpperBoundByIndex(boost.re_detail_106700.named_subexpressions.name* _First, boost.re_detail_106700.named_subexpressions.name* _Last, boost.re_detail_106700.named_subexpressions.name* _Val, std.yp _Pred)
    {
        int num3;
        int num = (int)((byte*)_Last - (byte*)_First >> 3);
        if (0 < num)
        {
            int num2 = *(int*)((byte*)_Val + 4);
            do
            {
                num3 = num >> 1;
                boost.re_detail_106700.named_subexpressions.name* ptr = (boost.re_detail_106700.named_subexpressions.name*)((byte*)_First + num3 * 8);
                // Equal keys fall through to the advance step below. That is what puts the result
                // past every entry with a matching key.
                if (num2 < *(int*)((byte*)ptr + 4))
                {
                    num = num3;
                    continue;
                }
                _First = (boost.re_detail_106700.named_subexpressions.name*)((byte*)ptr + 8);
                num = -1 - num3 + num;
            }
            while (0 < num);
        }
        return _First;
    }

    /// <summary>
    /// Converts each character with nte, using the locale that jdk takes from a, and reports
    /// whether the two results are equal. Both characters go through the same conversion, so the
    /// check is symmetric.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool CharsEqualIgnoreCase(boost.algorithm.is_iequal* a, sbyte* Arg1, sbyte* Arg2)
    {
        sbyte loc = nte(jdk((std.locale*)a), *Arg1);
        return loc == nte(jdk((std.locale*)a), *Arg2);
    }

    /// <summary>
    /// Identical to MakeRangeFromCString, taking a different array type.
    /// </summary>
    internal static unsafe boost.yr* MakeRangeFromCString2(boost.yr* a, g.ba* arr)
    {
        sbyte* ptr = (sbyte*)arr + strlen((sbyte*)arr);
        *(sbyte**)a = (sbyte*)arr;
        *(sbyte**)((byte*)a + 4) = ptr;
        return a;
    }

    /// <summary>
    /// Copies [_First, _Last) to _Dest with memmove and returns the end of the written bytes.
    /// InitializeCharSet relies on this to fill its storage.
    /// </summary>
    internal static unsafe sbyte* CopyChars(sbyte* _First, sbyte* _Last, sbyte* _Dest)
    {
        uint num = (uint)((byte*)_Last - (byte*)_First);
        memmove((void*)_Dest, (void*)_First, num);
        return _Dest + num;
    }

    /// <summary>
    /// Identical to MakeRangeFromCString for another array type.
    /// </summary>
    internal static unsafe boost.yr* MakeRangeFromCString3(boost.yr* a, g.am* arr)
    {
        sbyte* ptr = (sbyte*)arr + strlen((sbyte*)arr);
        *(sbyte**)a = (sbyte*)arr;
        *(sbyte**)((byte*)a + 4) = ptr;
        return a;
    }

    /// <summary>
    /// Identical to MakeRangeFromCString for another array type.
    /// </summary>
    internal static unsafe boost.yr* MakeRangeFromCString4(boost.yr* a, g.aq* arr)
    {
        sbyte* ptr = (sbyte*)arr + strlen((sbyte*)arr);
        *(sbyte**)a = (sbyte*)arr;
        *(sbyte**)((byte*)a + 4) = ptr;
        return a;
    }

    /// <summary>
    /// Runs jay on the 48-byte object and then frees it. Null does nothing.
    /// </summary>
    internal static unsafe void DeleteRegexImpl(boost.aem* x)
    {
        if (x != null)
        {
            jay(x);
            delete((void*)x, 48u);
        }
    }

    /// <summary>
    /// Runs jay on the sub-object at offset 8 of each 64-byte element in [_First, _Last). It does
    /// not free the elements themselves. _Al is not used.
    /// </summary>
    internal static unsafe void DestroyNamedSubexpressionRange(boost.re_detail_106700.afl* _First, boost.re_detail_106700.afl* _Last, std.afm* _Al)
    {
        boost.re_detail_106700.afl* ptr = _First;
        if (_First != _Last)
        {
            do
            {
                jay((boost.aem*)((byte*)ptr + 8));
                ptr = (boost.re_detail_106700.afl*)((byte*)ptr + 64);
            }
            while (ptr != _Last);
        }
    }

    internal static unsafe std.ek* DecrementIterator(std.ek* a)
    {
        *(int*)a -= 1;
        return a;
    }

    /// <summary>
    /// Calls jhp repeatedly while the count at offset 16 is at or above the limit at offset 12,
    /// lowering the count by one after each successful call. It stops with false on the first
    /// failure and leaves the count as it was at that point. It returns true once the count is
    /// below the limit, immediately if it already was.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool DrainUntilBelowLimit(boost.detail.afo* a)
    {
        while (*(uint*)((byte*)a + 16) >= *(uint*)((byte*)a + 12))
        {
            if (!jhp(a))
            {
                return false;
            }
            *(int*)((byte*)a + 16) -= 1;
        }
        return true;
    }

    internal static unsafe int CharDistance(sbyte* _First, sbyte* _Last)
    {
        return (int)((byte*)_Last - (byte*)_First);
    }

    /// <summary>
    /// Passes the range and its length in bytes as the third argument to jif. _Pred is forwarded
    /// unchanged.
    /// </summary>
    internal static unsafe void SortChars(sbyte* _First, sbyte* _Last, std.yp _Pred)
    {
        std.yp unaff_loc = _Pred;
        int num = (int)((byte*)_Last - (byte*)_First);
        jif(_First, _Last, num, unaff_loc);
    }

    /// <summary>
    /// Appends a copy of _Right. If the end pointer at offset 4 differs from the end of storage at
    /// offset 8, there is room, and the string is built in place. Otherwise jig receives the
    /// current end position and the string.
    /// </summary>
    internal static unsafe void PushBackString(std.bk* _This, std.co* _Right)
    {
        uint num = *(uint*)((byte*)_This + 4);
        int num2;
        if (*(int*)((byte*)_This + 8) == (int)num)
        {
            num2 = 0;
        }
        else
        {
            num2 = 1;
        }
        if ((byte)num2 != 0)
        {
            EmplaceBackString(_This, _Right);
        }
        else
        {
            jig(_This, num, _Right);
        }
    }

    /// <summary>
    /// Builds the new string in the 24-byte slot at the current end with pia, then moves the end
    /// pointer forward by one element. The end only advances after construction has run.
    /// </summary>
    internal static unsafe void EmplaceBackString(std.bk* a, std.co* b)
    {
        pia(*(int*)((byte*)a + 4), b);
        *(int*)((byte*)a + 4) = *(int*)((byte*)a + 4) + 24;
    }

    internal static unsafe double* AddressOfDouble(double* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void DestroyFinder(boost.detail.afp* f_)
    {
        lza((std.df*)f_);
    }

    internal static unsafe void DestroyFormatterStore(boost.detail.afq* f_stor)
    {
        lza((std.df*)f_stor);
    }

    /// <summary>
    /// Growth rule for a vector of 24-byte strings. The capacity is (end of storage minus first) /
    /// 24, increased by half: 8 becomes 12. The limit 178956970 is the largest count whose byte
    /// size, 178956970 * 24, fits in 32 bits.
    /// </summary>
    internal static unsafe uint CalculateStringGrowth(std.bk* a, uint _Newsize)
    {
        uint num = (uint)((*(int*)((byte*)a + 8) - *(int*)a) / 24);
        uint val;
        uint num2 = num >> 1;
        if (num <= 178956970u - num2)
        {
            val = num2 + num;
        }
        else
        {
            return _Newsize;
        }
        uint result;
        if (val >= _Newsize)
        {
            result = val;
        }
        else
        {
            result = _Newsize;
        }
        return result;
    }

    /// <summary>
    /// The element count is the byte distance between the first and end pointers divided by the
    /// 24-byte element size.
    /// </summary>
    internal static unsafe uint StringVectorSize(std.bk* a)
    {
        return (uint)((*(int*)((byte*)a + 4) - *(int*)a) / 24);
    }

    internal static unsafe std.co* AllocateStrings(std.dq* a, uint _Count)
    {
        uint count = _Count * 24u;
        uint val;
        if (178956970u >= _Count)
        {
            val = count;
        }
        else
        {
            val = uint.MaxValue;
        }
        count = val;
        void* result;
        if (count >= 4096u)
        {
            result = ilt(count);
        }
        else if (count != 0u)
        {
            result = @new(count);
        }
        else
        {
            result = (void*)0;
        }
        return (std.co*)result;
    }

    /// <summary>
    /// Three-way partition of signed bytes around a pivot picked by GuessMedian. When it finishes,
    /// [pivotFirst, pivotLast) holds every element equal to the pivot, everything before it is
    /// smaller and everything after it is larger. That pair is written into std. _Pred is passed to
    /// GuessMedian but not used here; comparisons use &lt; directly.
    /// </summary>
    internal static unsafe std.zk* PartitionByMedianGuess(std.zk* std, sbyte* _First, sbyte* _Last, std.yp _Pred)
    {
        sbyte* mid = _First + ((_Last - _First) >> 1);
        GuessMedian(_First, mid, _Last - 1, _Pred);
        sbyte* pivotFirst = mid;
        sbyte* pivotLast = mid + 1;
        sbyte temp;

        // Widens the equal block outward over neighbours that compare neither less nor greater
        // than the pivot. The partition loops then start with that block already grouped.
        while (_First < pivotFirst && !(pivotFirst[-1] < *pivotFirst) && !(*pivotFirst < pivotFirst[-1]))
        {
            pivotFirst--;
        }
        while (pivotLast < _Last && !(*pivotLast < *pivotFirst) && !(*pivotFirst < *pivotLast))
        {
            pivotLast++;
        }

        sbyte* greaterFirst = pivotLast;
        sbyte* lessLast = pivotFirst;
        while (true)
        {
            // Scans the right side. Larger values are skipped, an equal value is swapped to the
            // end of the equal block (which grows), and the scan stops on the first smaller value,
            // which belongs on the left.
            for (; greaterFirst < _Last; greaterFirst++)
            {
                sbyte pivot = *pivotFirst;
                sbyte value = *greaterFirst;
                if (pivot < value)
                {
                    continue;
                }
                if (value < pivot)
                {
                    break;
                }
                if (pivotLast != greaterFirst)
                {
                    temp = *pivotLast;
                    *pivotLast = value;
                    *greaterFirst = temp;
                }
                pivotLast++;
            }

            // Scans the left side from lessLast backward. Smaller values are skipped, equal values
            // join the front of the equal block, and the scan stops on a larger value that belongs
            // on the right.
            for (; _First < lessLast; lessLast--)
            {
                sbyte value = lessLast[-1];
                sbyte pivot = *pivotFirst;
                if (value < pivot)
                {
                    continue;
                }
                if (pivot < value)
                {
                    break;
                }
                pivotFirst--;
                if (pivotFirst != lessLast - 1)
                {
                    temp = *pivotFirst;
                    *pivotFirst = value;
                    lessLast[-1] = temp;
                }
            }

            // The left side is exhausted, so the misplaced smaller value at greaterFirst is
            // rotated through the equal block: the block shifts right by one slot and the value
            // lands just before it.
            if (lessLast == _First)
            {
                if (greaterFirst == _Last)
                {
                    break;
                }
                if (pivotLast != greaterFirst)
                {
                    temp = *pivotFirst;
                    *pivotFirst = *pivotLast;
                    *pivotLast = temp;
                }
                pivotLast++;
                temp = *pivotFirst;
                *pivotFirst = *greaterFirst;
                *greaterFirst = temp;
                pivotFirst++;
                greaterFirst++;
            }
            else if (greaterFirst == _Last)
            {
                lessLast--;
                pivotFirst--;
                if (lessLast != pivotFirst)
                {
                    temp = *lessLast;
                    *lessLast = *pivotFirst;
                    *pivotFirst = temp;
                }
                pivotLast--;
                temp = *pivotFirst;
                *pivotFirst = *pivotLast;
                *pivotLast = temp;
            }
            else
            {
                // Both sides stopped on a misplaced value, so the two are swapped directly and
                // both scans continue.
                lessLast--;
                temp = *greaterFirst;
                *greaterFirst = *lessLast;
                *lessLast = temp;
                greaterFirst++;
            }
        }

        *(sbyte**)std = pivotFirst;
        *(sbyte**)((byte*)std + 4) = pivotLast;
        return std;
    }

    /// <summary>
    /// Sorts [_First, _Last) by insertion and returns _Last. A value smaller than the first element
    /// is moved to the front in one memmove, shifting the whole sorted prefix right. In every other
    /// case the inner loop needs no bounds check, because *_First is not greater than the value and
    /// stops it.
    /// </summary>
    internal static unsafe sbyte* InsertionSort(sbyte* _First, sbyte* _Last, std.yp _Pred)
    {
        if (_First != _Last)
        {
            for (sbyte* next = _First + 1; next != _Last; next++)
            {
                sbyte value = *next;
                if (value < *_First)
                {
                    uint num = (uint)(next - _First);
                    memmove((void*)(_First + 1), (void*)_First, num);
                    *_First = value;
                }
                else
                {
                    sbyte* hole = next;
                    for (sbyte* prev = next - 1; value < *prev; prev--)
                    {
                        *hole = *prev;
                        hole = prev;
                    }
                    *hole = value;
                }
            }
        }
        return _Last;
    }

    /// <summary>
    /// Places a median-of-three, or for longer ranges a median of three medians, at _Mid. _Last is
    /// the final element, not one past it. With a distance of 80, the step is (80 + 1) &gt;&gt; 3 =
    /// 10, so triples are taken 10 apart around the start, the middle and the end, and their
    /// medians are then combined at _Mid.
    /// </summary>
    internal static unsafe void GuessMedian(sbyte* _First, sbyte* _Mid, sbyte* _Last, std.yp _Pred)
    {
        int num = (int)((byte*)_Last - (byte*)_First);
        if (40 < num)
        {
            int num2 = num + 1 >> 3;
            int num4 = num2 << 1;
            Median3(_First, _First + num2, _First + num4, _Pred);
            Median3(_Mid - num2, _Mid, _Mid + num2, _Pred);
            sbyte* ptr = _Last - num2;
            Median3(_Last - num4, ptr, _Last, _Pred);
            Median3(_First + num2, _Mid, ptr, _Pred);
            return;
        }
        Median3(_First, _Mid, _Last, _Pred);
    }

    /// <summary>
    /// Sifts a hole down from _Hole toward _Bottom, always pulling up the larger child, and then
    /// calls PushHeap to insert *_Val, bounded by the original hole. Because ptr is _First - 1,
    /// ptr[i] is the left child when i is the right child. On equal children the right one is
    /// taken.
    /// </summary>
    internal static unsafe void AdjustHeap(sbyte* _First, int _Hole, int _Bottom, sbyte* _Val, std.yp _Pred)
    {
        int num = _Hole;
        int i = _Hole;
        int num2 = _Bottom - 1 >> 1;
        if (_Hole < num2)
        {
            sbyte* ptr = _First - 1;
            do
            {
                i = i * 2 + 2;
                if (_First[i] < ptr[i])
                {
                    i--;
                }
                _First[_Hole] = _First[i];
                _Hole = i;
            }
            while (i < num2);
        }
        // With an even _Bottom, the last parent has only a left child at _Bottom - 1. The loop
        // above never handles it, so it is moved up here.
        if (i == num2 && _Bottom % 2 == 0)
        {
            _First[_Hole] = _First[_Bottom - 1];
            _Hole = _Bottom - 1;
        }
        PushHeap(_First, _Hole, num, _Val, _Pred);
    }

    /// <summary>
    /// Hands the first, last and end-of-storage words to jej as plain ints.
    /// </summary>
    internal static unsafe void TidyStringVector(std.fg* a)
    {
        jej(*(int*)a, *(int*)((byte*)a + 4), *(int*)((byte*)a + 8));
    }

    /// <summary>
    /// Puts the three bytes into ascending order in place. Trace for 3,1,2: the first swap gives
    /// 1,3,2; 2 &lt; 3 gives 1,2,3; 2 &lt; 1 is false, so the result is 1,2,3.
    /// </summary>
    internal static unsafe void Median3(sbyte* _First, sbyte* _Mid, sbyte* _Last, std.yp _Pred)
    {
        sbyte value = *_Mid;
        sbyte value2 = *_First;
        if (value < value2)
        {
            *_Mid = value2;
            *_First = value;
        }
        sbyte value3 = *_Last;
        if (value3 < *_Mid)
        {
            *_Last = *_Mid;
            *_Mid = value3;
            value2 = *_First;
            if (value3 < value2)
            {
                *_Mid = value2;
                *_First = value3;
            }
        }
    }

    /// <summary>
    /// Moves *_Val up from _Hole toward _Top, copying each smaller parent down one level, and
    /// writes the value where the climb stops. Parents are found with (hole - 1) &gt;&gt; 1.
    /// </summary>
    internal static unsafe void PushHeap(sbyte* _First, int _Hole, int _Top, sbyte* _Val, std.yp _Pred)
    {
        int num = _Hole - 1 >> 1;
        if (_Top < _Hole)
        {
            do
            {
                sbyte value = _First[num];
                // The climb stops at the first parent that is not smaller, so equal values stay
                // below their parent.
                if (!(value < *_Val))
                {
                    break;
                }
                _First[_Hole] = value;
                _Hole = num;
                num = num - 1 >> 1;
            }
            while (_Top < _Hole);
        }
        _First[_Hole] = *_Val;
    }

    /// <summary>
    /// Same in-place append as EmplaceBackString, for a different vector type: build at the end
    /// with pia, then advance by 24 bytes.
    /// </summary>
    internal static unsafe void EmplaceBackString2(std.fg* a, std.co* b)
    {
        pia(*(int*)((byte*)a + 4), b);
        *(int*)((byte*)a + 4) = *(int*)((byte*)a + 4) + 24;
    }

    /// <summary>
    /// Passes the two ranges to jjg with a default-constructed predicate.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IteratorRangesEqual(std.ek _First1, std.ek _Last1, std.ek _First2)
    {
        std.zj pred = default(std.zj);
        return jjg(_First1, _Last1, _First2, pred);
    }

    /// <summary>
    /// Compares the bytes of the first range against the same number of bytes at _First2 using
    /// memcmp. The second range must hold at least that many bytes. _Pred is not used.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool CharRangesEqual(sbyte* _First1, sbyte* _Last1, sbyte* _First2, std.zj _Pred)
    {
        uint num = (uint)((byte*)_Last1 - (byte*)_First1);
        return memcmp((void*)_First1, (void*)_First2, num) == 0;
    }

    internal static unsafe boost.ur* AssignTokenPointer(boost.ur* a, sbyte* v)
    {
        *(sbyte**)a = v;
        return a;
    }

    internal static unsafe boost.uo* AssignCharPointer(boost.uo* a, sbyte* v)
    {
        *(sbyte**)a = v;
        return a;
    }

    internal static unsafe boost.uq* AssignInt(boost.uq* a, int v)
    {
        *(int*)a = v;
        return a;
    }

    internal static unsafe void DestroyBadDayOfMonth(boost.gregorian.bad_day_of_month* x)
    {
        nnr((std.out_of_range*)x);
    }

    /// <summary>
    /// Presets the stored short to 1 and then passes the storage and day_of_month to jur.
    /// </summary>
    internal static unsafe boost.gregorian.greg_day* ConstructGregDay(boost.gregorian.greg_day* date, ushort day_of_month)
    {
        *(short*)date = 1;
        jur((boost.CV.xm*)date, day_of_month);
        return date;
    }

    internal static unsafe void DestroyBadYear(boost.gregorian.bad_year* x)
    {
        nnr((std.out_of_range*)x);
    }

    /// <summary>
    /// Presets the stored short to 1400 and then passes the storage and year to juq.
    /// </summary>
    internal static unsafe boost.gregorian.greg_year* ConstructGregYear(boost.gregorian.greg_year* date, ushort year)
    {
        *(short*)date = 1400;
        juq((boost.CV.xl*)date, year);
        return date;
    }

    internal static unsafe void DestroyBadMonth(boost.gregorian.bad_month* x)
    {
        nnr((std.out_of_range*)x);
    }

    /// <summary>
    /// Presets the stored short to 1 and then passes the storage and theMonth to jup.
    /// </summary>
    internal static unsafe boost.gregorian.greg_month* ConstructGregMonth(boost.gregorian.greg_month* date, ushort theMonth)
    {
        *(short*)date = 1;
        jup((boost.CV.xk*)date, theMonth);
        return date;
    }

    /// <summary>
    /// The whole duration is kept as the single 64-bit value that jus computes from the four parts.
    /// </summary>
    internal static unsafe boost.posix_time.time_duration* ConstructTimeDuration(boost.posix_time.time_duration* time_duration, long hour, long min, long sec, long fs)
    {
        *(long*)time_duration = jus(hour, min, sec, fs);
        return time_duration;
    }

    /// <summary>
    /// Converts a positive 32-bit code by keeping its low 16 bits and setting fixed high bits. For
    /// x = 5, the result is 5 | 2147942400 = 2147942405, which is negative as an int.
    /// </summary>
    internal static int HRESULT_FROM_WIN32(uint x)
    {
        uint result;
        // Zero, and any value whose signed reading is already negative, is returned unchanged.
        if ((int)x <= 0)
        {
            result = x;
        }
        else
        {
            result = x & 65535u | 2147942400u;
        }
        return (int)result;
    }

    internal static unsafe void DestroyRawEgg(pwiz.vendor_api.Thermo.RawEgg* x)
    {
        ihz((std.runtime_error*)x);
    }

    internal static unsafe void DestroyRoundingError(boost.math.rounding_error* x)
    {
        ihz((std.runtime_error*)x);
    }

    internal static unsafe void ReplaceAll(std.co* result, sbyte* what, sbyte* @with)
    {
        uint num2;
        uint num = strlen(what);
        num2 = strlen(@with);
        uint pos = nxe(result, what, 0u);
        if (pos != uint.MaxValue)
        {
            do
            {
                nxg(result, pos, num, @with);
                pos = nxe(result, what, num2 + pos);
            }
            while (pos != uint.MaxValue);
        }
    }

    /// <summary>
    /// The value at offset 4 goes to jaf only when it is nonzero, so an empty slot is skipped.
    /// </summary>
    internal static unsafe void ReleaseThreadHandle(boost.wk* a)
    {
        uint num = *(uint*)((byte*)a + 4);
        if (num != 0u)
        {
            jaf(num);
        }
    }

    /// <summary>
    /// The member at offset 104 is handled by jtr first and then by muv.
    /// </summary>
    internal static unsafe void DestroyTrailingMember(std.wl* x)
    {
        std.wl* member = (std.wl*)((byte*)x + 104);
        jtr(member);
        muv((std.dg*)member);
    }

    internal static unsafe void DestroyTooFewArgs(boost.io.too_few_args* e)
    {
        ihv((std.exception*)e);
    }

    internal static unsafe void DestroyTooManyArgs(boost.io.too_many_args* e)
    {
        ihv((std.exception*)e);
    }

    /// <summary>
    /// Passes both paths to ika and returns the destination path, so calls can be chained.
    /// </summary>
    internal static unsafe boost.filesystem.path* AssignPath(boost.filesystem.path* path, boost.filesystem.path* p)
    {
        ika((std.cu*)path, (std.cu*)p);
        return path;
    }

    internal static unsafe void DestroyPath(boost.filesystem.path* p)
    {
        ijh((std.cu*)p);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool CheckPath(boost.filesystem.path* p)
    {
        return oov(p, null);
    }

    /// <summary>
    /// Adds two widths in place. 1073741822 acts as an absorbing value: if either operand equals
    /// it, the result is that value. Otherwise the two are summed, so 3 and 4 give 7.
    /// </summary>
    internal static unsafe boost.xpressive.detail.width* AddWidth(boost.xpressive.detail.width* a, boost.xpressive.detail.width* that)
    {
        uint num = 1073741822u;
        uint width = *(uint*)a;
        if (1073741822u != width)
        {
            uint width2 = *(uint*)that;
            if (1073741822u != width2)
            {
                num = width2 + width;
            }
        }
        *(uint*)a = num;
        return a;
    }

    /// <summary>
    /// Unpacks the flag bits into single-byte fields. Byte 1 is bit 12. Byte 2 is 0 only when bit
    /// 12 is clear and bit 1 is set. Byte 3 is the inverse of bit 2. Byte 4 is 1 only when bit 12
    /// is clear and bit 3 is set. Bytes 5 to 8 copy bits 4, 8, 10 and 11. For flags = 2, byte 2 is
    /// 0, byte 3 is 1 and all others are 0.
    /// </summary>
    internal static unsafe boost.xpressive.detail.match_flags* ConstructMatchFlags(boost.xpressive.detail.match_flags* a, boost.xpressive.regex_constants.match_flag_type flags)
    {
        int value = (int)flags;
        *(sbyte*)a = 0;
        byte b = (byte)(value >> 12 & 1);
        int num;
        if (b == 0 && 0 != (value & 2))
        {
            num = 0;
        }
        else
        {
            num = 1;
        }
        *(sbyte*)((byte*)a + 2) = (sbyte)num;
        int num2;
        int num4 = ~(value >> 2) & 1;
        *(sbyte*)((byte*)a + 3) = (sbyte)num4;
        if (b == 0 && 0 != (value & 8))
        {
            num2 = 1;
        }
        else
        {
            num2 = 0;
        }
        *(sbyte*)((byte*)a + 4) = (sbyte)num2;
        int num5 = (value >> 4 & 1);
        *(sbyte*)((byte*)a + 5) = (sbyte)num5;
        int num6 = (value >> 8 & 1);
        *(sbyte*)((byte*)a + 6) = (sbyte)num6;
        int num7 = (value >> 10 & 1);
        *(sbyte*)((byte*)a + 7) = (sbyte)num7;
        int num8 = (value >> 11 & 1);
        *(sbyte*)((byte*)a + 8) = (sbyte)num8;
        *((byte*)a + 1) = b;
        return a;
    }

    /// <summary>
    /// The handle is released only when the count at offset 0 is positive. Data access is ended
    /// before destroying, because SafeArrayDestroy does not free an array that is still locked.
    /// </summary>
    internal static unsafe void DestroySafeArray(pwiz.vendor_api.Thermo.ManagedSafeArray* a)
    {
        if (*(int*)a > 0)
        {
            int* intPtr = (int*)((byte*)a + 4);
            SafeArrayUnaccessData(*intPtr);
            SafeArrayDestroy(*intPtr);
        }
    }

    internal static unsafe int VariantStringArrayCount(pwiz.vendor_api.Thermo.VariantStringArray* a)
    {
        return *(int*)((byte*)a + 4);
    }

    /// <summary>
    /// Runs nxr on the locale at offset 4 only if the flag byte at offset 0 is set, then clears the
    /// flag, so a second call does nothing.
    /// </summary>
    internal static unsafe void ReleaseLocale(boost.aiq* a)
    {
        if (*(byte*)a != 0)
        {
            nxr((std.locale*)((byte*)a + 4), 0u);
            *(sbyte*)a = 0;
        }
    }

    /// <summary>
    /// Copies the two ints at offsets 40 and 44 of the raw file object into b and returns b.
    /// </summary>
    internal static unsafe pwiz.vendor_api.Thermo.ControllerInfo* GetControllerInfo(RawFileImpl* a, pwiz.vendor_api.Thermo.ControllerInfo* b)
    {
        *(int*)b = *(int*)((byte*)a + 40);
        *(int*)((byte*)b + 4) = *(int*)((byte*)a + 44);
        return b;
    }

    internal static unsafe pwiz.vendor_api.Thermo.InstrumentModelType GetInstrumentModel(RawFileImpl* a)
    {
        return (pwiz.vendor_api.Thermo.InstrumentModelType)(*(int*)((byte*)a + 48));
    }

    /// <summary>
    /// Returns addresses inside the object rather than copies. Writes through them change the
    /// object itself.
    /// </summary>
    internal static unsafe std.aet* GetFirstMember(RawFileImpl* a)
    {
        return (std.aet*)((byte*)a + 52);
    }

    internal static unsafe std.aes* GetSecondMember(RawFileImpl* a)
    {
        return (std.aes*)((byte*)a + 64);
    }

    internal static unsafe std.aer* GetThirdMember(RawFileImpl* a)
    {
        return (std.aer*)((byte*)a + 76);
    }

    internal static unsafe int GetMassListSize(k.MassListImpl* a)
    {
        return *(int*)((byte*)a + 4);
    }

    internal static unsafe MassIntensityPair* GetMassListData(k.MassListImpl* a)
    {
        return *(MassIntensityPair**)((byte*)a + 12);
    }

    /// <summary>
    /// Same nonzero check as ReleaseThreadHandle: the value at offset 4 goes to jaf only when it is
    /// set.
    /// </summary>
    internal static unsafe void ReleaseAirHandle(boost.air* a)
    {
        uint num = *(uint*)((byte*)a + 4);
        if (num != 0u)
        {
            jaf(num);
        }
    }

    /// <summary>
    /// Applies the DestroySafeArray steps to the array embedded at offset 4: the array is released
    /// only when its count is positive, with data access ended before it is destroyed.
    /// </summary>
    internal static unsafe void DestroyMassListArray(k.MassListImpl* a)
    {
        pwiz.vendor_api.Thermo.ManagedSafeArray* ptr = (pwiz.vendor_api.Thermo.ManagedSafeArray*)((byte*)a + 4);
        if (*(int*)ptr > 0)
        {
            int* intPtr = (int*)((byte*)ptr + 4);
            SafeArrayUnaccessData(*intPtr);
            SafeArrayDestroy(*intPtr);
        }
    }

    internal static unsafe int GetScanInfoIndex(ScanInfoImpl* a)
    {
        return *(int*)((byte*)a + 4);
    }

    /// <summary>
    /// Each getter reads the int at a fixed offset of the scan info object and casts it to the enum
    /// type without checking the range.
    /// </summary>
    internal static unsafe pwiz.vendor_api.Thermo.MassAnalyzerType GetMassAnalyzerType(ScanInfoImpl* a)
    {
        return (pwiz.vendor_api.Thermo.MassAnalyzerType)(*(int*)((byte*)a + 36));
    }

    internal static unsafe pwiz.vendor_api.Thermo.IonizationType GetIonizationType(ScanInfoImpl* a)
    {
        return (pwiz.vendor_api.Thermo.IonizationType)(*(int*)((byte*)a + 40));
    }

    internal static unsafe pwiz.vendor_api.Thermo.ActivationType GetActivationType(ScanInfoImpl* a)
    {
        return (pwiz.vendor_api.Thermo.ActivationType)(*(int*)((byte*)a + 44));
    }

    internal static unsafe int GetScanInfoValue(ScanInfoImpl* a)
    {
        return *(int*)((byte*)a + 52);
    }
}
