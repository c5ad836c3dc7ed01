/*
 * Runs the module's start-up and shutdown inside new AppDomains and counts how often an exit-list
 * entry fires. The count lives in a process environment variable, which every AppDomain of the
 * process shares, so the test's domain sees what a child domain's shutdown did. StartAndAddMark
 * records whether every start-up flag is set and gives the exit list AddMark as its only entry;
 * UnloadTwiceAndCheckTheLock also drives DomainUnload and the global lock by hand. A separate test
 * gives _atexit_helper a full list and checks how it grows.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>
/// The module's start and stop, in AppDomains of the test's own so that the rest of the run keeps
/// its module.
/// </summary>
public unsafe class ModuleStartTests
{
    private const string Mark = "EXCELREADER_TESTS_EXIT_MARK";

    /// <summary>
    /// A variable that was never set reads as 0.
    /// </summary>
    private static int MarkCount()
    {
        return int.Parse(Environment.GetEnvironmentVariable(Mark) ?? "0");
    }

    private static void AddMark()
    {
        Environment.SetEnvironmentVariable(Mark, (MarkCount() + 1).ToString());
    }

    /// <summary>
    /// On 64-bit each entry of an exit list overwrites the upper half of the one before it, so the
    /// module's own entry is run first and the list made anew; the mark is then its only entry.
    /// </summary>
    private static void StartAndAddMark()
    {
        // True only when Initialized is 1 and all four progress fields are Completed; the test
        // reads it back through GetData.
        AppDomain.CurrentDomain.SetData("started", 1 == Module.Initialized && Progress.Completed == Module.VtablesProgress && Progress.Completed == Module.NativeProgress && Progress.Completed == Module.PerProcessProgress && Progress.Completed == Module.PerAppDomainProgress);
        Module._exit_callback();
        Module._initatexit_m();
        Module._atexit_m(&AddMark);
    }

    private static void UnloadTwiceAndCheckTheLock()
    {
        StartAndAddMark();
        // Calling DomainUnload twice must run the exit list once: the test then finds the mark
        // raised by exactly one, and the real unload later adds nothing.
        Module.DomainUnload(null, EventArgs.Empty);
        Module.DomainUnload(null, EventArgs.Empty);
        // After DomainUnload the lock must be invalid and GlobalLock must fail.
        bool goneAfterUnload = !Module.IsLockValid() && !Module.GlobalLock();
        // Two allocations and one release must leave the lock usable, and the second release must
        // remove it.
        Module.AllocGlobalLock();
        Module.AllocGlobalLock();
        Module.DeallocGlobalLock();
        bool validWhileReferenced = Module.GlobalLock() && Module.GlobalUnlock();
        Module.DeallocGlobalLock();
        AppDomain.CurrentDomain.SetData("lock", goneAfterUnload && validWhileReferenced && !Module.IsLockValid());
    }

    private static AppDomain NewDomain()
    {
        // A unique name and this domain's setup let the new domain load the test assembly and its
        // module.
        return AppDomain.CreateDomain(Guid.NewGuid().ToString(), null, AppDomain.CurrentDomain.SetupInformation);
    }

    [Fact]
    public void StartsInADomainAndRunsItsExitListOnceWhenItUnloads()
    {
        int before = MarkCount();
        AppDomain first = NewDomain();
        first.DoCallBack(StartAndAddMark);
        Assert.Equal(true, first.GetData("started"));
        // Starting must not run the exit list; only unloading the domain raises the mark, by one.
        Assert.Equal(before, MarkCount());
        AppDomain.Unload(first);
        Assert.Equal(before + 1, MarkCount());

        AppDomain second = NewDomain();
        second.DoCallBack(UnloadTwiceAndCheckTheLock);
        Assert.Equal(before + 2, MarkCount());
        Assert.Equal(true, second.GetData("lock"));
        AppDomain.Unload(second);
        Assert.Equal(before + 2, MarkCount());
    }

    private static void DoNothing()
    {
    }

    [Fact]
    public void AtexitHelperGrowsAFullListAndRefusesNull()
    {
        // A list of 32 four-byte entries whose encoded end is its begin plus 128 bytes, so it is
        // already full.
        void** begin = (void**)Marshal.AllocHGlobal(128);
        uint size = 32;
        void** encodedBegin = (void**)Module.EncodePointer(begin);
        void** encodedEnd = (void**)Module.EncodePointer((byte*)begin + 128);

        // Null is refused with -1.
        Assert.Equal(-1, Module._atexit_helper(null, &size, &encodedEnd, &encodedBegin));
        // Adding to the full list must double size to 64 and move the list: the new end is 132
        // bytes past the new begin, one entry past the 32 old ones, and that entry holds
        // DoNothing's address unencoded.
        Assert.Equal(0, Module._atexit_helper(&DoNothing, &size, &encodedEnd, &encodedBegin));
        Assert.Equal(64U, size);
        byte* newBegin = (byte*)Module.DecodePointer(encodedBegin);
        Assert.Equal(132, (byte*)Module.DecodePointer(encodedEnd) - newBegin);
        Assert.Equal((nint)(delegate*<void>)&DoNothing, *(nint*)(newBegin + 128));
        Marshal.FreeHGlobal((IntPtr)newBegin);
    }
}
