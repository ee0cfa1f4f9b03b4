// Streams the core reads and writes files through, and the kinds of file it tells apart.
using System;
using System.IO;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Streams
{
  /// <summary>
  /// A random-access byte stream with async reads and writes.
  /// </summary>
  [Serializable]
  [AbstractClass]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public abstract class IStream : IDisposable
  {
    /// <summary>
    /// Position is stored by this base auto-property, so NullStream keeps whatever is set here
    /// while its reads still give 0; only STREAM overrides it, to move the file's own cursor.
    /// </summary>
    public virtual long Position { get; set; }

    /// <summary>
    /// The async yields the number of bytes placed in buffer from offset onward, and 0 marks the
    /// end of the data, which is all NullStream ever returns.
    /// </summary>
    public abstract FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count);

    public abstract FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count);

    public abstract FSharpAsync<Unit> FlushAsync();

    public abstract FSharpAsync<Unit> SetLengthAsync(long length);

    /// <summary>
    /// The base Dispose releases nothing; only STREAM overrides it, to dispose its file.
    /// </summary>
    public virtual void Dispose()
    {
    }
  }

  /// <summary>
  /// Reads nothing and drops what is written; stands where no file may be opened.
  /// </summary>
  [Serializable]
  public sealed class NullStream : IStream
  {
    /// <summary>
    /// Returns 0 at once and leaves buffer untouched, so a caller reading until a 0 stops on its
    /// first read.
    /// </summary>
    public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count) => ExtraTopLevelOperators.DefaultAsyncBuilder.Return(0);

    /// <summary>
    /// The bytes are dropped and offset and count are not checked, so any arguments complete
    /// without error.
    /// </summary>
    public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) => ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();

    public override FSharpAsync<Unit> FlushAsync() => ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();

    public override FSharpAsync<Unit> SetLengthAsync(long length) => ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
  }

  /// <summary>
  /// A local file opened as an IStream.
  /// </summary>
  [Serializable]
  public sealed class STREAM : IStream
  {
    /// <summary>
    /// This instance owns the file: Dispose disposes it, so the same FileStream should not be
    /// disposed again elsewhere.
    /// </summary>
    internal readonly System.IO.FileStream stream;

    public STREAM(System.IO.FileStream stream)
    {
      this.stream = stream;
    }

    /// <summary>
    /// Reads and writes go through the same FileStream, so setting Position here decides where the
    /// next ReadAsync or WriteAsync begins.
    /// </summary>
    public override long Position { get => stream.Position; set => stream.Position = value; }

    /// <summary>
    /// stream.ReadAsync starts the read as soon as this method is called, not when the returned
    /// async is run; AwaitTask only waits for that one task, so running the async twice does not
    /// read twice.
    /// </summary>
    public override FSharpAsync<int> ReadAsync(byte[] buffer, int offset, int count) => FSharpAsync.AwaitTask(stream.ReadAsync(buffer, offset, count));

    public override FSharpAsync<Unit> WriteAsync(byte[] buffer, int offset, int count) => FSharpAsync.AwaitTask(stream.WriteAsync(buffer, offset, count));

    public override FSharpAsync<Unit> FlushAsync() => FSharpAsync.AwaitTask(stream.FlushAsync());

    public override FSharpAsync<Unit> SetLengthAsync(long length)
    {
      // SetLength runs synchronously inside this call, so an I/O error throws here rather than
      // when the returned async runs, which only completes.
      stream.SetLength(length);
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
    }

    public override void Dispose() => stream.Dispose();
  }

  /// <summary>
  /// A union of four cases with no fields; each case is one static instance built once, and Tag (0
  /// to 3, matching the constants in Tags) is what tells them apart.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class ApplicationType
  {
    internal readonly int _tag;

    internal static readonly ApplicationType _unique_Pdf = new ApplicationType(0);
    internal static readonly ApplicationType _unique_Word = new ApplicationType(1);
    internal static readonly ApplicationType _unique_PowerPoint = new ApplicationType(2);
    internal static readonly ApplicationType _unique_Archive = new ApplicationType(3);
    internal ApplicationType(int _tag)
    {
      this._tag = _tag;
    }

    public int Tag => _tag;

    public static class Tags
    {
      public const int Pdf = 0;
      public const int Word = 1;
      public const int PowerPoint = 2;
      public const int Archive = 3;
    }

    public static ApplicationType Pdf
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      get => _unique_Pdf;
    }

    public static ApplicationType Word
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      get => _unique_Word;
    }

    public static ApplicationType PowerPoint
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      get => _unique_PowerPoint;
    }

    public static ApplicationType Archive
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      get => _unique_Archive;
    }
  }

  /// <summary>
  /// Tag 0, Application, is a subclass carrying an ApplicationType and is made anew by each
  /// NewApplication call, while tags 1 to 5 are shared instances; Equals is not overridden, so two
  /// NewApplication(Pdf) values are different objects, and a comparison should check Tag and then
  /// Item.Tag.
  /// </summary>
  [Serializable]
  [CompilationMapping(SourceConstructFlags.SumType)]
  public class FileType
  {
    internal readonly int _tag;

    /// <summary>
    /// There is no shared instance for tag 0, because an Application value carries its
    /// ApplicationType item.
    /// </summary>
    internal static readonly FileType _unique_Image = new FileType(1);
    internal static readonly FileType _unique_Audio = new FileType(2);
    internal static readonly FileType _unique_Video = new FileType(3);
    internal static readonly FileType _unique_Text = new FileType(4);
    internal static readonly FileType _unique_Unknown = new FileType(5);
    internal FileType(int _tag)
    {
      this._tag = _tag;
    }

    public int Tag => _tag;

    public static class Tags
    {
      public const int Application = 0;
      public const int Image = 1;
      public const int Audio = 2;
      public const int Video = 3;
      public const int Text = 4;
      public const int Unknown = 5;
    }

    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    public static FileType NewApplication(ApplicationType item) => new Application(item);

    public static FileType Image
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      get => _unique_Image;
    }

    public static FileType Audio
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      get => _unique_Audio;
    }

    public static FileType Video
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      get => _unique_Video;
    }

    public static FileType Text
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
      get => _unique_Text;
    }

    public static FileType Unknown
    {
      [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
      get => _unique_Unknown;
    }

    [Serializable]
    public class Application : FileType
    {
      internal readonly ApplicationType item;

      /// <summary>
      /// Passing 0 to the base makes every Application report Tag == Tags.Application, whatever its
      /// item.
      /// </summary>
      internal Application(ApplicationType item) : base(0)
      {
        this.item = item;
      }

      [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
      public ApplicationType Item => item;
    }
  }
}
