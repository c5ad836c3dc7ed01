/*
 * Connects native callers to GemBox.Spreadsheet through raw structures whose fields are read at
 * fixed byte offsets. File, worksheet and used-range objects are reached through GCHandles stored
 * in those structures; worksheets are counted and indexed over Worksheet-type sheets only; cell
 * values are typed, or written under per-format row and column limits; used ranges and their
 * bounds are computed once and cached. Alongside sit native helpers: a three-word wide string
 * (buffer, length, capacity), a wstring whose characters stay inline until its capacity reaches 8,
 * BSTR and VARIANT builders, 32-byte-aligned allocation for large blocks, and tree teardown. The
 * rest handles module start-up, unload and exit callbacks kept in encoded, growable lists under a
 * reference-counted Monitor lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using ATL;
using GemBox.Spreadsheet;
using e;
using ni.dsc;
using ni.usi.easyImpl.ExcelReader;
using ni.util.str;
using std;
using msclr.interop.details;

internal unsafe partial class Module
{
#nullable disable
    /// <summary>
    /// Start-up progress marker; like NativeProgress, PerProcessProgress and PerAppDomainProgress,
    /// it has a Reset method that puts it back to Progress.NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress VtablesProgress;
    /// <summary>
    /// Set to 1 by the first DomainUnload that finds Initialized nonzero; the Interlocked.Exchange
    /// there lets the per-domain teardown run once even if the event fires again.
    /// </summary>
    [FixedAddressValueType]
    internal static int Uninitialized;
    [FixedAddressValueType]
    internal static Progress NativeProgress;
    /// <summary>
    /// DomainUnload does nothing while this is 0; ResetInitialized clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int Initialized;
    [FixedAddressValueType]
    internal static Progress PerProcessProgress;
    [FixedAddressValueType]
    internal static bool IsDefaultDomain;
    [FixedAddressValueType]
    internal static Progress PerAppDomainProgress;
    /// <summary>
    /// End of the per-domain exit-callback list. Like __onexitbegin_app_domain it holds an address
    /// encoded by EncodePointer, so it has to pass through DecodePointer before use, as
    /// _atexit_helper does.
    /// </summary>
    [FixedAddressValueType]
    internal static void** __onexitend_app_domain;
    /// <summary>
    /// Raw pointer form of the GCHandle to the global lock object, turned back into a handle by
    /// GetLockHandle; null means no handle has been stored.
    /// </summary>
    [FixedAddressValueType]
    internal static void* LockHandle;
    /// <summary>
    /// Count of AllocGlobalLock calls not yet matched by DeallocGlobalLock. AddLockRef restarts it
    /// at 0 when it creates the lock object, and ReleaseLockRef frees the lock when it returns to
    /// 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int LockRefCount;
    /// <summary>
    /// Capacity of the per-domain exit list counted in 4-byte entries, not bytes;
    /// _initatexit_app_domain starts it at 32 for a 128-byte block.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    [FixedAddressValueType]
    internal static void** __onexitbegin_app_domain;

    /// <summary>
    /// EncodePointer and DecodePointer wrap every pointer kept in the exit-callback lists; a stored
    /// value is only usable after decoding.
    /// </summary>
    [DllImport("KERNEL32.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* EncodePointer(void* _Ptr);

    /// <summary>
    /// ATL module lifetime entry points, each working on a caller-owned CAtlComModule block.
    /// </summary>
    [DllImport("atl.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern CAtlComModule* AtlComModuleConstruct(CAtlComModule* module);

    [DllImport("atl.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void AtlComModuleDestruct(CAtlComModule* module);

    [DllImport("atl.dll", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void AtlComModuleTerm(CAtlComModule* module);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int WideCharToMultiByte([In] uint codePage, [In] uint flags, [In] ushort* wideString, [In] int wideLength, [Out] sbyte* multiByteString, [In] int multiByteLength, [In] sbyte* defaultChar, [In, Out] int* usedDefaultChar);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void free(void* memory);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* malloc(uint size);

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void SysFreeString([In] ushort* bstr);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxDetectRethrow(void* exceptionPointers);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __CxxUnregisterExceptionObject(void* exceptionObject, int rethrow);

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint SysStringByteLen([In] ushort* bstr);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxExceptionFilter(void* exceptionPointers, void* type, [In] int adjectives, [In] void* handler);

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ushort* SysAllocStringByteLen([In] sbyte* source, [In] uint length);

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ushort* SysAllocString([In] ushort* source);

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int VariantCopy([In, Out] tagVARIANT* destination, [In] tagVARIANT* source);

    /// <summary>
    /// The size is ignored; the block goes to the plain delete overload.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static void delete(void* memory, uint size)
    {
        delete(memory);
    }

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* memory, nothrow_t* tag);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* memory);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Xlength_error(sbyte* message);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Xout_of_range(sbyte* message);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Xbad_alloc();

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* @new(uint size, nothrow_t* tag);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* @new(uint size);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxRegisterExceptionObject(void* exceptionPointers, void* storage);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* memmove(void* destination, void* source, uint count);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DeleteArray(void* memory, uint size);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DeleteArray(void* memory);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_destroy(__std_exception_data* data);

    /// <summary>
    /// Creates an empty string: a 2-byte buffer holding only the terminator, length 0 and capacity
    /// 0. Words 0, 1 and 2 of a WideString are buffer pointer, length and capacity, the layout
    /// every helper here reads and writes directly.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static WideString* StringConstruct(WideString* self)
    {
        ushort* buffer = (ushort*)@new(2U);
        if (null == buffer)
        {
            _Xbad_alloc();
        }
        *buffer = 0;
        *(int*)self = (int)buffer;
        *((int*)self + 1) = 0;
        *((int*)self + 2) = 0;
        return self;
    }

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern WideString* StringConstruct(WideString* self, WideString* left, WideString* right);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern WideString* StringConstruct(WideString* self, WideString* other);

    /// <summary>
    /// Measures text up to its terminator, then sizes the new string exactly and copies the
    /// characters; StringResize has already written the terminator. For "abc" the loop stops at
    /// length 3, StringResize allocates room for 4 characters, and 6 bytes are copied. text must
    /// not be null.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static WideString* StringConstruct(WideString* self, [In] ushort* text)
    {
        uint length = 0;
        while (0 != text[length])
        {
            length += 1;
        }
        StringConstruct(self);
        StringResize(self, length, 0, WideString.BufferStrategy.Exact);
        memmove(StringGetBuffer(self, 0U), text, length * 2);
        return self;
    }

    /// <summary>
    /// Frees the buffer and zeroes all three words, leaving a null buffer rather than the
    /// one-character empty form StringConstruct creates, so the string has to be constructed again
    /// before other helpers use it.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static void StringDestruct(WideString* self)
    {
        delete((void*)*((uint*)self));
        *(int*)self = 0;
        *((int*)self + 1) = 0;
        *((int*)self + 2) = 0;
    }

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern WideString* StringAssign(WideString* self, [In] ushort* text);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern WideString* StringAssign(WideString* self, [In] ushort* text, uint length);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern WideString* StringAppend(WideString* self, [In] ushort* text);

    [SuppressUnmanagedCodeSecurity]
    internal static ushort* StringCStr(WideString* self)
    {
        return (ushort*)*((uint*)self);
    }

    /// <summary>
    /// Adds offset in characters, not bytes, to the buffer pointer in word 0.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static ushort* StringGetBuffer(WideString* self, uint offset)
    {
        return (ushort*)*((uint*)self) + offset;
    }

    /// <summary>
    /// Lexicographic order by code unit: the common prefix decides, and if it is equal the shorter
    /// string is less. "ab" vs "abc" compares 2 equal characters, then 2 &lt; 3 gives true; "b" vs
    /// "abc" gives false at the first character.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool StringLess(WideString* left, WideString* right)
    {
        uint leftLength = StringLength(left);
        uint rightLength = StringLength(right);
        int result = CompareChars(StringCStr(left), StringCStr(right), leftLength < rightLength ? leftLength : rightLength);
        return result < 0 || 0 == result && leftLength < rightLength;
    }

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int StringCompare(WideString* self, [In] ushort* text);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int StringCompareNoCase(WideString* self, [In] ushort* text);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int StringCompareNoCase(WideString* self, WideString* other);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint StringCapacity(WideString* self);

    /// <summary>
    /// Length in characters, held in word 1.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static uint StringLength(WideString* self)
    {
        return (uint)(*((int*)self + 1));
    }

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern WideString* StringSubstr(WideString* self, [In] WideString* result, [In] uint offset, [In] uint count);

    /// <summary>
    /// Naive scan from offset, comparing count characters at each position, returning npos when
    /// nothing matches or offset is past the end. Searching "lo" in "hello" from 0 tries positions
    /// 0 to 3 and returns 3.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static uint StringFind(WideString* self, [In] WideString* search, [In] uint offset)
    {
        uint size = StringLength(self);
        uint count = StringLength(search);
        // An empty search text matches at offset while offset is not past the end.
        for (uint position = offset; position <= size && count <= size - position; position += 1)
        {
            if (0 == CompareChars(StringGetBuffer(self, position), StringCStr(search), count))
            {
                return position;
            }
        }
        return npos;
    }

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint StringFind(WideString* self, ushort ch, [In] uint offset);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint StringReverseFind(WideString* self, [In] WideString* search, [In] uint offset);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint StringFindFirstOf(WideString* self, [In] WideString* search, [In] uint offset);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint StringFindLastOf(WideString* self, [In] WideString* search, [In] uint offset);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern WideString* StringReserve(WideString* self, [In] uint length, [In] uint capacity, WideString.BufferStrategy strategy);

    /// <summary>
    /// Replaces count characters at offset with replacementCount characters of replacement taken
    /// from replacementOffset, building a fresh buffer each time. An offset past the end of either
    /// string throws ArgumentOutOfRangeException.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static WideString* StringReplace(WideString* self, [In] uint offset, [In] uint count, [In] WideString* replacement, [In] uint replacementOffset, [In] uint replacementCount)
    {
        uint size = StringLength(self);
        uint replacementSize = StringLength(replacement);
        if (offset > size || replacementOffset > replacementSize)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
        // npos, or any count past the end, stops at the end of its string.
        count = count < size - offset ? count : size - offset;
        replacementCount = replacementCount < replacementSize - replacementOffset ? replacementCount : replacementSize - replacementOffset;
        // The text is built in a new buffer, so the replacement may be self.
        uint newSize = size - count + replacementCount;
        // Example: "abcdef" with offset 2, count 2 and replacement "XYZ" gives newSize 6 - 2 + 3 =
        // 7, and the buffer becomes "ab" + "XYZ" + "ef" plus a terminator.
        ushort* buffer = (ushort*)@new((newSize + 1) * 2);
        if (null == buffer)
        {
            _Xbad_alloc();
        }
        memmove(buffer, StringCStr(self), offset * 2);
        memmove(buffer + offset, StringGetBuffer(replacement, replacementOffset), replacementCount * 2);
        memmove(buffer + offset + replacementCount, StringGetBuffer(self, offset + count), (size - offset - count) * 2);
        buffer[newSize] = 0;
        // The old buffer is freed only after all three copies, because replacement may read from
        // it; the capacity then equals the new length exactly.
        delete((void*)StringCStr(self));
        *(int*)self = (int)buffer;
        *((int*)self + 1) = (int)newSize;
        *((int*)self + 2) = (int)newSize;
        return self;
    }

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool StringIsEmpty(WideString* self);

    /// <summary>
    /// Sets the length to length, padding new positions with fill and writing a terminator at the
    /// end in every case. The buffer is replaced only when length exceeds the capacity, and the new
    /// block has room for newCapacity characters plus the terminator.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static void StringResize(WideString* self, [In] uint length, [In] ushort fill, WideString.BufferStrategy strategy)
    {
        uint size = StringLength(self);
        uint capacity = (uint)(*((int*)self + 2));
        if (length > capacity)
        {
            // Exact takes just the room asked for; Grow at least doubles the capacity.
            uint newCapacity = length;
            // Example: capacity 4 and length 6 under Grow gives 8, since 8 > 6; under Exact, or
            // when doubling would not reach length (capacity 4, length 10), the capacity becomes
            // exactly length.
            if (WideString.BufferStrategy.Grow == strategy && capacity * 2 > length)
            {
                newCapacity = capacity * 2;
            }
            ushort* buffer = (ushort*)@new((newCapacity + 1) * 2);
            if (null == buffer)
            {
                _Xbad_alloc();
            }
            // Copies size + 1 characters so the old terminator comes along; when growing, the fill
            // loop below overwrites it.
            memmove(buffer, StringCStr(self), (size + 1) * 2);
            delete((void*)StringCStr(self));
            *(int*)self = (int)buffer;
            *((int*)self + 2) = (int)newCapacity;
        }
        ushort* chars = StringCStr(self);
        for (uint i = size; i < length; i += 1)
        {
            chars[i] = fill;
        }
        // Shrinking only moves the terminator; the buffer and capacity stay.
        chars[length] = 0;
        *((int*)self + 1) = (int)length;
    }

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void VariantInit([Out] tagVARIANT* variant);

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int SafeArrayGetElement([In, Out] tagSAFEARRAY* array, [In, Out] int* indices, [Out] void* element);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int wcsicmp(ushort* left, ushort* right);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int* _errno();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* __RTDynamicCast(void* obj, int vfDelta, void* sourceType, void* targetType, int isReference);

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int MultiByteToWideChar([In] uint codePage, [In] uint flags, [In] sbyte* multiByteString, [In] int multiByteLength, [Out] ushort* wideString, [In] int wideLength);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo();

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint SysStringLen([In] ushort* bstr);

    /// <summary>
    /// Turns an HRESULT into a managed exception through Marshal.ThrowExceptionForHR; every caller
    /// here passes a failure code, so the call ends in an exception.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static void _com_issue_error(int hresult)
    {
        Marshal.ThrowExceptionForHR(hresult);
    }

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int VariantChangeType([In, Out] tagVARIANT* destination, [In] tagVARIANT* source, [In] ushort flags, [In] ushort type);

    [DllImport("OLEAUT32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int VariantClear([In, Out] tagVARIANT* variant);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void StoreFlag(byte* target, byte value);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern bs* InitStreamState(bs* self, [MarshalAs(UnmanagedType.U1)] bool value);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* _getFiberPtrId();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep([In] uint milliseconds);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __FrameUnwindFilter([In, Out] _EXCEPTION_POINTERS* exceptionPointers);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [return: MarshalAs(UnmanagedType.U1)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern bool _Init_thread_wait(uint timeout);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_notify();

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_unlock();

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _Init_thread_lock();

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// Registers DestroyAtlComModule on the module exit list through _atexit_m.
    /// </summary>
    internal static void RegisterStaticCleanup()
    {
        _atexit_m(&DestroyAtlComModule);
    }

    internal static void* Allocate(uint _Count, uint _Sz, [MarshalAs(UnmanagedType.U1)] bool _Try_aligned_allocation)
    {
        if (0U == _Count)
        {
            return null;
        }
        // Dividing instead of multiplying keeps the check itself from overflowing: with _Sz 8, any
        // count above 536870911 is rejected.
        if (uint.MaxValue / _Sz < _Count)
        {
            _Xbad_alloc();
        }
        uint _Total_size = _Count * _Sz;
        void* _Ptr;
        // Blocks of 4096 bytes or more get 32-byte alignment when asked for: the 35 extra bytes
        // cover up to 31 bytes of padding plus a 4-byte slot for the original address.
        if (_Try_aligned_allocation && 4096U <= _Total_size)
        {
            uint _Alloc_size = _Total_size + 35;
            // Catches wraparound when adding 35 to a size near uint.MaxValue.
            if (_Alloc_size <= _Total_size)
            {
                _Xbad_alloc();
            }
            uint _Ptr_container = (uint)@new(_Alloc_size);
            if (0U == _Ptr_container)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            // Rounds up to a multiple of 32 past the 4-byte slot and stores the raw block address
            // just below the result. Example: container 0x1004 plus 35 is 0x1027, masked to
            // 0x1020, with 0x1004 written at 0x101C.
            _Ptr = (void*)(_Ptr_container + 35 & 0xFFFFFFE0);
            *((uint*)((nint)_Ptr - (nint)4)) = _Ptr_container;
        }
        else
        {
            _Ptr = @new(_Total_size);
            if (null == _Ptr)
            {
                _invalid_parameter_noinfo_noreturn();
            }
        }
        return _Ptr;
    }

    /// <summary>
    /// Undoes Allocate; the same _Count and _Sz have to be passed, because any block of 4096 bytes
    /// or more is treated as coming from the aligned path. Such a pointer must be 32-byte aligned
    /// and its stored container address must lie 4 to 35 bytes below it, otherwise
    /// _invalid_parameter_noinfo_noreturn is called.
    /// </summary>
    internal static void Deallocate(void* _Ptr, uint _Count, uint _Sz)
    {
        if (_Count > uint.MaxValue / _Sz)
        {
            _invalid_parameter_noinfo_noreturn();
        }
        if (4096U <= _Count * _Sz)
        {
            if (((nint)_Ptr & 31) != 0)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            uint _Ptr_container = *((uint*)((nint)_Ptr - (nint)4));
            if (!(_Ptr_container < (uint)_Ptr))
            {
                _invalid_parameter_noinfo_noreturn();
            }
            // With the earlier example the offset is 0x1020 - 0x1004 = 28, inside the accepted 4
            // to 35 range.
            uint _Offset = (uint)((int)_Ptr - (int)_Ptr_container);
            if (4 > _Offset)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            if (_Offset > 35)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            _Ptr = (void*)_Ptr_container;
        }
        delete(_Ptr);
    }

    /// <summary>
    /// Copies a null-terminated UTF-16 string into a temporary BSTR, reads it as a managed string
    /// and frees the BSTR. MarshalString and ConvertToString repeat the same steps.
    /// </summary>
    internal static string ToManagedString(ushort* _from_obj)
    {
        string valueOut;
        ushort* bstrFromNet = SysAllocString(_from_obj);
        valueOut = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((IntPtr)bstrFromNet);
        SysFreeString(bstrFromNet);
        return valueOut;
    }

    /// <summary>
    /// Joins the third, first, fourth and second array entries with hyphens and passes the result
    /// to SpreadsheetInfo.SetLicense; ApplyLicense builds the same string.
    /// </summary>
    internal static void SetLicense()
    {
        string[] strArrays = new string[] { "KEY1", "KEY2", "KEY3", "KEY4" };
        string str1 = "-";
        SpreadsheetInfo.SetLicense(string.Concat(strArrays[2], str1, strArrays[0], str1, strArrays[3], str1, strArrays[1]));
    }

    /// <summary>
    /// Only sheets of type SheetType.Worksheet pass; the worksheet count, index and name lookups
    /// use this test to skip every other sheet type.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsWorksheet(ExcelWorksheet worksheet)
    {
        return SheetType.Worksheet == worksheet.Type;
    }

    /// <summary>
    /// Classifies a path by the text after its last dot, ignoring case: .xls gives Xls, .xlsx and
    /// .xlsm give Xlsx, .ods gives Ods, anything else Unknown. The dot is searched in the whole
    /// path, so "C:\data.v2\book" yields ".v2\book" and Unknown; a path with no dot is Unknown.
    /// </summary>
    internal static enumSpreadsheetType GetSpreadsheetType(ushort* fullpath)
    {
        string ext;
        string path = ToManagedString(fullpath);
        int pos = path.LastIndexOf(".");
        if (-1 == pos)
        {
            return enumSpreadsheetType.Unknown;
        }
        else
        {
            ext = path.Substring(pos);
            if (0 == string.Compare(".xls", ext, true))
            {
                return enumSpreadsheetType.Xls;
            }
            else if (0 != string.Compare(".xlsx", ext, true) && 0 != string.Compare(".xlsm", ext, true))
            {
                enumSpreadsheetType result = enumSpreadsheetType.Unknown;
                if (0 == string.Compare(".ods", ext, true))
                {
                    result = enumSpreadsheetType.Ods;
                }
                return result;
            }
            else
            {
                return enumSpreadsheetType.Xlsx;
            }
        }
    }

    internal static void Init()
    {
        RegisterResolverAndLicense();
    }

    /// <summary>
    /// Returns the same failure HRESULT on every call and leaves ppvObj untouched, so no other
    /// interface can be obtained from this object.
    /// </summary>
    internal static int QueryInterface(ExcelFileC* self, _GUID* iid, void** ppvObj)
    {
        return -2147467263;
    }

    /// <summary>
    /// The reference count is word 2 of ExcelFileC.
    /// </summary>
    internal static uint AddRef(ExcelFileC* self)
    {
        *((int*)self + 2) += 1;
        return (uint)(*((int*)self + 2));
    }

    /// <summary>
    /// Counts only Worksheet-type sheets, so the result matches the numbering used by GetWorksheet
    /// and GetWorksheetIndex. The ExcelFile is reached through the handle at byte offset 4.
    /// </summary>
    internal static uint GetWorksheetsCount(ExcelFileC* self)
    {
        uint result = 0;
        IEnumerator<ExcelWorksheet> enumerator = GetExcelFile((ExcelFileHandle*)((int)self + 4)).Worksheets.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                if (IsWorksheet(enumerator.Current))
                {
                    result += 1;
                }
            }
        }
        finally
        {
            if (null != enumerator)
                enumerator.Dispose();
        }
        return result;
    }

    /// <summary>
    /// Maps worksheetIndex, counted over Worksheet-type sheets only, to a sheet and wraps it in a
    /// new 36-byte ExcelWorksheetC. Example: sheets [worksheet, other type, worksheet] with
    /// worksheetIndex 1 skip the middle sheet and return the one at position 2. An index past the
    /// last worksheet returns null.
    /// </summary>
    internal static IExcelWorksheet* GetWorksheet(ExcelFileC* self, uint worksheetIndex)
    {
        uint index;
        uint readableWorksheetIndex = 0;
        for (index = 0;
            index < (uint)GetExcelFile((ExcelFileHandle*)((int)self + 4)).Worksheets.Count;
            index += 1)
        {
            ExcelWorksheet worksheet = GetExcelFile((ExcelFileHandle*)((int)self + 4)).Worksheets[(int)index];
            if (IsWorksheet(worksheet))
            {
                if (readableWorksheetIndex == worksheetIndex)
                {
                    ExcelWorksheetC* result = (ExcelWorksheetC*)@new(36U);
                    // constructed stays false only if ConstructWorksheet throws; the finally block
                    // then frees the 36 bytes so the half-built object does not leak. A null
                    // result from @new skips construction and returns null.
                    bool constructed = false;
                    try
                    {
                        IExcelWorksheet* worksheetPtr = null;
                        if (null != result)
                        {
                            worksheetPtr = (IExcelWorksheet*)ConstructWorksheet(result, worksheet, (int)worksheetIndex);
                        }
                        constructed = true;
                        return worksheetPtr;
                    }
                    finally
                    {
                        if (!constructed)
                        {
                            delete((void*)result, 36U);
                        }
                    }
                }
                readableWorksheetIndex += 1;
            }
        }
        return null;
    }

    /// <summary>
    /// Matches the name against Worksheet-type sheets with an ordinal, case-insensitive comparison;
    /// index grows only for non-matching worksheets, so it is in the same numbering as
    /// GetWorksheet. uint.MaxValue means no sheet matched.
    /// </summary>
    internal static uint GetWorksheetIndex(ExcelFileC* self, ushort* name)
    {
        string worksheetName = ToManagedString(name);
        uint index = 0;
        bool found = false;
        IEnumerator<ExcelWorksheet> enumerator = GetExcelFile((ExcelFileHandle*)((int)self + 4)).Worksheets.GetEnumerator();

        try
        {
            while (enumerator.MoveNext())
            {
                ExcelWorksheet current = enumerator.Current;

                if (IsWorksheet(current))
                {
                    if (worksheetName.Equals(current.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                    index += 1;
                }
            }
        }
        finally
        {
            if (null != enumerator)
                enumerator.Dispose();
        }

        return found ? index : uint.MaxValue;
    }

    /// <summary>
    /// Converts a cell reference through CellRange.PositionToRowColumn. Any exception is swallowed;
    /// r and col are preset to 0 so both outputs are written even when parsing fails.
    /// </summary>
    internal static void PositionToRowColumn(
        ExcelFileC* self,
        [In] ushort* position,
        [Out] int* row,
        [Out] int* column)
    {
        int col, r;
        string pos = ToManagedString(position);
        r = 0;
        col = 0;

        try
        {
            CellRange.PositionToRowColumn(pos, out r, out col);
        }
        catch (Exception)
        {
        }

        *row = r;
        *column = col;
    }

    /// <summary>
    /// Frees, with the array form of delete, the pointer held in the buffer's first word.
    /// </summary>
    internal static void FreeBuffer(msclr.interop.details.char_buffer* self)
    {
        DeleteArray((void*)*((int*)self));
    }

    /// <summary>
    /// The first word of an ExcelFileHandle holds a GCHandle as a raw pointer; casting it back and
    /// reading Target yields the ExcelFile. The handle must not have been freed by FreeExcelFile.
    /// </summary>
    [SecuritySafeCritical]
    internal static ExcelFile GetExcelFile([In] ExcelFileHandle* self)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        return (ExcelFile)handle.Target;
    }

    /// <summary>
    /// Frees the GCHandle and zeroes the stored word.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void FreeExcelFile([In] ExcelFileHandle* self)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        handle.Free();
        *((int*)self) = 0;
    }

    /// <summary>
    /// Compares the 16 bytes of two GUIDs one by one; returns 1 when all match and 0 at the first
    /// difference.
    /// </summary>
    internal static int IsEqualGUID([In] _GUID* rguid1, [In] _GUID* rguid2)
    {
        byte* left = (byte*)rguid1;
        byte* right = (byte*)rguid2;
        for (int i = 0; i < 16; i++)
        {
            if (left[i] != right[i])
            {
                return 0;
            }
        }
        return 1;
    }

    internal static void delete(void* memory, void* place)
    {
    }

    /// <summary>
    /// Compares _Count UTF-16 code units and returns -1 or 1 by the first differing unit, compared
    /// as unsigned, or 0 if all match. Example: "abd" vs "abc" with count 3 differs at index 2, 'd'
    /// is not below 'c', so the result is 1. A count of 0 returns 0 without reading either pointer.
    /// </summary>
    internal static int CompareChars([In] ushort* _First1, [In] ushort* _First2, [In] uint _Count)
    {
        ushort* left = _First1;
        ushort* right = _First2;
        uint remaining = _Count;
        int result = 0;

        while (0 < remaining)
        {
            if (*left != *right)
            {
                var sign = -1;
                if ((uint)(*left) >= (uint)(*right))
                {
                    sign = -sign;
                }
                result = sign;
                break;
            }
            left = (ushort*)((nint)left + 2);
            right = (ushort*)((nint)right + 2);
            remaining = remaining - 1;
        }
        return result;
    }

    internal static string MarshalString(ushort* _from_obj)
    {
        string valueOut;
        ushort* bstrFromNet = SysAllocString(_from_obj);
        valueOut = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((IntPtr)bstrFromNet);
        SysFreeString(bstrFromNet);
        return valueOut;
    }

    internal static void ApplyLicense()
    {
        string[] strArrays = new string[] { "KEY1", "KEY2", "KEY3", "KEY4" };
        string str1 = "-";
        SpreadsheetInfo.SetLicense(string.Concat(strArrays[2], str1, strArrays[0], str1, strArrays[3], str1, strArrays[1]));
    }

    /// <summary>
    /// XmlParam begins with a WideString, and that string is the only part destroyed here.
    /// </summary>
    internal static void DestroyXmlParam(XmlParam* self)
    {
        StringDestruct((WideString*)self);
    }

    /// <summary>
    /// Builds the 12-byte payload: word 0 the BSTR copy of s, word 1 a second buffer pointer set to
    /// null, word 2 a count of 1. A failed SysAllocString for a non-null s, or a failed 12-byte
    /// allocation, ends in _com_issue_error; a null s gives a payload with a null BSTR.
    /// </summary>
    internal static _bstr_t* BstrFromString(_bstr_t* self, ushort* s)
    {
        _bstr_t.Data_t* data = (_bstr_t.Data_t*)@new(12U);
        _bstr_t.Data_t* result;
        bool constructed = false;
        try
        {
            if (null != data)
            {
                *((int*)data + 1) = 0;
                *((int*)data + 2) = 1;
                ushort* copy = SysAllocString(s);
                *(int*)data = (int)copy;
                if (null == copy && null != s)
                {
                    _com_issue_error(-2147024882);
                }
                result = data;
                constructed = true;
            }
            else
            {
                result = null;
                constructed = true;
            }
        }
        finally
        {
            // constructed is false here only when _com_issue_error threw, and the payload block is
            // then freed before the exception leaves.
            if (!constructed)
            {
                delete((void*)data, 12U);
            }
        }
        *(int*)self = (int)result;
        // The payload pointer is stored before this check, so self holds null when the error is
        // raised.
        if (null == result)
        {
            _com_issue_error(-2147024882);
        }
        return self;
    }

    /// <summary>
    /// Releases the payload through DataRelease and clears the pointer; a second call finds 0 and
    /// does nothing.
    /// </summary>
    internal static void BstrFree(_bstr_t* self)
    {
        uint data = *((uint*)self);
        if (0 != data)
        {
            DataRelease(data);
            *((int*)self) = 0;
        }
    }

    /// <summary>
    /// Builds the new payload from DataConcat of self and s before touching self, then releases the
    /// old payload and installs the new one. The concatenation therefore reads the old contents
    /// while they are still alive, and a failure leaves self as it was.
    /// </summary>
    internal static _bstr_t* BstrAppend(_bstr_t* self, _bstr_t* s)
    {
        _bstr_t.Data_t* data = (_bstr_t.Data_t*)@new(12U);
        _bstr_t.Data_t* result;
        bool constructed = false;

        try
        {
            if (null != data)
            {
                result = DataConcat(data, self, s);
                constructed = true;
            }
            else
            {
                result = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                delete((void*)data, 12U);
            }
        }
        if (null == result)
        {
            _com_issue_error(-2147024882);
        }
        uint oldData = *((uint*)self);
        if (0 != oldData)
        {
            DataRelease(oldData);
            *((int*)self) = 0;
        }
        *(int*)self = (int)result;
        return self;
    }

    /// <summary>
    /// Returns the address of the payload's BSTR slot so a callee can write a BSTR into it,
    /// creating an empty payload first when self has none. The cast works because the BSTR is word
    /// 0 of Data_t.
    /// </summary>
    internal static ushort** BstrGetAddress(_bstr_t* self)
    {
        if (0 == *((int*)self))
        {
            _bstr_t.Data_t* data = (_bstr_t.Data_t*)@new(12U);
            _bstr_t.Data_t* result;
            bool constructed = false;
            try
            {
                if (null != data)
                {
                    result = DataInit(data, null, false);
                    constructed = true;
                }
                else
                {
                    result = null;
                    constructed = true;
                }
            }
            finally
            {
                if (!constructed)
                {
                    delete((void*)data, 12U);
                }
            }
            *(int*)self = (int)result;
            if (null == result)
            {
                _com_issue_error(-2147024882);
            }
        }
        return (ushort**)*((int*)self);
    }

    /// <summary>
    /// Clears the second buffer pointer and sets the count to 1. With fCopy the BSTR is duplicated
    /// by its byte length, so embedded null characters are kept; otherwise the payload takes bstr
    /// as it is. Example: a BSTR of 6 bytes is copied as exactly 6 bytes.
    /// </summary>
    internal static _bstr_t.Data_t* DataInit(_bstr_t.Data_t* self, [In] ushort* bstr, [In, MarshalAs(UnmanagedType.U1)] bool fCopy)
    {
        *((int*)self + 1) = 0;
        *((int*)self + 2) = 1;
        if (fCopy && null != bstr)
        {
            ushort* ptr = SysAllocStringByteLen((sbyte*)bstr, SysStringByteLen(bstr));
            *(int*)self = (int)ptr;
            if (null == ptr)
            {
                _com_issue_error(-2147024882);
            }
        }
        else
        {
            *(int*)self = (int)bstr;
        }
        return self;
    }

    /// <summary>
    /// Frees the BSTR with SysFreeString and the second buffer with the array form of delete,
    /// zeroing each, so a repeated call frees nothing.
    /// </summary>
    internal static void DataFree(_bstr_t.Data_t* self)
    {
        uint bstr = *((uint*)self);
        if (0 != bstr)
        {
            SysFreeString((ushort*)bstr);
            *(int*)self = 0;
        }
        uint buffer = *((uint*)self + 1);
        if (0 != buffer)
        {
            DeleteArray((void*)buffer);
            *((int*)self + 1) = 0;
        }
    }

    /// <summary>
    /// Builds a variant from a short, writing the type code in the first 2 bytes and the value at
    /// byte 8. Code 2 stores the value unchanged; code 11 stores -1 for any nonzero value and 0 for
    /// zero; any other code raises an error through _com_issue_error. Example: sSrc 5 with code 11
    /// stores -1.
    /// </summary>
    internal static _variant_t* VariantFrom(_variant_t* self, [In] short sSrc, [In] ushort vtSrc)
    {
        switch (vtSrc)
        {
            case 2:
                *((ushort*)self) = 2;
                *((short*)self + 4) = sSrc;
                return self;
            case 11:
                break;
            default:
                _com_issue_error(-2147024809);
                break;
        }
        *((ushort*)self) = 11;
        int boolValue = -1;
        if (0 == sSrc)
        {
            // ~(-1) is 0, so only a zero input yields 0.
            boolValue = ~boolValue;
        }
        *((short*)self + 4) = (short)boolValue;
        return self;
    }

    /// <summary>
    /// Same scheme for an int: codes 3 and 10 store the int at byte 8, code 11 stores -1 or 0 as a
    /// 16-bit value, and any other code raises an error.
    /// </summary>
    internal static _variant_t* VariantFrom(_variant_t* self, [In] int lSrc, [In] ushort vtSrc)
    {
        switch (vtSrc)
        {
            case 3:
                break;
            case 10:
                *((ushort*)self) = 10;
                *((int*)self + 2) = lSrc;
                return self;
            case 11:
                break;
            default:
                _com_issue_error(-2147024809);
                break;
        }
        if (11 == vtSrc)
        {
            *((ushort*)self) = 11;
            int boolValue = -1;
            if (0 == lSrc)
            {
                boolValue = ~boolValue;
            }
            *((short*)self + 4) = (short)boolValue;
        }
        else
        {
            *((ushort*)self) = 3;
            *((int*)self + 2) = lSrc;
        }
        return self;
    }

    /// <summary>
    /// Stores the double at byte 8 under code 5 or code 7; any other code raises an error through
    /// _com_issue_error.
    /// </summary>
    internal static _variant_t* VariantFrom(_variant_t* self, [In] double dblSrc, [In] ushort vtSrc)
    {
        switch (vtSrc)
        {
            case 5:
                *((ushort*)self) = 5;
                *((double*)self + 1) = dblSrc;
                return self;
            case 7:
                break;
            default:
                _com_issue_error(-2147024809);
                break;
        }
        *((ushort*)self) = 7;
        *((double*)self + 1) = dblSrc;
        return self;
    }

    /// <summary>
    /// Clears the old contents first so a held string or object is released, then stores a fresh
    /// BSTR copy of pSrc under type 8. A null pSrc stores a null BSTR; a failed copy raises an
    /// error after the type has been set.
    /// </summary>
    internal static _variant_t* VariantAssignString(_variant_t* self, [In] ushort* pSrc)
    {
        ushort* ptr;
        int hresult = VariantClear((tagVARIANT*)self);
        if (hresult < 0)
        {
            _com_issue_error(hresult);
        }
        *((ushort*)self) = 8;
        if (null == pSrc)
        {
            *((int*)self + 2) = 0;
        }
        else
        {
            ptr = SysAllocString(pSrc);
            *((int*)self + 2) = (int)ptr;
            if (null == ptr)
            {
                _com_issue_error(-2147024882);
            }
        }
        return self;
    }

    /// <summary>
    /// Releases the variant's contents with VariantClear; the returned HRESULT is not checked.
    /// </summary>
    internal static void VariantDestroy(_variant_t* self)
    {
        VariantClear((tagVARIANT*)self);
    }

    /// <summary>
    /// ImplicitChannel begins with a WideString, and only that string is freed.
    /// </summary>
    internal static void DestroyImplicitChannel(ImplicitChannel* self)
    {
        StringDestruct((WideString*)self);
    }

    /// <summary>
    /// The channel string sits 8 bytes into the entry; nothing else in the entry is destroyed.
    /// </summary>
    internal static void DestroyChannelEntry(du* self)
    {
        ImplicitChannel* channel = (ImplicitChannel*)((int)self + 8);
        StringDestruct((WideString*)channel);
    }

    /// <summary>
    /// Writes value into the active worksheet of the file held at byte offset 20, with limits
    /// picked by the file type in word 4. Type 1 allows rows up to 1048575 and columns up to 16383,
    /// type 2 up to 65535 and 255, type 3 up to 1048575 and 1023, and any other type only row 0,
    /// column 0. A position outside the limits writes nothing and returns null.
    /// </summary>
    internal static ExcelCell SetCell(ExcelFileWriteC* self, uint row, uint col, object value, [In, MarshalAs(UnmanagedType.U1)] bool bold, [In, MarshalAs(UnmanagedType.U1)] bool italic)
    {
        GemBox.Spreadsheet.ExcelWorksheet worksheet = GetExcelFile((ExcelFileHandle*)((int)self + 20)).Worksheets.ActiveWorksheet;
        GemBox.Spreadsheet.ExcelCell cell = null;
        int fileType = *((int*)self + 4);
        uint maxRow;
        switch (fileType)
        {
            case 1:
                maxRow = 1048575;
                break;
            case 2:
                maxRow = 65535;
                break;
            default:
                int rowLimit;
                if (3 == fileType)
                {
                    rowLimit = 1048575;
                }
                else
                {
                    rowLimit = 0;
                }
                maxRow = (uint)rowLimit;
                break;
        }
        // Example: type 2 with row 70000 fails this test and returns null without touching the
        // sheet.
        if (row <= maxRow)
        {
            uint maxColumn;
            switch (fileType)
            {
                case 1:
                    maxColumn = 16383;
                    break;
                case 2:
                    maxColumn = 255;
                    break;
                default:
                    int columnLimit;
                    if (3 == fileType)
                    {
                        columnLimit = 1023;
                    }
                    else
                    {
                        columnLimit = 0;
                    }
                    maxColumn = (uint)columnLimit;
                    break;
            }
            if (col <= maxColumn)
            {
                cell = worksheet.Cells[(int)row, (int)col];
                cell.Value = value;
                if (bold)
                {
                    // Weight 700 is the bold weight; styles are only set when a flag is true, so a
                    // false flag leaves existing bold or italic in place.
                    cell.Style.Font.Weight = 700;
                }
                if (italic)
                {
                    cell.Style.Font.Italic = true;
                }
                // String values get the "@" number format so the cell is kept as text.
                if (null != value && typeof(string) == value.GetType())
                {
                    cell.Style.NumberFormat = "@";
                }
            }
        }
        return cell;
    }

    internal static int QueryInterface(ExcelFileWriteC* self, _GUID* iid, void** ppvObj)
    {
        return -2147467263;
    }

    internal static uint AddRef(ExcelFileWriteC* self)
    {
        *((int*)self + 1) += 1;
        return (uint)(*((int*)self + 1));
    }

    /// <summary>
    /// Decrements the count in word 1; at 0 or below it frees the ExcelFile handle at offset 20 and
    /// the 24-byte object and returns 0, so self must not be used after the last release.
    /// </summary>
    internal static uint Release(ExcelFileWriteC* self)
    {
        *((int*)self + 1) = *((int*)self + 1) + -1;
        int refCount = *((int*)self + 1);
        if (refCount <= 0)
        {
            FreeExcelFile((ExcelFileHandle*)((int)self + 20));
            delete((void*)self, 24U);
            return 0;
        }
        else
        {
            return (uint)refCount;
        }
    }

    /// <summary>
    /// Copies the container's first word into the iterator result; the other GetHead overloads do
    /// the same for their container types.
    /// </summary>
    internal static dd* GetHead(dz* self, dd* result)
    {
        *(int*)result = *(int*)self;
        return result;
    }

    internal static de* GetHead(ec* self, de* result)
    {
        *(int*)result = *(int*)self;
        return result;
    }

    internal static ea* GetHead(ec* self, ea* result)
    {
        *(int*)result = *(int*)self;
        return result;
    }

    internal static ed* GetHead(ef* self, ed* result)
    {
        *(int*)result = *(int*)self;
        return result;
    }

    internal static ei* GetHead(eh* self, ei* result)
    {
        *(int*)result = *(int*)self;
        return result;
    }

    /// <summary>
    /// Replaces the target of an existing GCHandle in place; the handle itself has to be allocated
    /// already.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static ExcelFileHandle* SetExcelFile([In] ExcelFileHandle* self, ExcelFile t)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        handle.Target = t;
        return self;
    }

    /// <summary>
    /// Zeroes words 0 and 1, then stores the node returned by BuyHeadNode in word 0, leaving word 1
    /// at 0; the other InitTree overloads do the same.
    /// </summary>
    internal static ds* InitTree(ds* self)
    {
        *((int*)self) = 0;
        *((int*)self + 1) = 0;
        *(int*)self = (int)BuyHeadNode((es*)self);
        return self;
    }

    internal static dv* InitTree(dv* self)
    {
        *((int*)self) = 0;
        *((int*)self + 1) = 0;
        *(int*)self = (int)BuyHeadNode((ep*)self);
        return self;
    }

    /// <summary>
    /// Word 5 is the capacity: at 8 or more the characters live on the heap behind word 0,
    /// otherwise inline in the first 16 bytes. The end is that base plus the length in word 4 times
    /// 2 bytes, so a 3-character inline string ends 6 bytes past self.
    /// </summary>
    internal static db* StringEnd(wstring* self, db* result)
    {
        ushort* ptr;
        if (8 <= *((int*)self + 5))
        {
            ptr = *(ushort**)self;
        }
        else
        {
            ptr = (ushort*)self;
        }
        *(int*)result = (int)(*((int*)self + 4) * 2) + (int)ptr;
        return result;
    }

    /// <summary>
    /// Same base choice as StringEnd, without the length offset.
    /// </summary>
    internal static db* StringBegin(wstring* self, db* result)
    {
        ushort* ptr;
        if (8 <= *((int*)self + 5))
        {
            ptr = *(ushort**)self;
        }
        else
        {
            ptr = (ushort*)self;
        }
        *(int*)result = (int)ptr;
        return result;
    }

    /// <summary>
    /// The self-assignment check matters: without it, self would be released by Tidy and then copied
    /// from its own released state.
    /// </summary>
    internal static wstring* MoveAssign(wstring* self, wstring* _Right)
    {
        if (self != _Right)
        {
            Tidy(self, true, 0U);
            AssignRvalue(self, _Right);
        }
        return self;
    }

    internal static void DestroyAllocator(allocator* self)
    {
    }

    /// <summary>
    /// Each FreeHead passes its tree's node size (28, 24, 36, 64 or 40 bytes) with a count of 1;
    /// all are under 4096, so Deallocate takes its plain delete path.
    /// </summary>
    internal static void FreeHead(en* self)
    {
        Deallocate((void*)*(int*)self, 1U, 28);
    }

    internal static void FreeHead(ep* self)
    {
        Deallocate((void*)*(int*)self, 1U, 24);
    }

    internal static void FreeHead(es* self)
    {
        Deallocate((void*)*(int*)self, 1U, 36);
    }

    internal static void FreeHead(et* self)
    {
        Deallocate((void*)*(int*)self, 1U, 64);
    }

    internal static void FreeHead(ex* self)
    {
        Deallocate((void*)*(int*)self, 1U, 40);
    }

    /// <summary>
    /// Clears self, then swaps the first two words with _Right: self takes _Right's nodes and size,
    /// and _Right receives the head and size self had after Clear.
    /// </summary>
    internal static eh* MoveAssign(eh* self, eh* _Right)
    {
        if (self != _Right)
        {
            Clear(self);
            uint size;
            ew* head = *(ew**)self;
            *(int*)self = *(int*)_Right;
            *(int*)_Right = (int)head;
            size = (uint)(*((int*)self + 1));
            *((int*)self + 1) = *((int*)_Right + 1);
            *((int*)_Right + 1) = (int)size;
        }
        return self;
    }

    internal static void DestroyStorage(_String_val._Bxty* self)
    {
    }

    /// <summary>
    /// Orders keys with StringLess, so the ordering is by code unit and case-sensitive.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CompareKeys(eo* self, WideString* _Left, WideString* _Right)
    {
        return StringLess(_Left, _Right);
    }

    /// <summary>
    /// Scans backwards from min(_Off, size - 1) for any character found among the _Count characters
    /// at _Ptr, returning its index or uint.MaxValue. Example: "hello" with set "lo" and _Off
    /// uint.MaxValue starts at index 4 and returns 4 for 'o'; with _Off 3 it returns 3 for 'l'. An
    /// empty set or empty string returns uint.MaxValue.
    /// </summary>
    internal static uint FindLastOf(wstring* self, ushort* _Ptr, uint _Off, uint _Count)
    {
        if (_Count > 0u)
        {
            uint size = (uint)(*((int*)self + 4));
            if (size > 0u)
            {
                uint offset;
                if (_Off < size)
                {
                    offset = _Off;
                }
                else
                {
                    offset = size - 1;
                }
                uint capacity = (uint)(*((int*)self + 5));

                ushort* basePtr;
                if (8u <= capacity)
                {
                    basePtr = *(ushort**)self;
                }
                else
                {
                    basePtr = (ushort*)self;
                }
                ushort* current = (ushort*)((int)(offset * 2u) + (int)basePtr);
                while (true)
                {
                    uint remaining = _Count;
                    ushort* candidate = _Ptr;
                    do
                    {
                        if (*candidate == *current)
                        {
                            return (uint)((int)current - (int)basePtr >> 1);
                        }
                        ++candidate;
                        --remaining;
                    }
                    while (0 < remaining);

                    // Stops after testing index 0 so the pointer never steps in front of the
                    // buffer.
                    if (current == basePtr)
                    {
                        break;
                    }
                    current = (ushort*)((nint)current - 2);
                }
            }
        }
        return uint.MaxValue;
    }

    /// <summary>
    /// Finds the last occurrence of the _Count characters at _Ptr that starts at or before _Off. An
    /// empty pattern returns min(_Off, size); a pattern longer than the string returns
    /// uint.MaxValue. Example: "abcabc" searched for "bc" with _Off uint.MaxValue starts at 6 - 2 =
    /// 4 and returns 4.
    /// </summary>
    internal static uint ReverseFind(wstring* self, ushort* _Ptr, uint _Off, uint _Count)
    {
        uint size;

        if (_Count == 0)
        {
            size = (uint)(*((int*)self + 4));
            uint offset;
            if (_Off >= size)
            {
                offset = size;
            }
            else
            {
                offset = _Off;
            }
            return offset;
        }
        size = (uint)(*((int*)self + 4));
        if (_Count <= size)
        {
            uint maxOffset = size - _Count;
            uint offset;
            if (_Off >= maxOffset)
            {
                offset = maxOffset;
            }
            else
            {
                offset = _Off;
            }
            ushort* basePtr;
            if (8u <= (uint)(*((int*)self + 5)))
            {
                basePtr = *(ushort**)self;
            }
            else
            {
                basePtr = (ushort*)self;
            }
            ushort* current = (ushort*)((int)(offset * 2u) + (int)basePtr);
            // Testing the first character before calling CompareChars skips the full comparison at
            // positions that cannot match.
            while (*current != *_Ptr || CompareChars(current, _Ptr, _Count) != 0)
            {
                if (current == basePtr)
                {
                    return uint.MaxValue;
                }
                current = (ushort*)((nint)current - 2);
            }
            return (uint)((int)current - (int)basePtr >> 1);
        }
        return uint.MaxValue;
    }

    /// <summary>
    /// Forward search for the _Count characters at _Ptr from _Off. An empty pattern returns _Off
    /// while _Off is not past the end; otherwise uint.MaxValue comes back when _Off is at or past
    /// the end, when the pattern does not fit, or when there is no match.
    /// </summary>
    internal static uint Find(wstring* self, ushort* _Ptr, uint _Off, uint _Count)
    {
        if ((_Count == 0) && (_Off <= (uint)(*((int*)self + 4))))
        {
            return _Off;
        }

        uint size = (uint)(*((int*)self + 4));

        if (_Off < size)
        {
            uint remaining = size - _Off;
            if (_Count <= remaining)
            {
                // Number of start positions where the pattern still fits: for size 10, _Off 2 and
                // _Count 3, remaining is 8 and candidates is 6.
                uint candidates = 1u - _Count + remaining;

                ushort* basePtr;
                if (8u <= (uint)(*((int*)self + 5)))
                {
                    basePtr = *(ushort**)self;
                }
                else
                {
                    basePtr = (ushort*)self;
                }
                ushort* start = (ushort*)((int)(_Off * 2u) + (int)basePtr);

                while (candidates != 0)
                {
                    uint left = candidates;
                    ushort* match = start;
                    ushort first = *_Ptr;

                    // Skips ahead to the next position holding the pattern's first character,
                    // using up one candidate for each position passed.
                    while (*match != first)
                    {
                        match = (ushort*)((nint)match + 2);
                        left = left - 1;
                        if (0u >= left)
                        {
                            return uint.MaxValue;
                        }
                    }
                    if (match == null)
                    {
                        return uint.MaxValue;
                    }
                    if (CompareChars(match, _Ptr, _Count) == 0)
                    {
                        return (uint)((int)match - (int)basePtr >> 1);
                    }

                    // Removes the positions scanned plus the failed match position. Example: 6
                    // candidates and a failed match 2 positions past start leave 6 - 1 - 2 = 3,
                    // and the scan resumes just after the match.
                    candidates = (uint)((int)(-1 - ((int)match - (int)start >> 1)) + (int)candidates);
                    start = (ushort*)((nint)match + 2);
                }
            }
        }
        return uint.MaxValue;
    }

    /// <summary>
    /// Shrinking only lowers the length and writes a new terminator, so the capacity is kept.
    /// Growing appends _Ch characters through AppendChars.
    /// </summary>
    internal static void Resize(wstring* self, uint _Newsize, [In] ushort _Ch)
    {
        uint size = (uint)(*((int*)self + 4));
        ushort* basePtr;
        if (_Newsize <= size)
        {
            *((int*)self + 4) = (int)_Newsize;
            if (8u <= (uint)(*((int*)self + 5)))
            {
                basePtr = *(ushort**)self;
            }
            else
            {
                basePtr = (ushort*)self;
            }
            *((ushort*)basePtr + _Newsize) = 0;
        }
        else
        {
            // AppendChars receives the number of characters to add, not the new size.
            AppendChars(self, _Newsize - size, _Ch);
        }
    }

    /// <summary>
    /// Moves _Right into self. An inline string is copied along with its terminator, which is
    /// length + 1 wide characters. A heap string has its pointer taken over, and _Right's pointer
    /// is cleared so the buffer is not freed twice. Afterwards _Right is reset by Tidy.
    /// </summary>
    internal static void AssignRvalue(wstring* self, wstring* _Right)
    {
        if ((uint)(*((int*)_Right + 5)) < 8)
        {
            // A 3-character inline string moves 4 characters, 8 bytes.
            uint length = (uint)(*((int*)_Right + 4) + 1);
            if (length != 0)
            {
                memmove(self, _Right, length << 1);
            }
        }
        else
        {
            if (null != self)
            {
                *((int*)self) = *((int*)_Right);
            }
            *((int*)_Right) = 0;
        }
        *((int*)self + 4) = *((int*)_Right + 4);
        *((int*)self + 5) = *((int*)_Right + 5);
        Tidy(_Right, false, 0U);
    }

    internal static en* InitTree(en* self, eo* _Parg)
    {
        *((int*)self) = 0;
        *((int*)self + 1) = 0;
        *(int*)self = (int)BuyHeadNode(self);
        return self;
    }

    internal static dc* GetHead(dx* self, dc* result)
    {
        *(int*)result = *(int*)self;
        return result;
    }

    /// <summary>
    /// Frees a 24-byte node without destroying anything stored in it.
    /// </summary>
    internal static void FreeNode(ep* self, ek* _Pnode)
    {
        Deallocate(_Pnode, 1u, 24u);
    }

    internal static ez* GetHead(dz* self, ez* result)
    {
        *(int*)result = *(int*)self;
        return result;
    }

    internal static et* InitTree(et* self, eu* _Parg)
    {
        *((int*)self) = 0;
        *((int*)self + 1) = 0;
        *(int*)self = (int)BuyHeadNode(self);
        return self;
    }

    internal static ex* InitTree(ex* self, eo* _Parg)
    {
        *((int*)self) = 0;
        *((int*)self + 1) = 0;
        *(int*)self = (int)BuyHeadNode(self);
        return self;
    }

    /// <summary>
    /// Overwrites _Count characters from _Off with _Ch in place. _Off + _Count has to stay within
    /// the current length; the length and terminator are left as they are.
    /// </summary>
    internal static void Fill(wstring* self, uint _Off, uint _Count, ushort _Ch)
    {
        ushort* basePtr;

        // A single character is written directly; a count of 0 writes nothing.
        if (_Count == 1)
        {
            if (8u <= (uint)(*((int*)self + 5)))
            {
                basePtr = *(ushort**)self;
            }
            else
            {
                basePtr = (ushort*)self;
            }
            *((ushort*)basePtr + _Off) = _Ch;
        }
        else
        {
            if (8u <= (uint)(*((int*)self + 5)))
            {
                basePtr = *(ushort**)self;
            }
            else
            {
                basePtr = (ushort*)self;
            }
            uint remaining = _Count;
            ushort* target = (ushort*)((int)(_Off * 2u) + (int)basePtr);
            if (0 < _Count)
            {
                do
                {
                    *target = _Ch;
                    target = (ushort*)((nint)target + 2);
                    remaining = (uint)((int)remaining - 1);
                }
                while (remaining > 0);
            }
        }
    }

    /// <summary>
    /// Destroys a subtree: it recurses into the node at offset 8, moves on to the node at offset 0,
    /// destroys the WideString 16 bytes into the node and frees the 28-byte node. A nonzero byte at
    /// offset 13 ends the walk, and that node is not freed here.
    /// </summary>
    internal static void EraseSubtree(dx* self, ey* _Rootnode)
    {
        ey* node = _Rootnode;
        if (0 == *((sbyte*)_Rootnode + 13))
        {
            do
            {
                EraseSubtree(self, (ey*)*(int*)((int)node + 8));
                node = (ey*)*(int*)node;
                // The next node was read on the line above, before _Rootnode is freed, because
                // that pointer lives inside the block being freed.
                StringDestruct((WideString*)((int)_Rootnode + 16));
                Deallocate(_Rootnode, 1u, 28u);
                _Rootnode = node;
            }
            while (0 == *((sbyte*)node + 13));
        }
    }

    /// <summary>
    /// Same walk for 24-byte nodes whose value needs no destruction.
    /// </summary>
    internal static void EraseSubtree(dz* self, ek* _Rootnode)
    {
        ek* node = _Rootnode;
        if (0 == *((sbyte*)_Rootnode + 13))
        {
            do
            {
                EraseSubtree(self, (ek*)*(int*)((int)node + 8));
                node = (ek*)*(int*)node;
                Deallocate(_Rootnode, 1u, 24u);
                _Rootnode = node;
            }
            while (0 == *((sbyte*)node + 13));
        }
    }

    /// <summary>
    /// Same walk for 36-byte nodes; the value at offset 16 is released through DestroyMapValue
    /// before the node is freed.
    /// </summary>
    internal static void EraseSubtree(ec* self, er* _Rootnode)
    {
        er* node = _Rootnode;
        if (0 == *((sbyte*)_Rootnode + 13))
        {
            do
            {
                EraseSubtree(self, (er*)*(int*)((int)node + 8));
                node = (er*)*(int*)node;
                DestroyMapValue((eb*)((int)_Rootnode + 16));
                Deallocate(_Rootnode, 1u, 36u);
                _Rootnode = node;
            }
            while (0 == *((sbyte*)node + 13));
        }
    }

    /// <summary>
    /// Same walk for 64-byte nodes; only the channel string 8 bytes into the entry is destroyed, as
    /// in FreeNode for this tree.
    /// </summary>
    internal static void EraseSubtree(ef* self, em* _Rootnode)
    {
        em* node = _Rootnode;
        if (0 == *((sbyte*)_Rootnode + 13))
        {
            do
            {
                EraseSubtree(self, (em*)*(int*)((int)node + 8));
                node = (em*)*(int*)node;
                ee* entry = (ee*)((int)_Rootnode + 16);
                ImplicitChannel* channel = (ImplicitChannel*)((int)entry + 8);
                StringDestruct((WideString*)channel);
                Deallocate(_Rootnode, 1u, 64u);
                _Rootnode = node;
            }
            while (0 == *((sbyte*)node + 13));
        }
    }

    /// <summary>
    /// Does nothing when _Newcap is below the current length or equals the value in word 5. When
    /// Grow reports true, the length is put back and a terminator written after it, so the contents
    /// are kept while the capacity changes.
    /// </summary>
    internal static void Reserve(wstring* self, uint _Newcap)
    {
        uint size = (uint)(*((int*)self + 4));
        if (size <= _Newcap && *((int*)self + 5) != (int)_Newcap)
        {
            uint oldSize = size;
            if (Grow(self, _Newcap, true))
            {
                *((int*)self + 4) = (int)oldSize;
                ushort* basePtr;
                if (8u <= (uint)(*((int*)self + 5)))
                {
                    basePtr = *(ushort**)self;
                }
                else
                {
                    basePtr = (ushort*)self;
                }
                *((ushort*)basePtr + oldSize) = 0;
            }
        }
    }

    /// <summary>
    /// Writes the decimal digits of _UVal backwards into the slots just before _RNext and returns a
    /// pointer to the first digit. Example: 305 writes '5', '0', '3' into the three slots below
    /// _RNext. Zero still writes one '0' because the body runs before the test. Adding 48 turns a
    /// digit value into its character.
    /// </summary>
    internal static ushort* UIntToBuffer(ushort* _RNext, uint _UVal)
    {
        uint value = _UVal;
        do
        {
            --_RNext;
            uint quotient = value / 10;
            *_RNext = (ushort)((int)value - (int)quotient * 10 + 48);
            value = quotient;
        }
        while (value != 0);
        return _RNext;
    }

    /// <summary>
    /// The first MultiByteToWideChar call, with input length -1 and no output buffer, returns the
    /// size needed including the terminator. The string is sized to that, filled, then shrunk by
    /// one so the converted terminator is not counted. Example: "abc" needs 4, is converted into 4
    /// slots and ends with length 3.
    /// </summary>
    internal static void MultiByteToString([In] WideString* target, [In, Out] sbyte* src, [In] uint codepage)
    {
        uint size = (uint)MultiByteToWideChar(codepage, 0, src, -1, null, 0);
        StringResize(target, size, 0, WideString.BufferStrategy.Exact);
        MultiByteToWideChar(codepage, 0, src, -1, StringGetBuffer(target, 0U), (int)size);
        StringResize(target, size - 1, 0, WideString.BufferStrategy.Exact);
    }

    /// <summary>
    /// Builds a node holding key, then hands InsertNode the node and its value at offset 16;
    /// InsertNode writes the outcome into result.
    /// </summary>
    internal static fc* Insert(ef* self, fc* result, du* key)
    {
        em* node = BuyNode((et*)self, key);
        InsertNode(self, result, false, (ee*)((int)node + 16), node);
        return result;
    }

    /// <summary>
    /// Points 14 bytes past self.
    /// </summary>
    internal static dh* GetOffsetIterator(fh* self, dh* result)
    {
        *(int*)result = (int)self + 14;
        return result;
    }

    internal static dh* GetIterator(fh* self, dh* result)
    {
        *(int*)result = (int)self;
        return result;
    }

    internal static fi* InitStringRef(fi* self, WideString* value)
    {
        *(int*)self = (int)value;
        return self;
    }

    /// <summary>
    /// Destroys the value and, when bit 0 of flags is set, also frees the 20-byte object; self is
    /// returned in both cases.
    /// </summary>
    internal static void* DeletingDestructor(eb* self, uint flags)
    {
        DestroyMapValue(self);
        if ((flags & 1u) != 0u)
        {
            delete((void*)self, 20U);
        }
        return self;
    }

    /// <summary>
    /// Releases a node by destroying its channel string at entry offset 8 and freeing its 64 bytes.
    /// </summary>
    internal static void FreeNode([In] ef* self, [In] em* _Newnode)
    {
        ee* entry = (ee*)((int)_Newnode + 16);
        ImplicitChannel* channel = (ImplicitChannel*)((int)entry + 8);
        StringDestruct((WideString*)channel);
        Deallocate(_Newnode, 1u, 64u);
    }

    /// <summary>
    /// Replaces every occurrence of searchString from left to right. Each next search starts just
    /// past the inserted text, so a replacement that contains the search string is not matched
    /// again. Example: "a.b" with "." replaced by ".." finds 1, gives "a..b", then searches from 3
    /// and stops. An empty search string does nothing.
    /// </summary>
    internal static void ReplaceAll([In] WideString* str, [In] WideString* searchString, [In] WideString* replaceString)
    {
        uint position;
        uint searchStringLength = StringLength(searchString);
        if (0U != searchStringLength)
        {
            uint replaceStringLength = StringLength(replaceString);
            position = StringFind(str, searchString, 0U);
            if (npos != position)
            {
                do
                {
                    StringReplace(str, position, searchStringLength, replaceString, 0U, npos);
                    position = StringFind(str, searchString, position + replaceStringLength);
                }
                while (npos != position);
            }
        }
    }

    internal static string ConvertToString(ushort* _from_obj)
    {
        string valueOut;
        ushort* bstrFromNet = SysAllocString(_from_obj);
        valueOut = System.Runtime.InteropServices.Marshal.PtrToStringBSTR((IntPtr)bstrFromNet);
        SysFreeString(bstrFromNet);
        return valueOut;
    }

    /// <summary>
    /// Like the other QueryInterface overloads, returns a fixed failure HRESULT without writing
    /// ppvObj.
    /// </summary>
    internal static int QueryInterface(ExcelWorksheetC* self, _GUID* iid, void** ppvObj)
    {
        return -2147467263;
    }

    /// <summary>
    /// The reference count is word 3 of ExcelWorksheetC; word 4 holds the index returned by
    /// GetIndex.
    /// </summary>
    internal static uint AddRef(ExcelWorksheetC* self)
    {
        *((int*)self + 3) += 1;
        return (uint)(*((int*)self + 3));
    }

    internal static int GetIndex(ExcelWorksheetC* self)
    {
        return *((int*)self + 4);
    }

    /// <summary>
    /// Reads the cell through the ExcelWorksheet handle at byte offset 4 and maps the runtime type
    /// of its value to enumDataType. A null cell or value gives Empty, decimal is reported as
    /// Double, and any type not listed, such as bool, also gives Empty.
    /// </summary>
    internal static enumDataType GetCellDataType(ExcelWorksheetC* self, int row, int column)
    {
        System.Type type;
        object obj;
        GemBox.Spreadsheet.ExcelCell mycells;

        mycells = GetExcelWorksheet((ExcelWorksheetHandle*)((int)self + 4)).Cells[row, column];

        if (null == mycells)
        {
            return enumDataType.Empty;
        }

        obj = mycells.Value;
        if (null == obj)
        {
            return enumDataType.Empty;
        }
        type = obj.GetType();
        if (type.Equals(typeof(byte)))
        {
            return enumDataType.UInt8;
        }
        if (type.Equals(typeof(sbyte)))
        {
            return enumDataType.Int8;
        }
        if (type.Equals(typeof(short)))
        {
            return enumDataType.Int16;
        }
        if (type.Equals(typeof(ushort)))
        {
            return enumDataType.UInt16;
        }
        if (type.Equals(typeof(int)))
        {
            return enumDataType.Int32;
        }
        if (type.Equals(typeof(uint)))
        {
            return enumDataType.UInt32;
        }
        if (type.Equals(typeof(long)))
        {
            return enumDataType.Int64;
        }
        if (type.Equals(typeof(ulong)))
        {
            return enumDataType.UInt64;
        }
        if (type.Equals(typeof(float)))
        {
            return enumDataType.Float;
        }
        if (type.Equals(typeof(double)))
        {
            return enumDataType.Double;
        }
        if (type.Equals(typeof(DateTime)))
        {
            return enumDataType.DateTime;
        }
        if (type.Equals(typeof(string)))
        {
            return enumDataType.String;
        }
        enumDataType result1 = enumDataType.Empty;
        if (type.Equals(typeof(decimal)))
        {
            result1 = enumDataType.Double;
        }
        return result1;
    }

    /// <summary>
    /// Words 7, 5, 8 and 6 cache first row, first column, last row and last column, and -1 means
    /// not yet cached. On a miss the value comes from GetUsedRange; when that returns null the
    /// field is returned still holding -1.
    /// </summary>
    internal static int GetFirstRow(ExcelWorksheetC* self)
    {
        int result = *((int*)self + 7);

        if (-1 != result)
        {
            return result;
        }

        CellRange cr = GetUsedRange(self);

        if (null != cr)
        {
            *((int*)self + 7) = cr.FirstRowIndex;
        }
        return *((int*)self + 7);
    }

    /// <summary>
    /// Same caching as GetFirstRow, using word 5.
    /// </summary>
    internal static int GetFirstColumn(ExcelWorksheetC* self)
    {
        int result = *((int*)self + 5);

        if (-1 != result)
        {
            return result;
        }

        CellRange cr = GetUsedRange(self);

        if (null != cr)
        {
            *((int*)self + 5) = cr.FirstColumnIndex;
        }
        return *((int*)self + 5);
    }

    /// <summary>
    /// Same caching as GetFirstRow, using word 8.
    /// </summary>
    internal static int GetLastRow(ExcelWorksheetC* self)
    {
        int result = *((int*)self + 8);

        if (-1 != result)
        {
            return result;
        }

        CellRange cr = GetUsedRange(self);

        if (null != cr)
        {
            *((int*)self + 8) = cr.LastRowIndex;
        }
        return *((int*)self + 8);
    }

    /// <summary>
    /// Same caching as GetFirstRow, using word 6.
    /// </summary>
    internal static int GetLastColumn(ExcelWorksheetC* self)
    {
        int result = *((int*)self + 6);

        if (-1 != result)
        {
            return result;
        }

        CellRange cr = GetUsedRange(self);

        if (null != cr)
        {
            *((int*)self + 6) = cr.LastColumnIndex;
        }
        return *((int*)self + 6);
    }

    /// <summary>
    /// Computes the range of cells holding non-null values and caches it in the CellRange handle at
    /// offset 8; later calls return the cached range. GetUsedCellRange(true) supplies only a null
    /// check and the last column index; the bounds come from scanning the allocated cells.
    /// </summary>
    internal static GemBox.Spreadsheet.CellRange GetUsedRange(ExcelWorksheetC* self)
    {
        if (null != GetCellRange((CellRangeHandle*)((int)self + 8)))
        {
            return GetCellRange((CellRangeHandle*)((int)self + 8));
        }

        CellRange usedCells = GetExcelWorksheet((ExcelWorksheetHandle*)((int)self + 4)).GetUsedCellRange(true);

        if (null == usedCells)
        {
            return null;
        }

        GemBox.Spreadsheet.ExcelRowCollection rows = GetExcelWorksheet((ExcelWorksheetHandle*)((int)self + 4)).Rows;

        int firstRow = -1;
        int firstColumn = -1;
        int lastRow = -1;
        int lastColumn = -1;

        // First row: the lowest row with any non-null value; if there is none, null is returned
        // and nothing is cached.
        for (int rowIndex = 0; rowIndex < rows.Count && -1 == firstRow; rowIndex++)
        {
            ExcelCellCollection cellsCollection = rows[rowIndex].AllocatedCells;
            for (int j = 0; j < cellsCollection.Count; j++)
            {
                if (null != cellsCollection[j].Value)
                {
                    firstRow = rowIndex;
                    break;
                }
            }
        }
        if (-1 == firstRow)
        {
            return null;
        }

        // First column: the lowest column index with a value in any row from firstRow on, giving
        // up after usedCells.LastColumnIndex, in which case firstColumn stays -1.
        int column = 0;
        if (usedCells.LastColumnIndex >= 0)
        {
            while (-1 == firstColumn)
            {
                for (int i = firstRow; i < rows.Count; i++)
                {
                    ExcelRow row = rows[i];
                    if (row.AllocatedCells.Count > column && null != row.AllocatedCells[column].Value)
                    {
                        firstColumn = column;
                        break;
                    }
                }
                ++column;

                if (column > usedCells.LastColumnIndex)
                {
                    break;
                }
            }
        }

        // Last row: scanning upward from the final row, the first row with a value at or after
        // firstColumn.
        int lastRowCandidate = GetExcelWorksheet((ExcelWorksheetHandle*)((int)self + 4)).Rows.Count - 1;
        if (lastRowCandidate >= firstRow)
        {
            while (-1 == lastRow)
            {
                ExcelCellCollection cellsCollection = rows[lastRowCandidate].AllocatedCells;
                for (int col = cellsCollection.Count - 1; col >= firstColumn; col--)
                {
                    if (null != cellsCollection[col].Value)
                    {
                        lastRow = lastRowCandidate;
                        break;
                    }
                }
                --lastRowCandidate;
                if (lastRowCandidate < firstRow)
                {
                    break;
                }
            }
        }

        // Last column: scanning left from usedCells.LastColumnIndex, the first column with a value
        // in rows firstRow to lastRow.
        int lastColumnCandidate = usedCells.LastColumnIndex;
        if (lastColumnCandidate >= firstColumn)
        {
            while (-1 == lastColumn)
            {
                for (int i = firstRow; i <= lastRow; i++)
                {
                    ExcelRow row = rows[i];
                    if (row.AllocatedCells.Count > lastColumnCandidate && null != row.AllocatedCells[lastColumnCandidate].Value)
                    {
                        lastColumn = lastColumnCandidate;
                        break;
                    }
                }
                --lastColumnCandidate;
                if (lastColumnCandidate < firstColumn)
                {
                    break;
                }
            }
        }

        // Example: values only at B2 and D5 give firstRow 1, firstColumn 1, lastRow 4 and
        // lastColumn 3, cached as the absolute subrange from (1, 1) to (4, 3).
        SetCellRange((CellRangeHandle*)((int)self + 8), GetExcelWorksheet((ExcelWorksheetHandle*)((int)self + 4)).Cells.GetSubrangeAbsolute(firstRow, firstColumn, lastRow, lastColumn));
        return GetCellRange((CellRangeHandle*)((int)self + 8));
    }

    /// <summary>
    /// Same GCHandle pattern as GetExcelFile, here for the cached used range.
    /// </summary>
    [SecuritySafeCritical]
    internal static CellRange GetCellRange([In] CellRangeHandle* self)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        return (CellRange)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static CellRangeHandle* SetCellRange([In] CellRangeHandle* self, GemBox.Spreadsheet.CellRange t)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        handle.Target = t;
        return self;
    }

    /// <summary>
    /// Frees the handle and zeroes the stored word.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void FreeCellRange(CellRangeHandle* self)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        handle.Free();
        *((int*)self) = 0;
    }

    [SecuritySafeCritical]
    internal static ExcelWorksheet GetExcelWorksheet(ExcelWorksheetHandle* self)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        return (ExcelWorksheet)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void FreeExcelWorksheet(ExcelWorksheetHandle* self)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        handle.Free();
        *((int*)self) = 0;
    }

    /// <summary>
    /// Resolves a failed assembly load by looking for the requested simple name plus ".dll" next to
    /// the executing assembly, returning null when that file does not exist. Example: a request for
    /// "Foo, Culture=neutral" looks for Foo.dll in that directory.
    /// </summary>
    internal static global::System.Reflection.Assembly AssemblyResolveHandler(object sender, global::System.ResolveEventArgs args)
    {
        string currentDirectory = System.IO.Path.GetDirectoryName(global::System.Reflection.Assembly.GetExecutingAssembly().Location);
        string path = System.IO.Path.Combine(currentDirectory, new AssemblyName(args.Name).Name + ".dll");
        if (!System.IO.File.Exists(path))
        {
            return null;
        }
        return Assembly.LoadFrom(path);
    }

    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Builds a System.Guid from the native layout: a 4-byte field, two 2-byte fields at offsets 4
    /// and 6, then single bytes at offsets 8 to 15.
    /// </summary>
    [SecuritySafeCritical]
    internal static Guid FromGUID(_GUID* guid)
    {
        return new Guid(*(uint*)guid, *(ushort*)((int)guid + 4), *(ushort*)((int)guid + 6), *(byte*)((int)guid + 8), *(byte*)((int)guid + 9), *(byte*)((int)guid + 10), *(byte*)((int)guid + 11), *(byte*)((int)guid + 12), *(byte*)((int)guid + 13), *(byte*)((int)guid + 14), *(byte*)((int)guid + 15));
    }

    /// <summary>
    /// True only when __scrt_native_dllmain_reason is greater than 1.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        return __scrt_native_dllmain_reason > 1;
    }

    [SecuritySafeCritical]
    internal static int DoNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// Initialization is needed when vtable initializers exist and have not run, or when native
    /// initializers exist, have not run and native start-up is still uninitialized.
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        return HasVtableInitializers() && !VtablesInitialized || HasNativeInitializers() && !NativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        return ProcessInitialized;
    }

    /// <summary>
    /// Each Reset helper puts one flag or progress marker back to its starting value.
    /// </summary>
    internal static void ResetInitialized()
    {
        Initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        Uninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        IsDefaultDomain = false;
    }

    internal static void ResetPerAppDomainProgress()
    {
        PerAppDomainProgress = Progress.NotStarted;
    }

    internal static void ResetPerProcessProgress()
    {
        PerProcessProgress = Progress.NotStarted;
    }

    internal static void ResetVtablesProgress()
    {
        VtablesProgress = Progress.NotStarted;
    }

    internal static void ResetNativeProgress()
    {
        NativeProgress = Progress.NotStarted;
    }

    [SecuritySafeCritical]
    internal static void InitializeDefaultAppDomain(LanguageSupport* self)
    {
        // The message is set before the stage runs, so if the stage throws, Initialize reports the
        // message of the stage that failed.
        SetErrorMessage((ErrorMessageHandle*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeInDefaultDomain();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void InitializeUninitializer(LanguageSupport* self)
    {
        SetErrorMessage((ErrorMessageHandle*)self, "The C++ module failed to load during registration for the unload events.\n");
        // Hooks DomainUnload to the module unload events.
        RegisterModuleUninitializer(DomainUnload);
    }

    [SecurityCritical]
    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Process-wide teardown: runs the exit callbacks and clears the initialized flags. _cexit runs
    /// only when NativeStartedHere is set, and native start-up is then marked uninitialized again.
    /// </summary>
    [SecurityCritical]
    internal static int UninitializeDefaultDomain(void* cookie)
    {
        _exit_callback();
        VtablesInitialized = false;
        if (NativeStartedHere)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            NativeStartedHere = false;
        }
        NativeInitialized = false;
        return 0;
    }

    [SecurityCritical]
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object sender, global::System.EventArgs args)
    {
        // Initialized must be nonzero, and the exchange lets only the first caller through, so
        // repeated unload events run teardown once per domain.
        if (Initialized != 0 && Interlocked.Exchange(ref Uninitialized, 1) == 0)
        {
            // InitializedDomainCount counts the domains that have initialized. Only the last one to
            // unload runs the process-wide teardown in UninitializeInDefaultDomain.
            bool lastDomain = Interlocked.Decrement(ref InitializedDomainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                UninitializeInDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Undoes the InitializedDomainCount increment after a failed start-up and runs the same
    /// teardown as DomainUnload. An exception raised during this is thrown as
    /// ModuleLoadExceptionHandlerException carrying both the start-up failure and the new one.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void Cleanup(LanguageSupport* self, Exception innerException)
    {
        try
        {
            bool lastDomain = Interlocked.Decrement(ref InitializedDomainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                UninitializeInDefaultDomain();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            // The bare catch covers thrown objects that are not Exception, passing null as the
            // nested exception.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates the GCHandle that holds the current error message; DestructLanguageSupport frees
    /// it.
    /// </summary>
    [SecurityCritical]
    internal static LanguageSupport* ConstructLanguageSupport(LanguageSupport* self)
    {
        AllocErrorMessage((ErrorMessageHandle*)self);
        return self;
    }

    [SecurityCritical]
    internal static void DestructLanguageSupport(LanguageSupport* self)
    {
        FreeErrorMessage((ErrorMessageHandle*)self);
    }

    /// <summary>
    /// Runs the start-up stages; on any failure it calls Cleanup only if the domain was already
    /// counted, then throws ModuleLoadException with the message of the stage that failed.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void Initialize(LanguageSupport* self)
    {
        bool flag = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetErrorMessage((ErrorMessageHandle*)self, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment and the flag sit in the finally block of a constrained region, so a
            // thread abort cannot separate them; flag then tells the catch blocks whether Cleanup
            // has a count to undo.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref InitializedDomainCount);
                flag = true;
            }
            InitializeStages(self);
        }
        catch (Exception ex)
        {
            if (flag)
            {
                Cleanup(self, ex);
            }
            ThrowModuleLoadException(GetErrorMessage((ErrorMessageHandle*)self), ex);
        }
        catch
        {
            if (flag)
            {
                Cleanup(self, null);
            }
            ThrowModuleLoadException(GetErrorMessage((ErrorMessageHandle*)self), null);
        }
    }

    /// <summary>
    /// Reads the string held by the error-message GCHandle.
    /// </summary>
    [SecuritySafeCritical]
    internal static string GetErrorMessage(ErrorMessageHandle* self)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        return (string)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static ErrorMessageHandle* SetErrorMessage([In] ErrorMessageHandle* self, [In] string t)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        handle.Target = t;
        return self;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void FreeErrorMessage([In] ErrorMessageHandle* self)
    {
        IntPtr ptr = new((void*)*((int*)self));
        var handle = (GCHandle)ptr;
        handle.Free();
        *((int*)self) = 0;
    }

    /// <summary>
    /// Allocates a normal GCHandle with a null target and stores its raw pointer in the first word;
    /// SetErrorMessage fills the target later.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static ErrorMessageHandle* AllocErrorMessage([In, Out] ErrorMessageHandle* self)
    {
        IntPtr ptr = (IntPtr)GCHandle.Alloc(null);
        *((int*)self) = (int)ptr.ToPointer();
        return self;
    }

    /// <summary>
    /// Returns the lock's GCHandle boxed as a ValueType, or null when no handle is stored.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static ValueType GetLockHandle()
    {
        if (LockHandle != null)
        {
            IntPtr ptr = new((void*)LockHandle);
            return (ValueType)GCHandle.FromIntPtr(ptr);
        }
        return null;
    }

    /// <summary>
    /// Clears the stored handle before SetLockObject stores value.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void InitLockHandle(object value)
    {
        LockHandle = null;
        SetLockObject(value);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockValid()
    {
        if (null != GetLockObject())
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The lock object is created when the first reference is taken, and the count is restarted.
    /// ReleaseLockRef releases it through FreeLockHandle when the count drops back to 0.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AddLockRef()
    {
        if (!IsLockValid())
        {
            InitLockHandle(new object());
            LockRefCount = 0;
        }
        LockRefCount = LockRefCount + 1;
    }

    /// <summary>
    /// Each call has to match an earlier AddLockRef; the lock object is freed when the count
    /// reaches 0.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLockRef()
    {
        LockRefCount = LockRefCount - 1;
        if (0 == LockRefCount)
        {
            FreeLockHandle();
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EnterLock()
    {
        Monitor.Enter(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    /// <summary>
    /// Returns false without waiting when no lock object exists; true means the Monitor was entered
    /// and a GlobalUnlock has to follow.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GlobalLock()
    {
        bool result = false;
        if (IsLockValid())
        {
            EnterLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GlobalUnlock()
    {
        bool result = false;
        if (IsLockValid())
        {
            ExitLock();
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Takes a reference, creating the lock object on the first one, and reports whether the object
    /// now exists.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AllocGlobalLock()
    {
        AddLockRef();
        return IsLockValid();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void DeallocGlobalLock()
    {
        ReleaseLockRef();
    }

    /// <summary>
    /// Appends func to an exit list whose begin and end pointers are stored encoded and whose size
    /// counts 4-byte entries. Returns 0 once func is stored, and -1 for a null func, when the lock
    /// is not available, or when memory runs out.
    /// </summary>
    [SecurityCritical]
    internal static int _atexit_helper(delegate*<void> func, [In, Out] uint* __pexit_list_size, [In, Out] void*** __ponexitend_e, [In, Out] void*** __ponexitbegin_e)
    {
        bool lockTaken = true;
        delegate*<void> registered = null;
        if (null == func)
        {
            return -1;
        }
        // lockTaken is true, so this checks that GlobalLock entered the Monitor.
        if (GlobalLock() == lockTaken)
        {
            try
            {
                try
                {
                    void** begin = (void**)DecodePointer(*(void**)__ponexitbegin_e);
                    void** end = (void**)DecodePointer(*(void**)__ponexitend_e);
                    int usedBytes = (int)((nint)end - (nint)begin);
                    // The list grows when the used entries exceed size - 1, that is when it is
                    // full. Example: 32 entries with 32 used (128 bytes) reallocate to 128 + 128 =
                    // 256 bytes and the size becomes 64; past 512 entries each growth adds 512
                    // entries, 2048 bytes.
                    if ((uint)(*(int*)__pexit_list_size - 1) < (uint)(usedBytes >> 2))
                    {
                        try
                        {
                            uint currentBytes = *__pexit_list_size * 4;
                            uint growthBytes = currentBytes < 2048 ? currentBytes : 2048;
                            IntPtr reallocated = Marshal.ReAllocHGlobal(new IntPtr((void*)begin), new IntPtr((int)(currentBytes + growthBytes)));
                            end = (void**)((nint)reallocated.ToPointer() + usedBytes);
                            begin = (void**)reallocated.ToPointer();
                            uint currentSize = *__pexit_list_size;
                            uint growth = 512U < currentSize ? 512U : currentSize;
                            *__pexit_list_size = currentSize + growth;
                        }
                        catch (OutOfMemoryException)
                        {
                            // If the larger block cannot be obtained, a second attempt grows by
                            // only 4 entries (16 bytes), and end is rebased onto the new block by
                            // its distance from begin.
                            IntPtr reallocated = Marshal.ReAllocHGlobal(new IntPtr((void*)begin), new IntPtr((int)(*__pexit_list_size * 4 + 16)));
                            end = (void**)((nint)reallocated.ToPointer() - (nint)begin + (nint)end);
                            begin = (void**)reallocated.ToPointer();
                            *__pexit_list_size += 4;
                        }
                    }
                    *end = func;
                    end = (void**)((nint)end + 4);
                    // registered is set only after the store, so the result below shows whether
                    // func was actually added; an OutOfMemoryException from the smaller retry
                    // reaches the outer catch and leaves it null.
                    registered = func;
                    *__ponexitbegin_e = (void**)EncodePointer((void*)begin);
                    *__ponexitend_e = (void**)EncodePointer((void*)end);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                GlobalUnlock();
            }
            if (registered != null)
            {
                return 0;
            }
        }
        return -1;
    }

    /// <summary>
    /// Sets up the module exit list with 128 bytes, room for 32 entries, storing begin and end
    /// encoded; returns 1 on success and 0 when the global lock cannot be allocated.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static int _initatexit_m()
    {
        int result = 0;
        if (AllocGlobalLock() == true)
        {
            IntPtr ptr = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (void**)EncodePointer(ptr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Per-domain counterpart of _initatexit_m; it returns 1 even when the lock allocation fails
    /// and the list is left unset.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static int _initatexit_app_domain()
    {
        if (AllocGlobalLock() == true)
        {
            IntPtr ptr = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (void**)EncodePointer(ptr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle ThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the value of methodToken as a metadata token of this module, resolves it to a method
    /// handle and returns that method's native entry point.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
    {
        ModuleHandle mH = ThisModuleHandle();
        RuntimeMethodHandle rH = mH.ResolveMethodHandle((int)methodToken);
        var ptr = rH.GetFunctionPointer();
        return (delegate*<void*>)ptr.ToPointer();
    }

#nullable enable
}
