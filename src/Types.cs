/*
 * Declares the plain data types that the module start and support code pass around by pointer.
 * They include a four-byte cell for a GCHandle value, the LanguageSupport block that begins with
 * that cell, the progress enum, the load exception, small holders for native resources, and the
 * tracing records. Several structs have no fields at all.
 */
using System;

namespace CrtSupport
{
    /// <summary>Holds a GCHandle value in 4 bytes.</summary>
    internal struct HandleCell
    {
        public int Handle;
    }

    /// <summary>Begins with the cell that holds the message of the stage being run.</summary>
    internal struct LanguageSupport
    {
        public HandleCell Message;
    }

    internal static class Progress
    {
        /// <summary>
        /// Uninitialized is the enum's zero value, so a progress field of this type starts there
        /// before any stage runs.
        /// </summary>
        internal enum State { Uninitialized, Started, Completed }
    }

    /// <summary>Marks this assembly's module.</summary>
    internal class ThisModule
    {
    }

    public class ModuleLoadException : Exception
    {
        /// <summary>
        /// RaiseModuleLoadError throws this with the stage message and the cause as its inner
        /// exception.
        /// </summary>
        public ModuleLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace ATL
{
    /// <summary>
    /// ReleaseStringBuffer sets both fields to zero.
    /// </summary>
    internal struct StringBuffer
    {
        public int Buffer;
        public int Length;
    }

    internal struct ModuleRes
    {
        public int Module;
    }

    /// <summary>
    /// CloseRegKey zeroes both fields and returns 0; CloseRegKeyHandle zeroes only Word.
    /// </summary>
    internal struct CRegKey
    {
        public int Key;
        public int Word;
    }

    internal struct WideString
    {
    }
}

namespace std
{
    internal struct nothrow_t
    {
    }
}

/// <summary>
/// The zero value is __uninitialized, and the start moves through __initializing to __initialized
/// in that order.
/// </summary>
internal enum __enative_startup_state { __uninitialized, __initializing, __initialized }

/// <summary>
/// The fields take 4 + 2 + 2 + 8 = 16 bytes; TraceMessage takes this record by pointer.
/// </summary>
internal unsafe struct _GUID
{
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    public fixed byte Data4[8];
}

/// <summary>
/// WPP_INIT_CONTROL_ARRAY writes chosen bytes of these 32 and leaves the rest.
/// </summary>
internal unsafe struct WPP_PROJECT_CONTROL_BLOCK
{
    public fixed byte Data[32];
}

internal struct _SECURITY_ATTRIBUTES { }
internal struct HMONITOR__ { }
internal struct tagMONITORINFO { }
internal struct HWND__ { }
internal struct tagRECT { }
internal struct _RTL_CRITICAL_SECTION { }
internal struct HINSTANCE__ { }
internal struct HKEY__ { }
internal struct _EVENT_TRACE_PROPERTIES { }
internal struct _FILETIME { }
internal struct _ACL { }
internal struct _SID_IDENTIFIER_AUTHORITY { }
internal struct _EXCEPTION_POINTERS { }
