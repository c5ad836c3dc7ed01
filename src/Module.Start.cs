using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using ATL;
using e;

/// <summary>
/// The module's start and stop, as the C++/CLI module initialiser runs them, and the host's entry.
/// </summary>
internal unsafe partial class Module
{
#nullable disable
    /// <summary>
    /// std::wstring's npos.
    /// </summary>
    internal const uint npos = uint.MaxValue;

    /// <summary>
    /// The number of domains that have started the module.
    /// </summary>
    internal static int InitializedDomainCount;

    /// <summary>
    /// What the start has done: the vtables, the native initialisers, the native start run by this
    /// module, the per-process stage.
    /// </summary>
    internal static bool VtablesInitialized;
    internal static bool NativeInitialized;
    internal static bool NativeStartedHere;
    internal static bool ProcessInitialized;
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    /// <summary>
    /// No native DLL entry runs here, so no reason was ever given.
    /// </summary>
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    /// <summary>
    /// The process exit list: encoded begin, encoded end, size in entries.
    /// </summary>
    [FixedAddressValueType]
    internal static void** __onexitbegin_m;
    [FixedAddressValueType]
    internal static void** __onexitend_m;
    [FixedAddressValueType]
    internal static uint __exit_list_size;

    /// <summary>
    /// The vtable and native initialisers the vtables and native stages run. This module has none:
    /// its one native static, the ATL module, is built in the per-process stage.
    /// </summary>
    internal static readonly IntPtr[] VtableInitializers = new IntPtr[0];
    internal static readonly IntPtr[] NativeInitializers = new IntPtr[0];

    internal static CAtlComModule* AtlComModule;

    static Module()
    {
        LanguageSupport languageSupport;
        ConstructLanguageSupport(&languageSupport);
        try
        {
            Initialize(&languageSupport);
        }
        finally
        {
            DestructLanguageSupport(&languageSupport);
        }
    }

    /// <summary>
    /// Runs the stages in order. Each sets its error message first, so a failure names the stage.
    /// </summary>
    [SecurityCritical]
    internal static void InitializeStages(LanguageSupport* self)
    {
        IsDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();

        SetErrorMessage((ErrorMessageHandle*)self, "The C++ module failed to load during vtable initialization.\n");
        VtablesProgress = Progress.Started;
        foreach (IntPtr initializer in VtableInitializers)
        {
            ((delegate*<void>)initializer)();
        }
        VtablesInitialized = true;
        VtablesProgress = Progress.Completed;

        if (!IsDefaultDomain)
        {
            InitializeDefaultAppDomain(self);
        }

        SetErrorMessage((ErrorMessageHandle*)self, "The C++ module failed to load during native initialization.\n");
        NativeProgress = Progress.Started;
        NativeInitialized = true;
        if (!__scrt_is_safe_for_managed_code() || __scrt_native_startup_state.initializing == __scrt_current_native_startup_state)
        {
            abort();
        }
        if (__scrt_native_startup_state.uninitialized == __scrt_current_native_startup_state)
        {
            __scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
            foreach (IntPtr initializer in NativeInitializers)
            {
                ((delegate*<void>)initializer)();
            }
            __scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
            NativeStartedHere = true;
        }
        NativeProgress = Progress.Completed;

        SetErrorMessage((ErrorMessageHandle*)self, "The C++ module failed to load during process initialization.\n");
        PerProcessProgress = Progress.Started;
        _initatexit_m();
        AtlComModule = AtlComModuleConstruct((CAtlComModule*)@new((uint)sizeof(CAtlComModule)));
        RegisterStaticCleanup();
        ProcessInitialized = true;
        PerProcessProgress = Progress.Completed;

        SetErrorMessage((ErrorMessageHandle*)self, "The C++ module failed to load during appdomain initialization.\n");
        PerAppDomainProgress = Progress.Started;
        _initatexit_app_domain();
        PerAppDomainProgress = Progress.Completed;

        InitializeUninitializer(self);
        Initialized = 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasVtableInitializers()
    {
        return 0 != VtableInitializers.Length;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativeInitializers()
    {
        return 0 != NativeInitializers.Length;
    }

    /// <summary>
    /// Runs DoNothing in the default domain, which starts the module there. Mono gives no way to
    /// reach the default domain from another one, so it runs here, in place.
    /// </summary>
    [SecurityCritical]
    internal static void InitializeInDefaultDomain()
    {
        if (NeedsInitialization())
        {
            DoNothing(null);
        }
    }

    /// <summary>
    /// Runs UninitializeDefaultDomain, in place for the reason given at InitializeInDefaultDomain.
    /// </summary>
    [SecurityCritical]
    internal static void UninitializeInDefaultDomain()
    {
        if (NeedsUninitialization())
        {
            UninitializeDefaultDomain(null);
        }
    }

    /// <summary>
    /// The static cleanup: tears down the module's ATL COM module (its destructor runs Term).
    /// </summary>
    internal static void DestroyAtlComModule()
    {
        AtlComModuleDestruct(AtlComModule);
        delete((void*)AtlComModule);
        AtlComModule = null;
    }

    [SecurityCritical]
    internal static int _atexit_m(delegate*<void> func)
    {
        fixed (uint* size = &__exit_list_size)
        fixed (void*** end = &__onexitend_m)
        fixed (void*** begin = &__onexitbegin_m)
        {
            return _atexit_helper((delegate*<void>)EncodePointer(func), size, end, begin);
        }
    }

    [SecurityCritical]
    internal static void _exit_callback()
    {
        fixed (uint* size = &__exit_list_size)
        fixed (void*** end = &__onexitend_m)
        fixed (void*** begin = &__onexitbegin_m)
        {
            RunExitList(size, end, begin);
        }
    }

    [SecurityCritical]
    internal static void _app_exit_callback()
    {
        fixed (uint* size = &__exit_list_size_app_domain)
        fixed (void*** end = &__onexitend_app_domain)
        fixed (void*** begin = &__onexitbegin_app_domain)
        {
            RunExitList(size, end, begin);
        }
    }

    /// <summary>
    /// Calls each entry of an exit list once, last added first, then frees the list and drops its
    /// reference to the global lock. An empty size means the list is gone already.
    /// </summary>
    [SecurityCritical]
    internal static void RunExitList(uint* size, void*** end, void*** begin)
    {
        if (0 == *size)
        {
            return;
        }
        void** first = (void**)DecodePointer(*begin);
        // Entries are 4 bytes apart, as _atexit_helper writes them.
        for (nint entry = (nint)DecodePointer(*end) - 4; entry >= (nint)first; entry -= 4)
        {
            delegate*<void> function = (delegate*<void>)DecodePointer(*(void**)entry);
            if (null != function)
            {
                function();
            }
        }
        Marshal.FreeHGlobal((IntPtr)first);
        *size = 0;
        *begin = *end = (void**)EncodePointer(null);
        DeallocGlobalLock();
    }

    [SecurityCritical]
    internal static void SetLockObject(object value)
    {
        LockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    [SecurityCritical]
    internal static object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        return null == handle ? null : ((GCHandle)handle).Target;
    }

    [SecurityCritical]
    internal static void FreeLockHandle()
    {
        ValueType handle = GetLockHandle();
        if (null != handle)
        {
            ((GCHandle)handle).Free();
            LockHandle = null;
        }
    }

    /// <summary>
    /// Lets a missing assembly load from the module's folder and sets the licence. Runs before any
    /// workbook is used.
    /// </summary>
    internal static void RegisterResolverAndLicense()
    {
        AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolveHandler;
        SetLicense();
    }
#nullable enable
}
