/*
 * Tests for Module1's start and exit path: the state that loading the assembly leaves, a start
 * that fails, the stage message in load errors, and an unload that runs the exit lists. Calls
 * records the order in which the exit entries run. The unload test ends the module, and its
 * finally block calls Restart, so later tests again see a started module with DomainCount 1.
 */
using System;
using System.Collections.Generic;
using CrtSupport;
using Xunit;

/// <summary>
/// The module's start and exit. Module1's state is static and the start ran when the assembly was
/// loaded; a test that ends the module starts it again.
/// </summary>
public unsafe class ModuleTests
{
    /// <summary>
    /// Shared by all tests; the unload test clears it before it adds entries.
    /// </summary>
    static readonly List<int> Calls = new List<int>();

    static void First() => Calls.Add(1);

    static void Second() => Calls.Add(2);

    /// <summary>Starts the module again, as loading the assembly did.</summary>
    static void Restart()
    {
        // Removes the handler from both events before InitializeModule registers it again, so each
        // event keeps a single copy.
        AppDomain.CurrentDomain.DomainUnload -= Module1.OnAppDomainUnload;
        AppDomain.CurrentDomain.ProcessExit -= Module1.OnAppDomainUnload;
        Module1.ResetExitInProgress();
        Module1.InitializeModule();
    }

    [Fact]
    public void LoadingTheAssemblyStartsTheModule()
    {
        // After the assembly load, one domain is counted, and RegisterUnloadHandler has set
        // ExitRegistered to 1.
        Assert.Equal(1, Module1.DomainCount);
        Assert.Equal(1, Module1.ExitRegistered);
        Assert.Equal(Progress.State.Completed, Module1.StartupProgress);
        Assert.Equal(Progress.State.Completed, Module1.ModuleProgress);
        Assert.Equal(Progress.State.Completed, Module1.AppDomainProgress);
        Assert.Equal(Progress.State.Completed, Module1.UnloadProgress);
        Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
        Assert.True(Module1.CrtExitRequired);
        Assert.True(Module1.__onexitbegin_app_domain != null);
        // One entry on the process list: RunModuleExit.
        byte* begin = (byte*)Module1._decode_pointer(Module1.ExitListBegin);
        byte* end = (byte*)Module1._decode_pointer(Module1.ExitListEnd);
        // RunModuleExit is the only entry, so the list spans one pointer: 8 bytes in a 64-bit
        // process and 4 in a 32-bit one.
        Assert.Equal(sizeof(void*), end - begin);
    }

    [Fact]
    public void StartFailingBeforeTheCountKeepsTheCount()
    {
        // With a default cell, InitializeNativeModule throws and DomainCount stays 1, so the
        // failure comes before the count is raised.
        LanguageSupport never = default;
        LanguageSupport* t = &never;
        Assert.ThrowsAny<InvalidOperationException>(() => Module1.InitializeNativeModule(t));
        Assert.Equal(1, Module1.DomainCount);
    }

    [Fact]
    public void ReleaseAfterFailureGivesTheCountBack()
    {
        // Raises the count by hand so that the decrement in ReleaseAfterFailure brings it back to
        // 1.
        System.Threading.Interlocked.Increment(ref Module1.DomainCount);
        Module1.ReleaseAfterFailure(null, new Exception("init"));
        Assert.Equal(1, Module1.DomainCount);
        Assert.True(Module1.__onexitbegin_app_domain == null);
        // ReleaseAfterFailure freed the app-domain exit list, so this sets it up again for later
        // tests.
        Module1._initatexit_app_domain();
    }

    [Fact]
    public void RaiseModuleLoadErrorCarriesTheStageMessage()
    {
        LanguageSupport t;
        Module1.CreateHandleSlot(&t);
        try
        {
            // The cast works because LanguageSupport begins with its HandleCell.
            Module1.SetHandleTarget((HandleCell*)&t, "stage failed");
            string stage = Module1.GetHandleTarget((HandleCell*)&t);
            var inner = new Exception("cause");
            var error = Assert.Throws<ModuleLoadException>(() => Module1.RaiseModuleLoadError(stage, inner));
            Assert.Equal("stage failed", error.Message);
            Assert.Same(inner, error.InnerException);
        }
        finally
        {
            Module1.FreeHandleSlot(&t);
        }
    }

    [Fact]
    public void UnloadRunsTheExitListsOnce()
    {
        Calls.Clear();
        try
        {
            // With RunModuleExit, 34 entries: the list grows past its first 32 slots.
            Assert.Equal(0, Module1._atexit_m(&First));
            for (int i = 0; i < 32; i++)
                Assert.Equal(0, Module1._atexit_m(&Second));
            // With 8-byte pointers, 32 four-byte slots hold 16 entries. The 17th entry doubles
            // ExitListSize to 64 and the 33rd doubles it to 128, which holds all 34 entries (272
            // of 512 bytes).
            Assert.Equal(128U, Module1.ExitListSize);

            // Entries run last to first, so the 32 Second calls come before First, and
            // RunModuleExit, which was added at the start, runs last.
            Module1.OnAppDomainUnload(null, EventArgs.Empty);
            var expected = new List<int>();
            for (int i = 0; i < 32; i++)
                expected.Add(2);
            expected.Add(1);
            Assert.Equal(expected, Calls);
            Assert.Equal(0, Module1.DomainCount);
            Assert.True(Module1.__onexitbegin_app_domain == null);
            Assert.True(Module1.ExitListBegin == null);
            Assert.Equal(Progress.State.Uninitialized, Module1.StartupProgress);
            Assert.Equal(Progress.State.Uninitialized, Module1.ModuleProgress);
            Assert.False(Module1.CrtExitRequired);
            Assert.Equal(__enative_startup_state.__uninitialized, Module1.__native_startup_state);
            // Once the exit path is done, TryEnterHandleLock fails, so adding an entry returns -1.
            Assert.Equal(-1, Module1._atexit_m(&First));

            // A second unload event does nothing, and a second OnProcessExit skips _cexit.
            Module1.OnAppDomainUnload(null, EventArgs.Empty);
            Assert.Equal(0, Module1.DomainCount);
            Assert.Equal(33, Calls.Count);
            // Setting __initialized by hand gives the skipped cleanup something to change; the
            // state staying __initialized afterwards shows that nothing ran.
            Module1.__native_startup_state = __enative_startup_state.__initialized;
            Module1.OnProcessExit(null);
            Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
        }
        finally
        {
            // Puts the state back first so that Restart begins from __uninitialized and not from
            // the value set above.
            Module1.__native_startup_state = __enative_startup_state.__uninitialized;
            Restart();
        }
        // Restart counted the domain again.
        Assert.Equal(1, Module1.DomainCount);
    }
}
