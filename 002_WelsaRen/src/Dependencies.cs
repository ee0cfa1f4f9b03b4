// The services the core is built on: signing, hashing, file systems and the virtual file system
// that joins them under one tree of mounts.
using System;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace WelsaRen
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class Dependencies
  {
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public interface IED25519
    {
      FSharpAsync<byte[]> Sign(byte[] hash, byte[] privateKey);

      FSharpAsync<bool> Verify(byte[] signature, byte[] hash, byte[] publicKey);

      FSharpAsync<byte[]> GetPublicKey(byte[] privateKey);
    }

    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public interface IMD5
    {
      byte[] Hash(string text);
    }

    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public interface IAES
    {
    }

    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public interface IZip
    {
    }

    /// <summary>
    /// A tree of files under Root; paths are the full paths of the tree it is mounted in.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public interface IFileSystem
    {
      string Root { get; }

      string Name();

      FSharpAsync<bool> FileExists(string path);

      FSharpAsync<Streams.IStream> OpenFile(string path);

      /// <summary>
      /// The files and folders right in the folder at path, with their full paths; a file system
      /// that cannot list has none.
      /// </summary>
      global::FSharp.Control.IAsyncEnumerable<Tuple<string, Shared.EntryMetadata>> ListEntries(string path) =>
        global::FSharp.Control.AsyncSeq.empty<Tuple<string, Shared.EntryMetadata>>();
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class IconOverrides
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public FSharpOption<Shared.Icon> Icon { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public FSharpOption<string> Colour { get; }

      public IconOverrides(FSharpOption<Shared.Icon> icon, FSharpOption<string> colour)
      {
        Icon = icon;
        Colour = colour;
      }
    }

    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class MountedFileSystemInfo
    {
      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public IFileSystem FileSystem { get; }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public FSharpOption<Shared.TokenResult> Token { get; }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public int Priority { get; }

      [CompilationMapping(SourceConstructFlags.Field, 3)]
      public FSharpOption<Shared.EntryMetadata> Metadata { get; }

      public MountedFileSystemInfo(IFileSystem fileSystem, FSharpOption<Shared.TokenResult> token, int priority, FSharpOption<Shared.EntryMetadata> metadata)
      {
        FileSystem = fileSystem;
        Token = token;
        Priority = priority;
        Metadata = metadata;
      }
    }

    /// <summary>
    /// Holds nothing: no file exists and none opens. Stands at a mount point until its real
    /// file system is known.
    /// </summary>
    [Serializable]
    internal sealed class NullFileSystem : IFileSystem
    {
      public string Root => "";

      public string Name() => "";

      public FSharpAsync<bool> FileExists(string path) => ExtraTopLevelOperators.DefaultAsyncBuilder.Return(false);

      public FSharpAsync<Streams.IStream> OpenFile(string path) =>
        ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Streams.IStream>>(_ => throw new System.IO.FileNotFoundException(path)));
    }

    public static IFileSystem nullFS { get; } = new NullFileSystem();

    /// <summary>
    /// Takes full paths under root and hands the inner file system the rest of the path, so
    /// "/root/a/b" reaches it as "/a/b".
    /// </summary>
    [Serializable]
    internal sealed class WrapperFileSystem : IFileSystem
    {
      internal readonly string root;

      internal readonly IFileSystem fs;

      internal WrapperFileSystem(string root, IFileSystem fs)
      {
        this.root = root;
        this.fs = fs;
      }

      public string Root => root;

      public string Name() => fs.Name();

      internal string Inner(string path) => path.StartsWith(root) && (path.Length == root.Length || path[root.Length] == '/') ? "/" + path.Substring(root.Length).TrimStart('/') : path;

      public FSharpAsync<bool> FileExists(string path) => fs.FileExists(Inner(path));

      public FSharpAsync<Streams.IStream> OpenFile(string path) => fs.OpenFile(Inner(path));

      public global::FSharp.Control.IAsyncEnumerable<Tuple<string, Shared.EntryMetadata>> ListEntries(string path) =>
        global::FSharp.Control.AsyncSeq.map(FuncConvert.FromFunc<Tuple<string, Shared.EntryMetadata>, Tuple<string, Shared.EntryMetadata>>(entry => Tuple.Create(root.TrimEnd('/') + entry.Item1, entry.Item2)), fs.ListEntries(Inner(path)));
    }

    public static IFileSystem createWrapperFS(string root, IFileSystem fs) => new WrapperFileSystem(root, fs);

    /// <summary>
    /// One tree of mounted file systems. A path belongs to the mount whose path is its longest
    /// prefix, and that file system gets the full path. A mount can be shown under another path
    /// (its display path), and a display path given back resolves to the mount again. Priority
    /// orders mounts among their siblings; the browse handler is what fills a folder when it is
    /// browsed.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public sealed class VFS : IFileSystem
    {
      internal readonly string name;

      internal readonly FSharpFunc<VFS, FSharpFunc<string, FSharpFunc<bool, FSharpAsync<Unit>>>> onBrowse;

      internal FSharpMap<string, MountedFileSystemInfo> mounts = MapModule.Empty<string, MountedFileSystemInfo>();

      internal FSharpMap<string, string> displayPaths = MapModule.Empty<string, string>();

      internal FSharpMap<string, IconOverrides> iconOverrides = MapModule.Empty<string, IconOverrides>();

      public VFS(string name, FSharpFunc<VFS, FSharpFunc<string, FSharpFunc<bool, FSharpAsync<Unit>>>> onBrowse)
      {
        this.name = name;
        this.onBrowse = onBrowse;
      }

      public string Root => "/";

      public string Name() => name;

      internal static string Normalize(string path) => "/" + (path ?? "").Trim('/');

      /// <summary>
      /// False, and nothing changes, when the path is already mounted.
      /// </summary>
      public bool Mount(string path, IFileSystem fs, FSharpOption<Shared.TokenResult> token, FSharpOption<int> priority, FSharpOption<Shared.EntryMetadata> metadata)
      {
        lock (this)
        {
          path = Normalize(path);
          if (mounts.ContainsKey(path))
            return false;
          mounts = mounts.Add(path, new MountedFileSystemInfo(fs, token, priority == null ? 0 : priority.Value, metadata));
          Console.WriteLine($"Mount {path}" + (displayPaths.TryFind(path) is { } shown ? $" ({shown.Value})" : ""));
          return true;
        }
      }

      public bool UnMount(string path)
      {
        lock (this)
        {
          path = Normalize(path);
          var found = mounts.ContainsKey(path);
          mounts = mounts.Remove(path);
          return found;
        }
      }

      public FSharpMap<string, MountedFileSystemInfo> MountedFileSystems() => mounts;

      public void AddMountNormalizedPath(string path, string displayPath)
      {
        lock (this)
          displayPaths = displayPaths.Add(Normalize(path), Normalize(displayPath));
      }

      public void AddMountIconOverides(string path, IconOverrides overrides)
      {
        lock (this)
          iconOverrides = iconOverrides.Add(Normalize(path), overrides);
      }

      /// <summary>
      /// The internal path of a path given in display form: the longest display path that
      /// prefixes it is swapped for its mount path.
      /// </summary>
      internal string Resolve(string path)
      {
        path = Normalize(path);
        var best = displayPaths
          .Where(p => path == p.Value || path.StartsWith(p.Value == "/" ? "/" : p.Value + "/"))
          .OrderByDescending(p => p.Value.Length)
          .FirstOrDefault();
        return best.Key == null ? path : best.Key + path.Substring(best.Value.Length);
      }

      internal FSharpOption<MountedFileSystemInfo> MountOf(string path) =>
        mounts
          .Where(m => path == m.Key || path.StartsWith(m.Key == "/" ? "/" : m.Key + "/"))
          .OrderByDescending(m => m.Key.Length)
          .Select(m => FSharpOption<MountedFileSystemInfo>.Some(m.Value))
          .FirstOrDefault();

      public FSharpAsync<bool> FileExists(string path)
      {
        var inner = Resolve(path);
        var mount = MountOf(inner);
        return mount == null ? ExtraTopLevelOperators.DefaultAsyncBuilder.Return(false) : mount.Value.FileSystem.FileExists(inner);
      }

      public FSharpAsync<Streams.IStream> OpenFile(string path)
      {
        var inner = Resolve(path);
        var mount = MountOf(inner);
        return mount == null ? nullFS.OpenFile(inner) : mount.Value.FileSystem.OpenFile(inner);
      }

      /// <summary>
      /// The entries of a folder, named under the path as given (display or mount form): first the
      /// folders of the mounts below it, in the order of their priority and by their display names,
      /// then what the file system the folder belongs to lists in it.
      /// </summary>
      public global::FSharp.Control.IAsyncEnumerable<Tuple<string, Shared.EntryMetadata>> ListEntries(string path)
      {
        path = Normalize(path);
        var inner = Resolve(path);
        var under = inner == "/" ? "/" : inner + "/";
        Tuple<string, Shared.EntryMetadata> named(string entryPath, Shared.EntryMetadata metadata) =>
          Tuple.Create(path.TrimEnd('/') + entryPath.Substring(entryPath.LastIndexOf('/')), metadata);
        // A mount deeper down shows as the folder right below this one that holds it.
        var folders = mounts
          .Where(m => m.Key.StartsWith(under) && m.Key.Length > under.Length)
          .GroupBy(m => m.Key.IndexOf('/', under.Length) is var next && next < 0 ? m.Key : m.Key.Substring(0, next))
          .OrderBy(g => g.Min(m => m.Value.Priority))
          .Select(g => named(displayPaths.TryFind(g.Key) is { } shown ? shown.Value : g.Key, Shared.EntryMetadata.Folder))
          .ToList();
        var mount = MountOf(inner);
        var entries = mount == null
          ? global::FSharp.Control.AsyncSeq.empty<Tuple<string, Shared.EntryMetadata>>()
          : global::FSharp.Control.AsyncSeq.map(FuncConvert.FromFunc<Tuple<string, Shared.EntryMetadata>, Tuple<string, Shared.EntryMetadata>>(entry => named(entry.Item1, entry.Item2)), mount.Value.FileSystem.ListEntries(inner));
        return global::FSharp.Control.AsyncSeq.append(global::FSharp.Control.AsyncSeq.ofSeq(folders), entries);
      }
    }
  }
}
