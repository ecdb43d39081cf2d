/*
 * Tests for Module1's support helpers: the nested init depth that owns the lock handle, the
 * release of native holder structs, the tracing control block and flag masks, and turning a method
 * token into a callable pointer. The lock test saves ManagedHandle and InitDepth and restores them
 * in finally, because the module's start set them and other tests rely on them.
 */
using System.Reflection;
using System.Threading;
using ATL;
using Xunit;

public unsafe class SupportTests
{
    [Fact]
    public void InitLockNestsAndIsReleasedAtDepthZero()
    {
        void* handle = Module1.ManagedHandle;
        int depth = Module1.InitDepth;
        try
        {
            Module1.ManagedHandle = null;
            Module1.InitDepth = 0;
            // With no handle there is no lock object, so entering the lock fails.
            Assert.False(Module1.TryEnterHandleLock());

            // Two calls give depth 2, and after them the handle exists, so the lock can be
            // entered.
            Module1.EnsureManagedHandle();
            Module1.EnsureManagedHandle();
            Assert.Equal(2, Module1.InitDepth);
            Assert.True(Module1.TryEnterHandleLock());
            // The lock object is the handle's target, and this thread holds it after a successful
            // entry.
            Assert.True(Monitor.IsEntered(Module1.GetHandleLock()));
            Assert.True(Module1.TryExitHandleLock());

            // At depth 1 the handle remains; only the step down to 0 frees it.
            Module1.DecrementInitDepth();
            Assert.True(Module1.HasManagedHandle());
            Module1.DecrementInitDepth();
            Assert.False(Module1.HasManagedHandle());
            // Exiting also fails once the handle is gone.
            Assert.False(Module1.TryExitHandleLock());
        }
        finally
        {
            Module1.ManagedHandle = handle;
            Module1.InitDepth = depth;
        }
    }

    [Fact]
    public void NativeHoldersReleaseAndClear()
    {
        // The fields are set to nonzero values so that each release's zeroing shows in the
        // asserts.
        var buffer = new StringBuffer { Buffer = 0x1000, Length = 5 };
        Module1.ReleaseStringBuffer(&buffer);
        Assert.Equal(0, buffer.Buffer);
        Assert.Equal(0, buffer.Length);

        var module = new ModuleRes { Module = 0x2000 };
        Module1.FreeModuleResources(&module);

        var key = new CRegKey { Key = 0x3000, Word = 7 };
        Assert.Equal(0, Module1.CloseRegKey(&key));
        Assert.Equal(0, key.Key);
        Assert.Equal(0, key.Word);
        key.Word = 7;
        Module1.CloseRegKeyHandle(&key);
        Assert.Equal(0, key.Word);
    }

    [Fact]
    public void TracingSetsTheBlockAndFlags()
    {
        WPP_PROJECT_CONTROL_BLOCK block;
        var expected = new byte[32];
        for (int i = 0; i < 32; i++)
            block.Data[i] = expected[i] = 0xFF;
        // The ints at 0, 16 and 28 and the short at 26 are cleared; the bytes at 24 and 25 are 1.
        foreach (int i in new[] { 0, 1, 2, 3, 16, 17, 18, 19, 26, 27, 28, 29, 30, 31 })
            expected[i] = 0;
        expected[24] = expected[25] = 1;
        // Because the block starts as all 0xFF, the comparison shows which bytes the call writes
        // and which it leaves alone.
        Module1.WPP_INIT_CONTROL_ARRAY(&block);
        var actual = new byte[32];
        for (int i = 0; i < 32; i++)
            actual[i] = block.Data[i];
        Assert.Equal(expected, actual);

        _GUID guid = default;
        Module1.WPP_SF_(1UL, 10, &guid);
        // GetFlag(n) is 1 << (n - 1), so flags one to three give 1, 2 and 4.
        Assert.Equal(1U, Module1.GetFlagOne());
        Assert.Equal(2U, Module1.GetFlagTwo());
        Assert.Equal(4U, Module1.GetFlagThree());
    }

    [Fact]
    public void MethodTokenResolvesToACallablePointer()
    {
        // Passes the method's metadata token where a function pointer type is expected.
        int token = typeof(Module1).GetMethod("GetFlagThree", BindingFlags.NonPublic | BindingFlags.Static).MetadataToken;
        var function = (delegate*<uint>)Module1.ResolveMethodPointer((delegate*<void*>)token);
        // Calling the resolved pointer runs GetFlagThree and returns 4.
        Assert.Equal(4U, function());
    }
}
