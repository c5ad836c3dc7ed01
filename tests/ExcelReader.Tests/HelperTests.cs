/*
 * Exercises the module's native helpers for strings, BSTRs, VARIANTs, GUIDs, its allocator and its
 * ordered map, calling them directly on pointers into blocks from Module.@new or Module.Allocate
 * and checking results by reading raw memory. Two pairs of helpers build and read back the two
 * string kinds used: WideString through StringConstruct, StringCStr and StringLength, and wstring
 * through Tidy, Resize and memmove. Casts such as (int)node and int-sized offsets treat pointers
 * as 4 bytes wide.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using e;
using ni.util.str;
using std;
using Xunit;

/// <summary>
/// The module's C++ helpers on data the tests make, in blocks from the module's own heap.
/// </summary>
public unsafe class HelperTests
{
    /// <summary>
    /// Builds a WideString in a 12-byte block from the module's heap, with the UTF-16 chars pinned
    /// only for the StringConstruct call.
    /// </summary>
    private static WideString* NewString(string text)
    {
        fixed (char* chars = text)
        {
            return Module.StringConstruct((WideString*)Module.@new(12U), (ushort*)chars);
        }
    }

    /// <summary>
    /// Copies StringLength chars from the buffer StringCStr returns, so the result does not rely on
    /// a terminator.
    /// </summary>
    private static string TextOf(WideString* text)
    {
        return new string((char*)Module.StringCStr(text), 0, (int)Module.StringLength(text));
    }

    [Fact]
    public void ReplaceAllDoesNotReplaceTheReplacementAndIgnoresAnEmptySearch()
    {
        // Each of the three dashes in a-b--c becomes <->, giving a<->b<-><->c; the dashes inside
        // each inserted <-> must not be searched again, or the text would keep growing.
        WideString* text = NewString("a-b--c");
        WideString* search = NewString("-");
        WideString* replacement = NewString("<->");
        WideString* empty = NewString("");
        Module.ReplaceAll(text, search, replacement);
        Assert.Equal("a<->b<-><->c", TextOf(text));
        // An empty search string must leave the text as it was.
        Module.ReplaceAll(text, empty, replacement);
        Assert.Equal("a<->b<-><->c", TextOf(text));
        Module.StringDestruct(text);
    }

    [Fact]
    public void MultiByteToStringDecodesUtf8()
    {
        // The trailing \0 gives the multibyte source its terminator; ü, ß and € take two or three
        // bytes each in UTF-8, and 65001 is the UTF-8 code page, so a correct decode yields the
        // seven chars Grüße €.
        byte[] bytes = Encoding.UTF8.GetBytes("Grüße €\0");
        WideString* text = NewString("");
        fixed (byte* source = bytes)
        {
            Module.MultiByteToString(text, (sbyte*)source, 65001U);
        }
        Assert.Equal("Grüße €", TextOf(text));
        Module.StringDestruct(text);
    }

    /// <summary>
    /// Makes an empty wstring with Tidy, sizes it to the text length with Resize (filled with x),
    /// then copies the chars over. The int at index 5 of the object decides where the chars live: 8
    /// or more means behind the pointer stored at the start, otherwise in the object's own first
    /// bytes.
    /// </summary>
    private static wstring* NewWString(string text)
    {
        wstring* self = (wstring*)Module.@new(24U);
        Module.Tidy(self, false, 0U);
        Module.Resize(self, (uint)text.Length, 'x');
        fixed (char* chars = text)
        {
            Module.memmove(*((int*)self + 5) >= 8 ? *(ushort**)self : (ushort*)self, chars, (uint)text.Length * 2);
        }
        return self;
    }

    /// <summary>
    /// Takes each iterator's first int as a raw char pointer; the byte distance between them is
    /// halved to count UTF-16 chars.
    /// </summary>
    private static string TextOf(wstring* self)
    {
        db begin, end;
        Module.StringBegin(self, &begin);
        Module.StringEnd(self, &end);
        return new string((char*)*(int*)&begin, 0, (*(int*)&end - *(int*)&begin) / 2);
    }

    [Fact]
    public void WStringGrowsOntoTheHeapAndSearches()
    {
        // Eleven chars must push the int at index 5 to 8 or more, the case where the chars sit
        // behind the stored pointer.
        wstring* text = NewWString("abcabcabcab");
        Assert.True(8 <= *((int*)text + 5));
        Assert.Equal("abcabcabcab", TextOf(text));
        fixed (char* bc = "bc", a = "a")
        {
            // Find(text, s, pos, count) searches for the first count chars of s: bc sits at 1, 4
            // and 7, so from 0 it gives 1; an empty search is found at 11, the text length, but
            // from 12 it gives uint.MaxValue.
            Assert.Equal(1U, Module.Find(text, (ushort*)bc, 0U, 2U));
            Assert.Equal(11U, Module.Find(text, (ushort*)bc, 11U, 0U));
            Assert.Equal(uint.MaxValue, Module.Find(text, (ushort*)bc, 12U, 0U));
            // ReverseFind clamps the start 100 to the end, so bc is last found at 7 and an empty
            // search at 11; FindLastOf finds the last a at 9, and with no chars to look for it
            // gives uint.MaxValue.
            Assert.Equal(7U, Module.ReverseFind(text, (ushort*)bc, 100U, 2U));
            Assert.Equal(11U, Module.ReverseFind(text, (ushort*)bc, 100U, 0U));
            Assert.Equal(9U, Module.FindLastOf(text, (ushort*)a, 100U, 1U));
            Assert.Equal(uint.MaxValue, Module.FindLastOf(text, (ushort*)a, 5U, 0U));
        }

        wstring* target = NewWString("0123456789");
        // Moving a heap text into a target that already holds 0123456789 hands over the whole
        // text; the source is left with 0 and 7 in its ints at indexes 4 and 5.
        Module.MoveAssign(target, text);
        Assert.Equal("abcabcabcab", TextOf(target));
        Assert.Equal((0, 7), (*((int*)text + 4), *((int*)text + 5)));
        // Three chars fit in the object itself, so after this move the target's int at index 5 is
        // 7, below the 8 of the heap case.
        wstring* inline = NewWString("xyz");
        Module.MoveAssign(target, inline);
        Assert.Equal("xyz", TextOf(target));
        Assert.Equal(7, *((int*)target + 5));
    }

    [Fact]
    public void BstrAppendJoinsTwoTexts()
    {
        // Each _bstr_t is a 4-byte block that BstrFromString fills from the pinned chars.
        _bstr_t* left = (_bstr_t*)Module.@new(4U);
        _bstr_t* right = (_bstr_t*)Module.@new(4U);
        fixed (char* hello = "Hello, ", world = "world")
        {
            Module.BstrFromString(left, (ushort*)hello);
            Module.BstrFromString(right, (ushort*)world);
        }
        // After appending, the left BSTR holds both texts; BstrGetAddress gives the address of its
        // BSTR pointer, which is then read with Marshal.PtrToStringBSTR.
        Module.BstrAppend(left, right);
        Assert.Equal("Hello, world", Marshal.PtrToStringBSTR((IntPtr)(*Module.BstrGetAddress(left))));
        Module.BstrFree(left);
        Module.BstrFree(right);
        Assert.Equal(0, *(int*)left);
    }

    [Fact]
    public void VariantFromStoresABooleanAndRefusesAnotherType()
    {
        _variant_t* variant = (_variant_t*)Module.@new(16U);
        // 11 is VT_BOOL in the VARIANT's type field, its first ushort; the nonzero 5 must be
        // stored as VARIANT_TRUE, -1, in the short at byte offset 8.
        Module.VariantFrom(variant, (short)5, (ushort)11);
        Assert.Equal((11, -1), (*(ushort*)variant, *((short*)variant + 4)));
        // Type 3, VT_I4, is not accepted here and must throw ArgumentException.
        Assert.Throws<ArgumentException>(() => Module.VariantFrom((_variant_t*)Module.@new(16U), (short)5, (ushort)3));
        fixed (char* text = "text")
        {
            // Assigning a string replaces the boolean; the BSTR pointer is then read from the int
            // at byte offset 8.
            Module.VariantAssignString(variant, (ushort*)text);
        }
        Assert.Equal("text", Marshal.PtrToStringBSTR((IntPtr)(*((int*)variant + 2))));
        // VariantDestroy must leave the type field at 0, VT_EMPTY.
        Module.VariantDestroy(variant);
        Assert.Equal(0, *(ushort*)variant);
    }

    [Fact]
    public void GuidsCompareByteForByteAndConvert()
    {
        Guid guid = Guid.NewGuid();
        _GUID* left = (_GUID*)Module.@new(16U);
        _GUID* right = (_GUID*)Module.@new(16U);
        // Both blocks get the same 16 bytes in Guid.ToByteArray order, so FromGUID must turn them
        // back into the same Guid.
        Marshal.Copy(guid.ToByteArray(), 0, (IntPtr)left, 16);
        Marshal.Copy(guid.ToByteArray(), 0, (IntPtr)right, 16);
        Assert.Equal(guid, Module.FromGUID(left));
        Assert.Equal(1, Module.IsEqualGUID(left, right));
        *((byte*)right + 15) ^= 1;
        // Flipping the lowest bit of right's last byte must make IsEqualGUID return 0, so every
        // byte takes part in the comparison.
        Assert.Equal(0, Module.IsEqualGUID(left, right));
    }

    [Fact]
    public void UIntToBufferWritesASingleZero()
    {
        char* buffer = stackalloc char[4];
        // UIntToBuffer is given the end of the buffer and writes digits backwards, returning the
        // first one; for 0 it must write exactly one digit, at buffer + 3.
        ushort* first = Module.UIntToBuffer((ushort*)buffer + 4, 0U);
        Assert.Equal("0", new string((char*)first, 0, 1));
        Assert.True(first == (ushort*)buffer + 3);
    }

    [Fact]
    public void AllocateAlignsALargeBlockThatDeallocateTakesBack()
    {
        // A 4096-byte request must come back 32-byte aligned, and after Deallocate the same
        // request must return the same address.
        void* block = Module.Allocate(4096U, 1U, true);
        Assert.Equal(0, (int)block & 31);
        Module.Deallocate(block, 4096U, 1U);
        Assert.True(block == Module.Allocate(4096U, 1U, true));
    }

    /// <summary>
    /// Walks the tree in order: a node whose byte at offset 13 is nonzero ends the walk, ints 0 and
    /// 2 are followed as the left and right links, and the key is the long at byte offset 16; each
    /// visited node's address is collected too.
    /// </summary>
    private static void KeysInOrder(int* node, List<long> keys, List<int> nodes)
    {
        if (0 != *((byte*)node + 13))
        {
            return;
        }
        KeysInOrder((int*)node[0], keys, nodes);
        keys.Add(*(long*)(node + 4));
        nodes.Add((int)node);
        KeysInOrder((int*)node[2], keys, nodes);
    }

    [Fact]
    public void MapKeepsKeysInOrderRefusesARepeatAndFreesEveryNode()
    {
        // tree[0] is read as the head node and tree[1] as the count. One 48-byte entry block is
        // reused for every key, holding the long key and a WideString at byte offset 8.
        int* tree = (int*)Module.@new(8U);
        Module.InitTree((et*)tree, null);
        int* entry = (int*)Module.@new(48U);
        var inserted = new List<bool>();
        foreach (long key in new long[] { 50, 20, 80, 10, 30, 20, 90, 5 })
        {
            *(long*)entry = key;
            fixed (char* name = "channel " + key)
            {
                Module.StringConstruct((WideString*)(entry + 2), (ushort*)name);
            }
            long result = 0;
            // Insert writes an 8-byte result whose byte at offset 4 says whether the key was
            // added; the second 20 must be refused, leaving seven keys.
            Module.Insert((ef*)tree, (fc*)&result, (du*)entry);
            inserted.Add(0 != *((byte*)&result + 4));
            Module.StringDestruct((WideString*)(entry + 2));
        }
        Assert.Equal(new[] { true, true, true, true, true, false, true, true }, inserted);
        Assert.Equal(7, tree[1]);
        int* head = (int*)tree[0];
        var keys = new List<long>();
        var nodes = new List<int>();
        // head[1] is taken as the root; the walk must give the seven keys sorted, and the root's
        // byte at offset 12 must be 1.
        KeysInOrder((int*)head[1], keys, nodes);
        Assert.Equal(new long[] { 5, 10, 20, 30, 50, 80, 90 }, keys);
        Assert.Equal(1, *((byte*)head[1] + 12));

        // Erasing from the root must free all seven nodes: seven 64-byte allocations must then
        // return exactly their addresses, compared as sorted lists so the order of reuse does not
        // matter.
        Module.EraseSubtree((ef*)tree, (em*)head[1]);
        var reused = new List<int>();
        for (int i = 0; i < 7; i++)
        {
            reused.Add((int)Module.Allocate(1U, 64U, true));
        }
        reused.Sort();
        nodes.Sort();
        Assert.Equal(nodes, reused);
    }
}
