/*
 * Defines the data model used around a WebRTC link and the data-channel base class that carries
 * PeerMsg values. Tag-only unions (ICE component, protocol, candidate kinds, signaling state and
 * channel state) and records (ICE candidate, ICE event, PeerConfig, PermisionGroup) give
 * structural equality, ordering and hashing over their fields. On a channel, incoming messages
 * wait in messageList until a handler is set through OnMessage; that handler then gets the
 * backlog, replayed under the same lock that DeliverOrQueueMessage takes. Outgoing PeerMsg values
 * posted by SendPeerMsg pass one at a time through a mailbox loop. The loop encodes each message
 * to JSON, hashes it with MD5, signs the hash with Ed25519, wraps the message and its URI-base64
 * signature in a SignedMessage, and sends that JSON with SendMsg. SendMsg completes on the first
 * buffered-amount-low callback, and only then does the loop take the next message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using Thoth.Json.Net;

namespace WelsaRen
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class WebRTC
  {
    /// <summary>
    /// A payload-free F# union of two cases, RTP with tag 0 and RTCP with tag 1. Each case is one
    /// shared instance. Equality, ordering and hashing look only at the tag, so reordering the
    /// cases would change how values sort and hash.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class RTCIceComponent : IEquatable<RTCIceComponent>, System.Collections.IStructuralEquatable, IComparable<RTCIceComponent>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// Case number fixed by the constructor. Every Is* property, comparison, equality and hash
      /// member below reads it, and being readonly it cannot change after construction.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly int _tag;

      /// <summary>
      /// Instance returned by every read of RTP, so RTP values taken from that property all share
      /// this one reference.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceComponent _unique_RTP = new RTCIceComponent(0);

      /// <summary>
      /// Instance behind RTCP, built once with tag 1 when the type is first initialised.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceComponent _unique_RTCP = new RTCIceComponent(1);

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceComponent RTP
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get
        {
          return _unique_RTP;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsRTP
      {
        [DebuggerNonUserCode]
        get
        {
          // Tests the tag rather than the reference, so it is true for any instance carrying tag
          // 0, including one made through the internal constructor.
          return Tag == 0;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceComponent RTCP
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get
        {
          return _unique_RTCP;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsRTCP
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 1;
        }
      }

      /// <summary>
      /// Public view of the case number, the value that the comparison and hash members rely on.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          return _tag;
        }
      }

      [SpecialName]
      [DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        // Text shown in the debugger through the DebuggerDisplay attribute on the type, built by
        // the F# structured %A printer.
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCIceComponent, string>, Unit, string, string>("%+0.8A")).Invoke(this);
      }

      /// <summary>
      /// Internal, so outside code gets values only through the RTP and RTCP properties.
      /// </summary>
      [DebuggerNonUserCode]
      internal RTCIceComponent(int _tag)
      {
        this._tag = _tag;
      }

      public override string ToString()
      {
        // Formats the value with F# %+A printing, which renders the case name, for example RTCP.
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCIceComponent, string>, Unit, string, string, RTCIceComponent>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Orders by tag and returns the difference: RTP.CompareTo(RTCP) is 0 - 1 = -1,
      /// RTCP.CompareTo(RTP) is 1 - 0 = 1, and equal cases give 0. A null argument makes this
      /// instance the greater one, so the result is 1.
      /// </summary>
      public int CompareTo(RTCIceComponent obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int comp = obj._tag;
            if (_tag == comp)
            {
              return 0;
            }
            return _tag - comp;
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        // The cast throws InvalidCastException for an object of another type; a null object passes
        // the cast and compares as smaller.
        return CompareTo((RTCIceComponent)obj);
      }

      /// <summary>
      /// The comparer is taken for the structural-comparison interface but is not needed, since
      /// only the tag is compared; results match the typed CompareTo.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        RTCIceComponent obja = (RTCIceComponent)obj;
        if (this != null)
        {
          if ((RTCIceComponent)obj != null)
          {
            if (_tag == obja._tag)
            {
              return 0;
            }
            return _tag - obja._tag;
          }
          return 1;
        }
        if ((RTCIceComponent)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// The hash equals the tag, 0 or 1. That is enough because Equals also looks only at the tag.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          return _tag;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        // Uses the F# generic equality comparer, so the plain and structural hash paths give the
        // same number.
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// True only for another RTCIceComponent with the same tag; the as-cast turns a different
      /// type or null into null, which gives false.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          RTCIceComponent objTemp = obj as RTCIceComponent;
          if (objTemp != null)
          {
            int _tag = this._tag;
            int otherTag = objTemp._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Compares tags; a null argument is unequal to any instance.
      /// </summary>
      public bool Equals(RTCIceComponent obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int otherTag = obj._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        // The as-cast maps a foreign type or null to null, so those return false before the typed
        // Equals runs.
        RTCIceComponent objTemp = obj as RTCIceComponent;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }
    }

    /// <summary>
    /// Transport union with UDP as tag 0 and TCP as tag 1. It is built like RTCIceComponent: one
    /// shared instance per case, with equality, order and hash taken from the tag alone.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class RTCIceProtocol : IEquatable<RTCIceProtocol>, System.Collections.IStructuralEquatable, IComparable<RTCIceProtocol>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// Case number of this value, 0 for UDP and 1 for TCP.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly int _tag;

      /// <summary>
      /// Single UDP instance, returned by the UDP property.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceProtocol _unique_UDP = new RTCIceProtocol(0);

      /// <summary>
      /// Single TCP instance, returned by the TCP property.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceProtocol _unique_TCP = new RTCIceProtocol(1);

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceProtocol UDP
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get
        {
          return _unique_UDP;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsUDP
      {
        [DebuggerNonUserCode]
        get
        {
          // True for tag 0, whichever instance carries it.
          return Tag == 0;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceProtocol TCP
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get
        {
          return _unique_TCP;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsTCP
      {
        [DebuggerNonUserCode]
        get
        {
          // True for tag 1, the TCP case.
          return Tag == 1;
        }
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          return _tag;
        }
      }

      [SpecialName]
      [DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        // Debugger text for the DebuggerDisplay attribute, built with the F# %A printer.
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCIceProtocol, string>, Unit, string, string>("%+0.8A")).Invoke(this);
      }

      [DebuggerNonUserCode]
      internal RTCIceProtocol(int _tag)
      {
        this._tag = _tag;
      }

      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCIceProtocol, string>, Unit, string, string, RTCIceProtocol>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Sort order follows the tags, so UDP sorts before TCP: TCP.CompareTo(UDP) returns 1 - 0 =
      /// 1. Null sorts below any value.
      /// </summary>
      public int CompareTo(RTCIceProtocol obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int comp = obj._tag;
            if (_tag == comp)
            {
              return 0;
            }
            return _tag - comp;
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        // Casting an unrelated object throws InvalidCastException instead of returning a
        // comparison.
        return CompareTo((RTCIceProtocol)obj);
      }

      /// <summary>
      /// Same ordering as the typed overload; the comparer plays no part because only the tag is
      /// compared.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        RTCIceProtocol obja = (RTCIceProtocol)obj;
        if (this != null)
        {
          if ((RTCIceProtocol)obj != null)
          {
            if (_tag == obja._tag)
            {
              return 0;
            }
            return _tag - obja._tag;
          }
          return 1;
        }
        if ((RTCIceProtocol)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// The hash is the tag itself, so UDP hashes to 0 and TCP to 1.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          return _tag;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Structural equality by tag; an object that is not a protocol value, or null, is unequal.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          RTCIceProtocol objTemp = obj as RTCIceProtocol;
          if (objTemp != null)
          {
            int _tag = this._tag;
            int otherTag = objTemp._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Equal exactly when both tags match; null is unequal.
      /// </summary>
      public bool Equals(RTCIceProtocol obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int otherTag = obj._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        // Objects of other types are rejected here before the typed comparison runs.
        RTCIceProtocol objTemp = obj as RTCIceProtocol;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }
    }

    /// <summary>
    /// Union of three TCP candidate kinds: Active with tag 0, Passive with tag 1 and SO with tag 2.
    /// As with the other tag-only unions in this file, each case is one shared instance and every
    /// comparison uses the tag.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class RTCIceTcpCandidateType : IEquatable<RTCIceTcpCandidateType>, System.Collections.IStructuralEquatable, IComparable<RTCIceTcpCandidateType>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// Tag 0, 1 or 2 for Active, Passive and SO. It is the value behind every Is* check,
      /// comparison and hash.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly int _tag;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceTcpCandidateType _unique_Active = new RTCIceTcpCandidateType(0);

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceTcpCandidateType _unique_Passive = new RTCIceTcpCandidateType(1);

      /// <summary>
      /// Shared SO instance. It has the highest tag, so it sorts after Active and Passive.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceTcpCandidateType _unique_SO = new RTCIceTcpCandidateType(2);

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceTcpCandidateType Active
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get
        {
          return _unique_Active;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsActive
      {
        [DebuggerNonUserCode]
        get
        {
          // Checks for tag 0, the Active case.
          return Tag == 0;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceTcpCandidateType Passive
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get
        {
          return _unique_Passive;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsPassive
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 1;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceTcpCandidateType SO
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        get
        {
          return _unique_SO;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsSO
      {
        [DebuggerNonUserCode]
        get
        {
          // Checks for tag 2, the SO case.
          return Tag == 2;
        }
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          return _tag;
        }
      }

      [SpecialName]
      [DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCIceTcpCandidateType, string>, Unit, string, string>("%+0.8A")).Invoke(this);
      }

      [DebuggerNonUserCode]
      internal RTCIceTcpCandidateType(int _tag)
      {
        this._tag = _tag;
      }

      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCIceTcpCandidateType, string>, Unit, string, string, RTCIceTcpCandidateType>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Returns the tag difference, so the result can be larger than 1 in size:
      /// SO.CompareTo(Active) is 2 - 0 = 2 and Active.CompareTo(SO) is -2. Callers should test only
      /// the sign.
      /// </summary>
      public int CompareTo(RTCIceTcpCandidateType obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int comp = obj._tag;
            if (_tag == comp)
            {
              return 0;
            }
            return _tag - comp;
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        return CompareTo((RTCIceTcpCandidateType)obj);
      }

      /// <summary>
      /// Ignores the comparer and returns the same tag difference as the typed overload.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        RTCIceTcpCandidateType obja = (RTCIceTcpCandidateType)obj;
        if (this != null)
        {
          if ((RTCIceTcpCandidateType)obj != null)
          {
            if (_tag == obja._tag)
            {
              return 0;
            }
            return _tag - obja._tag;
          }
          return 1;
        }
        if ((RTCIceTcpCandidateType)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// The hash equals the tag, which runs from 0 to 2.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          return _tag;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Equal only to another RTCIceTcpCandidateType with the same tag.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          RTCIceTcpCandidateType objTemp = obj as RTCIceTcpCandidateType;
          if (objTemp != null)
          {
            int _tag = this._tag;
            int otherTag = objTemp._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Typed equality by tag; null is unequal.
      /// </summary>
      public bool Equals(RTCIceTcpCandidateType obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int otherTag = obj._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        RTCIceTcpCandidateType objTemp = obj as RTCIceTcpCandidateType;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }
    }

    /// <summary>
    /// Union of four ICE candidate kinds, tagged Host 0, Srflx 1, Prflx 2 and Relay 3. Each case is
    /// one shared instance, and its order and hash come from the tag alone.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class RTCIceCandidateType : IEquatable<RTCIceCandidateType>, System.Collections.IStructuralEquatable, IComparable<RTCIceCandidateType>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// Case number from 0 to 3; a higher number sorts later.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly int _tag;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceCandidateType _unique_Host = new RTCIceCandidateType(0);

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceCandidateType _unique_Srflx = new RTCIceCandidateType(1);

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceCandidateType _unique_Prflx = new RTCIceCandidateType(2);

      /// <summary>
      /// Shared Relay instance with tag 3, the largest tag of this type.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCIceCandidateType _unique_Relay = new RTCIceCandidateType(3);

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceCandidateType Host
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get
        {
          return _unique_Host;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsHost
      {
        [DebuggerNonUserCode]
        get
        {
          // True for tag 0, the Host case.
          return Tag == 0;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceCandidateType Srflx
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get
        {
          return _unique_Srflx;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsSrflx
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 1;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceCandidateType Prflx
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        get
        {
          return _unique_Prflx;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsPrflx
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 2;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCIceCandidateType Relay
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        get
        {
          return _unique_Relay;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsRelay
      {
        [DebuggerNonUserCode]
        get
        {
          // True for tag 3, the Relay case.
          return Tag == 3;
        }
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          return _tag;
        }
      }

      [SpecialName]
      [DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        // DebuggerDisplay text produced by F# %A formatting.
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCIceCandidateType, string>, Unit, string, string>("%+0.8A")).Invoke(this);
      }

      [DebuggerNonUserCode]
      internal RTCIceCandidateType(int _tag)
      {
        this._tag = _tag;
      }

      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCIceCandidateType, string>, Unit, string, string, RTCIceCandidateType>("%+A")).Invoke(this);
      }

      /// <summary>
      /// The tag difference decides the order: Relay.CompareTo(Host) gives 3 - 0 = 3,
      /// Host.CompareTo(Prflx) gives 0 - 2 = -2, and equal cases give 0. Only the sign carries
      /// meaning.
      /// </summary>
      public int CompareTo(RTCIceCandidateType obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int comp = obj._tag;
            if (_tag == comp)
            {
              return 0;
            }
            return _tag - comp;
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        return CompareTo((RTCIceCandidateType)obj);
      }

      /// <summary>
      /// The comparer argument is unused because the tag is the only field; results match the typed
      /// CompareTo.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        RTCIceCandidateType obja = (RTCIceCandidateType)obj;
        if (this != null)
        {
          if ((RTCIceCandidateType)obj != null)
          {
            if (_tag == obja._tag)
            {
              return 0;
            }
            return _tag - obja._tag;
          }
          return 1;
        }
        if ((RTCIceCandidateType)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// Hashes to the tag, so Srflx hashes to 1 and Relay to 3.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          return _tag;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// True only when obj is a candidate-kind value with the same tag.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          RTCIceCandidateType objTemp = obj as RTCIceCandidateType;
          if (objTemp != null)
          {
            int _tag = this._tag;
            int otherTag = objTemp._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Two values are equal when their tags are equal, whichever instances hold them.
      /// </summary>
      public bool Equals(RTCIceCandidateType obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int otherTag = obj._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        RTCIceCandidateType objTemp = obj as RTCIceCandidateType;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }
    }

    /// <summary>
    /// Union of six signaling states, tagged Stable 0, HaveLocalOffer 1, HaveRemoteOffer 2,
    /// HaveLocalPRAnswer 3, HaveRemotePRAnswer 4 and Closed 5. Each case is one shared instance.
    /// The type holds only the state value and has no transition rules.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class RTCSignalingState : IEquatable<RTCSignalingState>, System.Collections.IStructuralEquatable, IComparable<RTCSignalingState>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// Case number from 0 to 5, in the order the cases are declared.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly int _tag;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCSignalingState _unique_Stable = new RTCSignalingState(0);

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCSignalingState _unique_HaveLocalOffer = new RTCSignalingState(1);

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCSignalingState _unique_HaveRemoteOffer = new RTCSignalingState(2);

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCSignalingState _unique_HaveLocalPRAnswer = new RTCSignalingState(3);

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCSignalingState _unique_HaveRemotePRAnswer = new RTCSignalingState(4);

      /// <summary>
      /// Shared Closed instance with tag 5, which sorts after every other state.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCSignalingState _unique_Closed = new RTCSignalingState(5);

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCSignalingState Stable
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get
        {
          return _unique_Stable;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsStable
      {
        [DebuggerNonUserCode]
        get
        {
          // True for tag 0, the Stable state.
          return Tag == 0;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCSignalingState HaveLocalOffer
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get
        {
          return _unique_HaveLocalOffer;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsHaveLocalOffer
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 1;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCSignalingState HaveRemoteOffer
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        get
        {
          return _unique_HaveRemoteOffer;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsHaveRemoteOffer
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 2;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCSignalingState HaveLocalPRAnswer
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        get
        {
          return _unique_HaveLocalPRAnswer;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsHaveLocalPRAnswer
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 3;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCSignalingState HaveRemotePRAnswer
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
        get
        {
          return _unique_HaveRemotePRAnswer;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsHaveRemotePRAnswer
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 4;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCSignalingState Closed
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
        get
        {
          return _unique_Closed;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsClosed
      {
        [DebuggerNonUserCode]
        get
        {
          // True for tag 5, the Closed state.
          return Tag == 5;
        }
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          return _tag;
        }
      }

      [SpecialName]
      [DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        // Debugger rendering through F# %A formatting.
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCSignalingState, string>, Unit, string, string>("%+0.8A")).Invoke(this);
      }

      [DebuggerNonUserCode]
      internal RTCSignalingState(int _tag)
      {
        this._tag = _tag;
      }

      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCSignalingState, string>, Unit, string, string, RTCSignalingState>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Sorts by tag difference: Closed.CompareTo(Stable) returns 5 - 0 = 5 and
      /// HaveLocalOffer.CompareTo(HaveRemoteOffer) returns 1 - 2 = -1. A null argument returns 1.
      /// </summary>
      public int CompareTo(RTCSignalingState obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int comp = obj._tag;
            if (_tag == comp)
            {
              return 0;
            }
            return _tag - comp;
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        // An argument that is not an RTCSignalingState makes the cast throw.
        return CompareTo((RTCSignalingState)obj);
      }

      /// <summary>
      /// Form that takes a comparer, used for structural comparison. It ignores the comparer and
      /// orders by tag, as the typed overload does.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        RTCSignalingState obja = (RTCSignalingState)obj;
        if (this != null)
        {
          if ((RTCSignalingState)obj != null)
          {
            if (_tag == obja._tag)
            {
              return 0;
            }
            return _tag - obja._tag;
          }
          return 1;
        }
        if ((RTCSignalingState)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// The hash is the tag, from 0 for Stable to 5 for Closed.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          return _tag;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Equality needs both the same type and the same tag.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          RTCSignalingState objTemp = obj as RTCSignalingState;
          if (objTemp != null)
          {
            int _tag = this._tag;
            int otherTag = objTemp._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Typed tag equality, called by the object overload below.
      /// </summary>
      public bool Equals(RTCSignalingState obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int otherTag = obj._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        RTCSignalingState objTemp = obj as RTCSignalingState;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }
    }

    /// <summary>
    /// Union of four data-channel states, tagged Open 0, Closed 1, Connecting 2 and Closing 3. The
    /// tags do not follow the lifecycle, so sorting values of this type puts Open and Closed ahead
    /// of Connecting and Closing.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class RTCDataChannelState : IEquatable<RTCDataChannelState>, System.Collections.IStructuralEquatable, IComparable<RTCDataChannelState>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// Case number from 0 to 3; it decides equality, ordering and hash.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly int _tag;

      /// <summary>
      /// Shared Open instance with tag 0, returned by the Open property.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCDataChannelState _unique_Open = new RTCDataChannelState(0);

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCDataChannelState _unique_Closed = new RTCDataChannelState(1);

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCDataChannelState _unique_Connecting = new RTCDataChannelState(2);

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly RTCDataChannelState _unique_Closing = new RTCDataChannelState(3);

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCDataChannelState Open
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        get
        {
          return _unique_Open;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsOpen
      {
        [DebuggerNonUserCode]
        get
        {
          // True for tag 0, the Open case.
          return Tag == 0;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCDataChannelState Closed
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        get
        {
          return _unique_Closed;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsClosed
      {
        [DebuggerNonUserCode]
        get
        {
          // True for tag 1, the Closed case.
          return Tag == 1;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCDataChannelState Connecting
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        get
        {
          return _unique_Connecting;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsConnecting
      {
        [DebuggerNonUserCode]
        get
        {
          // True for tag 2, the Connecting case.
          return Tag == 2;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static RTCDataChannelState Closing
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        get
        {
          return _unique_Closing;
        }
      }

      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public bool IsClosing
      {
        [DebuggerNonUserCode]
        get
        {
          // True for tag 3, the Closing case.
          return Tag == 3;
        }
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          return _tag;
        }
      }

      [SpecialName]
      [DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCDataChannelState, string>, Unit, string, string>("%+0.8A")).Invoke(this);
      }

      [DebuggerNonUserCode]
      internal RTCDataChannelState(int _tag)
      {
        this._tag = _tag;
      }

      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCDataChannelState, string>, Unit, string, string, RTCDataChannelState>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Orders by tag difference: Connecting.CompareTo(Open) is 2 - 0 = 2 and
      /// Closed.CompareTo(Closing) is 1 - 3 = -2. Null sorts below any state.
      /// </summary>
      public int CompareTo(RTCDataChannelState obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int comp = obj._tag;
            if (_tag == comp)
            {
              return 0;
            }
            return _tag - comp;
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        return CompareTo((RTCDataChannelState)obj);
      }

      /// <summary>
      /// Ignores the comparer, since the tag is the whole value.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        RTCDataChannelState obja = (RTCDataChannelState)obj;
        if (this != null)
        {
          if ((RTCDataChannelState)obj != null)
          {
            if (_tag == obja._tag)
            {
              return 0;
            }
            return _tag - obja._tag;
          }
          return 1;
        }
        if ((RTCDataChannelState)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// The hash equals the tag, so Closing hashes to 3.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          return _tag;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Only an RTCDataChannelState with the same tag compares equal.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          RTCDataChannelState objTemp = obj as RTCDataChannelState;
          if (objTemp != null)
          {
            int _tag = this._tag;
            int otherTag = objTemp._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Equal when the tags match; null is unequal.
      /// </summary>
      public bool Equals(RTCDataChannelState obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int otherTag = obj._tag;
            return _tag == otherTag;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        RTCDataChannelState objTemp = obj as RTCDataChannelState;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }
    }

    /// <summary>
    /// Record for one ICE candidate: the candidate text, plus an optional media id and an optional
    /// media line index. Equality, ordering and hashing cover all three fields, and comparisons
    /// take them in declaration order.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class RTCIceCandidate : IEquatable<RTCIceCandidate>, System.Collections.IStructuralEquatable, IComparable<RTCIceCandidate>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// Candidate line as text. It is compared ordinally and hashed with string.GetHashCode, and a
      /// null value hashes to 0.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal string _candidate;

      /// <summary>
      /// Optional media id. An F# None is stored as null, and generic comparison sorts it before
      /// any Some value.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal FSharpOption<string> _sdpMid;

      /// <summary>
      /// Optional index held as an unsigned integer. It is compared after the other two fields.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal FSharpOption<uint> _sdpMLineIndex;

      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public string candidate
      {
        get
        {
          return _candidate;
        }
      }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public FSharpOption<string> sdpMid
      {
        get
        {
          return _sdpMid;
        }
      }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public FSharpOption<uint> sdpMLineIndex
      {
        get
        {
          return _sdpMLineIndex;
        }
      }

      /// <summary>
      /// Stores the arguments as given, with no validation; a null candidate string is kept as
      /// null.
      /// </summary>
      public RTCIceCandidate(string candidate, FSharpOption<string> sdpMid, FSharpOption<uint> sdpMLineIndex)
      {
        _candidate = candidate;
        _sdpMid = sdpMid;
        _sdpMLineIndex = sdpMLineIndex;
      }

      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCIceCandidate, string>, Unit, string, string, RTCIceCandidate>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Compares field by field: candidate strings first, ordinally, and only a tie moves on to
      /// sdpMid and then sdpMLineIndex. For example, candidates "a" and "b" return a negative
      /// number at once, whatever the other fields hold. Equal candidates with sdpMid None and Some
      /// "0" also return a negative number, because None sorts first.
      /// </summary>
      public int CompareTo(RTCIceCandidate obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int num;
            // Ordinal comparison orders by character code rather than by culture rules, so upper
            // case and lower case sort by code unit.
            num = string.CompareOrdinal(_candidate, obj._candidate);
            if (num < 0)
            {
              return num;
            }
            if (num > 0)
            {
              return num;
            }
            // Generic comparison unwraps the options: None sorts before Some, and two Some values
            // compare the strings they hold.
            int num2 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, _sdpMid, obj._sdpMid);
            if (num2 < 0)
            {
              return num2;
            }
            if (num2 > 0)
            {
              return num2;
            }
            // Last tie-breaker, returned as is, so two records equal in all three fields give 0.
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, _sdpMLineIndex, obj._sdpMLineIndex);
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        // Casts first, so an argument that is not a candidate throws InvalidCastException.
        return CompareTo((RTCIceCandidate)obj);
      }

      /// <summary>
      /// Same field order as the typed overload, but the option fields are compared with the
      /// supplied comparer.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        RTCIceCandidate obja = (RTCIceCandidate)obj;
        if (this != null)
        {
          if ((RTCIceCandidate)obj != null)
          {
            int num = string.CompareOrdinal(_candidate, obja._candidate);
            if (num < 0)
            {
              return num;
            }
            if (num > 0)
            {
              return num;
            }
            int num2 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _sdpMid, obja._sdpMid);
            if (num2 < 0)
            {
              return num2;
            }
            if (num2 > 0)
            {
              return num2;
            }
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _sdpMLineIndex, obja._sdpMLineIndex);
          }
          return 1;
        }
        if ((RTCIceCandidate)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// Combines the field hashes from the last field to the first. Each step sets num to the
      /// mixing constant plus the field hash plus num shifted left by 6 and right by 2. Starting
      /// from 0, the first step gives the constant plus the sdpMLineIndex hash, and each later
      /// field mixes in the previous value.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          int num = 0;
          num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, _sdpMLineIndex) + ((num << 6) + (num >> 2)));
          num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, _sdpMid) + ((num << 6) + (num >> 2)));
          int comp2 = -1640531527;
          string candidate = _candidate;
          int num2;
          // A null candidate adds 0 to the hash instead of throwing.
          if (candidate == null)
          {
            num2 = 0;
          }
          else
          {
            num2 = candidate.GetHashCode();
          }
          num = comp2 + (num2 + ((num << 6) + (num >> 2)));
          return num;
        }
        return 0;
      }

      /// <summary>
      /// The plain hash uses the F# generic equality comparer, matching the structural overload.
      /// </summary>
      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Equal when the candidate strings match ordinally and both options match under the supplied
      /// comparer; checking stops at the first mismatch.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          RTCIceCandidate objTemp = obj as RTCIceCandidate;
          if (objTemp != null)
          {
            if (string.Equals(_candidate, objTemp._candidate))
            {
              if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, _sdpMid, objTemp._sdpMid))
              {
                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, _sdpMLineIndex, objTemp._sdpMLineIndex);
              }
              return false;
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Typed equality that uses F# equivalence-relation semantics for the option fields;
      /// Equals(object) calls it.
      /// </summary>
      public bool Equals(RTCIceCandidate obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            if (string.Equals(_candidate, obj._candidate))
            {
              if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(_sdpMid, obj._sdpMid))
              {
                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(_sdpMLineIndex, obj._sdpMLineIndex);
              }
              return false;
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        RTCIceCandidate objTemp = obj as RTCIceCandidate;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }
    }

    /// <summary>
    /// Record for an ICE event: an optional candidate and an optional URL. Comparison and equality
    /// look at the candidate first and at the URL only on a tie.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class RTCPeerConnectionIceEvent : IEquatable<RTCPeerConnectionIceEvent>, System.Collections.IStructuralEquatable, IComparable<RTCPeerConnectionIceEvent>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// None is stored here as null, and comparison sorts it before any candidate that is present.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal FSharpOption<RTCIceCandidate> _candidate;

      /// <summary>
      /// Optional URL string, the second and last key.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal FSharpOption<string> _url;

      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public FSharpOption<RTCIceCandidate> Candidate
      {
        get
        {
          return _candidate;
        }
      }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public FSharpOption<string> Url
      {
        get
        {
          return _url;
        }
      }

      /// <summary>
      /// Keeps both options as given, without checks.
      /// </summary>
      public RTCPeerConnectionIceEvent(FSharpOption<RTCIceCandidate> candidate, FSharpOption<string> url)
      {
        _candidate = candidate;
        _url = url;
      }

      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<RTCPeerConnectionIceEvent, string>, Unit, string, string, RTCPeerConnectionIceEvent>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Compares the candidates through generic comparison, which unwraps the options and uses
      /// RTCIceCandidate's own ordering; a tie falls through to the URL options. Two events with
      /// neither candidate nor URL compare as 0.
      /// </summary>
      public int CompareTo(RTCPeerConnectionIceEvent obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int num = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, _candidate, obj._candidate);
            if (num < 0)
            {
              return num;
            }
            if (num > 0)
            {
              return num;
            }
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, _url, obj._url);
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        return CompareTo((RTCPeerConnectionIceEvent)obj);
      }

      /// <summary>
      /// Variant that takes a comparer and passes it into both option comparisons.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        RTCPeerConnectionIceEvent obja = (RTCPeerConnectionIceEvent)obj;
        if (this != null)
        {
          if ((RTCPeerConnectionIceEvent)obj != null)
          {
            int num = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _candidate, obja._candidate);
            if (num < 0)
            {
              return num;
            }
            if (num > 0)
            {
              return num;
            }
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _url, obja._url);
          }
          return 1;
        }
        if ((RTCPeerConnectionIceEvent)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// Hashes the URL first, then mixes in the candidate: num = constant + (field hash + (num
      /// &lt;&lt; 6) + (num &gt;&gt; 2)), starting from num = 0.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          int num = 0;
          num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, _url) + ((num << 6) + (num >> 2)));
          num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, _candidate) + ((num << 6) + (num >> 2)));
          return num;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Equal when both options match under the given comparer; the URL is checked only if the
      /// candidates agree.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          RTCPeerConnectionIceEvent objTemp = obj as RTCPeerConnectionIceEvent;
          if (objTemp != null)
          {
            if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, _candidate, objTemp._candidate))
            {
              return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, _url, objTemp._url);
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Typed equality using F# equivalence-relation semantics for each option.
      /// </summary>
      public bool Equals(RTCPeerConnectionIceEvent obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(_candidate, obj._candidate))
            {
              return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(_url, obj._url);
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        RTCPeerConnectionIceEvent objTemp = obj as RTCPeerConnectionIceEvent;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }
    }

    /// <summary>
    /// Describes a peer: its name, device type, peer API version string, and two 64-bit capability
    /// values, supported and requested. It is the payload of the Hello message. Its ordering,
    /// hashing and equality cover all five fields.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class PeerConfig : IEquatable<PeerConfig>, System.Collections.IStructuralEquatable, IComparable<PeerConfig>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// Peer name, the first sort key, compared ordinally.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal string name;

      /// <summary>
      /// Device type from Shared, compared with &lt; and &gt; and hashed through a cast to int.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal Shared.DeviceType deviceType;

      /// <summary>
      /// API version kept as text, so it orders by character: "10" sorts before "9" because '1' is
      /// below '9'.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal string peerApiVersion;

      /// <summary>
      /// Supported capabilities as a 64-bit number. It is compared numerically and hashed by
      /// XOR-ing its high and low 32-bit halves.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal long supportedCapabilities;

      /// <summary>
      /// Requested capabilities: the final sort key and the first value mixed into the hash.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal long requestedCapabilities;

      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public string Name
      {
        get
        {
          return name;
        }
      }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public Shared.DeviceType DeviceType
      {
        get
        {
          return deviceType;
        }
      }

      [CompilationMapping(SourceConstructFlags.Field, 2)]
      public string PeerApiVersion
      {
        get
        {
          return peerApiVersion;
        }
      }

      [CompilationMapping(SourceConstructFlags.Field, 3)]
      public long SupportedCapabilities
      {
        get
        {
          return supportedCapabilities;
        }
      }

      [CompilationMapping(SourceConstructFlags.Field, 4)]
      public long RequestedCapabilities
      {
        get
        {
          return requestedCapabilities;
        }
      }

      /// <summary>
      /// Stores the five values without validation.
      /// </summary>
      public PeerConfig(string name, Shared.DeviceType deviceType, string peerApiVersion, long supportedCapabilities, long requestedCapabilities)
      {
        this.name = name;
        this.deviceType = deviceType;
        this.peerApiVersion = peerApiVersion;
        this.supportedCapabilities = supportedCapabilities;
        this.requestedCapabilities = requestedCapabilities;
      }

      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<PeerConfig, string>, Unit, string, string, PeerConfig>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Orders by name first, ordinally. Only when the names are equal does CompareConfigFields
      /// compare device type, API version and the two capability numbers.
      /// </summary>
      public int CompareTo(PeerConfig obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int num;
            num = string.CompareOrdinal(name, obj.name);
            if (num < 0)
            {
              return num;
            }
            if (num > 0)
            {
              return num;
            }
            // The names tie, so the rest of the key order is handled in CompareConfigFields.
            return WebRTC.CompareConfigFields(this, obj, null);
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        return CompareTo((PeerConfig)obj);
      }

      /// <summary>
      /// Same key order as the typed overload. The supplied comparer is not passed on, because
      /// every field is a string, a number or a device type.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        PeerConfig obja = (PeerConfig)obj;
        if (this != null)
        {
          if ((PeerConfig)obj != null)
          {
            int num = string.CompareOrdinal(name, obja.name);
            if (num < 0)
            {
              return num;
            }
            if (num > 0)
            {
              return num;
            }
            // The names tie, so CompareConfigFieldsWith compares the remaining fields in the same
            // order.
            return WebRTC.CompareConfigFieldsWith(this, obja, null);
          }
          return 1;
        }
        if ((PeerConfig)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// Mixes the fields from last to first: requested, supported, API version, device type, name.
      /// Each 64-bit value is first folded to 32 bits; for example, 0x100000002 becomes 2 ^ 1 = 3
      /// before mixing.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          int num = 0;
          // num is 0 at this point, so this step leaves the mixing constant plus the folded
          // requestedCapabilities.
          num = -1640531527 + (((int)requestedCapabilities ^ (int)(requestedCapabilities >> 32)) + ((num << 6) + (num >> 2)));
          num = -1640531527 + (((int)supportedCapabilities ^ (int)(supportedCapabilities >> 32)) + ((num << 6) + (num >> 2)));
          int comp2 = -1640531527;
          string peerApiVersion = this.peerApiVersion;
          int num2;
          // A null version or name adds 0, so the hash is still defined for records with missing
          // strings.
          if (peerApiVersion == null)
          {
            num2 = 0;
          }
          else
          {
            num2 = peerApiVersion.GetHashCode();
          }
          num = comp2 + (num2 + ((num << 6) + (num >> 2)));
          // The device type enters the hash as its integer value.
          num = -1640531527 + ((int)deviceType + ((num << 6) + (num >> 2)));
          int comp3 = -1640531527;
          string name = this.name;
          int num3;
          if (name == null)
          {
            num3 = 0;
          }
          else
          {
            num3 = name.GetHashCode();
          }
          num = comp3 + (num3 + ((num << 6) + (num >> 2)));
          return num;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Compares field by field in declaration order and stops at the first difference; strings
      /// compare ordinally through string.Equals.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          PeerConfig objTemp = obj as PeerConfig;
          if (objTemp != null)
          {
            if (string.Equals(name, objTemp.name))
            {
              if (deviceType == objTemp.deviceType)
              {
                if (string.Equals(peerApiVersion, objTemp.peerApiVersion))
                {
                  if (supportedCapabilities == objTemp.supportedCapabilities)
                  {
                    return requestedCapabilities == objTemp.requestedCapabilities;
                  }
                  return false;
                }
                return false;
              }
              return false;
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Typed equality with the same checks as the object overload.
      /// </summary>
      public bool Equals(PeerConfig obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            if (string.Equals(name, obj.name))
            {
              if (deviceType == obj.deviceType)
              {
                if (string.Equals(peerApiVersion, obj.peerApiVersion))
                {
                  if (supportedCapabilities == obj.supportedCapabilities)
                  {
                    return requestedCapabilities == obj.requestedCapabilities;
                  }
                  return false;
                }
                return false;
              }
              return false;
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        PeerConfig objTemp = obj as PeerConfig;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }
    }

    /// <summary>
    /// Record pairing a permission id with a tick count, ordered by id and then by ticks.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class PermisionGroup : IEquatable<PermisionGroup>, System.Collections.IStructuralEquatable, IComparable<PermisionGroup>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// Identifier text, the first sort key, compared ordinally.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal string permissionId;

      /// <summary>
      /// Tick count as a 64-bit number; what it counts depends on the code that builds the record.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal long ticks;

      [CompilationMapping(SourceConstructFlags.Field, 0)]
      public string PermissionId
      {
        get
        {
          return permissionId;
        }
      }

      [CompilationMapping(SourceConstructFlags.Field, 1)]
      public long Ticks
      {
        get
        {
          return ticks;
        }
      }

      /// <summary>
      /// Stores both values as given.
      /// </summary>
      public PermisionGroup(string permissionId, long ticks)
      {
        this.permissionId = permissionId;
        this.ticks = ticks;
      }

      public override string ToString()
      {
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<PermisionGroup, string>, Unit, string, string, PermisionGroup>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Compares the ids ordinally; on a tie the tick counts decide, giving -1, 0 or 1. For
      /// example, the same id with ticks 10 and 20 returns -1.
      /// </summary>
      public int CompareTo(PermisionGroup obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int num;
            num = string.CompareOrdinal(permissionId, obj.permissionId);
            if (num < 0)
            {
              return num;
            }
            if (num > 0)
            {
              return num;
            }
            long num2 = ticks;
            long num3 = obj.ticks;
            if (num2 < num3)
            {
              return -1;
            }
            if (num2 > num3)
            {
              return 1;
            }
            return 0;
          }
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        return CompareTo((PermisionGroup)obj);
      }

      /// <summary>
      /// The comparer argument is unused, since the fields are a string and a number compared
      /// directly.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        PermisionGroup obja = (PermisionGroup)obj;
        if (this != null)
        {
          if ((PermisionGroup)obj != null)
          {
            int num = string.CompareOrdinal(permissionId, obja.permissionId);
            if (num < 0)
            {
              return num;
            }
            if (num > 0)
            {
              return num;
            }
            long num2 = ticks;
            long num3 = obja.ticks;
            if (num2 < num3)
            {
              return -1;
            }
            if (num2 > num3)
            {
              return 1;
            }
            return 0;
          }
          return 1;
        }
        if ((PermisionGroup)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// Hashes ticks, then id. With ticks 5 and num starting at 0, the first step gives the mixing
      /// constant plus 5 (5 ^ 0), and the id hash is mixed on top of that.
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          int num = 0;
          num = -1640531527 + (((int)ticks ^ (int)(ticks >> 32)) + ((num << 6) + (num >> 2)));
          int comp2 = -1640531527;
          string permissionId = this.permissionId;
          int num2;
          if (permissionId == null)
          {
            num2 = 0;
          }
          else
          {
            num2 = permissionId.GetHashCode();
          }
          num = comp2 + (num2 + ((num << 6) + (num >> 2)));
          return num;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Equal when the ids match ordinally and the tick counts are identical.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          PermisionGroup objTemp = obj as PermisionGroup;
          if (objTemp != null)
          {
            if (string.Equals(permissionId, objTemp.permissionId))
            {
              return ticks == objTemp.ticks;
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Typed form of the same two-field check.
      /// </summary>
      public bool Equals(PermisionGroup obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            if (string.Equals(permissionId, obj.permissionId))
            {
              return ticks == obj.ticks;
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        PermisionGroup objTemp = obj as PermisionGroup;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }
    }

    /// <summary>
    /// Union of messages exchanged between peers. The cases with data are the nested subclasses
    /// Hello through ResponseError, tagged 0 to 6. Ping, tag 7, carries nothing and is one shared
    /// instance. Equality, ordering and hashing look at the tag first, then at the case's own
    /// fields.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public class PeerMsg : IEquatable<PeerMsg>, System.Collections.IStructuralEquatable, IComparable<PeerMsg>, System.IComparable, System.Collections.IStructuralComparable
    {
      /// <summary>
      /// Case number set by each subclass constructor. The switches below cast this object to the
      /// subclass matching the tag, so a tag and its subclass have to agree.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal readonly int _tag;

      /// <summary>
      /// The only Ping value built here. It is created with tag 7 directly on the base class, not
      /// as a subclass.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      internal static readonly PeerMsg _unique_Ping = new PeerMsg(7);

      /// <summary>
      /// Internal, so cases are created only through the New* factories and the Ping property.
      /// </summary>
      [DebuggerNonUserCode]
      internal PeerMsg(int _tag)
      {
        this._tag = _tag;
      }

      /// <summary>
      /// Builds a Hello carrying the sender's PeerConfig.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static PeerMsg NewHello(PeerConfig item)
      {
        return new Hello(item);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public bool IsHello
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 0;
        }
      }

      /// <summary>
      /// Builds a ZipUpdate with a file name and a progress percent held as a double.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static PeerMsg NewZipUpdate(string _file, double _percent)
      {
        return new ZipUpdate(_file, _percent);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public bool IsZipUpdate
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 1;
        }
      }

      /// <summary>
      /// Builds a ZipLength carrying a 64-bit length.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      public static PeerMsg NewZipLength(long _length)
      {
        return new ZipLength(_length);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public bool IsZipLength
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 2;
        }
      }

      /// <summary>
      /// Builds a FileHasStream pairing a path with a stream id.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
      public static PeerMsg NewFileHasStream(string _path, string _streamId)
      {
        return new FileHasStream(_path, _streamId);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public bool IsFileHasStream
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 3;
        }
      }

      /// <summary>
      /// Builds a Request. Response and ResponseError carry a callback id of the same Guid type,
      /// which can match a reply to its request.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
      public static PeerMsg NewRequest(Guid _callBackId, string _requestName, string _args)
      {
        return new Request(_callBackId, _requestName, _args);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public bool IsRequest
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 4;
        }
      }

      /// <summary>
      /// Builds a Response holding a result string for the given callback id.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
      public static PeerMsg NewResponse(Guid _callBackId, string _result)
      {
        return new Response(_callBackId, _result);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public bool IsResponse
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 5;
        }
      }

      /// <summary>
      /// Builds a ResponseError holding an error text for the given callback id.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
      public static PeerMsg NewResponseError(Guid _callBackId, string _error)
      {
        return new ResponseError(_callBackId, _error);
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public bool IsResponseError
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 6;
        }
      }

      /// <summary>
      /// Returns the shared Ping instance, so every Ping read through this property is the same
      /// reference.
      /// </summary>
      [DebuggerNonUserCode]
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public static PeerMsg Ping
      {
        [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
        get
        {
          return _unique_Ping;
        }
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public bool IsPing
      {
        [DebuggerNonUserCode]
        get
        {
          return Tag == 7;
        }
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [DebuggerNonUserCode]
      public int Tag
      {
        [DebuggerNonUserCode]
        get
        {
          return _tag;
        }
      }

      [SpecialName]
      [DebuggerNonUserCode]
      internal object __DebugDisplay()
      {
        // Debugger text built by the F# %A printer.
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<PeerMsg, string>, Unit, string, string>("%+0.8A")).Invoke(this);
      }

      public override string ToString()
      {
        // Prints the case and its fields with F# %+A formatting.
        return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<PeerMsg, string>, Unit, string, string, PeerMsg>("%+A")).Invoke(this);
      }

      /// <summary>
      /// Different cases order by tag difference; for example, Hello.CompareTo(Ping) is 0 - 7 = -7.
      /// Within one case, fields are compared in declaration order, strings ordinally, and the
      /// first non-zero result is returned.
      /// </summary>
      public int CompareTo(PeerMsg obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int _tag2 = obj._tag;
            // Only equal tags lead to a field comparison; the casts in each branch rely on the tag
            // matching the subclass.
            if (_tag == _tag2)
            {
              switch (Tag)
              {
                case 0:
                  {
                    Hello left = (Hello)this;
                    Hello right = (Hello)obj;
                    IComparer comp = LanguagePrimitives.GenericComparer;
                    PeerConfig item = left.item;
                    PeerConfig comp2 = right.item;
                    // Hello payloads compare as PeerConfig values, name first, then the remaining
                    // fields through CompareConfigFieldsWith.
                    return item.CompareTo((object)comp2, comp);
                  }
                case 1:
                  {
                    ZipUpdate _file = (ZipUpdate)this;
                    ZipUpdate _file2 = (ZipUpdate)obj;
                    IComparer comp = LanguagePrimitives.GenericComparer;
                    // File names are compared first; percents only break ties.
                    int num = string.CompareOrdinal(_file._file, _file2._file);
                    if (num < 0)
                    {
                      return num;
                    }
                    if (num > 0)
                    {
                      return num;
                    }
                    comp = LanguagePrimitives.GenericComparer;
                    double percent = _file._percent;
                    double percent2 = _file2._percent;
                    // Percents use ordinary numeric order. The final generic comparison is reached
                    // only when neither <, > nor == holds, which means at least one value is NaN.
                    if (percent < percent2)
                    {
                      return -1;
                    }
                    if (percent > percent2)
                    {
                      return 1;
                    }
                    if (percent == percent2)
                    {
                      return 0;
                    }
                    return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, percent, percent2);
                  }
                case 2:
                  {
                    ZipLength _length = (ZipLength)this;
                    ZipLength _length2 = (ZipLength)obj;
                    // Lengths compare as 64-bit numbers, giving -1, 0 or 1.
                    long length = _length._length;
                    long length2 = _length2._length;
                    if (length < length2)
                    {
                      return -1;
                    }
                    if (length > length2)
                    {
                      return 1;
                    }
                    return 0;
                  }
                case 3:
                  {
                    FileHasStream _path = (FileHasStream)this;
                    FileHasStream _path2 = (FileHasStream)obj;
                    // Compares the path first, then the stream id, both ordinally.
                    int num2 = string.CompareOrdinal(_path._path, _path2._path);
                    if (num2 < 0)
                    {
                      return num2;
                    }
                    if (num2 > 0)
                    {
                      return num2;
                    }
                    return string.CompareOrdinal(_path._streamId, _path2._streamId);
                  }
                case 4:
                  {
                    Request _callBackId = (Request)this;
                    Request _callBackId2 = (Request)obj;
                    // Callback ids are compared as Guid values through generic comparison, before
                    // the request name and arguments.
                    int num3 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, _callBackId._callBackId, _callBackId2._callBackId);
                    if (num3 < 0)
                    {
                      return num3;
                    }
                    if (num3 > 0)
                    {
                      return num3;
                    }
                    int num4 = string.CompareOrdinal(_callBackId._requestName, _callBackId2._requestName);
                    if (num4 < 0)
                    {
                      return num4;
                    }
                    if (num4 > 0)
                    {
                      return num4;
                    }
                    return string.CompareOrdinal(_callBackId._args, _callBackId2._args);
                  }
                case 5:
                  {
                    Response _callBackId = (Response)this;
                    Response _callBackId3 = (Response)obj;
                    // Responses order by callback id, then by result text.
                    int num5 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, _callBackId._callBackId, _callBackId3._callBackId);
                    if (num5 < 0)
                    {
                      return num5;
                    }
                    if (num5 > 0)
                    {
                      return num5;
                    }
                    return string.CompareOrdinal(_callBackId._result, _callBackId3._result);
                  }
                case 6:
                  {
                    ResponseError _callBackId = (ResponseError)this;
                    ResponseError _callBackId4 = (ResponseError)obj;
                    // Errors order by callback id, then by error text.
                    int num6 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, _callBackId._callBackId, _callBackId4._callBackId);
                    if (num6 < 0)
                    {
                      return num6;
                    }
                    if (num6 > 0)
                    {
                      return num6;
                    }
                    return string.CompareOrdinal(_callBackId._error, _callBackId4._error);
                  }
                case 7:
                  {
                    // Ping has no fields, so two Ping values compare as 0.
                    return 0;
                  }
              }
              return 0;
            }
            // The cases differ, so the tag difference gives the sign; for example, ResponseError
            // against Request is 6 - 4 = 2.
            return _tag - _tag2;
          }
          // A null argument sorts below any message.
          return 1;
        }
        if (obj != null)
        {
          return -1;
        }
        return 0;
      }

      public int CompareTo(object obj)
      {
        return CompareTo((PeerMsg)obj);
      }

      /// <summary>
      /// Same rules as CompareTo(PeerMsg), but Hello payloads and Guid fields use the supplied
      /// comparer.
      /// </summary>
      public int CompareTo(object obj, IComparer comp)
      {
        PeerMsg obja = (PeerMsg)obj;
        if (this != null)
        {
          if ((PeerMsg)obj != null)
          {
            int _tag = this._tag;
            int _tag2 = obja._tag;
            if (_tag == _tag2)
            {
              switch (Tag)
              {
                case 0:
                  {
                    Hello left = (Hello)this;
                    Hello right = (Hello)obja;
                    PeerConfig item = left.item;
                    PeerConfig comp2 = right.item;
                    // Passes the caller's comparer on to PeerConfig, whose comparer-taking
                    // CompareTo does not use it.
                    return item.CompareTo((object)comp2, comp);
                  }
                case 1:
                  {
                    ZipUpdate _file = (ZipUpdate)this;
                    ZipUpdate _file2 = (ZipUpdate)obja;
                    int num = string.CompareOrdinal(_file._file, _file2._file);
                    if (num < 0)
                    {
                      return num;
                    }
                    if (num > 0)
                    {
                      return num;
                    }
                    double percent = _file._percent;
                    double percent2 = _file2._percent;
                    if (percent < percent2)
                    {
                      return -1;
                    }
                    if (percent > percent2)
                    {
                      return 1;
                    }
                    if (percent == percent2)
                    {
                      return 0;
                    }
                    return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, percent, percent2);
                  }
                case 2:
                  {
                    ZipLength _length = (ZipLength)this;
                    ZipLength _length2 = (ZipLength)obja;
                    long length = _length._length;
                    long length2 = _length2._length;
                    if (length < length2)
                    {
                      return -1;
                    }
                    if (length > length2)
                    {
                      return 1;
                    }
                    return 0;
                  }
                case 3:
                  {
                    FileHasStream _path = (FileHasStream)this;
                    FileHasStream _path2 = (FileHasStream)obja;
                    int num2 = string.CompareOrdinal(_path._path, _path2._path);
                    if (num2 < 0)
                    {
                      return num2;
                    }
                    if (num2 > 0)
                    {
                      return num2;
                    }
                    return string.CompareOrdinal(_path._streamId, _path2._streamId);
                  }
                case 4:
                  {
                    Request _callBackId = (Request)this;
                    Request _callBackId2 = (Request)obja;
                    int num3 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _callBackId._callBackId, _callBackId2._callBackId);
                    if (num3 < 0)
                    {
                      return num3;
                    }
                    if (num3 > 0)
                    {
                      return num3;
                    }
                    int num4 = string.CompareOrdinal(_callBackId._requestName, _callBackId2._requestName);
                    if (num4 < 0)
                    {
                      return num4;
                    }
                    if (num4 > 0)
                    {
                      return num4;
                    }
                    return string.CompareOrdinal(_callBackId._args, _callBackId2._args);
                  }
                case 5:
                  {
                    Response _callBackId = (Response)this;
                    Response _callBackId3 = (Response)obja;
                    int num5 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _callBackId._callBackId, _callBackId3._callBackId);
                    if (num5 < 0)
                    {
                      return num5;
                    }
                    if (num5 > 0)
                    {
                      return num5;
                    }
                    return string.CompareOrdinal(_callBackId._result, _callBackId3._result);
                  }
                case 6:
                  {
                    ResponseError _callBackId = (ResponseError)this;
                    ResponseError _callBackId4 = (ResponseError)obja;
                    int num6 = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(comp, _callBackId._callBackId, _callBackId4._callBackId);
                    if (num6 < 0)
                    {
                      return num6;
                    }
                    if (num6 > 0)
                    {
                      return num6;
                    }
                    return string.CompareOrdinal(_callBackId._error, _callBackId4._error);
                  }
                case 7:
                  {
                    return 0;
                  }
              }
              return 0;
            }
            return _tag - _tag2;
          }
          return 1;
        }
        if ((PeerMsg)obj != null)
        {
          return -1;
        }
        return 0;
      }

      /// <summary>
      /// Seeds num with the tag before mixing in the case's fields, so equal fields in different
      /// cases usually hash differently. Each field step adds the mixing constant to the field hash
      /// plus num shifted left by 6 and right by 2. For ZipLength with length 3, num starts at 2
      /// and becomes constant + (3 + 128 + 0).
      /// </summary>
      public int GetHashCode(IEqualityComparer comp)
      {
        if (this != null)
        {
          int num = 0;
          switch (Tag)
          {
            case 0:
              {
                Hello hello = (Hello)this;
                num = 0;
                // Hello seeds with 0 and mixes in PeerConfig's structural hash.
                num = -1640531527 + (hello.item.GetHashCode(comp) + ((num << 6) + (num >> 2)));
                return num;
              }
            case 1:
              {
                ZipUpdate zipUpdate = (ZipUpdate)this;
                num = 1;
                // The percent is hashed first, then the file name.
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, zipUpdate._percent) + ((num << 6) + (num >> 2)));
                int comp2 = -1640531527;
                string _file = zipUpdate._file;
                int num2;
                if (_file == null)
                {
                  num2 = 0;
                }
                else
                {
                  num2 = _file.GetHashCode();
                }
                num = comp2 + (num2 + ((num << 6) + (num >> 2)));
                return num;
              }
            case 2:
              {
                ZipLength zipLength = (ZipLength)this;
                num = 2;
                long length = zipLength._length;
                // The length is folded from 64 to 32 bits by XOR-ing its halves before mixing.
                num = -1640531527 + (((int)length ^ (int)(length >> 32)) + ((num << 6) + (num >> 2)));
                return num;
              }
            case 3:
              {
                FileHasStream fileHasStream = (FileHasStream)this;
                num = 3;
                int comp3 = -1640531527;
                // The stream id is mixed in before the path, the reverse of declaration order.
                string _path = fileHasStream._streamId;
                int num3;
                if (_path == null)
                {
                  num3 = 0;
                }
                else
                {
                  num3 = _path.GetHashCode();
                }
                num = comp3 + (num3 + ((num << 6) + (num >> 2)));
                int comp4 = -1640531527;
                _path = fileHasStream._path;
                int num4;
                if (_path == null)
                {
                  num4 = 0;
                }
                else
                {
                  num4 = _path.GetHashCode();
                }
                num = comp4 + (num4 + ((num << 6) + (num >> 2)));
                return num;
              }
            case 4:
              {
                Request request = (Request)this;
                num = 4;
                int comp5 = -1640531527;
                // Mixes the arguments, then the request name, then the callback id, again from the
                // last field to the first.
                string _path = request._args;
                int num5;
                if (_path == null)
                {
                  num5 = 0;
                }
                else
                {
                  num5 = _path.GetHashCode();
                }
                num = comp5 + (num5 + ((num << 6) + (num >> 2)));
                int comp6 = -1640531527;
                _path = request._requestName;
                int num6;
                if (_path == null)
                {
                  num6 = 0;
                }
                else
                {
                  num6 = _path.GetHashCode();
                }
                num = comp6 + (num6 + ((num << 6) + (num >> 2)));
                // The Guid is hashed through the supplied comparer.
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, request._callBackId) + ((num << 6) + (num >> 2)));
                return num;
              }
            case 5:
              {
                Response response = (Response)this;
                num = 5;
                int comp7 = -1640531527;
                string _path = response._result;
                int num7;
                if (_path == null)
                {
                  num7 = 0;
                }
                else
                {
                  num7 = _path.GetHashCode();
                }
                num = comp7 + (num7 + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, response._callBackId) + ((num << 6) + (num >> 2)));
                return num;
              }
            case 6:
              {
                ResponseError responseError = (ResponseError)this;
                num = 6;
                int comp8 = -1640531527;
                string _path = responseError._error;
                int num8;
                if (_path == null)
                {
                  num8 = 0;
                }
                else
                {
                  num8 = _path.GetHashCode();
                }
                num = comp8 + (num8 + ((num << 6) + (num >> 2)));
                num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, responseError._callBackId) + ((num << 6) + (num >> 2)));
                return num;
              }
            case 7:
              {
                // Ping has no fields, so its hash is the bare tag, 7.
                return _tag;
              }
          }
          return 0;
        }
        return 0;
      }

      public sealed override int GetHashCode()
      {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
      }

      /// <summary>
      /// Structural equality: same tag, then the case's fields. ZipUpdate percents are compared
      /// with ==, under which two NaN values are unequal; the typed Equals treats NaN as equal to
      /// NaN.
      /// </summary>
      public bool Equals(object obj, IEqualityComparer comp)
      {
        if (this != null)
        {
          PeerMsg objTemp = obj as PeerMsg;
          if (objTemp != null)
          {
            int _tag = this._tag;
            int comp2 = objTemp._tag;
            if (_tag == comp2)
            {
              switch (Tag)
              {
                case 0:
                  {
                    Hello left = (Hello)this;
                    Hello right = (Hello)objTemp;
                    // Hello equality uses PeerConfig's equality with the supplied comparer.
                    return left.item.Equals((object)right.item, comp);
                  }
                case 1:
                  {
                    ZipUpdate left = (ZipUpdate)this;
                    ZipUpdate right = (ZipUpdate)objTemp;
                    if (string.Equals(left._file, right._file))
                    {
                      return left._percent == right._percent;
                    }
                    return false;
                  }
                case 2:
                  {
                    ZipLength left = (ZipLength)this;
                    ZipLength right = (ZipLength)objTemp;
                    return left._length == right._length;
                  }
                case 3:
                  {
                    FileHasStream left = (FileHasStream)this;
                    FileHasStream right = (FileHasStream)objTemp;
                    if (string.Equals(left._path, right._path))
                    {
                      return string.Equals(left._streamId, right._streamId);
                    }
                    return false;
                  }
                case 4:
                  {
                    Request left = (Request)this;
                    Request right = (Request)objTemp;
                    // The Guid is compared through the supplied comparer before the strings.
                    if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, left._callBackId, right._callBackId))
                    {
                      if (string.Equals(left._requestName, right._requestName))
                      {
                        return string.Equals(left._args, right._args);
                      }
                      return false;
                    }
                    return false;
                  }
                case 5:
                  {
                    Response left = (Response)this;
                    Response right = (Response)objTemp;
                    if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, left._callBackId, right._callBackId))
                    {
                      return string.Equals(left._result, right._result);
                    }
                    return false;
                  }
                case 6:
                  {
                    ResponseError left = (ResponseError)this;
                    ResponseError right = (ResponseError)objTemp;
                    if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, left._callBackId, right._callBackId))
                    {
                      return string.Equals(left._error, right._error);
                    }
                    return false;
                  }
                case 7:
                  {
                    // Two Ping values are equal to each other.
                    return true;
                  }
              }
              return false;
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      /// <summary>
      /// Typed equality, called by Equals(object). Strings compare ordinally, and Guid fields use
      /// F# equivalence semantics.
      /// </summary>
      public bool Equals(PeerMsg obj)
      {
        if (this != null)
        {
          if (obj != null)
          {
            int _tag = this._tag;
            int comp = obj._tag;
            if (_tag == comp)
            {
              switch (Tag)
              {
                case 0:
                  {
                    Hello left = (Hello)this;
                    Hello right = (Hello)obj;
                    return left.item.Equals(right.item);
                  }
                case 1:
                  {
                    ZipUpdate left = (ZipUpdate)this;
                    ZipUpdate right = (ZipUpdate)obj;
                    if (string.Equals(left._file, right._file))
                    {
                      double percent = left._percent;
                      double percent2 = right._percent;
                      // Percents equal by value return true. Otherwise, when this percent is NaN,
                      // the result is true only if the other percent is NaN too, so NaN equals NaN
                      // here.
                      if (percent == percent2)
                      {
                        return true;
                      }
                      if (percent != percent)
                      {
                        return !(percent2 == percent2);
                      }
                      return false;
                    }
                    return false;
                  }
                case 2:
                  {
                    ZipLength left = (ZipLength)this;
                    ZipLength right = (ZipLength)obj;
                    return left._length == right._length;
                  }
                case 3:
                  {
                    FileHasStream left = (FileHasStream)this;
                    FileHasStream right = (FileHasStream)obj;
                    if (string.Equals(left._path, right._path))
                    {
                      return string.Equals(left._streamId, right._streamId);
                    }
                    return false;
                  }
                case 4:
                  {
                    Request left = (Request)this;
                    Request right = (Request)obj;
                    if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(left._callBackId, right._callBackId))
                    {
                      if (string.Equals(left._requestName, right._requestName))
                      {
                        return string.Equals(left._args, right._args);
                      }
                      return false;
                    }
                    return false;
                  }
                case 5:
                  {
                    Response left = (Response)this;
                    Response right = (Response)obj;
                    if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(left._callBackId, right._callBackId))
                    {
                      return string.Equals(left._result, right._result);
                    }
                    return false;
                  }
                case 6:
                  {
                    ResponseError left = (ResponseError)this;
                    ResponseError right = (ResponseError)obj;
                    if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(left._callBackId, right._callBackId))
                    {
                      return string.Equals(left._error, right._error);
                    }
                    return false;
                  }
                case 7:
                  {
                    return true;
                  }
              }
              return false;
            }
            return false;
          }
          return false;
        }
        return !(obj != null);
      }

      [DebuggerNonUserCode]
      public sealed override bool Equals(object obj)
      {
        // PeerMsg objects of any case go to the typed Equals; other objects and null are unequal.
        PeerMsg objTemp = obj as PeerMsg;
        if (objTemp != null)
        {
          return Equals(objTemp);
        }
        return false;
      }

      /// <summary>
      /// Case 0: a greeting carrying the sender's PeerConfig.
      /// </summary>
      [Serializable]
      [DebuggerTypeProxy(typeof(HelloProxy))]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class Hello : PeerMsg
      {
        /// <summary>
        /// Payload, read directly by PeerMsg's comparison, equality and hash code.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly PeerConfig item;

        /// <summary>
        /// Passes tag 0 to the base, so the tag matches this subclass.
        /// </summary>
        [DebuggerNonUserCode]
        internal Hello(PeerConfig item) : base(0)
        {
          this.item = item;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        [DebuggerNonUserCode]
        public PeerConfig Item
        {
          [DebuggerNonUserCode]
          get
          {
            return item;
          }
        }
      }

      /// <summary>
      /// Case 1: a progress report for a file, with a percent held as a double.
      /// </summary>
      [Serializable]
      [DebuggerTypeProxy(typeof(ZipUpdateProxy))]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class ZipUpdate : PeerMsg
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string _file;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly double _percent;

        /// <summary>
        /// Passes tag 1 to the base.
        /// </summary>
        [DebuggerNonUserCode]
        internal ZipUpdate(string _file, double _percent) : base(1)
        {
          this._file = _file;
          this._percent = _percent;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        [DebuggerNonUserCode]
        public string @file
        {
          [DebuggerNonUserCode]
          get
          {
            return _file;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
        [DebuggerNonUserCode]
        public double percent
        {
          [DebuggerNonUserCode]
          get
          {
            return _percent;
          }
        }
      }

      /// <summary>
      /// Case 2: a single 64-bit length.
      /// </summary>
      [Serializable]
      [DebuggerTypeProxy(typeof(ZipLengthProxy))]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class ZipLength : PeerMsg
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly long _length;

        /// <summary>
        /// Passes tag 2 to the base.
        /// </summary>
        [DebuggerNonUserCode]
        internal ZipLength(long _length) : base(2)
        {
          this._length = _length;
        }

        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        [DebuggerNonUserCode]
        public long length
        {
          [DebuggerNonUserCode]
          get
          {
            return _length;
          }
        }
      }

      /// <summary>
      /// Case 3: links a path to a stream id.
      /// </summary>
      [Serializable]
      [DebuggerTypeProxy(typeof(FileHasStreamProxy))]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class FileHasStream : PeerMsg
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string _path;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string _streamId;

        /// <summary>
        /// Passes tag 3 to the base.
        /// </summary>
        [DebuggerNonUserCode]
        internal FileHasStream(string _path, string _streamId) : base(3)
        {
          this._path = _path;
          this._streamId = _streamId;
        }

        [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
        [DebuggerNonUserCode]
        public string path
        {
          [DebuggerNonUserCode]
          get
          {
            return _path;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 3, 1)]
        [DebuggerNonUserCode]
        public string streamId
        {
          [DebuggerNonUserCode]
          get
          {
            return _streamId;
          }
        }
      }

      /// <summary>
      /// Case 4: a named request with string arguments and a callback id.
      /// </summary>
      [Serializable]
      [DebuggerTypeProxy(typeof(RequestProxy))]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class Request : PeerMsg
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Guid _callBackId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string _requestName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string _args;

        /// <summary>
        /// Passes tag 4 to the base.
        /// </summary>
        [DebuggerNonUserCode]
        internal Request(Guid _callBackId, string _requestName, string _args) : base(4)
        {
          this._callBackId = _callBackId;
          this._requestName = _requestName;
          this._args = _args;
        }

        [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
        [DebuggerNonUserCode]
        public Guid callBackId
        {
          [DebuggerNonUserCode]
          get
          {
            return _callBackId;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 4, 1)]
        [DebuggerNonUserCode]
        public string requestName
        {
          [DebuggerNonUserCode]
          get
          {
            return _requestName;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 4, 2)]
        [DebuggerNonUserCode]
        public string args
        {
          [DebuggerNonUserCode]
          get
          {
            return _args;
          }
        }
      }

      /// <summary>
      /// Case 5: a reply carrying a result string for a callback id.
      /// </summary>
      [Serializable]
      [DebuggerTypeProxy(typeof(ResponseProxy))]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class Response : PeerMsg
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Guid _callBackId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string _result;

        /// <summary>
        /// Passes tag 5 to the base.
        /// </summary>
        [DebuggerNonUserCode]
        internal Response(Guid _callBackId, string _result) : base(5)
        {
          this._callBackId = _callBackId;
          this._result = _result;
        }

        [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
        [DebuggerNonUserCode]
        public Guid callBackId
        {
          [DebuggerNonUserCode]
          get
          {
            return _callBackId;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 5, 1)]
        [DebuggerNonUserCode]
        public string result
        {
          [DebuggerNonUserCode]
          get
          {
            return _result;
          }
        }
      }

      /// <summary>
      /// Case 6: a reply carrying an error string for a callback id.
      /// </summary>
      [Serializable]
      [DebuggerTypeProxy(typeof(ResponseErrorProxy))]
      [SpecialName]
      [DebuggerDisplay("{__DebugDisplay(),nq}")]
      public class ResponseError : PeerMsg
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly Guid _callBackId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string _error;

        /// <summary>
        /// Passes tag 6 to the base.
        /// </summary>
        [DebuggerNonUserCode]
        internal ResponseError(Guid _callBackId, string _error) : base(6)
        {
          this._callBackId = _callBackId;
          this._error = _error;
        }

        [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
        [DebuggerNonUserCode]
        public Guid callBackId
        {
          [DebuggerNonUserCode]
          get
          {
            return _callBackId;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 6, 1)]
        [DebuggerNonUserCode]
        public string error
        {
          [DebuggerNonUserCode]
          get
          {
            return _error;
          }
        }
      }

      /// <summary>
      /// Debugger view for Hello, named by DebuggerTypeProxy. It shows the payload as a property
      /// while the field itself stays hidden.
      /// </summary>
      [SpecialName]
      internal class HelloProxy
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal Hello _obj;

        [DebuggerNonUserCode]
        public HelloProxy(Hello obj)
        {
          _obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
        [DebuggerNonUserCode]
        public PeerConfig Item
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj.item;
          }
        }
      }

      /// <summary>
      /// Debugger view exposing ZipUpdate's file and percent.
      /// </summary>
      [SpecialName]
      internal class ZipUpdateProxy
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal ZipUpdate _obj;

        [DebuggerNonUserCode]
        public ZipUpdateProxy(ZipUpdate obj)
        {
          _obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        [DebuggerNonUserCode]
        public string @file
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._file;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
        [DebuggerNonUserCode]
        public double percent
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._percent;
          }
        }
      }

      /// <summary>
      /// Debugger view exposing ZipLength's length.
      /// </summary>
      [SpecialName]
      internal class ZipLengthProxy
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal ZipLength _obj;

        [DebuggerNonUserCode]
        public ZipLengthProxy(ZipLength obj)
        {
          _obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        [DebuggerNonUserCode]
        public long length
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._length;
          }
        }
      }

      /// <summary>
      /// Debugger view exposing FileHasStream's path and stream id.
      /// </summary>
      [SpecialName]
      internal class FileHasStreamProxy
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FileHasStream _obj;

        [DebuggerNonUserCode]
        public FileHasStreamProxy(FileHasStream obj)
        {
          _obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
        [DebuggerNonUserCode]
        public string path
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._path;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 3, 1)]
        [DebuggerNonUserCode]
        public string streamId
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._streamId;
          }
        }
      }

      /// <summary>
      /// Debugger view exposing a Request's callback id, name and arguments.
      /// </summary>
      [SpecialName]
      internal class RequestProxy
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal Request _obj;

        [DebuggerNonUserCode]
        public RequestProxy(Request obj)
        {
          _obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
        [DebuggerNonUserCode]
        public Guid callBackId
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._callBackId;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 4, 1)]
        [DebuggerNonUserCode]
        public string requestName
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._requestName;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 4, 2)]
        [DebuggerNonUserCode]
        public string args
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._args;
          }
        }
      }

      /// <summary>
      /// Debugger view exposing a Response's callback id and result.
      /// </summary>
      [SpecialName]
      internal class ResponseProxy
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal Response _obj;

        [DebuggerNonUserCode]
        public ResponseProxy(Response obj)
        {
          _obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
        [DebuggerNonUserCode]
        public Guid callBackId
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._callBackId;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 5, 1)]
        [DebuggerNonUserCode]
        public string result
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._result;
          }
        }
      }

      /// <summary>
      /// Debugger view exposing a ResponseError's callback id and error.
      /// </summary>
      [SpecialName]
      internal class ResponseErrorProxy
      {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal ResponseError _obj;

        [DebuggerNonUserCode]
        public ResponseErrorProxy(ResponseError obj)
        {
          _obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
        [DebuggerNonUserCode]
        public Guid callBackId
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._callBackId;
          }
        }

        [CompilationMapping(SourceConstructFlags.Field, 6, 1)]
        [DebuggerNonUserCode]
        public string error
        {
          [DebuggerNonUserCode]
          get
          {
            return _obj._error;
          }
        }
      }
    }

    /// <summary>
    /// Contract for a peer connection. Offer and answer creation, setting descriptions, adding
    /// remote ICE candidates and opening data channels all return F# async values. Settable
    /// callbacks report incoming channels, local ICE events and connection-state changes.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public interface IRTCPeerConnection
    {
      /// <summary>
      /// Opens a channel with the given label and ordered flag, handing back the base channel type.
      /// </summary>
      Microsoft.FSharp.Control.FSharpAsync<RTCDataChannelBase> CreateDataChannel(string label, bool ordered);

      /// <summary>
      /// Applies a session description received from the other side.
      /// </summary>
      Microsoft.FSharp.Control.FSharpAsync<Unit> SetRemoteDescription(Shared.RTC.RTCSessionDescription remoteDescription);

      Microsoft.FSharp.Control.FSharpAsync<Unit> SetLocalDescription(Shared.RTC.RTCSessionDescription localDescription);

      /// <summary>
      /// Builds an answer description, completed asynchronously.
      /// </summary>
      Microsoft.FSharp.Control.FSharpAsync<Shared.RTC.RTCSessionDescription> CreateAnswer();

      Microsoft.FSharp.Control.FSharpAsync<Shared.RTC.RTCSessionDescription> CreateOffer();

      /// <summary>
      /// Adds a remote candidate with its media id and index; usernameFragment is an F# optional
      /// argument that is None when omitted.
      /// </summary>
      Microsoft.FSharp.Control.FSharpAsync<Unit> AddIceCandidate(string candidate, string sdpMid, int sdpMLineIndex, [OptionalArgument] FSharpOption<string> usernameFragment);

      /// <summary>
      /// Callback that receives a channel opened from the remote side.
      /// </summary>
      FSharpFunc<RTCDataChannelBase, Unit> OnDataChannel { get; set; }

      /// <summary>
      /// Callback that receives each ICE event; the event's Candidate is an option, so None can
      /// arrive.
      /// </summary>
      FSharpFunc<RTCPeerConnectionIceEvent, Unit> OnIceCandidate { get; set; }

      FSharpFunc<Unit, Unit> OnConnectionStateChange { get; set; }

      /// <summary>
      /// Current signaling state as an RTCSignalingState case.
      /// </summary>
      RTCSignalingState SignalingState { get; }

      Microsoft.FSharp.Control.FSharpAsync<Unit> IceGathered { get; }
    }

    [Serializable]
    [AbstractClass]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public abstract partial class RTCDataChannelBase
    {
      /// <summary>
      /// Messages that arrive before a handler is attached wait here in arrival order. This list
      /// object is also the lock that DeliverOrQueueMessage and AttachMessageHandler share.
      /// </summary>
      internal List<object> messageList;

      /// <summary>
      /// Becomes true once AttachMessageHandler has replayed and emptied the list; from then on
      /// messages go straight to the handler.
      /// </summary>
      internal bool messageListCleared;

      /// <summary>
      /// Current incoming-message handler, set through the OnMessage setter's call to
      /// AttachMessageHandler.
      /// </summary>
      internal FSharpFunc<object, Unit> onMessage;

      /// <summary>
      /// Close handler as stored by the OnClose setter, already wrapped by CloseAndDispose.
      /// </summary>
      internal FSharpFunc<Unit, Unit> onClose;

      /// <summary>
      /// Mailbox of (private key, message) pairs that the signing send loop drains. SendPeerMsg
      /// posts to it, and the wrapped close handler disposes it.
      /// </summary>
      internal FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> processor;

      /// <summary>
      /// Error callback; each SendMsg replaces it with one that forwards to that send's error
      /// continuation.
      /// </summary>
      internal FSharpFunc<Exception, Unit> onError;

      /// <summary>
      /// Buffered-amount-low callback; each SendMsg replaces it with the success signal for that
      /// send.
      /// </summary>
      internal FSharpFunc<Unit, Unit> onBufferedAmountLow;

      internal FSharpFunc<Unit, Unit> onOpen;

      /// <summary>
      /// Initialisation marker. Each public member checks that it is at least 1 and otherwise fails
      /// with the F# initialisation error, so members cannot be used before construction has
      /// finished.
      /// </summary>
      internal int initState;

      /// <summary>
      /// Get and set go straight to onError after the initialisation check.
      /// </summary>
      public FSharpFunc<Exception, Unit> OnError
      {
        get
        {
          if (Volatile.Read(ref initState) < 1)
          {
            LanguagePrimitives.IntrinsicFunctions.FailInit();
          }
          return onError;
        }
        set
        {
          if (Volatile.Read(ref initState) < 1)
          {
            LanguagePrimitives.IntrinsicFunctions.FailInit();
          }
          onError = value;
        }
      }

      public FSharpFunc<Unit, Unit> OnBufferedAmountLow
      {
        get
        {
          if (Volatile.Read(ref initState) < 1)
          {
            LanguagePrimitives.IntrinsicFunctions.FailInit();
          }
          return onBufferedAmountLow;
        }
        set
        {
          if (Volatile.Read(ref initState) < 1)
          {
            LanguagePrimitives.IntrinsicFunctions.FailInit();
          }
          onBufferedAmountLow = value;
        }
      }

      /// <summary>
      /// Reading returns the wrapped handler, not the handler that was assigned.
      /// </summary>
      public FSharpFunc<Unit, Unit> OnClose
      {
        get
        {
          if (Volatile.Read(ref initState) < 1)
          {
            LanguagePrimitives.IntrinsicFunctions.FailInit();
          }
          return onClose;
        }
        set
        {
          if (Volatile.Read(ref initState) < 1)
          {
            LanguagePrimitives.IntrinsicFunctions.FailInit();
          }
          // Wraps the handler so that the outgoing message processor is disposed after the handler
          // runs; setting OnClose again wraps the new handler afresh.
          onClose = new CloseAndDispose(this, value);
        }
      }

      /// <summary>
      /// Reading returns the handler most recently attached.
      /// </summary>
      public FSharpFunc<object, Unit> OnMessage
      {
        get
        {
          if (Volatile.Read(ref initState) < 1)
          {
            LanguagePrimitives.IntrinsicFunctions.FailInit();
          }
          return onMessage;
        }
        set
        {
          if (Volatile.Read(ref initState) < 1)
          {
            LanguagePrimitives.IntrinsicFunctions.FailInit();
          }
          // Attaching a handler replays any queued messages to it, under the list lock, before
          // returning.
          WebRTC.AttachMessageHandler(this, value, null);
        }
      }

      public FSharpFunc<Unit, Unit> OnOpen
      {
        get
        {
          if (Volatile.Read(ref initState) < 1)
          {
            LanguagePrimitives.IntrinsicFunctions.FailInit();
          }
          return onOpen;
        }
        set
        {
          if (Volatile.Read(ref initState) < 1)
          {
            LanguagePrimitives.IntrinsicFunctions.FailInit();
          }
          onOpen = value;
        }
      }

      /// <summary>
      /// Passes a message to the underlying channel; SendMsg calls it after wiring its completion
      /// callbacks.
      /// </summary>
      public abstract void Send(object message);

      public abstract void Close();

      public abstract RTCDataChannelState ReadyState { get; }

      public abstract string Label { get; }

      /// <summary>
      /// Tears down the channel; DestroyChannel calls it through a reference cell.
      /// </summary>
      public abstract void Destroy();

      /// <summary>
      /// Wraps Send as an async that succeeds the first time OnBufferedAmountLow fires and fails
      /// through OnError. Each call replaces both channel callbacks. The send loop waits for each
      /// send to complete before it makes the next call.
      /// </summary>
      public FSharpAsync<Unit> SendMsg(object msg)
      {
        if (Volatile.Read(ref initState) < 1)
        {
          LanguagePrimitives.IntrinsicFunctions.FailInit();
        }
        // FromContinuations passes the success, error and cancel continuations to
        // SendWithContinuations, which runs when the async starts.
        return FSharpAsync.FromContinuations(new SendWithContinuations(this, msg));
      }

      /// <summary>
      /// Queues a message for the send loop instead of sending it at once. The loop signs it with
      /// this key and sends messages in the order they were posted.
      /// </summary>
      public void SendPeerMsg(byte[] privateKey, PeerMsg msg)
      {
        if (Volatile.Read(ref initState) < 1)
        {
          LanguagePrimitives.IntrinsicFunctions.FailInit();
        }
        // Post returns at once, and this method returns nothing, so any failure in signing or
        // sending is not reported back to this caller.
        processor.Post(new Tuple<byte[], PeerMsg>(privateKey, msg));
      }

      /// <summary>
      /// Sends raw bytes straight through SendMsg, with no mailbox and no signing, so it is not
      /// ordered against queued PeerMsg values.
      /// </summary>
      public FSharpAsync<Unit> SendPeerBinary(byte[] binary)
      {
        if (Volatile.Read(ref initState) < 1)
        {
          LanguagePrimitives.IntrinsicFunctions.FailInit();
        }
        return SendMsg(binary);
      }
    }

    /// <summary>
    /// No-op error callback, shared through Instance; it returns unit, which is null.
    /// </summary>
    [Serializable]
    internal sealed class IgnoreError : FSharpFunc<Exception, Unit>
    {
      internal static readonly IgnoreError Instance = new IgnoreError();

      [DebuggerNonUserCode]
      internal IgnoreError()
      {
      }

      public override Unit Invoke(Exception _arg1)
      {
        return null;
      }
    }

    /// <summary>
    /// Shared no-op callback for the buffered-amount-low event.
    /// </summary>
    [Serializable]
    internal sealed class IgnoreBufferedAmountLow : FSharpFunc<Unit, Unit>
    {
      internal static readonly IgnoreBufferedAmountLow Instance = new IgnoreBufferedAmountLow();

      [DebuggerNonUserCode]
      internal IgnoreBufferedAmountLow()
      {
      }

      public override Unit Invoke(Unit _arg1)
      {
        return null;
      }
    }

    /// <summary>
    /// Shared no-op callback for the open event.
    /// </summary>
    [Serializable]
    internal sealed class IgnoreOpen : FSharpFunc<Unit, Unit>
    {
      internal static readonly IgnoreOpen Instance = new IgnoreOpen();

      [DebuggerNonUserCode]
      internal IgnoreOpen()
      {
      }

      public override Unit Invoke(Unit _arg1)
      {
        return null;
      }
    }

    [Serializable]
    internal sealed partial class CloseAndDispose : FSharpFunc<Unit, Unit>
    {
      /// <summary>
      /// Channel whose processor is disposed after the close handler runs.
      /// </summary>
      public RTCDataChannelBase @this;

      public FSharpFunc<Unit, Unit> closeHandler;

      /// <summary>
      /// Runs the assigned close handler first, then disposes the send mailbox; if the handler
      /// throws, the disposal does not happen.
      /// </summary>
      public override Unit Invoke(Unit unitVar0)
      {
        closeHandler.Invoke(null);
        ((IDisposable)@this.processor).Dispose();
        return null;
      }
    }

    [Serializable]
    internal sealed partial class DestroyChannel : FSharpFunc<Unit, Unit>
    {
      /// <summary>
      /// Reference cell holding the channel; CheckThis fails if the cell is still empty when the
      /// closure runs.
      /// </summary>
      public FSharpRef<RTCDataChannelBase> @this;

      /// <summary>
      /// Calls Destroy on the channel in the cell and does nothing else.
      /// </summary>
      public override Unit Invoke(Unit _arg1)
      {
        LanguagePrimitives.IntrinsicFunctions.CheckThis(@this.contents).Destroy();
        return null;
      }
    }

    /// <summary>
    /// Async step that completes at once with an already built SignedMessage.
    /// </summary>
    [Serializable]
    internal sealed class ReturnSignedMessage : FSharpFunc<AsyncActivation<Shared.Security.SignedMessage<PeerMsg>>, AsyncReturn>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public Shared.Security.SignedMessage<PeerMsg> value;

      [DebuggerNonUserCode]
      internal ReturnSignedMessage(Shared.Security.SignedMessage<PeerMsg> value)
      {
        this.value = value;
      }

      public override AsyncReturn Invoke(AsyncActivation<Shared.Security.SignedMessage<PeerMsg>> ctxt)
      {
        return ctxt.OnSuccess(value);
      }
    }

    /// <summary>
    /// Delayed async body that signs one queued message with the key posted alongside it.
    /// </summary>
    [Serializable]
    internal sealed class SignMessage : FSharpFunc<Unit, FSharpAsync<Shared.Security.SignedMessage<PeerMsg>>>
    {
      public byte[] privateKey;

      public PeerMsg msg;

      [DebuggerNonUserCode]
      internal SignMessage(byte[] privateKey, PeerMsg msg)
      {
        this.privateKey = privateKey;
        this.msg = msg;
      }

      public override FSharpAsync<Shared.Security.SignedMessage<PeerMsg>> Invoke(Unit unitVar)
      {
        // Serialises the message to JSON with indentation 4 and the extra coders from Config. The
        // exact text matters, because its hash is what gets signed.
        string json = Encode.Auto.toString(4, msg, null, FSharpOption<ExtraCoders>.Some(Config.extra), null);
        // MD5 hash of that JSON text; the signature covers this hash, not the JSON itself.
        byte[] hash = DependenciesImplementation.md5.Hash(json);
        // Ed25519 signature of the hash with the posted private key, produced asynchronously.
        FSharpAsync<byte[]> computation = DependenciesImplementation.ed25519.Sign(hash, privateKey);
        FSharpFunc<byte[], FSharpAsync<Shared.Security.SignedMessage<PeerMsg>>> binder = new BuildSignedMessage(msg);
        // Binds the signing async to BuildSignedMessage, so the signature bytes feed the final
        // record.
        return AsyncPrimitives.MakeAsync(new BindSignature(computation, binder));
      }
    }

    /// <summary>
    /// Continuation that pairs the original message with its signature.
    /// </summary>
    [Serializable]
    internal sealed class BuildSignedMessage : FSharpFunc<byte[], FSharpAsync<Shared.Security.SignedMessage<PeerMsg>>>
    {
      public PeerMsg msg;

      [DebuggerNonUserCode]
      internal BuildSignedMessage(PeerMsg msg)
      {
        this.msg = msg;
      }

      public override FSharpAsync<Shared.Security.SignedMessage<PeerMsg>> Invoke(byte[] mySignature)
      {
        // The signature bytes are stored as URI-safe base64 text next to the message.
        Shared.Security.SignedMessage<PeerMsg> value = new Shared.Security.SignedMessage<PeerMsg>(msg, Shared.Security.ToURIBase64(mySignature));
        return AsyncPrimitives.MakeAsync(new ReturnSignedMessage(value));
      }
    }

    /// <summary>
    /// Async step that runs the signing computation and passes its bytes to the binder.
    /// </summary>
    [Serializable]
    internal sealed class BindSignature : FSharpFunc<AsyncActivation<Shared.Security.SignedMessage<PeerMsg>>, AsyncReturn>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<byte[]> computation;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<byte[], FSharpAsync<Shared.Security.SignedMessage<PeerMsg>>> binder;

      [DebuggerNonUserCode]
      internal BindSignature(FSharpAsync<byte[]> computation, FSharpFunc<byte[], FSharpAsync<Shared.Security.SignedMessage<PeerMsg>>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<Shared.Security.SignedMessage<PeerMsg>> ctxt)
      {
        return AsyncPrimitives.Bind(ctxt, computation, binder);
      }
    }

    [Serializable]
    internal sealed partial class ContinueSendLoop<T> : FSharpFunc<Unit, FSharpAsync<T>>
    {
      /// <summary>
      /// Runs after a send completes and restarts the loop for the next queued message, closing the
      /// receive, sign and send cycle.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpRef<RTCDataChannelBase> @this;

      public FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> inbox;

      /// <summary>
      /// Builds a fresh loop async instead of iterating, so each message takes one pass of
      /// RunSendLoop.
      /// </summary>
      public override FSharpAsync<T> Invoke(Unit _arg3)
      {
        return WebRTC.RunSendLoop<T>(@this, inbox, null);
      }
    }

    [Serializable]
    internal sealed partial class SendSigned<T> : FSharpFunc<Shared.Security.SignedMessage<PeerMsg>, FSharpAsync<T>>
    {
      /// <summary>
      /// Channel cell used to start the next pass; RunSendLoop passes this same cell again as
      /// channelRef.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpRef<RTCDataChannelBase> @this;

      public FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> inbox;

      public FSharpRef<RTCDataChannelBase> channelRef;

      /// <summary>
      /// Serialises the SignedMessage to JSON, logs it to the console, sends it with SendMsg, and
      /// continues the loop once that send completes.
      /// </summary>
      public override FSharpAsync<T> Invoke(Shared.Security.SignedMessage<PeerMsg> signedMessage)
      {
        string json = Encode.Auto.toString(4, signedMessage, null, FSharpOption<ExtraCoders>.Some(Config.extra), null);
        PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string> format = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit, string>("Sending Raw: %s");
        // Every outgoing signed message is printed in full to standard output before it is sent.
        PrintfModule.PrintFormatLineToTextWriter(Console.Out, format).Invoke(json);
        // CheckThis fails if the channel cell is empty; SendMsg then stays pending until the
        // buffered-amount-low event.
        FSharpAsync<Unit> computation = LanguagePrimitives.IntrinsicFunctions.CheckThis(channelRef.contents).SendMsg(json);
        FSharpFunc<Unit, FSharpAsync<T>> binder = new ContinueSendLoop<T>(@this, inbox);
        return AsyncPrimitives.MakeAsync(new BindSend<T>(computation, binder));
      }
    }

    /// <summary>
    /// Async step: runs the send, then the loop continuation.
    /// </summary>
    [Serializable]
    internal sealed class BindSend<T> : FSharpFunc<AsyncActivation<T>, AsyncReturn>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<Unit> computation;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Unit, FSharpAsync<T>> binder;

      [DebuggerNonUserCode]
      internal BindSend(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<T>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<T> ctxt)
      {
        return AsyncPrimitives.Bind(ctxt, computation, binder);
      }
    }

    /// <summary>
    /// Async step: runs the signing, then passes the SignedMessage to SendSigned.
    /// </summary>
    [Serializable]
    internal sealed class BindSigned<T> : FSharpFunc<AsyncActivation<T>, AsyncReturn>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<Shared.Security.SignedMessage<PeerMsg>> computation;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Shared.Security.SignedMessage<PeerMsg>, FSharpAsync<T>> binder;

      [DebuggerNonUserCode]
      internal BindSigned(FSharpAsync<Shared.Security.SignedMessage<PeerMsg>> computation, FSharpFunc<Shared.Security.SignedMessage<PeerMsg>, FSharpAsync<T>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<T> ctxt)
      {
        return AsyncPrimitives.Bind(ctxt, computation, binder);
      }
    }

    [Serializable]
    internal sealed partial class ProcessQueued<T> : FSharpFunc<Tuple<byte[], PeerMsg>, FSharpAsync<T>>
    {
      /// <summary>
      /// Handles one dequeued pair: the key does the signing, and the message is what gets sent.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpRef<RTCDataChannelBase> @this;

      public FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> inbox;

      public FSharpRef<RTCDataChannelBase> channelRef;

      public override FSharpAsync<T> Invoke(Tuple<byte[], PeerMsg> _arg1)
      {
        byte[] item = _arg1.Item1;
        PeerMsg item2 = _arg1.Item2;
        // Signing is delayed, so it starts only when this step runs, not when the closure is
        // built.
        FSharpAsync<Shared.Security.SignedMessage<PeerMsg>> computation = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new SignMessage(item, item2));
        FSharpFunc<Shared.Security.SignedMessage<PeerMsg>, FSharpAsync<T>> binder = new SendSigned<T>(@this, inbox, channelRef);
        return AsyncPrimitives.MakeAsync(new BindSigned<T>(computation, binder));
      }
    }

    /// <summary>
    /// Async step: waits on the mailbox, then passes the pair to ProcessQueued.
    /// </summary>
    [Serializable]
    internal sealed class BindReceive<T> : FSharpFunc<AsyncActivation<T>, AsyncReturn>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpAsync<Tuple<byte[], PeerMsg>> computation;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<Tuple<byte[], PeerMsg>, FSharpAsync<T>> binder;

      [DebuggerNonUserCode]
      internal BindReceive(FSharpAsync<Tuple<byte[], PeerMsg>> computation, FSharpFunc<Tuple<byte[], PeerMsg>, FSharpAsync<T>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }

      public override AsyncReturn Invoke(AsyncActivation<T> ctxt)
      {
        return AsyncPrimitives.Bind(ctxt, computation, binder);
      }
    }

    [Serializable]
    internal sealed partial class ReceiveNext<T> : FSharpFunc<Unit, FSharpAsync<T>>
    {
      /// <summary>
      /// Start of one loop pass, which waits for the next posted pair.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpRef<RTCDataChannelBase> @this;

      public FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> inbox;

      public FSharpRef<RTCDataChannelBase> channelRef;

      public override FSharpAsync<T> Invoke(Unit unitVar)
      {
        // Receive has no timeout, so the loop waits here until SendPeerMsg posts something.
        FSharpAsync<Tuple<byte[], PeerMsg>> item = inbox.Receive(null);
        FSharpFunc<Tuple<byte[], PeerMsg>, FSharpAsync<T>> binder = new ProcessQueued<T>(@this, inbox, channelRef);
        return AsyncPrimitives.MakeAsync(new BindReceive<T>(item, binder));
      }
    }

    [Serializable]
    internal sealed partial class SendLoopBody : FSharpFunc<FSharpMailboxProcessor<Tuple<byte[], PeerMsg>>, FSharpAsync<Unit>>
    {
      /// <summary>
      /// Channel cell captured for the send loop this body starts.
      /// </summary>
      public FSharpRef<RTCDataChannelBase> @this;

      /// <summary>
      /// Takes the inbox and returns the loop as Async&lt;unit&gt;, the shape a MailboxProcessor
      /// body has.
      /// </summary>
      public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> inbox)
      {
        return WebRTC.RunSendLoop<Unit>(@this, inbox, null);
      }
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed partial class ReplayQueuedMessage
    {
      /// <summary>
      /// Channel whose handler receives the replayed messages.
      /// </summary>
      public RTCDataChannelBase @this;

      /// <summary>
      /// Invokes the onMessage field directly, skipping the property's initialisation check.
      /// </summary>
      internal void Invoke(object message)
      {
        @this.onMessage.Invoke(message);
      }
    }

    /// <summary>
    /// Error callback that forwards to the pending send's error continuation, which fails that
    /// SendMsg async.
    /// </summary>
    [Serializable]
    internal sealed class ForwardError : FSharpFunc<Exception, Unit>
    {
      public FSharpFunc<Exception, Unit> error;

      [DebuggerNonUserCode]
      internal ForwardError(FSharpFunc<Exception, Unit> error)
      {
        this.error = error;
      }

      public override Unit Invoke(Exception e)
      {
        return error.Invoke(e);
      }
    }

    /// <summary>
    /// Success callback that resumes the continuation at most once per send, however often
    /// buffered-amount-low fires.
    /// </summary>
    [Serializable]
    internal sealed class CompleteOnce : FSharpFunc<Unit, Unit>
    {
      public FSharpFunc<Unit, Unit> success;

      /// <summary>
      /// Flag cell created by SendWithContinuations; it is false until the first invocation.
      /// </summary>
      public FSharpRef<bool> called;

      [DebuggerNonUserCode]
      internal CompleteOnce(FSharpFunc<Unit, Unit> success, FSharpRef<bool> called)
      {
        this.success = success;
        this.called = called;
      }

      public override Unit Invoke(Unit unitVar0)
      {
        // The first call sets the flag and resumes the async; later calls return without touching
        // the continuation.
        if (!called.contents)
        {
          called.contents = true;
          return success.Invoke(null);
        }
        return null;
      }
    }

    [Serializable]
    internal sealed partial class SendWithContinuations : FSharpFunc<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>
    {
      /// <summary>
      /// Channel the send goes through; msg is the object handed to its Send.
      /// </summary>
      public RTCDataChannelBase @this;

      public object msg;

      /// <summary>
      /// Runs when the SendMsg async starts. It wires the error and success continuations to the
      /// channel callbacks, then sends.
      /// </summary>
      public override Unit Invoke(Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>> tupledArg)
      {
        FSharpFunc<Unit, Unit> item = tupledArg.Item1;
        FSharpFunc<Exception, Unit> item2 = tupledArg.Item2;
        // Error forwarding is installed before sending, so an error raised during Send already
        // reaches this call's continuation.
        @this.OnError = new ForwardError(item2);
        FSharpRef<bool> called = new FSharpRef<bool>(false);
        // Each call gets a new flag, so each SendMsg completes on its own, apart from earlier
        // ones.
        @this.OnBufferedAmountLow = new CompleteOnce(item, called);
        // The async stays pending after this until one of the two callbacks fires.
        @this.Send(msg);
        return null;
      }
    }

    /// <summary>
    /// Tie-breaker for PeerConfig once the names match. It compares device type, then API version
    /// ordinally, then supported and requested capabilities, and returns the first non-zero result.
    /// For example, equal device types with versions "1.0" and "1.1" give a negative result, since
    /// '0' is below '1' at the third character.
    /// </summary>
    internal static int CompareConfigFields(PeerConfig @this, PeerConfig obj, Unit unitVar)
    {
      int num;
      Shared.DeviceType deviceType = @this.deviceType;
      Shared.DeviceType deviceType2 = obj.deviceType;
      // Three-way comparison of device type, giving -1, 0 or 1.
      num = (deviceType < deviceType2) ? -1 : ((deviceType <= deviceType2) ? 0 : 1);
      if (num < 0)
      {
        return num;
      }
      if (num > 0)
      {
        return num;
      }
      // The version text is compared by character code; the result can be any negative or positive
      // number, not only -1 or 1.
      int num3 = string.CompareOrdinal(@this.peerApiVersion, obj.peerApiVersion);
      if (num3 < 0)
      {
        return num3;
      }
      if (num3 > 0)
      {
        return num3;
      }
      int num4;
      // Supported capabilities are compared as signed 64-bit numbers.
      long capabilities = @this.supportedCapabilities;
      long capabilities2 = obj.supportedCapabilities;
      if (capabilities < capabilities2)
      {
        num4 = -1;
      }
      else
      {
        num4 = ((capabilities > capabilities2) ? 1 : 0);
      }
      num = num4;
      if (num < 0)
      {
        return num;
      }
      if (num > 0)
      {
        return num;
      }
      // Last key, requested capabilities. A tie here means the configs compare as 0, since the
      // caller has already matched the names.
      capabilities = @this.requestedCapabilities;
      capabilities2 = obj.requestedCapabilities;
      if (capabilities < capabilities2)
      {
        return -1;
      }
      if (capabilities > capabilities2)
      {
        return 1;
      }
      return 0;
    }

    /// <summary>
    /// Counterpart called by the comparer-taking CompareTo; it follows the same order and gives the
    /// same results as CompareConfigFields.
    /// </summary>
    internal static int CompareConfigFieldsWith(PeerConfig @this, PeerConfig objTemp, Unit unitVar)
    {
      Shared.DeviceType deviceType = @this.deviceType;
      Shared.DeviceType deviceType2 = objTemp.deviceType;
      int num = (deviceType < deviceType2) ? -1 : ((deviceType <= deviceType2) ? 0 : 1);
      if (num < 0)
      {
        return num;
      }
      if (num > 0)
      {
        return num;
      }
      // Ordinal API version comparison, as in CompareConfigFields.
      int num3 = string.CompareOrdinal(@this.peerApiVersion, objTemp.peerApiVersion);
      if (num3 < 0)
      {
        return num3;
      }
      if (num3 > 0)
      {
        return num3;
      }
      int num4;
      long capabilities = @this.supportedCapabilities;
      long capabilities2 = objTemp.supportedCapabilities;
      if (capabilities < capabilities2)
      {
        num4 = -1;
      }
      else
      {
        num4 = ((capabilities > capabilities2) ? 1 : 0);
      }
      num = num4;
      if (num < 0)
      {
        return num;
      }
      if (num > 0)
      {
        return num;
      }
      // Requested capabilities end the comparison.
      capabilities = @this.requestedCapabilities;
      capabilities2 = objTemp.requestedCapabilities;
      if (capabilities < capabilities2)
      {
        return -1;
      }
      if (capabilities > capabilities2)
      {
        return 1;
      }
      return 0;
    }

    internal static void DeliverOrQueueMessage(FSharpRef<RTCDataChannelBase> @this, RTCDataChannelBase channel, object message, Unit unitVar0)
    {
      // The queue is shared with AttachMessageHandler on another thread: a message is queued
      // before it replays the queue or handed to the handler after.
      lock (channel.messageList)
      {
        // Until AttachMessageHandler runs, the flag is false and the message waits in the list.
        if (!channel.messageListCleared)
        {
          channel.messageList.Add(message);
          return;
        }
      }
      // Delivered after the lock is released, through the OnMessage property and its
      // initialisation check.
      LanguagePrimitives.IntrinsicFunctions.CheckThis(@this.contents).OnMessage.Invoke(message);
    }

    /// <summary>
    /// Builds one pass of the send loop: receive a pair, sign it, send it, then build the next
    /// pass. The pass is delayed, so nothing is received until the async is run, for instance by
    /// SendLoopBody.
    /// </summary>
    internal static FSharpAsync<T> RunSendLoop<T>(FSharpRef<RTCDataChannelBase> @this, FSharpMailboxProcessor<Tuple<byte[], PeerMsg>> inbox, Unit unitVar0)
    {
      // The same cell is passed twice, as @this and as channelRef, and both refer to the channel
      // in the later steps.
      FSharpRef<RTCDataChannelBase> channelRef = @this;
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new ReceiveNext<T>(@this, inbox, channelRef));
    }

    /// <summary>
    /// Installs the handler and flushes the backlog in one locked step, so a message arriving
    /// meanwhile cannot fall between the replay and the flag change.
    /// </summary>
    internal static void AttachMessageHandler(RTCDataChannelBase @this, FSharpFunc<object, Unit> messageHandler, Unit unitVar0)
    {
      lock (@this.messageList)
      {
        @this.onMessage = messageHandler;
        // Replays queued messages in arrival order to the new handler while the lock is held; a
        // slow handler holds up concurrent deliveries until it returns.
        @this.messageList.ForEach(new ReplayQueuedMessage(@this).Invoke);
        @this.messageList.Clear();
        // After this, DeliverOrQueueMessage skips the queue. Setting OnMessage again finds an
        // empty list and only swaps the handler.
        @this.messageListCleared = true;
      }
    }
  }
}
