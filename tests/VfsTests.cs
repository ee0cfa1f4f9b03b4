/*
 * Builds Dependencies.VFS instances mounting Files, an in-memory file system whose FileExists only
 * checks a fixed list of paths. Whether a lookup succeeds therefore shows both which mount
 * received it and what path that mount was handed.
 */
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;

namespace WelsaRen.Tests;

public class VfsTests
{
    /// <summary>A file system that holds the given paths.</summary>
    sealed class Files(string name, params string[] paths) : Dependencies.IFileSystem
    {
        public string Root => "/";
        public string Name() => name;
        public FSharpAsync<bool> FileExists(string path) => ExtraTopLevelOperators.DefaultAsyncBuilder.Return(paths.Contains(path));
        public FSharpAsync<Streams.IStream> OpenFile(string path) => throw new NotSupportedException();
    }

    static Dependencies.VFS NewVfs() => new("AlbeVex", null);

    /// <summary>
    /// Blocks until the VFS answers, so the tests stay synchronous.
    /// </summary>
    static bool Exists(Dependencies.VFS vfs, string path) => FSharpAsync.RunSynchronously(vfs.FileExists(path), null, null);

    [Fact]
    public void APathGoesToTheMountWithTheLongestPrefixWithItsFullPath()
    {
        var vfs = NewVfs();
        Assert.True(vfs.Mount("/devices", new Files("outer", "/devices/a.txt", "/devices/laptop/b.txt"), null, null, null));
        Assert.True(vfs.Mount("/devices/laptop", new Files("inner", "/devices/laptop/c.txt"), null, null, null));
        Assert.True(Exists(vfs, "/devices/a.txt"));
        Assert.True(Exists(vfs, "/devices/laptop/c.txt"));
        // The inner mount has the longer matching prefix and receives this path, but only the
        // outer one lists b.txt.
        Assert.False(Exists(vfs, "/devices/laptop/b.txt"));
        // "/devicesX" shares its first characters with "/devices" but is not under it, so no mount
        // matches.
        Assert.False(Exists(vfs, "/devicesX/a.txt"));
    }

    [Fact]
    public void AWrapperHandsItsFileSystemThePathUnderItsRoot()
    {
        var vfs = NewVfs();
        // The wrapper strips "/id/C", so Files sees "/docs/a.txt".
        vfs.Mount("/id/C", Dependencies.createWrapperFS("/id/C", new Files("C", "/docs/a.txt")), null, FSharpOption<int>.Some(-100), null);
        Assert.True(Exists(vfs, "/id/C/docs/a.txt"));
    }

    [Fact]
    public void MountingATakenPathFailsUntilItIsUnmounted()
    {
        var vfs = NewVfs();
        Assert.True(vfs.Mount("/shares/", new Files("old", "/shares/x"), null, null, null));
        // "/shares/" and "/shares" count as the same mount point, so the second mount is refused
        // and the first keeps serving "/shares/x".
        Assert.False(vfs.Mount("/shares", new Files("new", "/shares/y"), null, null, null));
        Assert.True(Exists(vfs, "/shares/x"));
        Assert.True(vfs.UnMount("/shares"));
        Assert.False(vfs.UnMount("/shares"));
        Assert.False(Exists(vfs, "/shares/x"));
        Assert.True(vfs.Mount("/shares", new Files("new", "/shares/y"), null, null, null));
        Assert.True(Exists(vfs, "/shares/y"));
    }

    [Fact]
    public void ADisplayPathReachesTheMountItNames()
    {
        var vfs = NewVfs();
        vfs.Mount("/8ddcca43", new Files("devices", "/8ddcca43/laptop/a.txt"), null, null, null);
        // The display name "/My Devices" is rewritten to "/8ddcca43", so the mount still receives
        // paths under its own id.
        vfs.AddMountNormalizedPath("/8ddcca43", "/My Devices");
        Assert.True(Exists(vfs, "/My Devices/laptop/a.txt"));
        Assert.True(Exists(vfs, "/8ddcca43/laptop/a.txt"));
        Assert.False(Exists(vfs, "/My DevicesX/laptop/a.txt"));
    }
}
