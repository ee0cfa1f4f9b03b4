// The implementations of the core's services: Ed25519 signatures (BouncyCastle), MD5, and the
// processor that shows notifications one at a time.
using System;
using System.Text;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace WelsaRen
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class DependenciesImplementation
  {
    /// <summary>
    /// Ed25519 over 32-byte private and public keys and 64-byte signatures.
    /// </summary>
    [Serializable]
    internal sealed class ED25519Implementation : Dependencies.IED25519
    {
      public FSharpAsync<byte[]> Sign(byte[] hash, byte[] privateKey)
      {
        var signature = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(privateKey, 0, hash, 0, hash.Length, signature, 0);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(signature);
      }

      /// <summary>
      /// False for a missing or malformed signature or key.
      /// </summary>
      public FSharpAsync<bool> Verify(byte[] signature, byte[] hash, byte[] publicKey) =>
        ExtraTopLevelOperators.DefaultAsyncBuilder.Return(
          signature != null && publicKey != null && hash != null
          && signature.Length == Ed25519.SignatureSize && publicKey.Length == Ed25519.PublicKeySize
          && Ed25519.Verify(signature, 0, publicKey, 0, hash, 0, hash.Length));

      public FSharpAsync<byte[]> GetPublicKey(byte[] privateKey)
      {
        var publicKey = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePublicKey(privateKey, 0, publicKey, 0);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(publicKey);
      }
    }

    /// <summary>
    /// MD5 of the UTF-8 bytes of a text.
    /// </summary>
    [Serializable]
    internal sealed class MD5Implementation : Dependencies.IMD5
    {
      public byte[] Hash(string text) => System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text));
    }

    [Serializable]
    internal sealed class AESImplementation : Dependencies.IAES
    {
    }

    [Serializable]
    internal sealed class ZipImplementation : Dependencies.IZip
    {
    }

    public static Dependencies.IED25519 ed25519 { get; } = new ED25519Implementation();

    public static Dependencies.IMD5 md5 { get; } = new MD5Implementation();

    /// <summary>
    /// Hands each posted notification to the handler in turn, waiting the given seconds after
    /// each one, so notifications are shown one at a time and none is lost.
    /// </summary>
    public static FSharpFunc<T, Unit> notificationProcessor<T>(FSharpFunc<T, Unit> handler, double seconds)
    {
      var processor = FSharpMailboxProcessor<T>.Start(FuncConvert.FromFunc<FSharpMailboxProcessor<T>, FSharpAsync<Unit>>(inbox => NotificationLoop(inbox, handler, seconds)), null);
      return FuncConvert.FromAction<T>(notification => processor.Post(notification));
    }

    internal static FSharpAsync<Unit> NotificationLoop<T>(FSharpMailboxProcessor<T> inbox, FSharpFunc<T, Unit> handler, double seconds) =>
      ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(inbox.Receive(null), FuncConvert.FromFunc<T, FSharpAsync<Unit>>(notification =>
      {
        handler.Invoke(notification);
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(FSharpAsync.Sleep((int)(seconds * 1000)),
          FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ => NotificationLoop(inbox, handler, seconds)));
      }));
  }
}
