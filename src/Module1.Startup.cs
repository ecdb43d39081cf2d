using CrtSupport;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

partial class Module1
{
    [FixedAddressValueType]
    internal static int DomainCount;
    [FixedAddressValueType]
    internal static uint __native_dllmain_reason = uint.MaxValue;
    [FixedAddressValueType]
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    [FixedAddressValueType]
    internal static __enative_startup_state __native_startup_state;
    [FixedAddressValueType]
    internal static bool NativeInitPending;
    [FixedAddressValueType]
    internal static bool ManagedInitPending;
    [FixedAddressValueType]
    internal static bool CrtExitRequired;
    [FixedAddressValueType]
    internal unsafe static void* ExitListBegin;
    [FixedAddressValueType]
    internal unsafe static void* ExitListEnd;
    [FixedAddressValueType]
    internal static uint ExitListSize;

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint TraceMessage(ulong p0, uint p1, _GUID* p2, ushort p3, int p4);

    /// <summary>
    /// Runs when the assembly is loaded. The cell holds the message of the stage being run while
    /// InitializeNativeModule works.
    /// </summary>
    [ModuleInitializer]
    internal unsafe static void InitializeModule()
    {
        LanguageSupport t;
        CreateHandleSlot(&t);
        try
        {
            InitializeNativeModule(&t);
        }
        finally
        {
            FreeHandleSlot(&t);
        }
    }

    internal unsafe static void InitializeModuleCore(LanguageSupport* t)
    {
        ModuleProgress = Progress.State.Started;
        ManagedInitPending = true;
        RunDefaultDomainStage(t);
        _initatexit_app_domain();
        AppDomainProgress = Progress.State.Completed;
        RunUnloadRegistrationStage(t);
        UnloadProgress = Progress.State.Completed;
        ModuleProgress = Progress.State.Completed;
        ManagedInitPending = false;
    }

    /// <summary>
    /// The once-per-process part of the start: sets up the process exit list and puts
    /// RunModuleExit on it.
    /// </summary>
    internal static void InitializeDefaultDomain()
    {
        if (StartupProgress == Progress.State.Uninitialized)
        {
            StartupProgress = Progress.State.Started;
            NativeInitPending = true;
            __native_startup_state = __enative_startup_state.__initializing;
            _initatexit_m();
            RegisterExitHandler();
            __native_startup_state = __enative_startup_state.__initialized;
            CrtExitRequired = true;
            StartupProgress = Progress.State.Completed;
            NativeInitPending = false;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeInitialized()
    {
        return StartupProgress == Progress.State.Completed;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsManagedInitialized()
    {
        return ModuleProgress == Progress.State.Completed;
    }

    internal static void RaiseModuleLoadError(string message, Exception innerException)
    {
        throw new ModuleLoadException(message, innerException);
    }

    internal static void RaiseModuleLoadError(string message)
    {
        throw new ModuleLoadException(message, null);
    }

    /// <summary>
    /// Throws one exception that holds both errors as its inner exceptions; a null one is left out.
    /// </summary>
    internal static void CombineErrors(Exception initError, Exception cleanupError)
    {
        throw new AggregateException(new[] { initError, cleanupError }.Where(e => e != null));
    }

    internal static void RegisterUnloadHandler(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
        ExitRegistered = 1;
    }

    internal unsafe static void RunProcessCleanup()
    {
        OnProcessExit(null);
    }

    internal unsafe static void SetHandleLock(object value)
    {
        ManagedHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    internal static object GetHandleLock()
    {
        ValueType handle = GetManagedHandleValue();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal unsafe static void ReleaseHandleLock()
    {
        ((GCHandle)GetManagedHandleValue()).Free();
        ManagedHandle = null;
    }

    /// <summary>
    /// Adds func to the process exit list. The room is ExitListSize four-byte slots; each entry is
    /// a pointer, and a full list is moved to twice the room. Returns -1 when there is no lock.
    /// </summary>
    internal unsafe static int _atexit_m(delegate*<void> func)
    {
        if (!TryEnterHandleLock())
        {
            return -1;
        }
        try
        {
            byte* begin = (byte*)_decode_pointer(ExitListBegin);
            byte* end = (byte*)_decode_pointer(ExitListEnd);
            uint room = ExitListSize * 4U;
            if (end - begin + sizeof(void*) > room)
            {
                byte* grown = (byte*)Marshal.ReAllocHGlobal((IntPtr)begin, (IntPtr)(room * 2U)).ToPointer();
                end = grown + (end - begin);
                begin = grown;
                ExitListSize = ExitListSize * 2U;
            }
            *(void**)end = _encode_pointer((void*)func);
            end += sizeof(void*);
            ExitListBegin = _encode_pointer(begin);
            ExitListEnd = _encode_pointer(end);
        }
        finally
        {
            TryExitHandleLock();
        }
        return 0;
    }

    internal unsafe static void _exit_callback()
    {
        RunExitList(ref ExitListBegin, ref ExitListEnd);
    }

    internal unsafe static void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
    }

    /// <summary>
    /// Calls each entry of an exit list from last to first, then frees the list and gives back the
    /// init depth that setting it up took. Nothing happens when the list was never set up.
    /// </summary>
    internal unsafe static void RunExitList(ref void* encodedBegin, ref void* encodedEnd)
    {
        if (encodedBegin == null)
        {
            return;
        }
        void** begin = (void**)_decode_pointer(encodedBegin);
        void** end = (void**)_decode_pointer(encodedEnd);
        while (end > begin)
        {
            end--;
            ((delegate*<void>)_decode_pointer(*end))();
        }
        Marshal.FreeHGlobal((IntPtr)begin);
        encodedBegin = null;
        encodedEnd = null;
        DecrementInitDepth();
    }

    /// <summary>
    /// Put on the process exit list at the start; returns the module's progress to Uninitialized so
    /// that a later start runs again.
    /// </summary>
    internal static void RunModuleExit()
    {
        ResetStartupProgress();
        ResetModuleProgress();
        ResetAppDomainProgress();
        ResetUnloadProgress();
    }

    /// <summary>The mask bit of trace flag number flag, counted from 1.</summary>
    internal static uint GetFlag(uint flag)
    {
        return 1U << (int)(flag - 1);
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>net48 lacks this attribute; the compiler only needs it to exist.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
