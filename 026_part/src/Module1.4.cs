internal partial class Module1 {
    /// <summary>
    /// Replaces the UIMFLibrary.DataReader stored in the handle slot. When the new reader is a
    /// different instance from the current one, a non-null current reader is disposed first and the
    /// new one is stored afterwards. Passing the instance already held does nothing, so that reader
    /// is not disposed. Passing null disposes the old reader and leaves the slot holding null.
    /// </summary>
    internal static unsafe void ResetDataReaderHandle(msclr.bcb* handle, UIMFLibrary.DataReader _new_ptr) {
        // Both sides are cast to object, so this compares references and does not use any equality
        // the reader type defines.
        if ((object)lfi((bcc*)handle) != (object)_new_ptr) {
            int hasOldReader;
            if ((object)lfi((bcc*)handle) == null) {
                hasOldReader = 0;
            } else {
                hasOldReader = 1;
            }
            // The flag records whether a reader was present when the slot was first read. Disposal
            // is attempted only when one was.
            if ((byte)hasOldReader != 0) {
                // The current reader is read again as IDisposable. The null test below guards this
                // second read separately from the flag.
                System.IDisposable oldReader = lfi((bcc*)handle);
                if (oldReader != null) {
                    oldReader.Dispose();
                }
            }
            // The store comes after disposal, so the slot never holds the new reader while the old
            // one is still undisposed.
            SetDataReaderRoot((bcc*)handle, _new_ptr);
        }
    }
    /// <summary>
    /// The slot's first four bytes hold a GCHandle as a 32-bit integer. This retargets that
    /// existing handle to the reader and returns the same root pointer so calls can be chained. The
    /// handle must already have been allocated, because this code converts and retargets it without
    /// allocating one.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe bcc* SetDataReaderRoot(bcc* root, UIMFLibrary.DataReader t) {
        // The stored integer is widened back to a pointer-sized value, and the explicit conversion
        // below turns it into the GCHandle it came from.
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Target = (object)t;
        return root;
    }
    /// <summary>
    /// Runs oqx on the whole object first. Then iif runs on the clone_base part, which this layout
    /// places 72 bytes from the start.
    /// </summary>
    internal static unsafe void DestroyExceptionCloneImpl(boost.exception_detail.bce* exception) {
        oqx(exception);
        iif((boost.exception_detail.clone_base*)((nint)exception + 72));
    }
    /// <summary>
    /// The two DestroyCountedBase overloads differ only in the pointer type they accept. Each
    /// reinterprets its argument as sp_counted_base and passes it to jjp.
    /// </summary>
    internal static unsafe void DestroyCountedBase(boost.detail.bcg* counted) {
        jjp((boost.detail.sp_counted_base*)counted);
    }
    internal static unsafe void DestroyCountedBase(boost.detail.bch* counted) {
        jjp((boost.detail.sp_counted_base*)counted);
    }
    /// <summary>
    /// Follows the same pattern as the other DestroyExceptionCloneImpl overload, but calls kyb and
    /// finds the clone_base part at byte offset 40.
    /// </summary>
    internal static unsafe void DestroyExceptionCloneImpl(boost.exception_detail.ahw* exception) {
        kyb(exception);
        iif((boost.exception_detail.clone_base*)((nint)exception + 40));
    }
    /// <summary>
    /// Hands the address of lfz to _atexit_m as a managed function pointer, so lfz is queued with
    /// the other exit functions.
    /// </summary>
    internal static unsafe void RegisterExitCleanup() {
        _atexit_m((delegate*<void>)(&lfz));
    }
    /// <summary>
    /// Pushes a new 8-byte node onto the front of the list headed by gur. The node's first four
    /// bytes hold the previous head and the next four hold the facet pointer. Each node therefore
    /// links to the facets registered before it.
    /// </summary>
    internal static unsafe void RegisterFacet(std._Facet_base* _This) {
        std._Fac_node* node = (std._Fac_node*)@new(8u);
        bool constructed = false;
        std._Fac_node* head;
        try {
            if (node != null) {
                *(std._Fac_node**)node = gur;
                *(std._Facet_base**)((nint)node + 4) = _This;
                head = node;
            } else {
                head = null;
            }
            // This flag is set only after the node is linked. If anything throws before this
            // point, the finally block frees the 8-byte allocation instead of leaking it.
            constructed = true;
        } finally {
            if (!constructed) {
                delete((void*)node, 8u);
            }
        }
        // gur is assigned only after the try block completes normally, so a failed registration
        // leaves the existing head untouched.
        gur = head;
    }
    /// <summary>
    /// Keeps both the exception that first stopped the module from loading and the one raised while
    /// cleaning up after it, so neither is lost.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(System.Exception innerException, System.Exception nestedException) {
        throw new h.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }
    internal static void ThrowModuleLoadException(string errorMessage) {
        throw new h.ModuleLoadException(errorMessage);
    }
    /// <summary>
    /// Like the one-argument overload, but the failure that caused the load error is attached as
    /// the inner exception.
    /// </summary>
    internal static void ThrowModuleLoadException(string errorMessage, System.Exception innerException) {
        throw new h.ModuleLoadException(errorMessage, innerException);
    }
    internal static void AddUnloadHandler(System.EventHandler handler) {
        h.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }
    [System.Security.SecuritySafeCritical]
    internal static unsafe System.Guid ToManagedGuid(_GUID* guid) {
        System.Guid result = new System.Guid((uint)(*(int*)guid), *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code() {
        int isSafe;
        // The comparison is unsigned. Values 0 and 1 give false, and every larger value, including
        // very large ones, gives true.
        if (__scrt_native_dllmain_reason > 1u) {
            isSafe = 1;
        } else {
            isSafe = 0;
        }
        return isSafe != 0;
    }
    [System.Security.SecuritySafeCritical]
    internal static unsafe int DoNothing(void* cookie) {
        // The cookie is ignored. The only work is keeping a boxed int alive, and the method always
        // returns 0.
        System.GC.KeepAlive((object)int.MaxValue);
        return 0;
    }
    [System.Security.SecuritySafeCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool ShouldInitializeNative() {
        int shouldInitialize;
        // In C#, && binds tighter than ||. So this is true when lgi() holds and guy is false, or
        // when lgj() holds, gvf is false and the native startup state is uninitialized. The
        // startup-state test applies only to the second branch.
        if (lgi() && !guy || lgj() && !gvf && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized) {
            shouldInitialize = 1;
        } else {
            shouldInitialize = 0;
        }
        return (byte)shouldInitialize != 0;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsNativeInitialized() {
        // Reports guw directly. Nothing in this code sets guw.
        return guw;
    }
    /// <summary>
    /// Clearing gva makes OnDomainUnload skip all its work, because that handler acts only while
    /// gva is non-zero.
    /// </summary>
    internal static void ClearInitializedFlag() {
        gva = 0;
    }
    /// <summary>
    /// Resetting guu reopens the once-only latch in OnDomainUnload, so a later unload event can run
    /// the exit callbacks again.
    /// </summary>
    internal static void ClearUninitializedFlag() {
        guu = 0;
    }
    internal static void ClearNativeFlag() {
        gvd = false;
    }
    /// <summary>
    /// These reset methods each return one progress field to NotStarted, so a later initialization
    /// pass sees that stage as not yet begun.
    /// </summary>
    internal static void ResetVtableProgress() {
        gve = h.Progress.NotStarted;
    }
    internal static void ResetNativeProgress() {
        gvb = h.Progress.NotStarted;
    }
    internal static void ResetProcessProgress() {
        gus = h.Progress.NotStarted;
    }
    internal static void ResetAppDomainProgress() {
        guv = h.Progress.NotStarted;
    }
    [System.Security.SecuritySafeCritical]
    internal static unsafe void InitializeDefaultAppDomain(h.LanguageSupport* languageSupport) {
        // The message is stored before lgm runs. If lgm throws, GetErrorMessage on the same
        // LanguageSupport returns this text.
        SetErrorMessage((bcj*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        lgm();
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void RegisterUnloadHandler(h.LanguageSupport* languageSupport) {
        // As with the default-appdomain step, the failure text is recorded before OnDomainUnload
        // is added as an unload handler.
        SetErrorMessage((bcj*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
        AddUnloadHandler(new System.EventHandler(OnDomainUnload));
    }
    [System.Security.SecurityCritical]
    internal static void RunAppDomainExitCallbacks() {
        _app_exit_callback();
    }
    [System.Security.SecurityCritical]
    internal static unsafe int NativeExitCallback(void* cookie) {
        // Runs the native exit callbacks, then clears guy. With guy false, the first branch of
        // ShouldInitializeNative can be taken again.
        _exit_callback();
        guy = false;
        // gvc gates _cexit, so it runs at most once per set of gvc. Clearing gvc right after the
        // startup state is reset keeps a repeated call from running _cexit again.
        if (gvc) {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            gvc = false;
        }
        gvf = false;
        return 0;
    }
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Runtime.ConstrainedExecution.PrePrepareMethod]
    [System.Security.SecurityCritical]
    internal static void OnDomainUnload(object source, System.EventArgs arguments) {
        // Acts only when gva is non-zero. The Interlocked.Exchange sets guu to 1 and passes only
        // for the caller that saw 0, so concurrent or repeated unload events run the callbacks
        // once.
        if (gva != 0 && System.Threading.Interlocked.Exchange(ref guu, 1) == 0) {
            // Whether this is the last reference is decided from this call's own decrement, before
            // the callbacks run. If guz was 1 it becomes 0 and lhd runs; if it was 2 it becomes 1
            // and lhd is skipped.
            bool lastReference = System.Threading.Interlocked.Decrement(ref guz) == 0;
            RunAppDomainExitCallbacks();
            if (lastReference) {
                lhd();
            }
        }
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static unsafe void Cleanup(h.LanguageSupport* languageSupport, System.Exception innerException) {
        // Undoes a reference that InitializeLanguageSupport added before its initialization
        // failed. It makes the same decrement, callback and lhd sequence as OnDomainUnload, but
        // without the gva check and the guu latch.
        try {
            bool lastReference = System.Threading.Interlocked.Decrement(ref guz) == 0;
            RunAppDomainExitCallbacks();
            if (lastReference) {
                lhd();
            }
        } catch (System.Exception nestedException) {
            // If cleanup itself throws, the original failure and the new one are both carried in a
            // nested module-load exception. This exception replaces the one the caller would
            // otherwise raise.
            ThrowNestedModuleLoadException(innerException, nestedException);
        }
    }
    [System.Security.SecurityCritical]
    internal static unsafe h.LanguageSupport* ConstructLanguageSupport(h.LanguageSupport* languageSupport) {
        AllocErrorMessageRoot((bcj*)languageSupport);
        return languageSupport;
    }
    [System.Security.SecurityCritical]
    internal static unsafe void DestroyLanguageSupport(h.LanguageSupport* languageSupport) {
        // Releases the message handle. After this, the slot's stored integer is zero and the
        // message accessors must not be used.
        FreeErrorMessageRoot((bcj*)languageSupport);
    }
    [System.Security.SecurityCritical]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void InitializeLanguageSupport(h.LanguageSupport* languageSupport) {
        // Tracks whether guz was incremented, so the failure path undoes only a reference this
        // call actually added.
        bool referenceAdded = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try {
            SetErrorMessage((bcj*)languageSupport, "The C++ module failed to load.\n");
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            // The increment and the flag assignment sit in the finally of an empty try inside a
            // constrained region. The runtime will not interrupt a finally like this with a thread
            // abort, so the count and the flag stay in step.
            try {
            } finally {
                System.Threading.Interlocked.Increment(ref guz);
                referenceAdded = true;
            }
            // lha runs the rest of initialization. Any exception from it, or from the steps above,
            // is caught below.
            lha(languageSupport);
        } catch (System.Exception exception) {
            if (referenceAdded) {
                // The added reference is released before reporting the error. If Cleanup throws,
                // its nested exception escapes instead of the one on the next line.
                Cleanup(languageSupport, exception);
            }
            // The message is whatever was stored last. That is this method's generic text unless a
            // later step, such as the default-appdomain or unload-registration step, overwrote it
            // before failing.
            ThrowModuleLoadException(GetErrorMessage((bcj*)languageSupport), exception);
        }
    }
    [System.Security.SecuritySafeCritical]
    internal static unsafe string GetErrorMessage(bcj* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        return (string)handle.Target;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe bcj* SetErrorMessage(bcj* root, string t) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Target = (object)t;
        return root;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeErrorMessageRoot(bcj* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Free();
        *(int*)root = 0;
    }
    [System.Security.SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe bcj* AllocErrorMessageRoot(bcj* root) {
        System.IntPtr handlePointer = (nint)System.Runtime.InteropServices.GCHandle.Alloc((object)null);
        *(int*)root = handlePointer.ToInt32();
        return root;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe System.ValueType GetLockHandle() {
        if (gvr != null) {
            nint handlePointer = new System.IntPtr(gvr);
            return (System.ValueType)System.Runtime.InteropServices.GCHandle.FromIntPtr(handlePointer);
        }
        return null;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void SetLockObject(object value) {
        // gvr is cleared before lhp stores the new lock object.
        gvr = null;
        lhp(value);
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsLockInitialized() {
        int isInitialized;
        // The lock counts as initialized exactly when lhq() returns a non-null object.
        if (lhq() == null) {
            isInitialized = 0;
        } else {
            isInitialized = 1;
        }
        return (byte)isInitialized != 0;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void AddLockReference() {
        // The lock object is created lazily on first use, and the count is reset to 0 at that
        // moment. For example, the first call makes the object and leaves gvs at 1, and a second
        // call raises it to 2.
        if (!IsLockInitialized()) {
            SetLockObject(new object());
            gvs = 0;
        }
        gvs = gvs + 1;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static void RemoveLockReference() {
        // Each call must match an earlier AddLockReference. lhr runs only when the count drops to
        // exactly 0, for example going from 1 to 0.
        gvs = gvs - 1;
        if (gvs == 0) {
            lhr();
        }
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void EnterLock() {
        // Monitor.Enter rejects a null object, so this may only be called once the lock is
        // initialized. TryEnterLock checks that first.
        System.Threading.Monitor.Enter(lhq());
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void ExitLock() {
        System.Threading.Monitor.Exit(lhq());
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool TryEnterLock() {
        bool entered = false;
        // Enters only if the lock object exists and returns whether it did. A caller should pair a
        // true result with TryExitLock.
        if (IsLockInitialized()) {
            EnterLock();
            entered = true;
        }
        return entered;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool TryExitLock() {
        bool exited = false;
        // Mirrors TryEnterLock: the monitor is exited only when the lock object exists.
        if (IsLockInitialized()) {
            ExitLock();
            exited = true;
        }
        return exited;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool ConstructLock() {
        // Adds a reference, creating the lock if needed, and reports whether a lock object is
        // present afterwards. The atexit initializers use this result to decide whether to
        // allocate their tables.
        AddLockReference();
        return IsLockInitialized();
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static void DestructLock() {
        RemoveLockReference();
    }
    [System.Security.SecurityCritical]
    internal static unsafe int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e) {
        delegate*<void> registered = null;
        if (func == null) {
            return -1;
        }
        if (TryEnterLock()) {
            try {
                try {
                    // The table bounds are kept encoded, so they are decoded here and encoded
                    // again before being written back at the end.
                    delegate*<void>* begin = (delegate*<void>*)DecodePointer(*__ponexitbegin_e);
                    delegate*<void>* end = (delegate*<void>*)DecodePointer(*__ponexitend_e);
                    // The byte distance between end and begin, shifted right by 2, gives the entry
                    // count because each entry takes 4 bytes.
                    int usedBytes = (int)((nint)end - (nint)begin);
                    // Growth happens only when no free slot remains. With capacity 32 and 32
                    // entries, 31 < 32 triggers growth. With 31 entries, 31 < 31 is false, and
                    // func fills the last slot.
                    if (*__pexit_list_size - 1u < (uint)(usedBytes >>> 2)) {
                        try {
                            uint currentBytes = *__pexit_list_size * 4u;
                            uint growBytes;
                            // The table at most doubles, and grows by no more than 2048 bytes.
                            // Capacity 32 (128 bytes) grows to 256 bytes. Capacity 1024 (4096
                            // bytes) grows to 6144 bytes.
                            if (currentBytes < 2048u) {
                                growBytes = currentBytes;
                            } else {
                                growBytes = 2048u;
                            }
                            nint newSize = new System.IntPtr((int)(currentBytes + growBytes));
                            nint oldBlock = new System.IntPtr((void*)begin);
                            System.IntPtr newBlock = System.Runtime.InteropServices.Marshal.ReAllocHGlobal(oldBlock, newSize);
                            // The reallocation may move the block, so end is rebuilt from the new
                            // base plus the bytes already in use, and begin is set to the new
                            // base.
                            end = (delegate*<void>*)((nint)newBlock.ToPointer() + usedBytes);
                            begin = (delegate*<void>*)newBlock.ToPointer();
                            uint count = *__pexit_list_size;
                            uint growCount;
                            // The entry count grows by the same amount as the bytes: at most 512
                            // entries, which is 2048 bytes. So 32 becomes 64, and 1024 becomes
                            // 1536.
                            if (512u < count) {
                                growCount = 512u;
                            } else {
                                growCount = count;
                            }
                            *__pexit_list_size = count + growCount;
                        } catch (System.OutOfMemoryException) {
                            // If the larger reallocation fails, the table grows by just two
                            // entries (8 bytes). For example, capacity 32 becomes 34 in a 136-byte
                            // block.
                            nint newSize = new System.IntPtr((int)(*__pexit_list_size * 4u + 8u));
                            nint oldBlock = new System.IntPtr((void*)begin);
                            System.IntPtr newBlock = System.Runtime.InteropServices.Marshal.ReAllocHGlobal(oldBlock, newSize);
                            // end keeps its offset from begin, moved onto the new block.
                            end = (delegate*<void>*)((nint)newBlock.ToPointer() - (nint)begin + (nint)end);
                            begin = (delegate*<void>*)newBlock.ToPointer();
                            *__pexit_list_size = *__pexit_list_size + 2u;
                        }
                    }
                    *end = func;
                    // Advances end past the entry just written. The new bounds are encoded and
                    // stored only after this succeeds.
                    end = (delegate*<void>*)((nint)end + 4);
                    registered = func;
                    *__ponexitbegin_e = (delegate*<void>*)EncodePointer((void*)begin);
                    *__ponexitend_e = (delegate*<void>*)EncodePointer((void*)end);
                } catch (System.OutOfMemoryException) {
                }
            } finally {
                // The lock is released on every path, including when both reallocations fail. In
                // that case the outer catch leaves the stored bounds unchanged and the method
                // returns -1.
                TryExitLock();
            }
            if (registered != null) {
                return 0;
            }
        }
        return -1;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe int _initatexit_m() {
        // Starts with 32 four-byte slots (128 bytes) and begin equal to end, meaning empty. It
        // returns 1 only if the lock was available, and otherwise leaves the table unallocated.
        int initialized = 0;
        if (ConstructLock()) {
            System.IntPtr block = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            gvp = (delegate*<void>*)EncodePointer(block.ToPointer());
            gvt = gvp;
            gvq = 32u;
            initialized = 1;
        }
        return initialized;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain() {
        // Builds the per-appdomain table the same way, but always returns 1, even when the lock
        // was unavailable and nothing was allocated.
        if (ConstructLock()) {
            System.IntPtr block = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(block.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }
    [System.Diagnostics.DebuggerStepThrough]
    internal static System.ModuleHandle ThisModuleHandle() {
        return typeof(h.ThisModule).Module.ModuleHandle;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe delegate*<void*> ResolveMethod(delegate*<void*> methodToken) {
        System.IntPtr functionPointer;
        System.RuntimeMethodHandle methodHandle;
        System.ModuleHandle moduleHandle = ThisModuleHandle();
        methodHandle = moduleHandle.ResolveMethodHandle((int)(void*)methodToken);
        functionPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
    internal static unsafe sbyte* GetAttributeValue(pwiz.minimxml.SAXParser.Handler.Attributes.attribute* attribute, pwiz.minimxml.SAXParser.Handler.XMLUnescapeBehavior_t Unescape) {
        // The byte at offset 8 marks a value still waiting to be unescaped. Asking for no
        // unescaping clears the mark without changing the text, so later calls return the raw text
        // even if they ask for unescaping.
        if (Unescape == pwiz.minimxml.SAXParser.Handler.XMLUnescapeBehavior_t.XMLUnescapeNone) {
            *(sbyte*)((nint)attribute + 8) = 0;
        } else if (*(byte*)((nint)attribute + 8) != 0) {
            // otn runs on the string at offset 4, and the mark is then cleared, so unescaping
            // happens at most once per value.
            otn(*(sbyte**)((nint)attribute + 4));
            *(sbyte*)((nint)attribute + 8) = 0;
        }
        return *(sbyte**)((nint)attribute + 4);
    }
    internal static unsafe void ParsePendingAttributes(pwiz.minimxml.SAXParser.Handler.Attributes* attributes) {
        // The byte at offset 18 marks attributes not yet parsed. It is cleared before oto runs, so
        // parsing is attempted once even if it fails partway.
        if (*(byte*)((nint)attributes + 18) != 0) {
            *(sbyte*)((nint)attributes + 18) = 0;
            oto(attributes, (uint*)((nint)attributes + 8));
        }
    }
    /// <summary>
    /// Builds a filter for exactly one scan. The spectrum type is fixed, and preferProfileData
    /// picks one of two storage-type codes.
    /// </summary>
    internal static Agilent.MassSpectrometry.DataAnalysis.IBDASpecFilter CreateSpectrumFilter(int scanId, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool preferProfileData) {
        Agilent.MassSpectrometry.DataAnalysis.IBDASpecFilter filter = new Agilent.MassSpectrometry.DataAnalysis.BDASpecFilter();
        int[] scanIds = new int[1];
        scanIds[0] = scanId;
        filter.ScanIds = scanIds;
        filter.SpectrumType = (Agilent.MassSpectrometry.DataAnalysis.SpecType)2;
        if (preferProfileData) {
            filter.DesiredMSStorageType = (Agilent.MassSpectrometry.DataAnalysis.DesiredMSStorageType)2;
        } else {
            filter.DesiredMSStorageType = (Agilent.MassSpectrometry.DataAnalysis.DesiredMSStorageType)3;
        }
        return filter;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool HasIonMobilityData(pwiz.vendor_api.Agilent.MassHunterDataImpl* data) {
        return false;
    }
    /// <summary>
    /// Every spectrum getter below reads the vendor spectrum object through the GCHandle slot at
    /// offset 4 of the SpectrumImpl.
    /// </summary>
    internal static unsafe int GetScanId(pwiz.vendor_api.Agilent.SpectrumImpl* spectrum) {
        return GetSpecData((bda*)((nint)spectrum + 4)).ScanId;
    }
    internal static unsafe int GetMSLevel(pwiz.vendor_api.Agilent.SpectrumImpl* spectrum) {
        int level;
        // Only MSMS maps to level 2. Every other MSLevel value maps to 1.
        if (GetSpecData((bda*)((nint)spectrum + 4)).MSLevelInfo != Agilent.MassSpectrometry.DataAnalysis.MSLevel.MSMS) {
            level = 1;
        } else {
            level = 2;
        }
        return level;
    }
    internal static unsafe pwiz.vendor_api.Agilent.MSScanType GetMSScanType(pwiz.vendor_api.Agilent.SpectrumImpl* spectrum) {
        // The vendor enum value is cast straight to the local enum, so its numeric value carries
        // over unchanged. The following getters do the same.
        return (pwiz.vendor_api.Agilent.MSScanType)GetSpecData((bda*)((nint)spectrum + 4)).MSScanType;
    }
    internal static unsafe pwiz.vendor_api.Agilent.MSStorageMode GetMSStorageMode(pwiz.vendor_api.Agilent.SpectrumImpl* spectrum) {
        return (pwiz.vendor_api.Agilent.MSStorageMode)GetSpecData((bda*)((nint)spectrum + 4)).MSStorageMode;
    }
    internal static unsafe pwiz.vendor_api.Agilent.IonPolarity GetIonPolarity(pwiz.vendor_api.Agilent.SpectrumImpl* spectrum) {
        return (pwiz.vendor_api.Agilent.IonPolarity)GetSpecData((bda*)((nint)spectrum + 4)).IonPolarity;
    }
    internal static unsafe pwiz.vendor_api.Agilent.DeviceType GetDeviceType(pwiz.vendor_api.Agilent.SpectrumImpl* spectrum) {
        return (pwiz.vendor_api.Agilent.DeviceType)GetSpecData((bda*)((nint)spectrum + 4)).DeviceType;
    }
    internal static unsafe double GetCollisionEnergy(pwiz.vendor_api.Agilent.SpectrumImpl* spectrum) {
        return GetSpecData((bda*)((nint)spectrum + 4)).CollisionEnergy;
    }
    internal static unsafe int GetTotalDataPoints(pwiz.vendor_api.Agilent.SpectrumImpl* spectrum) {
        return GetSpecData((bda*)((nint)spectrum + 4)).TotalDataPoints;
    }
    internal static unsafe int GetParentScanId(pwiz.vendor_api.Agilent.SpectrumImpl* spectrum) {
        return GetSpecData((bda*)((nint)spectrum + 4)).ParentScanId;
    }
    /// <summary>
    /// Both DestroySet overloads reinterpret the set and hand it to one helper each, oso or osk.
    /// </summary>
    internal static unsafe void DestroySet(std.bcs* set) {
        oso((std.bdl*)set);
    }
    internal static unsafe void DestroySet(std.bct* set) {
        osk((std.bdk*)set);
    }
    internal static unsafe void DestroyNowideStream(boost.nowide.bcu* stream) {
        // The part at byte offset 32 is passed first to osv and then, as a std.dg pointer, to muv.
        boost.nowide.bcu* buffer = (boost.nowide.bcu*)((nint)stream + 32);
        osv(buffer);
        muv((std.dg*)buffer);
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool HasProfileData(pwiz.vendor_api.Agilent.MassHunterDataImpl* data) {
        // Profile availability is the byte at offset 92 of the data object; any non-zero value
        // means true.
        return *(byte*)((nint)data + 92) != 0;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool CanConvertDriftTimeAndCcs(pwiz.vendor_api.Agilent.MassHunterDataImpl* data) {
        // Always reports false, whatever the data holds.
        return false;
    }
    internal static unsafe int GetIonMobilityFrameCount(pwiz.vendor_api.Agilent.MassHunterDataImpl* data) {
        // Always returns 0, whatever the data holds.
        return 0;
    }
    internal static unsafe void DestroySharedPointer(boost.bcv* pointer) {
        // The DestroySharedPointer overloads differ only in their pointer types. Each passes the
        // shared_count at offset 4 to jag.
        jag((boost.detail.shared_count*)((nint)pointer + 4));
    }
    internal static unsafe std.bcs* GetSignalSet(pwiz.vendor_api.Agilent.MassHunterDataImpl* data) {
        // Returns the address of the field at offset 72, not a copy, so changes through the result
        // affect the data object.
        return (std.bcs*)((nint)data + 72);
    }
    /// <summary>
    /// Returns a field address, not a copy. ms1Only selects the field 4 bytes past the all-levels
    /// one. The same applies to BPC times (48 or 52), TIC intensities (56 or 60) and BPC
    /// intensities (64 or 68).
    /// </summary>
    internal static unsafe pwiz.util.ii* GetTicTimes(pwiz.vendor_api.Agilent.MassHunterDataImpl* data, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool ms1Only) {
        nint field;
        if (ms1Only) {
            field = (nint)data + 44;
        } else {
            field = (nint)data + 40;
        }
        return (pwiz.util.ii*)field;
    }
    internal static unsafe pwiz.util.ii* GetBpcTimes(pwiz.vendor_api.Agilent.MassHunterDataImpl* data, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool ms1Only) {
        nint field;
        if (ms1Only) {
            field = (nint)data + 52;
        } else {
            field = (nint)data + 48;
        }
        return (pwiz.util.ii*)field;
    }
    internal static unsafe pwiz.util.uz* GetTicIntensities(pwiz.vendor_api.Agilent.MassHunterDataImpl* data, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool ms1Only) {
        nint field;
        if (ms1Only) {
            field = (nint)data + 60;
        } else {
            field = (nint)data + 56;
        }
        return (pwiz.util.uz*)field;
    }
    internal static unsafe pwiz.util.uz* GetBpcIntensities(pwiz.vendor_api.Agilent.MassHunterDataImpl* data, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool ms1Only) {
        nint field;
        if (ms1Only) {
            field = (nint)data + 68;
        } else {
            field = (nint)data + 64;
        }
        return (pwiz.util.uz*)field;
    }
    internal static unsafe void DestroySharedPointer(boost.bcw* pointer) {
        jag((boost.detail.shared_count*)((nint)pointer + 4));
    }
    internal static unsafe void DestroySharedPointer(boost.bcx* pointer) {
        jag((boost.detail.shared_count*)((nint)pointer + 4));
    }
    internal static unsafe void DestroySharedPointer(boost.bcy* pointer) {
        jag((boost.detail.shared_count*)((nint)pointer + 4));
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsIonMobilityScan(pwiz.vendor_api.Agilent.ScanRecordImpl* scanRecord) {
        return false;
    }
    [System.Security.SecuritySafeCritical]
    internal static unsafe Agilent.MassSpectrometry.DataAnalysis.IBDAChromData GetChromData(bcz* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        return (Agilent.MassSpectrometry.DataAnalysis.IBDAChromData)handle.Target;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeChromDataRoot(bcz* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Free();
        *(int*)root = 0;
    }
    [System.Security.SecuritySafeCritical]
    internal static unsafe Agilent.MassSpectrometry.DataAnalysis.IBDASpecData GetSpecData(bda* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        return (Agilent.MassSpectrometry.DataAnalysis.IBDASpecData)handle.Target;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeSpecDataRoot(bda* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Free();
        *(int*)root = 0;
    }
    [System.Security.SecuritySafeCritical]
    internal static unsafe Agilent.MassSpectrometry.DataAnalysis.IMSScanRecord GetScanRecord(bdb* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        return (Agilent.MassSpectrometry.DataAnalysis.IMSScanRecord)handle.Target;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void FreeScanRecordRoot(bdb* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Free();
        *(int*)root = 0;
    }
    [System.Security.SecuritySafeCritical]
    internal static unsafe Agilent.MassSpectrometry.DataAnalysis.IBDAChromData[] GetChromDataArray(bdc* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        return (Agilent.MassSpectrometry.DataAnalysis.IBDAChromData[])handle.Target;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe bdc* SetChromDataArray(bdc* root, Agilent.MassSpectrometry.DataAnalysis.IBDAChromData[] t) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Target = (object)t;
        return root;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeChromDataArrayRoot(bdc* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Free();
        *(int*)root = 0;
    }
    [System.Security.SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe bdc* AllocChromDataArrayRoot(bdc* root) {
        System.IntPtr handlePointer = (nint)System.Runtime.InteropServices.GCHandle.Alloc((object)null);
        *(int*)root = handlePointer.ToInt32();
        return root;
    }
    [System.Security.SecuritySafeCritical]
    internal static unsafe Agilent.MassSpectrometry.DataAnalysis.IMsdrDataReader GetDataReader(bdd* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        return (Agilent.MassSpectrometry.DataAnalysis.IMsdrDataReader)handle.Target;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe bdd* SetDataReader(bdd* root, Agilent.MassSpectrometry.DataAnalysis.IMsdrDataReader t) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Target = (object)t;
        return root;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeDataReaderRoot(bdd* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Free();
        *(int*)root = 0;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecuritySafeCritical]
    internal static unsafe bdd* AllocDataReaderRoot(bdd* root) {
        System.IntPtr handlePointer = (nint)System.Runtime.InteropServices.GCHandle.Alloc((object)null);
        *(int*)root = handlePointer.ToInt32();
        return root;
    }
    [System.Security.SecuritySafeCritical]
    internal static unsafe Agilent.MassSpectrometry.DataAnalysis.IBDAMSScanFileInformation GetScanFileInformation(bdm* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        return (Agilent.MassSpectrometry.DataAnalysis.IBDAMSScanFileInformation)handle.Target;
    }
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe bdm* SetScanFileInformation(bdm* root, Agilent.MassSpectrometry.DataAnalysis.IBDAMSScanFileInformation t) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Target = (object)t;
        return root;
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void FreeScanFileInformationRoot(bdm* root) {
        nint handlePointer = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Free();
        *(int*)root = 0;
    }
}
