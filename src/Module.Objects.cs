using System;
using System.Runtime.InteropServices;
using System.Threading;
using GemBox.Spreadsheet;
using e;
using ni.usi.easyImpl.ExcelReader;
using ni.util.str;
using std;

/// <summary>
/// The module's objects and helpers that the rest of Module.cs calls: the file, worksheet and
/// writer objects, std::wstring's growth, _bstr_t's shared data and the map trees.
/// </summary>
internal unsafe partial class Module
{
#nullable disable
    /// <summary>
    /// Loads the spreadsheet at fullpath into a new 12-byte ExcelFileC with a reference count of 1.
    /// </summary>
    internal static ExcelFileC* OpenExcelFile(ushort* fullpath)
    {
        ExcelFile file = ExcelFile.Load(ToManagedString(fullpath));
        ExcelFileC* self = (ExcelFileC*)@new(12U);
        *(int*)self = 0;
        *((int*)self + 1) = (int)((IntPtr)GCHandle.Alloc(null)).ToPointer();
        SetExcelFile((ExcelFileHandle*)((int)self + 4), file);
        *((int*)self + 2) = 1;
        return self;
    }

    internal static uint Release(ExcelFileC* self)
    {
        *((int*)self + 2) = *((int*)self + 2) + -1;
        int refCount = *((int*)self + 2);
        if (refCount <= 0)
        {
            FreeExcelFile((ExcelFileHandle*)((int)self + 4));
            delete((void*)self, 12U);
            return 0;
        }
        return (uint)refCount;
    }

    /// <summary>
    /// Builds the 36-byte worksheet object: no vtable, the worksheet's handle, an empty handle for
    /// the cached range, a reference count of 1, the index and no cached range yet (-1).
    /// </summary>
    internal static ExcelWorksheetC* ConstructWorksheet(ExcelWorksheetC* self, ExcelWorksheet worksheet, int index)
    {
        *(int*)self = 0;
        *((int*)self + 1) = (int)((IntPtr)GCHandle.Alloc(worksheet)).ToPointer();
        *((int*)self + 2) = (int)((IntPtr)GCHandle.Alloc(null)).ToPointer();
        *((int*)self + 3) = 1;
        *((int*)self + 4) = index;
        for (int i = 5; i <= 8; i++)
        {
            *((int*)self + i) = -1;
        }
        return self;
    }

    internal static uint Release(ExcelWorksheetC* self)
    {
        *((int*)self + 3) = *((int*)self + 3) + -1;
        int refCount = *((int*)self + 3);
        if (refCount <= 0)
        {
            FreeCellRange((CellRangeHandle*)((int)self + 8));
            FreeExcelWorksheet((ExcelWorksheetHandle*)((int)self + 4));
            delete((void*)self, 36U);
            return 0;
        }
        return (uint)refCount;
    }

    /// <summary>
    /// A new 24-byte writer for fileType, holding a new workbook with one active worksheet, with a
    /// reference count of 1.
    /// </summary>
    internal static ExcelFileWriteC* CreateExcelFileWrite(enumSpreadsheetType fileType)
    {
        ExcelFile file = new ExcelFile();
        file.Worksheets.ActiveWorksheet = file.Worksheets.Add("Sheet1");
        ExcelFileWriteC* self = (ExcelFileWriteC*)@new(24U);
        *(int*)self = 0;
        *((int*)self + 1) = 1;
        *((int*)self + 2) = 0;
        *((int*)self + 3) = 0;
        *((int*)self + 4) = (int)fileType;
        *((int*)self + 5) = (int)((IntPtr)GCHandle.Alloc(file)).ToPointer();
        return self;
    }

    internal static void Save(ExcelFileWriteC* self, ushort* fullpath)
    {
        GetExcelFile((ExcelFileHandle*)((int)self + 20)).Save(ToManagedString(fullpath));
    }

    /// <summary>
    /// Tidies the string. With built, a heap buffer is freed after its first _Newsize characters
    /// are moved inline. The string is then inline: capacity 7, length _Newsize. The first 8 bytes
    /// are cleared first, because int 0 is read back as an 8-byte pointer here.
    /// </summary>
    internal static void Tidy(wstring* self, [MarshalAs(UnmanagedType.U1)] bool _Built, uint _Newsize)
    {
        ushort* buffer = *(ushort**)self;
        bool onHeap = _Built && 8 <= *((int*)self + 5);
        *(long*)self = 0;
        if (onHeap)
        {
            memmove(self, buffer, _Newsize * 2);
            Deallocate(buffer, (uint)(*((int*)self + 5)) + 1, 2U);
        }
        *((int*)self + 5) = 7;
        *((int*)self + 4) = (int)_Newsize;
        *((ushort*)self + _Newsize) = 0;
    }

