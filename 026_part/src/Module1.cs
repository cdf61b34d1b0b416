/*
 * Low-level helpers that work directly on raw memory layouts. They cover a lower-bound search and
 * teardown for red-black-style trees, reference-count releases, a vector of 16-byte MassAbundance
 * elements, narrow strings with a 16-byte inline buffer, a stream-buffer initializer, and sized or
 * aligned allocations. They also bridge Int64, Single and Double data, each of which keeps either
 * a pinned GCHandle in its first word or a native vector at offset 4. The Data* methods test the
 * handle first through *HandleArrow and fall back to the native vector when it has no array. A
 * handle word must be filled by *HandleCreate before Assign, Value or Arrow read it, and
 * *HandleFree releases it and zeroes the word. Allocation helpers send requests of 4096 bytes or
 * more through AllocateAligned.
 */
using System;
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
	internal static std.qu* LowerBound(std.rj* tree, std.qu* result, boost.icl.qy* _Keyval)
	{
		// head is read before the search runs. The node chosen by FindLowerBoundNode is stored in
		// the first word of result, and that word is the whole iterator as the other methods read
		// it.
		std.rv* head = ngy(nfn(nfm((std.sd*)tree)));
		*(std.rw**)result = FindLowerBoundNode(tree, _Keyval);
		AdoptIterator((std._Iterator_base0*)result, (void*)head);
		return result;
	}

	/// <summary>
	/// Walks from the root to find the first node whose key ife does not report as preceding
	/// _Keyval. If no node qualifies, the head node read first is returned. For example, if ife
	/// acts as a less-than test, keys 10, 20 and 30 with _Keyval 15 give this path: 20 becomes the
	/// candidate, the walk goes left to 10, 10 precedes 15 so it goes right to a nil node, and the
	/// result is 20.
	/// </summary>
	internal static std.rw* FindLowerBoundNode(std.rj* tree, boost.icl.qy* _Keyval)
	{
		std.rw* result = *(std.rw**)pjt(pjs((std.sd*)tree));
		// The root is the word at offset 4 of the head node.
		std.rw* node = *(std.rw**)((byte*)result + 4);
		// A nonzero byte at offset 13 marks a nil node, which ends the descent.
		while (*((sbyte*)node + 13) == 0)
		{
			nio((std.sd*)tree);
			// The node's key sits at offset 16. A key that precedes _Keyval sends the walk to the
			// child at offset 8 and leaves the candidate unchanged.
			if (ife((boost.icl.qy*)((byte*)node + 16), _Keyval))
			{
				node = *(std.rw**)((byte*)node + 8);
			}
			else
			{
				// This node is the best candidate so far, so the walk keeps looking for an earlier
				// one through the child at offset 0.
				result = node;
				node = *(std.rw**)node;
			}
		}
		return result;
	}

	internal static boost.icl.sg* GetTreeComparer(std.ro* tree)
	{
		return pjz((std.sd*)tree);
	}

	/// <summary>
	/// Has no effect; both arguments are ignored.
	/// </summary>
	internal static void IgnoreNotANode(std.rj* tree, std._Not_a_node_tag tag)
	{
	}

	internal static uint ContainerSize(std.qx* container)
	{
		return niv(nfl(nfk((std.rx*)container)));
	}

	internal static uint ContainerSize(std.rm* container)
	{
		return niw(pjx(pjv((std.sh*)container)));
	}

	/// <summary>
	/// Every ReleaseCounted overload is identical: it only reinterprets its pointer as
	/// sp_counted_base and hands it to jjp, so the overloads differ in parameter type alone.
	/// </summary>
	internal static void ReleaseCounted(boost.detail.st* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.su* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.sw* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.sx* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.sy* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.sz* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.ta* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.tb* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.tc* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.te* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.tf* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.tg* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.th* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static uint ContainerMaxSize(std.rj* tree)
	{
		return nja(pjw(pjs((std.sd*)tree)));
	}

	internal static void FreeNode(std.rq* container, std.sa* _Pnode)
	{
		idw(pjr(pjq((std.rx*)container)), _Pnode);
	}

	internal static void FreeNode(std.rr* container, std.sc* _Pnode)
	{
		idx(nfu(nfp((std.sh*)container)), _Pnode);
	}

	internal static void FreeNode(std.ro* container, std.rw* _Pnode)
	{
		idv(nft(nfm((std.sd*)container)), _Pnode);
	}

	internal static void RestoreDefault()
	{
		cee = cby;
	}

	/// <summary>
	/// The shared_count is taken at offset 4 of the pointer object, just after its first word.
	/// </summary>
	internal static void ReleaseSharedPointer(boost.tu* pointer)
	{
		jag((boost.detail.shared_count*)((byte*)pointer + 4));
	}

	internal static void ReleaseCounted(boost.detail.tv* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.tw* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	internal static void ReleaseCounted(boost.detail.tx* counted)
	{
		jjp((boost.detail.sp_counted_base*)counted);
	}

	/// <summary>
	/// Placement form: no memory is allocated and _Size is ignored, so the caller's _Where is
	/// returned unchanged.
	/// </summary>
	internal static void* @new(uint _Size, void* _Where)
	{
		return _Where;
	}

	internal static uint CharLength(sbyte* _First)
	{
		return strlen(_First);
	}

	internal static void AssignChar(sbyte* _Left, sbyte* _Right)
	{
		*_Left = *_Right;
	}

	/// <summary>
	/// Keeps only the low 8 bits, so 255 becomes -1 and 300 becomes 44.
	/// </summary>
	internal static sbyte ToChar(int* _Meta)
	{
		return (sbyte)(*_Meta);
	}

	/// <summary>
	/// Converting through byte maps bytes 0x80 to 0xFF to 128 to 255 instead of negative values.
	/// For example, a char holding -1 yields 255, which stays distinct from EndOfFile's -1.
	/// </summary>
	internal static int ToInt(sbyte* _Ch)
	{
		return (byte)(*_Ch);
	}

	internal static bool IntEqual(int* _Left, int* _Right)
	{
		return *_Left == *_Right;
	}

	internal static int EndOfFile()
	{
		return -1;
	}

	internal static int MaxInt()
	{
		return int.MaxValue;
	}

	internal static void AdoptIterator(std._Iterator_base0* iterator, void* parent)
	{
	}

	internal static std.cr* AssignNothing(std.cr* target, std.cr* source)
	{
		return target;
	}

	internal static void DestroyTail(std.uf* owner)
	{
		std.uf* inner = (std.uf*)((byte*)owner + 96);
		ijn(inner);
		muv((std.dg*)inner);
	}

	/// <summary>
	/// Iterators are equal exactly when their first words, the element addresses, match.
	/// </summary>
	internal static bool IteratorNotEqual(std.qk* iterator, std.qk* _Right)
	{
		return *(void**)iterator != *(void**)_Right;
	}

	internal static bool IteratorEqual(std.qk* iterator, std.qk* _Right)
	{
		return *(void**)iterator == *(void**)_Right;
	}

	/// <summary>
	/// Each element is 16 bytes, so the byte distance is shifted right by 4. Addresses 48 bytes
	/// apart give 3.
	/// </summary>
	internal static int IteratorDifference(std.qj* iterator, std.qk* _Right)
	{
		return (int)((*(byte**)iterator - *(byte**)_Right) >> 4);
	}

	/// <summary>
	/// Advances by exactly one 16-byte element, with no check against the vector's end.
	/// </summary>
	internal static std.qj* IteratorIncrement(std.qj* iterator)
	{
		*(byte**)iterator = *(byte**)iterator + 16;
		return iterator;
	}

	internal static pwiz.chemistry.MassAbundance* IteratorDereference(std.qj* iterator)
	{
		return *(pwiz.chemistry.MassAbundance**)iterator;
	}

	internal static std.qj* IteratorInit(std.qj* iterator)
	{
		*(void**)iterator = null;
		return iterator;
	}

	/// <summary>
	/// No bounds check is made. _Pos 2 returns the address 32 bytes past the first element.
	/// </summary>
	internal static pwiz.chemistry.MassAbundance* VectorAt(std.qi* vector, uint _Pos)
	{
		return (pwiz.chemistry.MassAbundance*)(*(byte**)vector + _Pos * 16u);
	}

	internal static uint VectorSize(std.qi* vector)
	{
		// The vector layout is first pointer at offset 0, last pointer at offset 4 and
		// end-of-storage at offset 8. Size is (last - first) / 16.
		return (uint)((*(byte**)((byte*)vector + 4) - *(byte**)vector) >> 4);
	}

	internal static bool VectorEmpty(std.qi* vector)
	{
		// A freshly constructed vector has both words null, so it also counts as empty.
		return *(void**)vector == *(void**)((byte*)vector + 4);
	}

	internal static std.qj* VectorEnd(std.qi* vector, std.qj* result)
	{
		*(void**)result = *(void**)((byte*)vector + 4);
		return result;
	}

	internal static std.qj* VectorBegin(std.qi* vector, std.qj* result)
	{
		*(void**)result = *(void**)vector;
		return result;
	}

	/// <summary>
	/// Moving last back to first empties the vector but keeps its storage, so capacity is
	/// unchanged.
	/// </summary>
	internal static void VectorClear(std.qi* vector)
	{
		*(void**)((byte*)vector + 4) = *(void**)vector;
	}

	internal static std.qi* VectorAssign(std.qi* vector, std.qi* _Right)
	{
		// Assigning a vector to itself is skipped; otherwise _Right's [first, last) range replaces
		// the contents.
		if (vector != _Right)
		{
			VectorAssignRange(vector, *(pwiz.chemistry.MassAbundance**)_Right, *(pwiz.chemistry.MassAbundance**)((byte*)_Right + 4));
		}
		return vector;
	}

	internal static std.qj* VectorInsert(std.qi* vector, std.qj* result, std.qk _Where, pwiz.chemistry.MassAbundance* _Val)
	{
		ikw(vector, result, _Where, _Val);
		return result;
	}

	internal static void VectorPushBack(std.qi* vector, pwiz.chemistry.MassAbundance* _Val)
	{
		ijc(vector, _Val);
	}

	internal static void VectorDestroy(std.qi* vector)
	{
		iju(vector);
	}

	/// <summary>
	/// All three pointers are null, so size and capacity both start at 0 and nothing is allocated.
	/// </summary>
	internal static std.qi* VectorConstruct(std.qi* vector)
	{
		*(void**)vector = null;
		*(void**)((byte*)vector + 4) = null;
		*(void**)((byte*)vector + 8) = null;
		return vector;
	}

	internal static void DestroyErrorInfo(boost.exception_detail.cx* error)
	{
		ijw(error);
	}

	internal static uint StringSize(std.co* str)
	{
		// The character count, excluding the terminator, is stored at offset 16.
		return *(uint*)((byte*)str + 16);
	}

	internal static sbyte* StringData(std.co* str)
	{
		sbyte* data = (sbyte*)str;
		// Offset 20 holds the capacity. From 16 upward the first word points to a separate buffer;
		// below that the characters live inline at offset 0. For example, capacity 15 means inline
		// and 31 means the pointer is used.
		if (*(uint*)((byte*)str + 20) >= 16u)
		{
			data = *(sbyte**)str;
		}
		return data;
	}

	/// <summary>
	/// Uses the same inline-or-pointer choice as StringData, then offsets by _Off without a range
	/// check.
	/// </summary>
	internal static sbyte* StringDataAt(std.co* str, uint _Off)
	{
		sbyte* data = (sbyte*)str;
		if (*(uint*)((byte*)str + 20) >= 16u)
		{
			data = *(sbyte**)str;
		}
		return data + _Off;
	}

	internal static std.da* Identity(std.da* value)
	{
		return value;
	}

	internal static void FreeHeadNode(std.ul* list)
	{
		FreeTreeNode((std.um*)list, *(std.uj**)list);
	}

	internal static sbyte* Forward(sbyte* _Val)
	{
		return _Val;
	}

	internal static void DestroyRange(std.qi* vector, pwiz.chemistry.MassAbundance* _First, pwiz.chemistry.MassAbundance* _Last)
	{
	}

	internal static void DestroyBuffer(std.dj._Bxty* buffer)
	{
	}

	internal static void DestroyBuffer(std.dk._Bxty* buffer)
	{
	}

	internal static uint StringMaxSize(std.co* str)
	{
		return 2147483647u;
	}

	internal static uint StringLength(std.co* str)
	{
		return *(uint*)((byte*)str + 16);
	}

	internal static std.co* StringAssign(std.co* str, sbyte* _Ptr)
	{
		// strlen excludes the terminator, so ike receives only the visible characters.
		uint length = strlen(_Ptr);
		return ike(str, _Ptr, length);
	}

	internal static void StringMove(std.co* str, std.co* _Right, std.dx tag)
	{
		// The whole 24-byte representation is copied first, including any buffer pointer. Then the
		// source is reset to the empty inline state (size 0, capacity 15, first byte 0), so that
		// only the destination refers to the buffer.
		memcpy((void*)str, (void*)_Right, 24u);
		*(uint*)((byte*)_Right + 16) = 0u;
		*(uint*)((byte*)_Right + 20) = 15u;
		*(sbyte*)_Right = 0;
	}

	/// <summary>
	/// Copies _Count chars from _Ptr into a new block and records that block's end at offset 56 and
	/// the final state at offset 60. Example: _State 2 with _Count 5 copies 5 bytes and calls mba
	/// with (copy, copy, copy + 5), skips may, and stores state 3.
	/// </summary>
	internal static void StringBufferInit(std.fb* buffer, sbyte* _Ptr, uint _Count, int _State)
	{
		// Counts above 2147483647 are passed to nlx before anything is allocated.
		if (_Count > 2147483647u)
		{
			nlx();
		}
		// With no characters, or with bits 2 and 4 both set, nothing is copied. Offset 56 is
		// cleared and the state is stored without bit 1.
		if (_Count != 0u && (_State & 6) != 6)
		{
			void* copy;
			if (_Count >= 4096u)
			{
				copy = AllocateAligned(_Count);
			}
			else
			{
				copy = @new(_Count);
			}
			memcpy(copy, (void*)_Ptr, _Count);
			sbyte* end = (sbyte*)copy + _Count;
			*(sbyte**)((byte*)buffer + 56) = end;
			// Bit 4 decides whether mba sees the copied range now or later gets (copy, null,
			// copy).
			int noRead = _State & 4;
			if (noRead == 0)
			{
				mba((std.df*)buffer, (sbyte*)copy, (sbyte*)copy, end);
			}
			if ((_State & 2) == 0)
			{
				sbyte* next;
				// Bit 8 or bit 16 starts may's middle pointer at the end of the copy rather than
				// at its start.
				if ((_State & 24) != 0)
				{
					next = *(sbyte**)((byte*)buffer + 56);
				}
				else
				{
					next = (sbyte*)copy;
				}
				may((std.df*)buffer, (sbyte*)copy, next, *(sbyte**)((byte*)buffer + 56));
				if (noRead != 0)
				{
					mba((std.df*)buffer, (sbyte*)copy, null, (sbyte*)copy);
				}
			}
			// Bit 1 is set only on this path, where a block was allocated and filled.
			_State = _State | 1;
		}
		else
		{
			*(sbyte**)((byte*)buffer + 56) = null;
		}
		*(int*)((byte*)buffer + 60) = _State;
	}

	internal static uint WideStringMaxSize(std.cu* str)
	{
		return 2147483646u;
	}

	/// <summary>
	/// Each char is 2 bytes. Counts above 2147483647 would wrap when doubled, so the request
	/// saturates to uint.MaxValue instead of becoming a small size. For example, 3000 chars means
	/// 6000 bytes and goes to AllocateAligned, while 0 returns null with no allocation.
	/// </summary>
	internal static char* AllocateChars(std.el* allocator, uint _Count)
	{
		uint bytes = _Count << 1;
		if (_Count > 2147483647u)
		{
			bytes = uint.MaxValue;
		}
		void* block;
		if (bytes >= 4096u)
		{
			block = AllocateAligned(bytes);
		}
		else if (bytes != 0u)
		{
			block = @new(bytes);
		}
		else
		{
			block = null;
		}
		return (char*)block;
	}

	/// <summary>
	/// Recurses into each right child (offset 8) and loops down the left links (offset 0). Each
	/// node's left link is read before the node is freed. The nil node that stops the walk, marked
	/// by byte 13, is never freed.
	/// </summary>
	internal static void EraseTree(std.ug* tree, std.uj* _Rootnode)
	{
		std.uj* node = _Rootnode;
		while (*((sbyte*)node + 13) == 0)
		{
			EraseTree(tree, *(std.uj**)((byte*)node + 8));
			node = *(std.uj**)node;
			FreeTreeNode((std.um*)tree, _Rootnode);
			_Rootnode = node;
		}
	}

	internal static void VectorAssignRange(std.qi* vector, pwiz.chemistry.MassAbundance* _First, pwiz.chemistry.MassAbundance* _Last)
	{
		ils(vector, _First, _Last, default(std.forward_iterator_tag));
	}

	/// <summary>
	/// On equal pointers _Left is returned.
	/// </summary>
	internal static sbyte** MaxPointer(sbyte** _Left, sbyte** _Right)
	{
		if (*_Left >= *_Right)
		{
			return _Left;
		}
		return _Right;
	}

	internal static void FreeTreeNode(std.um* _Al, std.uj* _Ptr)
	{
		// Tree nodes are released as 24-byte blocks.
		delete((void*)_Ptr, 24u);
	}

	internal static void SwapChars(sbyte* _Left, sbyte* _Right)
	{
		sbyte temp = *_Left;
		*_Left = *_Right;
		*_Right = temp;
	}

	/// <summary>
	/// Capacity comes from (end-of-storage - first) / 16 and grows by half: capacity 10 gives 15.
	/// That covers a request for 12 but not one for 20, which is returned as is. When growing would
	/// pass 268435455 elements, the requested size is used instead.
	/// </summary>
	internal static uint CalculateGrowth(std.qi* vector, uint _Newsize)
	{
		uint capacity = (uint)((*(byte**)((byte*)vector + 8) - *(byte**)vector) >> 4);
		uint half = capacity >> 1;
		if (capacity > 268435455u - half)
		{
			return _Newsize;
		}
		uint geometric = half + capacity;
		if (geometric >= _Newsize)
		{
			return geometric;
		}
		return _Newsize;
	}

	internal static pwiz.chemistry.MassAbundance* AllocateMassAbundances(std.ru* allocator, uint _Count)
	{
		// 268435455 is the largest element count whose 16-byte total still fits in 32 bits
		// (268435455 * 16 = 4294967280). Larger counts saturate to uint.MaxValue instead of
		// wrapping.
		uint bytes = _Count * 16u;
		if (_Count > 268435455u)
		{
			bytes = uint.MaxValue;
		}
		void* block;
		if (bytes >= 4096u)
		{
			block = AllocateAligned(bytes);
		}
		else if (bytes != 0u)
		{
			block = @new(bytes);
		}
		else
		{
			block = null;
		}
		return (pwiz.chemistry.MassAbundance*)block;
	}

	internal static sbyte* DuplicateString(sbyte* _Ptr, sbyte* locale, _Cvtvec* conversion)
	{
		// The extra 1 makes the loop copy the terminating zero as well. The copy comes from
		// calloc, not from @new.
		uint size = strlen(_Ptr) + 1u;
		sbyte* copy = (sbyte*)calloc(size, 1u);
		// A null result from calloc is passed to nlx.
		if (copy == null)
		{
			nlx();
		}
		sbyte* dest = copy;
		while (size > 0u)
		{
			*dest = *_Ptr;
			dest++;
			_Ptr++;
			size--;
		}
		return copy;
	}

	internal static void* AllocateAligned(uint _Bytes)
	{
		// 35 extra bytes leave room to round up to a 32-byte boundary (31) plus a 4-byte slot for
		// the raw address. A sum that wraps is replaced by uint.MaxValue.
		uint blockSize = _Bytes + 35u;
		if (blockSize <= _Bytes)
		{
			blockSize = uint.MaxValue;
		}
		uint raw = (uint)@new(blockSize);
		if (raw != 0u)
		{
			// Rounds raw + 35 down to a multiple of 32. For example, raw 0x1008 gives 0x1020, and
			// 0x1008 is stored at 0x101C, which still lies inside the block.
			void* aligned = (void*)((raw + 35u) & 4294967264u);
			*(int*)((byte*)aligned - 4) = (int)raw;
			return aligned;
		}
		// A null block is reported through _invalid_parameter_noinfo_noreturn.
		_invalid_parameter_noinfo_noreturn();
		return null;
	}

	internal static pwiz.chemistry.MassAbundance* UninitializedMove(pwiz.chemistry.MassAbundance* _First, pwiz.chemistry.MassAbundance* _Last, pwiz.chemistry.MassAbundance* _Dest, std.ru* _Al)
	{
		return ilw(_First, _Last, _Dest, _Al, default(std._General_ptr_iterator_tag), default(std._Unused_parameter));
	}

	/// <summary>
	/// The three pointers are cleared first, so the vector is validly empty even when 0 is
	/// requested and false is returned. Above 268435455 elements ilj is called. Otherwise first and
	/// last both point at the new block and end-of-storage lies _Newcapacity * 16 bytes past it.
	/// </summary>
	internal static bool VectorBuy(std.qi* vector, uint _Newcapacity)
	{
		*(void**)vector = null;
		*(void**)((byte*)vector + 4) = null;
		*(void**)((byte*)vector + 8) = null;
		if (_Newcapacity == 0u)
		{
			return false;
		}
		if (_Newcapacity > 268435455u)
		{
			ilj();
		}
		pwiz.chemistry.MassAbundance* block = AllocateMassAbundances((std.ru*)vector, _Newcapacity);
		*(pwiz.chemistry.MassAbundance**)vector = block;
		*(pwiz.chemistry.MassAbundance**)((byte*)vector + 4) = block;
		*(byte**)((byte*)vector + 8) = (byte*)block + _Newcapacity * 16u;
		return true;
	}

	internal static void DestroyValue(std.sr* value)
	{
	}

	internal static pwiz.chemistry.MassAbundance* UninitializedCopy(pwiz.chemistry.MassAbundance* _First, pwiz.chemistry.MassAbundance* _Last, pwiz.chemistry.MassAbundance* _Dest, std.ru* _Al)
	{
		return ilz(_First, _Last, _Dest, _Al, default(std._General_ptr_iterator_tag), default(std._Unused_parameter));
	}

	internal static void DestroyException(std.exception* exception)
	{
	}

	/// <summary>
	/// With a managed array attached, reports the larger of the array's length and what nme gives
	/// for the native vector; otherwise only nme's value.
	/// </summary>
	internal static uint Int64DataCapacity(pwiz.util.ij.Impl* impl)
	{
		if (Int64HandleArrow((vb*)impl) != null && (uint)Int64HandleValue((vb*)impl).Length > nme((std.uy*)((byte*)impl + 4)))
		{
			return (uint)Int64HandleValue((vb*)impl).Length;
		}
		return nme((std.uy*)((byte*)impl + 4));
	}

	/// <summary>
	/// The attached array's length takes precedence over the native vector's size.
	/// </summary>
	internal static uint Int64DataSize(pwiz.util.ij.Impl* impl)
	{
		if (Int64HandleArrow((vb*)impl) != null)
		{
			return (uint)Int64HandleValue((vb*)impl).Length;
		}
		return nmf((std.uy*)((byte*)impl + 4));
	}

	internal static void Int64DataAssign(pwiz.util.ij.Impl* impl, pwiz.util.ij.Impl* that)
	{
		if (Int64HandleArrow((vb*)that) != null)
		{
			// A new managed array is made only when this object has none or its length differs
			// from the source's. Then every element is copied from the source array.
			if (Int64HandleArrow((vb*)impl) == null || Int64HandleValue((vb*)impl).Length != Int64HandleValue((vb*)that).Length)
			{
				Int64HandleAssign((vb*)impl, new long[Int64HandleValue((vb*)that).Length]);
			}
			Array.Copy(Int64HandleArrow((vb*)that), Int64HandleArrow((vb*)impl), Int64HandleValue((vb*)impl).Length);
		}
		else
		{
			// The source has no array, so its native vector at offset 4 goes to imf.
			imf(impl, (std.uy*)((byte*)that + 4));
		}
	}

	internal static void Int64DataResize(pwiz.util.ij.Impl* impl, uint elements)
	{
		if (Int64HandleArrow((vb*)impl) != null)
		{
			long[] data = Int64HandleArrow((vb*)impl);
			// Array.Resize makes a new array, keeps as many leading elements as fit and zero-fills
			// the rest, so the handle has to be pointed at it afterwards. A count above
			// int.MaxValue turns negative in the cast and Array.Resize throws.
			Array.Resize<long>(ref data, (int)elements);
			Int64HandleAssign((vb*)impl, data);
			nmi((std.uy*)((byte*)impl + 4));
		}
		else
		{
			nmj((std.uy*)((byte*)impl + 4), elements);
		}
	}

	internal static uint SingleDataSize(pwiz.util.uz.Impl* impl)
	{
		if (SingleHandleArrow((vd*)impl) != null)
		{
			return (uint)SingleHandleValue((vd*)impl).Length;
		}
		return nmp((std.va*)((byte*)impl + 4));
	}

	internal static void SingleDataAssign(pwiz.util.uz.Impl* impl, pwiz.util.uz.Impl* that)
	{
		if (SingleHandleArrow((vd*)that) != null)
		{
			if (SingleHandleArrow((vd*)impl) == null || SingleHandleValue((vd*)impl).Length != SingleHandleValue((vd*)that).Length)
			{
				SingleHandleAssign((vd*)impl, new float[SingleHandleValue((vd*)that).Length]);
			}
			Array.Copy(SingleHandleArrow((vd*)that), SingleHandleArrow((vd*)impl), SingleHandleValue((vd*)impl).Length);
		}
		else
		{
			imm(impl, (std.va*)((byte*)that + 4));
		}
	}

	internal static void SingleDataResize(pwiz.util.uz.Impl* impl, uint elements)
	{
		if (SingleHandleArrow((vd*)impl) != null)
		{
			float[] data = SingleHandleArrow((vd*)impl);
			Array.Resize<float>(ref data, (int)elements);
			SingleHandleAssign((vd*)impl, data);
			nmr((std.va*)((byte*)impl + 4));
		}
		else
		{
			nms((std.va*)((byte*)impl + 4), elements);
		}
	}

	/// <summary>
	/// Reads cliNumericArray as a GCHandle and stores its target, cast to float[], in this object's
	/// own handle. A target of another type throws InvalidCastException. nmr is then called on the
	/// native vector at offset 4.
	/// </summary>
	internal static pwiz.util.uz.Impl* SingleDataAttach(pwiz.util.uz.Impl* impl, void* cliNumericArray)
	{
		GCHandle handle = (GCHandle)new IntPtr(cliNumericArray);
		SingleHandleAssign((vd*)impl, (float[])handle.Target);
		nmr((std.va*)((byte*)impl + 4));
		return impl;
	}

	internal static uint DoubleDataCapacity(pwiz.util.ii.Impl* impl)
	{
		if (DoubleHandleArrow((ve*)impl) != null && (uint)DoubleHandleValue((ve*)impl).Length > jdd((std.mj*)((byte*)impl + 4)))
		{
			return (uint)DoubleHandleValue((ve*)impl).Length;
		}
		return jdd((std.mj*)((byte*)impl + 4));
	}

	internal static uint DoubleDataSize(pwiz.util.ii.Impl* impl)
	{
		if (DoubleHandleArrow((ve*)impl) != null)
		{
			return (uint)DoubleHandleValue((ve*)impl).Length;
		}
		return jbl((std.mj*)((byte*)impl + 4));
	}

	internal static void DoubleDataAssign(pwiz.util.ii.Impl* impl, pwiz.util.ii.Impl* that)
	{
		if (DoubleHandleArrow((ve*)that) != null)
		{
			if (DoubleHandleArrow((ve*)impl) == null || DoubleHandleValue((ve*)impl).Length != DoubleHandleValue((ve*)that).Length)
			{
				DoubleHandleAssign((ve*)impl, new double[DoubleHandleValue((ve*)that).Length]);
			}
			Array.Copy(DoubleHandleArrow((ve*)that), DoubleHandleArrow((ve*)impl), DoubleHandleValue((ve*)impl).Length);
		}
		else
		{
			imv(impl, (std.mj*)((byte*)that + 4));
		}
	}

	internal static void DoubleDataResize(pwiz.util.ii.Impl* impl, uint elements)
	{
		if (DoubleHandleArrow((ve*)impl) != null)
		{
			double[] data = DoubleHandleArrow((ve*)impl);
			Array.Resize<double>(ref data, (int)elements);
			DoubleHandleAssign((ve*)impl, data);
			jbn((std.mj*)((byte*)impl + 4));
		}
		else
		{
			jbp((std.mj*)((byte*)impl + 4), elements);
		}
	}

	/// <summary>
	/// Same steps as SingleDataAttach for double[], with jbn applied to the native vector.
	/// </summary>
	internal static pwiz.util.ii.Impl* DoubleDataAttach(pwiz.util.ii.Impl* impl, void* cliNumericArray)
	{
		GCHandle handle = (GCHandle)new IntPtr(cliNumericArray);
		DoubleHandleAssign((ve*)impl, (double[])handle.Target);
		jbn((std.mj*)((byte*)impl + 4));
		return impl;
	}

	[System.Security.SecuritySafeCritical]
	internal static long[] Int64HandleValue(vb* handle)
	{
		// The handle's first word holds the GCHandle as a raw pointer. A handle created with no
		// array yet returns null here.
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		return (long[])gcHandle.Target;
	}

	[System.Security.SecuritySafeCritical]
	internal static long[] Int64HandleArrow(vb* handle)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		return (long[])gcHandle.Target;
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static vb* Int64HandleAssign(vb* handle, long[] t)
	{
		// Retargets the existing pinned handle rather than allocating a new one, so the new array
		// is pinned in its place.
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		gcHandle.Target = t;
		return handle;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static void Int64HandleFree(vb* handle)
	{
		// Zeroing the word after Free means the freed handle value is not kept in the object.
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		gcHandle.Free();
		*(void**)handle = null;
	}

	[System.Security.SecuritySafeCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static vb* Int64HandleCreate(vb* handle)
	{
		// A pinned handle with no target is made here. Int64HandleAssign later gives it an array,
		// and pinning keeps that array's address fixed.
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null, GCHandleType.Pinned);
		*(void**)handle = pointer.ToPointer();
		return handle;
	}

	[System.Security.SecuritySafeCritical]
	internal static float[] SingleHandleValue(vd* handle)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		return (float[])gcHandle.Target;
	}

	[System.Security.SecuritySafeCritical]
	internal static float[] SingleHandleArrow(vd* handle)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		return (float[])gcHandle.Target;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static vd* SingleHandleAssign(vd* handle, float[] t)
	{
		// Retargets the existing pinned handle, as the Int64 version does.
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		gcHandle.Target = t;
		return handle;
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static void SingleHandleFree(vd* handle)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		gcHandle.Free();
		*(void**)handle = null;
	}

	[System.Security.SecuritySafeCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static vd* SingleHandleCreate(vd* handle)
	{
		// Creates the empty pinned handle that SingleHandleAssign later fills.
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null, GCHandleType.Pinned);
		*(void**)handle = pointer.ToPointer();
		return handle;
	}

	[System.Security.SecuritySafeCritical]
	internal static double[] DoubleHandleValue(ve* handle)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		return (double[])gcHandle.Target;
	}

	[System.Security.SecuritySafeCritical]
	internal static double[] DoubleHandleArrow(ve* handle)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		return (double[])gcHandle.Target;
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static ve* DoubleHandleAssign(ve* handle, double[] t)
	{
		// Retargets the existing pinned handle, as the Int64 version does.
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		gcHandle.Target = t;
		return handle;
	}

	[System.Diagnostics.DebuggerStepThrough]
	[System.Security.SecurityCritical]
	internal static void DoubleHandleFree(ve* handle)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(void**)handle);
		gcHandle.Free();
		*(void**)handle = null;
	}

	[System.Security.SecuritySafeCritical]
	[System.Diagnostics.DebuggerStepThrough]
	internal static ve* DoubleHandleCreate(ve* handle)
	{
		// Creates the empty pinned handle that DoubleHandleAssign later fills.
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null, GCHandleType.Pinned);
		*(void**)handle = pointer.ToPointer();
		return handle;
	}

	internal static void DoubleHandleSwap(ve* handle, ve* _right)
	{
		nni((void**)handle, (void**)_right);
	}

	/// <summary>
	/// Writes a begin or end pointer into itr. Because the handle is pinned, AddrOfPinnedObject
	/// gives element 0's address, and a length-4 array yields an end 4 doubles (32 bytes) past it.
	/// Without a nonempty array the native vector is used. An empty vector yields null for both
	/// begin and end.
	/// </summary>
	internal static void DoubleDataConstIterator(pwiz.util.ii.Impl* impl, pwiz.util.ii.const_iterator* itr, bool begin)
	{
		if (DoubleHandleArrow((ve*)impl) != null && DoubleHandleValue((ve*)impl).Length > 0)
		{
			GCHandle handle = (GCHandle)new IntPtr(*(void**)impl);
			double* first = (double*)handle.AddrOfPinnedObject().ToPointer();
			double* position;
			if (begin)
			{
				position = first;
			}
			else
			{
				position = first + DoubleHandleValue((ve*)impl).Length;
			}
			*(double**)itr = position;
		}
		else
		{
			std.mj* vector = (std.mj*)((byte*)impl + 4);
			if (!nmx(vector))
			{
				double* position;
				if (begin)
				{
					position = nno(vector);
				}
				else
				{
					// The end position is one double past the address nnn returns.
					position = (double*)nnn(vector) + 1;
				}
				*(double**)itr = position;
			}
			else
			{
				*(double**)itr = null;
			}
		}
	}

	/// <summary>
	/// Same steps as DoubleDataConstIterator, writing a mutable iterator instead.
	/// </summary>
	internal static void DoubleDataIterator(pwiz.util.ii.Impl* impl, pwiz.util.ii.iterator* itr, bool begin)
	{
		if (DoubleHandleArrow((ve*)impl) != null && DoubleHandleValue((ve*)impl).Length > 0)
		{
			GCHandle handle = (GCHandle)new IntPtr(*(void**)impl);
			double* first = (double*)handle.AddrOfPinnedObject().ToPointer();
			double* position;
			if (begin)
			{
				position = first;
			}
			else
			{
				position = first + DoubleHandleValue((ve*)impl).Length;
			}
			*(double**)itr = position;
		}
		else
		{
			std.mj* vector = (std.mj*)((byte*)impl + 4);
			if (!nmx(vector))
			{
				double* position;
				if (begin)
				{
					position = nno(vector);
				}
				else
				{
					position = (double*)nnn(vector) + 1;
				}
				*(double**)itr = position;
			}
			else
			{
				*(double**)itr = null;
			}
		}
	}

	/// <summary>
	/// Float version of the same steps. The end of a managed array is first + length floats, and an
	/// empty native vector yields null.
	/// </summary>
	internal static void SingleDataConstIterator(pwiz.util.uz.Impl* impl, pwiz.util.uz.const_iterator* itr, bool begin)
	{
		if (SingleHandleArrow((vd*)impl) != null && SingleHandleValue((vd*)impl).Length > 0)
		{
			GCHandle handle = (GCHandle)new IntPtr(*(void**)impl);
			float* first = (float*)handle.AddrOfPinnedObject().ToPointer();
			float* position;
			if (begin)
			{
				position = first;
			}
			else
			{
				position = first + SingleHandleValue((vd*)impl).Length;
			}
			*(float**)itr = position;
		}
		else
		{
			std.va* vector = (std.va*)((byte*)impl + 4);
			if (!nmq(vector))
			{
				float* position;
				if (begin)
				{
					position = nnm(vector);
				}
				else
				{
					// The end position is one float past the address nnl returns.
					position = (float*)nnl(vector) + 1;
				}
				*(float**)itr = position;
			}
			else
			{
				*(float**)itr = null;
			}
		}
	}

} // _Module1
