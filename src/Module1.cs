/*
 * Runs the load and unload sequence of a native C++ module hosted in the runtime, and holds the
 * native calls and fixed-layout helpers that sequence uses. InitializeNativeModule stores a stage
 * message in a GCHandle cell held in the LanguageSupport block before each stage. If a stage
 * throws, the last stored message is the one reported. A domain counter is raised on load and
 * lowered on unload or failed load, and process-wide cleanup runs only when it reaches zero. A
 * lock object with a nesting depth guards creation of the exit lists. The remaining helpers reset,
 * fill and copy a fixed-offset message block and release raw buffers, library handles and registry
 * keys kept in 32-bit cells.
 */
using ATL;
using CrtSupport;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these static fields at one address that does not move,
    /// so native code can hold a pointer to them. OnAppDomainUnload sets this field to 1 with
    /// Interlocked.Exchange, so only the first caller that finds it 0 runs the exit work.
    /// </summary>
    [FixedAddressValueType]
    internal static int ExitInProgress;
    [FixedAddressValueType]
    internal static Progress.State AppDomainProgress;
    /// <summary>
    /// Cleared by ClearIsExiting; none of the methods here read it.
    /// </summary>
    [FixedAddressValueType]
    internal static bool IsExiting;
    [FixedAddressValueType]
    internal static Progress.State ModuleProgress;
    /// <summary>
    /// OnAppDomainUnload does nothing while this is 0, so unload work only happens once it has been
    /// set elsewhere.
    /// </summary>
    [FixedAddressValueType]
    internal static int ExitRegistered;
    [FixedAddressValueType]
    internal static Progress.State StartupProgress;
    [FixedAddressValueType]
    internal static Progress.State UnloadProgress;
    /// <summary>
    /// Entry count of the per-domain exit list; _initatexit_app_domain sets it to 32 for a 128-byte
    /// block.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    /// <summary>
    /// Start of the per-domain exit list, stored in its _encode_pointer form; it must pass through
    /// _decode_pointer before it is used as an address.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* __onexitbegin_app_domain;
    /// <summary>
    /// End of the filled part of the per-domain exit list; it starts equal to the begin pointer,
    /// which marks an empty list.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* __onexitend_app_domain;
    /// <summary>
    /// Raw GCHandle value; GetManagedHandleValue returns null while it is null and a boxed GCHandle
    /// built from it otherwise.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* ManagedHandle;
    /// <summary>
    /// Nesting count of EnsureManagedHandle calls; DecrementInitDepth releases the lock object when
    /// the count falls back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int InitDepth;

    /// <summary>
    /// Declared as unmanaged with no DllImport, so the call goes straight to a native body in this
    /// image rather than through a library lookup.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* _getFiberPtrId();

    /// <summary>
    /// SuppressUnmanagedCodeSecurity on these imports skips the security stack walk on each call,
    /// and SetLastError lets Marshal.GetLastWin32Error read the native error code afterwards.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void _amsg_exit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public extern static void __security_init_cookie();

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void Sleep(uint p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void FlushFailureLog();

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static void _cexit();

    /// <summary>
    /// SetMessageString, _initatexit_m and _initatexit_app_domain rely on these CRT
    /// pointer-encoding calls: exit-list pointers are stored encoded, and each must be decoded
    /// before it is dereferenced.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* _encode_pointer(void* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* _decode_pointer(void* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* _encoded_null();

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* @new(uint p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void delete(void* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void ReleaseBuffer(void* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint wcslen(char* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static uint GetCurrentProcessId();

    /// <summary>
    /// ThisCall imports pass their first WideString* argument as the native this pointer, so each
    /// of these acts as a member call on that string object.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static char* GetWideStringData(WideString* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void DestroyWideString(WideString* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static WideString* AssignWideString(WideString* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int CloseHandle(void* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int ReleaseMutex(void* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static uint GetLastError();

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* CreateMutexW(_SECURITY_ATTRIBUTES* p0, int p1, char* p2);

    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int GetMonitorInfoW(HMONITOR__* p0, tagMONITORINFO* p1);

    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static HMONITOR__* MonitorFromWindow(HWND__* p0, uint p1);

    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int GetSystemMetrics(int p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static int abs(int p0);

    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int GetWindowRect(HWND__* p0, tagRECT* p1);

    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int IsIconic(HWND__* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int LoadStringW(HINSTANCE__* p0, uint p1, char* p2, int p3);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int FreeLibrary(HINSTANCE__* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static HINSTANCE__* LoadLibraryExW(char* p0, void* p1, uint p2);

    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static HWND__* FindWindowW(char* p0, char* p1);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static uint UnregisterTraceGuids(ulong p0);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static uint GetTraceEnableFlags(ulong p0);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public extern static byte GetTraceEnableLevel(ulong p0);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static ulong GetTraceLoggerHandle(void* p0);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int RegCloseKey(HKEY__* p0);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int RegQueryValueExW(HKEY__* p0, char* p1, uint* p2, uint* p3, byte* p4, uint* p5);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int RegOpenKeyExW(HKEY__* p0, char* p1, uint p2, uint p3, HKEY__** p4);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint ControlTraceW(ulong p0, char* p1, _EVENT_TRACE_PROPERTIES* p2, uint p3);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* memset(void* p0, int p1, uint p2);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static WideString* AppendWideString(WideString* p0, char* p1);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static WideString* ConcatWideString(WideString* p0, char* p1);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void ClearWideString(WideString* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static char* GetWideStringBuffer(WideString* p0, uint p1);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint GetWideStringLength(WideString* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int GetSystemTimes(_FILETIME* p0, _FILETIME* p1, _FILETIME* p2);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint GetWideStringCapacity(WideString* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint ExpandEnvironmentStringsW(char* p0, char* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* AllocateNothrow(uint p0, std.nothrow_t* p1);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* LocalFree(void* p0);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* FreeSid(void* p0);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int SetSecurityDescriptorDacl(void* p0, int p1, _ACL* p2, int p3);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int InitializeSecurityDescriptor(void* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* @new(uint p0, std.nothrow_t* p1);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int AddAccessAllowedAce(_ACL* p0, uint p1, uint p2, void* p3);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int AddAccessDeniedAce(_ACL* p0, uint p1, uint p2, void* p3);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int InitializeAcl(_ACL* p0, uint p1, uint p2);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* LocalAlloc(uint p0, uint p1);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint GetLengthSid(void* p0);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int AllocateAndInitializeSid(_SID_IDENTIFIER_AUTHORITY* p0, byte p1, uint p2, uint p3, uint p4, uint p5, uint p6, uint p7, uint p8, uint p9, void** p10);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static uint WaitForSingleObject(void* p0, uint p1);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int ResetEvent(void* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int SetEvent(void* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* OpenEventW(uint p0, int p1, char* p2);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* CreateEventW(_SECURITY_ATTRIBUTES* p0, int p1, int p2, char* p3);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static WideString* AssignWideStringFromChars(WideString* p0, char* p1);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int wcscmp(char* p0, char* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void delete(void* p0, std.nothrow_t* p1);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int UnmapViewOfFile(void* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* MapViewOfFile(void* p0, uint p1, uint p2, uint p3, uint p4);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* OpenFileMappingW(uint p0, int p1, char* p2);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static void* CreateFileMappingW(void* p0, _SECURITY_ATTRIBUTES* p1, uint p2, uint p3, uint p4, char* p5);

    /// <summary>
    /// Used by SetMessageString with a count that is always kept below the destination capacity, so
    /// the copy plus its terminator fits.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
    public unsafe extern static int wcsncpy_s(char* p0, uint p1, char* p2, uint p3);

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeStartupComplete()
    {
        // Returns false only while the DllMain reason is 0 or 1 (process detach or attach) and the
        // vcclrit reason is still uint.MaxValue; any other combination counts as complete.
        return __native_dllmain_reason == uint.MaxValue || __native_vcclrit_reason != uint.MaxValue || (__native_dllmain_reason != 1U && __native_dllmain_reason != 0U);
    }

    internal unsafe static int KeepAliveCookie(void* cookie)
    {
        // The cookie is not read; the method always returns 0.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ShouldRunExitCleanup()
    {
        // True if managed init finished with nothing pending, or if native init finished with
        // nothing pending and the native startup state has gone back to uninitialized.
        return IsManagedInitialized() && !ManagedInitPending || (IsNativeInitialized() && !NativeInitPending && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    internal static void ResetExitRegistered()
    {
        // With this at 0, OnAppDomainUnload returns at once without running any callbacks.
        ExitRegistered = 0;
    }

    internal static void ResetExitInProgress()
    {
        // Reopening this gate lets the next OnAppDomainUnload pass its Interlocked.Exchange check
        // again.
        ExitInProgress = 0;
    }

    internal static void ClearIsExiting()
    {
        IsExiting = false;
    }

    internal static void ResetStartupProgress()
    {
        StartupProgress = Progress.State.Uninitialized;
    }

    internal static void ResetModuleProgress()
    {
        ModuleProgress = Progress.State.Uninitialized;
    }

    internal static void ResetUnloadProgress()
    {
        UnloadProgress = Progress.State.Uninitialized;
    }

    internal static void ResetAppDomainProgress()
    {
        AppDomainProgress = Progress.State.Uninitialized;
    }

    internal unsafe static void RunDefaultDomainStage(LanguageSupport* t)
    {
        // The message goes into the handle cell before the stage runs, so if
        // InitializeDefaultDomain throws, InitializeNativeModule's catch reads this text through
        // GetHandleTarget and names this stage. The cell must already hold a handle from
        // CreateHandleSlot.
        SetHandleTarget((HandleCell*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    [DebuggerStepThrough]
    internal unsafe static void RunUnloadRegistrationStage(LanguageSupport* t)
    {
        // Same pattern as RunDefaultDomainStage: record the stage message first, then subscribe
        // OnAppDomainUnload so it can run the exit callbacks and lower the domain count.
        SetHandleTarget((HandleCell*)t, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUnloadHandler(OnAppDomainUnload);
    }

    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    internal unsafe static int OnProcessExit(void* cookie)
    {
        // The cookie is not read. Pending flags are cleared after the exit callback so later
        // checks such as ShouldRunExitCleanup see the finished state.
        _exit_callback();
        ManagedInitPending = false;
        // _cexit runs only while CrtExitRequired is set, and the flag is cleared right after, so a
        // second call skips the CRT shutdown and the state reset.
        if (CrtExitRequired)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            CrtExitRequired = false;
        }
        NativeInitPending = false;
        return 0;
    }

    /// <summary>
    /// PrePrepareMethod and the reliability contract let the runtime prepare this handler ahead of
    /// time, so it can run during unload without JIT work.
    /// </summary>
    [PrePrepareMethod, ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnAppDomainUnload(object source, EventArgs arguments)
    {
        if (ExitRegistered != 0)
        {
            if (Interlocked.Exchange(ref ExitInProgress, 1) == 0)
            {
                // The count is lowered before the callback, so whether this is the last domain is
                // fixed first. Example: with two domains counted, the first unload drops 2 to 1
                // and only runs _app_exit_callback; the next drops 1 to 0 and also runs
                // RunProcessCleanup.
                bool lastDomain = Interlocked.Decrement(ref DomainCount) == 0;
                _app_exit_callback();
                if (lastDomain)
                    RunProcessCleanup();
            }
        }
    }

    /// <summary>
    /// Undoes the DomainCount increment made by InitializeNativeModule when loading failed after
    /// it. Errors raised while cleaning up are merged into the original error instead of replacing
    /// it; t is not read.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success), DebuggerStepThrough]
    internal unsafe static void ReleaseAfterFailure(LanguageSupport* t, Exception innerException)
    {
        try
        {
            // Same order as OnAppDomainUnload: decrement first, run the per-domain callback, and
            // do process cleanup only when the count reached zero.
            bool lastDomain = Interlocked.Decrement(ref DomainCount) == 0;
            RunAppExitCallback();
            if (lastDomain)
                RunProcessCleanup();
        }
        catch (Exception ex)
        {
            CombineErrors(innerException, ex);
        }
        catch
        {
            // The untyped catch handles thrown objects that are not Exception instances; there is
            // no second exception object to pass, so null is combined.
            CombineErrors(innerException, null);
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success), DebuggerStepThrough]
    internal unsafe static void InitializeNativeModule(LanguageSupport* t)
    {
        bool result = false;
        // PrepareConstrainedRegions has the catch and finally blocks prepared before the try runs,
        // so the failure path does not need new JIT work.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // The generic message is stored first, so a failure before any stage stores its own
            // text is still reported with a message.
            SetHandleTarget((HandleCell*)t, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The empty try with the work in finally makes the increment and result = true happen
            // together: a finally in a constrained region is not cut short by a thread abort, so
            // result always tells the catch whether DomainCount must be undone.
            try
            {}
            finally
            {
                Interlocked.Increment(ref DomainCount);
                result = true;
            }
            InitializeModuleCore(t);
        }
        catch (Exception ex)
        {
            // Roll back only if the increment happened; a failure in SetHandleTarget or before the
            // finally leaves the count unchanged.
            if (result)
            {
                ReleaseAfterFailure(t,ex);
            }
            // Reports the message last stored in the handle cell together with the caught
            // exception, e.g. the default-domain message if RunDefaultDomainStage was the stage
            // that threw.
            RaiseModuleLoadError(GetHandleTarget((HandleCell*)t), ex);
        }
        catch
        {
            if (result)
            {
                ReleaseAfterFailure(t, null);
            }
            RaiseModuleLoadError(GetHandleTarget((HandleCell*)t), null);
        }
    }

    /// <summary>
    /// Puts a fresh GCHandle in the first four bytes of t, which every later SetHandleTarget or
    /// GetHandleTarget call on this block reads back.
    /// </summary>
    internal unsafe static LanguageSupport* CreateHandleSlot(LanguageSupport* t)
    {
        AllocHandleCell((HandleCell*)t);
        return t;
    }

    internal unsafe static void FreeHandleSlot(LanguageSupport* t)
    {
        FreeHandleCell((HandleCell*)t);
    }

    [DebuggerStepThrough]
    internal unsafe static HandleCell* AllocHandleCell(HandleCell* t)
    {
        // The handle starts with a null target and is stored as a 32-bit integer in the cell;
        // FreeHandleCell and the accessors rebuild the GCHandle from that integer.
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)t = handle.ToInt32();
        return t;
    }

    [DebuggerStepThrough]
    internal unsafe static void FreeHandleCell(HandleCell* t)
    {
        // Rebuilds the GCHandle from the stored integer and frees it; zeroing the cell afterwards
        // marks it empty.
        IntPtr pointer = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)t = 0;
    }

    [DebuggerStepThrough]
    internal unsafe static HandleCell* SetHandleTarget(HandleCell* t, string errorMessage)
    {
        // Replaces the handle's target with the message and returns t, so the call can be chained.
        IntPtr handle = new IntPtr(*(int*)t);
        GCHandle target = (GCHandle)handle;
        target.Target = errorMessage;
        return t;
    }

    internal unsafe static string GetHandleTarget(HandleCell* t)
    {
        IntPtr pointer = new IntPtr(*(int*)t);
        GCHandle handle = (GCHandle)pointer;
        // The cast yields null when no message has been stored, because the handle was created
        // with a null target.
        return (string)handle.Target;
    }

    [DebuggerStepThrough]
    internal unsafe static ValueType GetManagedHandleValue()
    {
        // Converts the stored raw value back into a GCHandle and boxes it; a null ManagedHandle
        // yields null instead.
        return ManagedHandle == null ? null : (ValueType)GCHandle.FromIntPtr(new IntPtr(ManagedHandle));
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasManagedHandle()
    {
        // Presence of the lock object, as reported by GetHandleLock, is the test for whether the
        // handle state exists.
        return GetHandleLock() != null;
    }

    [DebuggerStepThrough]
    internal unsafe static void EnsureManagedHandle()
    {
        // On the first call the lock object is created, ManagedHandle is reset to null and the
        // depth starts from 0. Every call then adds one. Example: two calls leave InitDepth at 2,
        // and two DecrementInitDepth calls release the lock on the second.
        if (!HasManagedHandle())
        {
            object value = new object();
            ManagedHandle = (void*)0;
            SetHandleLock(value);
            InitDepth = 0;
        }
        InitDepth = InitDepth + 1;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterHandleLock()
    {
        // Returns false without locking when no lock object exists. Callers should pair
        // TryExitHandleLock only with a true result, because Monitor.Exit throws if the lock is
        // not held.
        bool result = false;
        if (HasManagedHandle())
        {
            Monitor.Enter(GetHandleLock());
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitHandleLock()
    {
        bool result = false;
        if (HasManagedHandle())
        {
            Monitor.Exit(GetHandleLock());
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureAndCheckHandle()
    {
        // Each call also raises InitDepth by one, so it needs a matching DecrementInitDepth to
        // balance the count.
        EnsureManagedHandle();
        return HasManagedHandle();
    }

    [DebuggerStepThrough]
    internal static void DecrementInitDepth()
    {
        // The lock object is released only when the last nested EnsureManagedHandle is balanced.
        InitDepth = InitDepth - 1;
        if (InitDepth == 0)
        {
            ReleaseHandleLock();
        }
    }

    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        if (EnsureAndCheckHandle())
        {
            // 128 bytes hold 32 entries at 4 bytes each, which is the size recorded below. Begin
            // equal to end marks an empty list. AllocHGlobal throws on allocation failure rather
            // than returning null.
            void* hGlobal = Marshal.AllocHGlobal(128).ToPointer();
            ExitListBegin = (delegate*<void>*)_encode_pointer(hGlobal);
            ExitListEnd = ExitListBegin;
            ExitListSize = 32U;
            result = 1;
        }
        // 1 when the list was set up, 0 when no lock object was available.
        return result;
    }

    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        // Same setup as _initatexit_m, but for the per-domain list; it returns 1 in both cases,
        // including when the lock check fails and no list is allocated.
        if (EnsureAndCheckHandle())
        {
            void* hGlobal = Marshal.AllocHGlobal(128).ToPointer();
            __onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(hGlobal);
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32U;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // The module that defines ThisModule is the one whose metadata tokens ResolveMethodPointer
        // resolves.
        return typeof (ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        // The incoming pointer value is treated as a metadata method token: it is cast to int,
        // resolved in this module, and the method's native entry point is returned as a function
        // pointer.
        IntPtr functionPointer = GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }

    internal unsafe static void WPP_SF_(ulong Logger, ushort id, _GUID* TraceGuid)
    {
        // Forwards the logger handle, the GUID and the message id to TraceMessage with a fixed
        // flags value and a final 0.
        TraceMessage(Logger, 43U, TraceGuid, id, 0);
    }

    internal unsafe static void ResetMessageBlock(SymbolMessages._RENRETOR_MSG* pMsg)
    {
        // A null block is ignored. Field layout used by SetMessageString and CopyMessageBlock:
        // three ints at offsets 0, 4 and 8, then five wide-char strings at 12, 268, 782, 1296 and
        // 1816 with capacities 128, 257, 257, 260 and 33 chars. Example: 12 + 128*2 = 268. Each
        // string is emptied by writing a terminator into its first char.
        if (pMsg != null)
        {
            byte* block = (byte*)pMsg;
            *(int*)block = 0;
            *(int*)(block + 4) = 0;
            *(int*)(block + 8) = 65536;
            *(char*)(block + 12) = '\0';
            *(char*)(block + 268) = '\0';
            *(char*)(block + 782) = '\0';
            *(char*)(block + 1296) = '\0';
            *(char*)(block + 1816) = '\0';
        }
    }

    internal unsafe static void RegisterExitHandler()
    {
        // Adds RunModuleExit to the module exit list created by _initatexit_m.
        _atexit_m(&RunModuleExit);
    }

    internal unsafe static void WPP_INIT_CONTROL_ARRAY(WPP_PROJECT_CONTROL_BLOCK* Arr)
    {
        // Sets only the fields at offsets 0, 16, 24, 25, 26 and 28; every other byte of the block
        // is left as it was.
        byte* block = (byte*)Arr;
        *(int*)(block + 16) = 0;
        *(int*)block = 0;
        *(block + 24) = 1;
        *(block + 25) = 1;
        *(short*)(block + 26) = 0;
        *(int*)(block + 28) = 0;
    }

    /// <summary>
    /// Forwards to FreeStringBuffer; all the work happens there.
    /// </summary>
    internal unsafe static void ReleaseStringBuffer(StringBuffer* t)
    {
        FreeStringBuffer(t);
    }

    internal unsafe static void FreeStringBuffer(StringBuffer* t)
    {
        // The first int of the block is the buffer pointer. When it is nonzero the buffer is
        // released and both the pointer and the int at offset 4 are zeroed, so a second call does
        // nothing.
        int num = *(int*)t;
        uint num2 = (uint)num;
        if (0U != num2)
        {
            ReleaseBuffer((void*)num2);
            *(int*)t = 0;
            *(int*)((byte*)t + 4) = 0;
        }
    }

    internal unsafe static void FreeModuleResources(ModuleRes* t)
    {
        // The first int is a library handle; FreeLibrary is called only when it is nonzero, and
        // the stored value is not cleared here.
        int num = *(int*)t;
        uint num2 = (uint)num;
        if (0U != num2)
        {
            FreeLibrary((HINSTANCE__*)num2);
        }
    }

    /// <summary>
    /// GetFlagOne, GetFlagTwo and GetFlagThree are fixed-argument wrappers over GetFlag.
    /// </summary>
    internal static uint GetFlagTwo()
    {
        return GetFlag(2U);
    }

    internal static uint GetFlagThree()
    {
        return GetFlag(3U);
    }

    internal static uint GetFlagOne()
    {
        return GetFlag(1U);
    }

    internal unsafe static int CloseRegKey(CRegKey* t)
    {
        int result = 0;
        // The first int is the open key handle. The result is RegCloseKey's status, or 0 when no
        // key was open.
        int num = *(int*)t;
        uint num2 = (uint)num;
        if (num2 != 0)
        {
            // Zeroing the handle after closing makes a repeat call skip RegCloseKey.
            result = RegCloseKey((HKEY__*)num2);
            *(int*)t = 0;
        }
        *(int*)((byte*)t + 4) = 0;
        return result;
    }

    internal unsafe static void CloseRegKeyHandle(CRegKey* t)
    {
        // Closes the same way but discards the status code.
        CloseRegKey(t);
    }

    internal unsafe static uint SetMessageString(SymbolMessages._RENRETOR_MSG* pMsg, int eStr, char* wszString)
    {
        // A null block and an unknown field index both return the same error code without writing
        // anything.
        if (pMsg == null)
        {
            return 0x80010003U;
        }

        byte* block = (byte*)pMsg;
        uint capacity;
        char* target;
        switch (eStr)
        {
            // Each index selects a field's offset and its capacity in chars, matching the layout
            // reset by ResetMessageBlock.
            case 0:
                capacity = 128U;
                target = (char*)(block + 12);
                break;
            case 1:
                capacity = 257U;
                target = (char*)(block + 268);
                break;
            case 2:
                capacity = 257U;
                target = (char*)(block + 782);
                break;
            case 3:
                capacity = 260U;
                target = (char*)(block + 1296);
                break;
            case 4:
                capacity = 33U;
                target = (char*)(block + 1816);
                break;
            default:
                return 0x80010003U;
        }

        // A null source counts as length 0, so it takes the empty-string path below.
        uint length = wszString == null ? 0U : wcslen(wszString);
        uint count = length;
        if (wszString != null && length != 0U)
        {
            // Copies at most capacity - 1 chars so the terminator fits. Example: index 4 has
            // capacity 33, so a 40-char string gives count 32, and wcsncpy_s writes 32 chars plus
            // the terminator.
            if (length >= capacity)
            {
                count = capacity - 1U;
            }
            wcsncpy_s(target, capacity, wszString, count);
            return 65536U;
        }

        *target = '\0';
        // A null or empty source leaves the field as an empty string and returns 65537 instead of
        // the 65536 used for a copy.
        return 65537U;
    }

    internal unsafe static void CopyMessageBlock(SymbolMessages._RENRETOR_MSG* pDst, SymbolMessages._RENRETOR_MSG* pSrc)
    {
        // Does nothing if either pointer is null. The three ints are copied as they are, and each
        // string goes through SetMessageString so it is cut to the destination field's capacity.
        // The source strings must be null-terminated, because their length comes from wcslen.
        if (pDst != null && pSrc != null)
        {
            byte* dst = (byte*)pDst;
            byte* src = (byte*)pSrc;
            *(int*)dst = *(int*)src;
            *(int*)(dst + 4) = *(int*)(src + 4);
            *(int*)(dst + 8) = *(int*)(src + 8);
            SetMessageString(pDst, 0, (char*)(src + 12));
            SetMessageString(pDst, 1, (char*)(src + 268));
            SetMessageString(pDst, 2, (char*)(src + 782));
            SetMessageString(pDst, 3, (char*)(src + 1296));
            SetMessageString(pDst, 4, (char*)(src + 1816));
        }
    }
}