    /// <summary>
    /// Makes room for _Newsize characters, keeping the text. A new buffer holds _Newsize rounded up
    /// to 8n - 1, or half as much again as before when that is more. With _Trim, a string that
    /// fits inline moves back there. Returns whether _Newsize is above 0.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool Grow(wstring* self, uint _Newsize, [MarshalAs(UnmanagedType.U1)] bool _Trim)
    {
        uint size = (uint)(*((int*)self + 4));
        uint capacity = (uint)(*((int*)self + 5));
        if (capacity < _Newsize)
        {
            uint newCapacity = _Newsize | 7;
            if (newCapacity < capacity + capacity / 2)
            {
                newCapacity = capacity + capacity / 2;
            }
            ushort* buffer = (ushort*)Allocate(newCapacity + 1, 2U, true);
            ushort* old = 8 <= capacity ? *(ushort**)self : (ushort*)self;
            memmove(buffer, old, (size + 1) * 2);
            if (8 <= capacity)
            {
                Deallocate(old, capacity + 1, 2U);
            }
            *(ushort**)self = buffer;
            *((int*)self + 5) = (int)newCapacity;
        }
        else if (_Trim && _Newsize < 8)
        {
            Tidy(self, true, _Newsize < size ? _Newsize : size);
        }
        else if (0 == _Newsize)
        {
            Resize(self, 0U, 0);
        }
        return 0 < _Newsize;
    }

    /// <summary>
    /// Appends _Count copies of _Ch.
    /// </summary>
    internal static wstring* AppendChars(wstring* self, uint _Count, ushort _Ch)
    {
        uint size = (uint)(*((int*)self + 4));
        uint newSize = size + _Count;
        if (0 < _Count && Grow(self, newSize, false))
        {
            Fill(self, size, _Count, _Ch);
            *((int*)self + 4) = (int)newSize;
            ushort* chars = 8 <= *((int*)self + 5) ? *(ushort**)self : (ushort*)self;
            chars[newSize] = 0;
        }
        return self;
    }

    /// <summary>
    /// Builds shared BSTR data holding the text of left followed by that of right, with a reference
    /// count of 1.
    /// </summary>
    internal static _bstr_t.Data_t* DataConcat(_bstr_t.Data_t* self, _bstr_t* left, _bstr_t* right)
    {
        uint leftData = *(uint*)left;
        uint rightData = *(uint*)right;
        ushort* leftText = 0 == leftData ? null : (ushort*)*(uint*)leftData;
        ushort* rightText = 0 == rightData ? null : (ushort*)*(uint*)rightData;
        uint leftBytes = SysStringByteLen(leftText);
        uint rightBytes = SysStringByteLen(rightText);
        *((int*)self + 1) = 0;
        *((int*)self + 2) = 1;
        ushort* text = SysAllocStringByteLen(null, leftBytes + rightBytes);
        *(int*)self = (int)text;
        if (null == text)
        {
            _com_issue_error(-2147024882);
        }
        memmove(text, leftText, leftBytes);
        memmove((byte*)text + leftBytes, rightText, rightBytes);
        return self;
    }

    /// <summary>
    /// Drops one reference to shared BSTR data; the last one frees it.
    /// </summary>
    internal static void DataRelease(uint data)
    {
        if (0 == Interlocked.Decrement(ref *((int*)data + 2)))
        {
            DataFree((_bstr_t.Data_t*)data);
            delete((void*)data, 12U);
        }
    }

    internal static ew* BuyHeadNode(es* self)
    {
        return BuyHeadNode(36U);
    }

    internal static ew* BuyHeadNode(ep* self)
    {
        return BuyHeadNode(24U);
    }

    internal static ew* BuyHeadNode(en* self)
    {
        return BuyHeadNode(28U);
    }

    internal static ew* BuyHeadNode(et* self)
    {
        return BuyHeadNode(64U);
    }

    internal static ew* BuyHeadNode(ex* self)
    {
        return BuyHeadNode(40U);
    }

    /// <summary>
    /// A tree's head node: all three links point to itself, it is black (byte 12 is 1) and it is
    /// the end node (byte 13 is 1).
    /// </summary>
    internal static ew* BuyHeadNode(uint size)
    {
        int* head = (int*)Allocate(1U, size, true);
        head[0] = head[1] = head[2] = (int)head;
        *((byte*)head + 12) = 1;
        *((byte*)head + 13) = 1;
        return (ew*)head;
    }

    /// <summary>
    /// A new red 64-byte node for the tree, holding a copy of the 48-byte entry at +16, its
    /// ImplicitChannel's string copied as a new one.
    /// </summary>
    internal static em* BuyNode(et* self, du* entry)
    {
        int* node = (int*)Allocate(1U, 64U, true);
        node[0] = node[1] = node[2] = *(int*)self;
        *((byte*)node + 12) = 0;
        *((byte*)node + 13) = 0;
        memmove(node + 4, entry, 48U);
        StringConstruct((WideString*)(node + 6), StringCStr((WideString*)((int)entry + 8)));
        return (em*)node;
    }

