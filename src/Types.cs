using System;
using System.Collections;
using System.Runtime.InteropServices;

// The native layouts the module works on, in the 32-bit sizes its offsets use. A type that is
// only cast to and from pointers is left empty.

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct tagVARIANT
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _variant_t
{
}

/// <summary>
/// Int 0 is the address of the shared Data_t.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct _bstr_t
{
    /// <summary>
    /// Int 0 is the BSTR, int 1 a narrow-character buffer, int 2 the reference count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct Data_t
    {
    }
}

internal struct tagSAFEARRAY
{
}

internal struct _s__ThrowInfo
{
}

internal struct __std_exception_data
{
}

internal struct _EXCEPTION_POINTERS
{
}

/// <summary>
/// The C++/CLI module start. Int 0 is the GCHandle of the error message.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct LanguageSupport
{
}

internal enum Progress
{
    NotStarted,
    Started,
    Completed
}

internal enum __scrt_native_startup_state
{
    uninitialized,
    initializing,
    initialized
}

internal class ModuleLoadException : Exception
{
    internal ModuleLoadException(string message) : base(message)
    {
    }

    internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

internal class ModuleLoadExceptionHandlerException : ModuleLoadException
{
    internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
    {
        NestedException = nestedException;
    }

    internal Exception NestedException { get; }
}

/// <summary>
/// Keeps the module's unload handlers and runs them, last added first, once, when the domain
/// unloads or the process exits.
/// </summary>
internal sealed class ModuleUninitializer : Stack
{
    internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

    private ModuleUninitializer()
    {
        AppDomain.CurrentDomain.DomainUnload += SingletonDomainUnload;
        AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;
    }

    internal void AddHandler(EventHandler handler)
    {
        lock (this)
        {
            Push(handler);
        }
    }

    private void SingletonDomainUnload(object source, EventArgs arguments)
    {
        lock (this)
        {
            while (0 != Count)
            {
                ((EventHandler)Pop())(source, arguments);
            }
        }
    }
}

/// <summary>
/// A class of this assembly, whose Module gives the module handle.
/// </summary>
internal sealed class ThisModule
{
}

namespace ATL
{
    /// <summary>
    /// ATL's COM module; its layout belongs to ATL (stubs/win32 here), which takes at most 64 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal struct CAtlComModule
    {
    }
}

namespace std
{
    internal struct nothrow_t
    {
    }

    /// <summary>
    /// MSVC's std::wstring: 8 inline characters or int 0 the buffer, int 4 length, int 5 capacity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct wstring
    {
    }

    internal struct allocator
    {
    }

    /// <summary>
    /// std::wstring's storage; _Bxty holds the inline characters or the buffer's address.
    /// </summary>
    internal struct _String_val
    {
        internal struct _Bxty
        {
        }
    }
}

namespace msclr.interop.details
{
    /// <summary>
    /// Int 0 is a buffer freed with DeleteArray.
    /// </summary>
    internal struct char_buffer
    {
    }
}

namespace ni.util.str
{
    /// <summary>
    /// The module's wide string: int 0 the address of a null-terminated buffer from new, int 1 the
    /// length, int 2 the capacity in characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct WideString
    {
        internal enum BufferStrategy
        {
            Exact,
            Grow
        }
    }
}

namespace ni.dsc
{
    /// <summary>
    /// Begins with its name, a WideString.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct XmlParam
    {
    }

    /// <summary>
    /// Begins with a WideString; it fills the 40 bytes after the 8-byte key of a 64-byte map node.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct ImplicitChannel
    {
    }
}

namespace ni.usi.easyImpl.ExcelReader
{
    internal enum enumSpreadsheetType
    {
        Unknown,
        Xlsx,
        Xls,
        Ods
    }

    internal enum enumDataType
    {
        Empty,
        UInt8,
        Int8,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Float,
        Double,
        DateTime,
        String
    }

    /// <summary>
    /// The worksheet interface the host holds; ExcelWorksheetC is the object behind it.
    /// </summary>
    internal struct IExcelWorksheet
    {
    }

    /// <summary>
    /// Int 0 no vtable, +4 GCHandle of the ExcelFile, int 2 reference count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct ExcelFileC
    {
    }

    /// <summary>
    /// Int 0 no vtable, +4 GCHandle of the worksheet, +8 GCHandle of the cached range, int 3
    /// reference count, int 4 index, ints 5 to 8 the cached first column, last column, first row,
    /// last row.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 36)]
    internal struct ExcelWorksheetC
    {
    }

    /// <summary>
    /// Int 1 reference count, int 4 file type, +20 GCHandle of the ExcelFile.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct ExcelFileWriteC
    {
    }
}

namespace e
{
    /// <summary>
    /// Int 0 is a GCHandle of the object the name gives; the error message's is a string.
    /// </summary>
    internal struct ExcelFileHandle
    {
    }

    internal struct CellRangeHandle
    {
    }

    internal struct ExcelWorksheetHandle
    {
    }

    internal struct ErrorMessageHandle
    {
    }

    internal struct bs
    {
    }

    /// <summary>
    /// A map value: an 8-byte key and a WideString at +8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 20)]
    internal struct eb
    {
    }

    /// <summary>
    /// A tree: int 0 the head node, int 1 the size. Nodes link left at int 0, parent at int 1 and
    /// right at int 2; byte 12 is the colour and byte 13 is set on the head.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct eh
    {
    }

    internal struct db { }
    internal struct dc { }
    internal struct dd { }
    internal struct de { }
    internal struct dh { }
    internal struct ds { }
    internal struct du { }
    internal struct dv { }
    internal struct dx { }
    internal struct dz { }
    internal struct ea { }
    internal struct ec { }
    internal struct ed { }
    internal struct ee { }
    internal struct ef { }
    internal struct ei { }
    internal struct ek { }
    internal struct em { }
    internal struct en { }
    internal struct eo { }
    internal struct ep { }
    internal struct er { }
    internal struct es { }
    internal struct et { }
    internal struct eu { }
    internal struct ew { }
    internal struct ex { }
    internal struct ey { }
    internal struct ez { }
    internal struct fc { }
    internal struct fh { }
    internal struct fi { }
}