    /// <summary>
    /// Inserts node in key order and rebalances the red-black tree. result gets the node holding
    /// the key and whether the node was inserted; a key already there frees node instead. Nothing
    /// names the key's type: its first 8 bytes are compared as one 64-bit integer. Keys are unique,
    /// so _Leftish, which only places equal keys, changes nothing here.
    /// </summary>
    internal static fc* InsertNode(ef* self, fc* result, [MarshalAs(UnmanagedType.U1)] bool _Leftish, ee* value, em* node)
    {
        int* head = (int*)*(int*)self;
        int* newNode = (int*)node;
        long key = *(long*)value;
        int* parent = head;
        int* tryNode = (int*)head[1];
        bool addLeft = true;
        while (0 == *((byte*)tryNode + 13))
        {
            long tryKey = *(long*)(tryNode + 4);
            if (key == tryKey)
            {
                FreeNode(self, node);
                *(int*)result = (int)tryNode;
                *((byte*)result + 4) = 0;
                return result;
            }
            parent = tryNode;
            addLeft = key < tryKey;
            tryNode = (int*)(addLeft ? tryNode[0] : tryNode[2]);
        }
        newNode[1] = (int)parent;
        if (parent == head)
        {
            head[0] = head[1] = head[2] = (int)newNode;
        }
        else if (addLeft)
        {
            parent[0] = (int)newNode;
            if (parent == (int*)head[0])
            {
                head[0] = (int)newNode;
            }
        }
        else
        {
            parent[2] = (int)newNode;
            if (parent == (int*)head[2])
            {
                head[2] = (int)newNode;
            }
        }
        *((int*)self + 1) += 1;

        // A red node under a red parent: recolour while the uncle is red, else rotate once or twice.
        int* x = newNode;
        while (0 == *((byte*)x[1] + 12))
        {
            int* p = (int*)x[1];
            int* g = (int*)p[1];
            int side = p == (int*)g[0] ? 0 : 2;
            int* uncle = (int*)g[2 - side];
            if (0 == *((byte*)uncle + 12))
            {
                *((byte*)p + 12) = 1;
                *((byte*)uncle + 12) = 1;
                *((byte*)g + 12) = 0;
                x = g;
            }
            else
            {
                if (x == (int*)p[2 - side])
                {
                    x = p;
                    RotateTree(head, x, 2 - side);
                }
                *((byte*)x[1] + 12) = 1;
                *((byte*)((int*)x[1])[1] + 12) = 0;
                RotateTree(head, (int*)((int*)x[1])[1], side);
            }
        }
        *((byte*)head[1] + 12) = 1;
        *(int*)result = (int)newNode;
        *((byte*)result + 4) = 1;
        return result;
    }

    /// <summary>
    /// Lifts node's child at link index side (0 left, 2 right) into node's place.
    /// </summary>
    internal static void RotateTree(int* head, int* node, int side)
    {
        int other = 2 - side;
        int* child = (int*)node[side];
        node[side] = child[other];
        if (0 == *((byte*)child[other] + 13))
        {
            ((int*)child[other])[1] = (int)node;
        }
        child[1] = node[1];
        int* parent = (int*)node[1];
        if (node == (int*)head[1])
        {
            head[1] = (int)child;
        }
        else if (node == (int*)parent[0])
        {
            parent[0] = (int)child;
        }
        else
        {
            parent[2] = (int)child;
        }
        child[other] = (int)node;
        node[1] = (int)child;
    }

    /// <summary>
    /// Destroys the 20-byte map value: its string at +8 after the 8-byte key.
    /// </summary>
    internal static void DestroyMapValue(eb* self)
    {
        StringDestruct((WideString*)((int)self + 8));
    }

    /// <summary>
    /// Frees every node of the tree and leaves it empty. Its nodes hold nothing the callers show to
    /// own memory, so each is freed as a plain block; a left child is rotated up first, so no
    /// stack is needed.
    /// </summary>
    internal static void Clear(eh* self)
    {
        int* head = (int*)*(int*)self;
        int* node = (int*)head[1];
        while (0 == *((byte*)node + 13))
        {
            int* left = (int*)node[0];
            if (0 == *((byte*)left + 13))
            {
                node[0] = left[2];
                left[2] = (int)node;
                node = left;
            }
            else
            {
                int* right = (int*)node[2];
                delete((void*)node);
                node = right;
            }
        }
        head[0] = head[1] = head[2] = (int)head;
        *((int*)self + 1) = 0;
    }
#nullable enable
}
