/*
 * Builds F# async steps for two flows that share the CoreModel passed into each closure. In the
 * first, MountFoundDevices takes a device map, dispatches it to the client loop, filters it with
 * IsOtherDevice and unmounts a fixed path when any devices remain. It then runs MountDevicesBody,
 * which sorts those devices and mounts each one with its index. In the second, QueryUserShareBody
 * reads two GUIDs out of a path, asks CoreTypes.API.IsSharedWithMe about them and turns the answer
 * into a map from user id to share list; MountUserShares then mounts every entry of such a list.
 * The remaining classes are curried path-format wrappers and small key selectors used by these
 * flows.
 */
using Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

namespace WelsaRen
{
    public static partial class CoreState
    {
        internal sealed partial class MountDevicesBody : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Sorts the filtered devices and hands each one, with its position, to MountDevice built over
            /// the model.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // MountDevice is given the model, so every device mounted in this pass works
                // against the same model instance.
                var mountDevice = new CoreState.MountDevice(model);

                IEnumerable<KeyValuePair<Guid, Device>> sortedByName =
                    SeqModule.SortBy<KeyValuePair<Guid, Device>, string>(CoreState.DeviceName.Instance, devices);
                if (sortedByName == null)
                {
                    throw new ArgumentNullException("source");
                }
                // Seq.sortWith is a stable sort. The CompareOnline ordering therefore decides the final
                // order, and the earlier sort by the DeviceName string key only breaks ties between
                // entries that CompareOnline ranks equal. Swapping the two sorts would change the listed
                // order.
                SeqModule.IterateIndexed<KeyValuePair<Guid, Device>>(mountDevice, SeqModule.SortWith<KeyValuePair<Guid, Device>>(CoreState.CompareOnline.Instance, sortedByName));

                // Zero is an async that completes at once with unit, so all mounting work is done
                // synchronously inside Delay before the async finishes.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        /// <summary>
        /// Continuation that ignores its unit argument and always returns the same stored async;
        /// with a Delay-built async, each start re-runs the delayed body.
        /// </summary>
        [Serializable]
        internal sealed class ContinueWithMountDevices : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<Unit> computation2;

            [DebuggerNonUserCode]
            internal ContinueWithMountDevices(FSharpAsync<Unit> computation2)
            {
                this.computation2 = computation2;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar0)
            {
                return this.computation2;
            }
        }

        /// <summary>
        /// Activation body that runs computation1 and then part2. Bind passes the first result to
        /// part2 and continues with the async it returns in the same context, so a failure or
        /// cancellation in computation1 skips part2.
        /// </summary>
        [Serializable]
        internal sealed class BindMountDevices : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<Unit> computation1;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Unit, FSharpAsync<Unit>> part2;

            [DebuggerNonUserCode]
            internal BindMountDevices(FSharpAsync<Unit> computation1, FSharpFunc<Unit, FSharpAsync<Unit>> part2)
            {
                this.computation1 = computation1;
                this.part2 = part2;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, this.computation1, this.part2);
            }
        }


        /// <summary>
        /// Handler for a freshly obtained device map: it publishes the full map, keeps the devices
        /// that pass IsOtherDevice and returns an async that mounts them.
        /// </summary>
        [Serializable]
        internal sealed class MountFoundDevices : FSharpFunc<FSharpMap<Guid, Device>, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Handed to MountDevicesBody and used for the UnMount call, so the unmount and the
            /// later mounts act on the same file system.
            /// </summary>
            public CoreTypes.CoreModel model;
            /// <summary>
            /// Only used to build the IsOtherDevice filter; the filter receives this token for
            /// every device in the map.
            /// </summary>
            public TokenResult loginToken;

            [DebuggerNonUserCode]
            internal MountFoundDevices(CoreTypes.CoreModel model, TokenResult loginToken)
            {
                this.model = model;
                this.loginToken = loginToken;
            }

            public override FSharpAsync<Unit> Invoke(FSharpMap<Guid, Device> devices)
            {
                // The full, unfiltered map is sent to the client loop before filtering, so the
                // loop sees every device, not just those kept by IsOtherDevice.
                CoreState.coreClientProxy.Dispatch(CoreTypes.CoreMsg.NewAsyncUpdate(new CoreState.SetDevices(devices)));

                FSharpMap<Guid, Device> userDevices =
                    MapModule.Filter<Guid, Device>(new CoreState.IsOtherDevice(this.loginToken), devices);

                FSharpAsync<Unit> firstStep;

                // Both branches give the same firstStep, so the branch only decides whether
                // UnMount runs. UnMount is called here, while Invoke runs, not when the returned
                // async is started; an empty filtered map leaves the current mount in place.
                if (!userDevices.IsEmpty)
                {
                    model.Fs.UnMount("/8ddcca43-3362-48cb-b076-bdd604e05722");
                    firstStep = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                else
                {
                    firstStep = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }

                // Delay defers MountDevicesBody, so sorting and indexing happen only after firstStep has
                // completed inside the returned async.
                FSharpAsync<Unit> delayed =
                    ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new CoreState.MountDevicesBody(model, userDevices));
                // Wrapping the delayed async lets it serve as the unit-to-async binder that
                // BindMountDevices expects after firstStep.
                FSharpFunc<Unit, FSharpAsync<Unit>> continuation = new CoreState.ContinueWithMountDevices(delayed);

                // Runs firstStep and then the delayed listing, in that order.
                return AsyncPrimitives.MakeAsync<Unit>(new CoreState.BindMountDevices(firstStep, continuation));
            }
        }


        /// <summary>
        /// Activation body binding a device-map query to a handler; no work starts until the async
        /// built from it is run.
        /// </summary>
        [Serializable]
        internal sealed class BindDeviceQuery : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<FSharpMap<Guid, Device>> computation;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<FSharpMap<Guid, Device>, FSharpAsync<Unit>> binder;

            [DebuggerNonUserCode]
            internal BindDeviceQuery(FSharpAsync<FSharpMap<Guid, Device>> computation, FSharpFunc<FSharpMap<Guid, Device>, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            /// <summary>
            /// Runs the device-map computation and passes its result to binder. MountFoundDevices is the binder
            /// used for device updates.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, FSharpMap<Guid, Device>>(ctxt, this.computation, this.binder);
            }
        }

        /// <summary>
        /// Predicate over mounted file system entries keyed by mount path. It keeps only those
        /// whose key begins with the fixed root prefix; the value part of the pair is never read.
        /// </summary>
        [Serializable]
        internal sealed class IsUnderSharedWithMeRoot : FSharpFunc<KeyValuePair<string, Dependencies.MountedFileSystemInfo>, bool>
        {
            [DebuggerNonUserCode]
            internal IsUnderSharedWithMeRoot()
            {
            }

            public override bool Invoke(KeyValuePair<string, Dependencies.MountedFileSystemInfo> p)
            {
                return p.Key.StartsWith("/e6a7bfe6-74ce-4d55-9811-1286e53230f3");
            }

            /// <summary>
            /// Stateless, so one shared instance serves every caller.
            /// </summary>
            internal static readonly CoreState.IsUnderSharedWithMeRoot Instance = new CoreState.IsUnderSharedWithMeRoot();
        }

        /// <summary>
        /// Projects a TokenResult to its Token string. Used with Option.Map, so a model with no
        /// token yields None and no projection runs.
        /// </summary>
        [Serializable]
        internal sealed class SelectToken : FSharpFunc<TokenResult, string>
        {
            [DebuggerNonUserCode]
            internal SelectToken()
            {
            }

            public override string Invoke(TokenResult l)
            {
                return l.Token;
            }

            internal static readonly CoreState.SelectToken Instance = new CoreState.SelectToken();
        }

        /// <summary>
        /// Activation body that completes at once by calling OnSuccess with the stored map; no
        /// awaiting or scheduling takes place.
        /// </summary>
        [Serializable]
        internal sealed class ReturnUserShares : FSharpFunc<AsyncActivation<FSharpMap<Guid, FSharpList<SharedWithMe>>>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpMap<Guid, FSharpList<SharedWithMe>> value;

            [DebuggerNonUserCode]
            internal ReturnUserShares(FSharpMap<Guid, FSharpList<SharedWithMe>> value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<FSharpMap<Guid, FSharpList<SharedWithMe>>> ctxt)
            {
                return ctxt.OnSuccess(this.value);
            }
        }

        /// <summary>
        /// Binder for the IsSharedWithMe answer. An FSharpOption of null is None, which is what the
        /// null test below checks.
        /// </summary>
        [Serializable]
        internal sealed class MakeUserShares : FSharpFunc<FSharpOption<SharedWithMe>, FSharpAsync<FSharpMap<Guid, FSharpList<SharedWithMe>>>>
        {
            public Guid userId;

            [DebuggerNonUserCode]
            internal MakeUserShares(Guid userId)
            {
                this.userId = userId;
            }

            public override FSharpAsync<FSharpMap<Guid, FSharpList<SharedWithMe>>> Invoke(FSharpOption<SharedWithMe> sharedWithMe)
            {
                // The result is a single-entry map from userId to a one-element list holding the
                // server's answer, or no entry when the server answers that nothing is shared.
                FSharpMap<Guid, FSharpList<SharedWithMe>> value = sharedWithMe == null
                    ? MapModule.Empty<Guid, FSharpList<SharedWithMe>>()
                    : MapModule.Empty<Guid, FSharpList<SharedWithMe>>().Add(userId, FSharpList<SharedWithMe>.Cons(sharedWithMe.Value, FSharpList<SharedWithMe>.Empty));

                return AsyncPrimitives.MakeAsync(new CoreState.ReturnUserShares(value));
            }
        }

        /// <summary>
        /// Activation body that runs the IsSharedWithMe call and hands its optional answer to the
        /// MakeUserShares binder; errors from the call skip the binder.
        /// </summary>
        [Serializable]
        internal sealed class BindSharedWithMeAnswer : FSharpFunc<AsyncActivation<FSharpMap<Guid, FSharpList<SharedWithMe>>>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<FSharpOption<SharedWithMe>> computation;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<FSharpOption<SharedWithMe>, FSharpAsync<FSharpMap<Guid, FSharpList<SharedWithMe>>>> binder;

            [DebuggerNonUserCode]
            internal BindSharedWithMeAnswer(FSharpAsync<FSharpOption<SharedWithMe>> computation, FSharpFunc<FSharpOption<SharedWithMe>, FSharpAsync<FSharpMap<Guid, FSharpList<SharedWithMe>>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<FSharpMap<Guid, FSharpList<SharedWithMe>>> ctxt)
            {
                return AsyncPrimitives.Bind(ctxt, this.computation, this.binder);
            }
        }

        /// <summary>
        /// Delayed body that turns a share path into an IsSharedWithMe query for the current model.
        /// </summary>
        [Serializable]
        internal sealed class QueryUserShareBody : FSharpFunc<Unit, FSharpAsync<FSharpMap<Guid, FSharpList<SharedWithMe>>>>
        {
            public CoreTypes.CoreModel model;
            /// <summary>
            /// Read as fixed-width text: the first GUID starts at offset 38 and the second at 75.
            /// Offset 38 is the length of a slash, a 36-character GUID and a second slash.
            /// </summary>
            public String path;

            [DebuggerNonUserCode]
            internal QueryUserShareBody(CoreTypes.CoreModel model, String path)
            {
                this.model = model;
                this.path = path;
            }

            public override FSharpAsync<FSharpMap<Guid, FSharpList<SharedWithMe>>> Invoke(Unit unitVar)
            {
                // Each Substring takes exactly 36 characters, the length of a hyphenated GUID. The
                // first spans offsets 38–73, and after one separator at 74 the second spans
                // 75–110, so path must hold at least 111 characters. A shorter path throws
                // ArgumentOutOfRangeException, and text that is not a GUID throws FormatException
                // from Guid.Parse, both while the body runs.
                Guid userId = Guid.Parse(path.Substring(38, 36));
                FSharpAsync<FSharpOption<SharedWithMe>> value =
                    CoreTypes.API.IsSharedWithMe.Invoke(new Tuple<FSharpOption<string>, Guid, Guid>(
                        OptionModule.Map<TokenResult, string>(CoreState.SelectToken.Instance, this.model.Token),
                        userId, Guid.Parse(path.Substring(75, 36))));

                // The same userId is used for the API call and for MakeUserShares, so the
                // resulting map is keyed by the user named in the path.
                return AsyncPrimitives.MakeAsync(new CoreState.BindSharedWithMeAnswer(value, new CoreState.MakeUserShares(userId)));
            }
        }

        [Serializable]
        internal sealed class ShareWrapperPathFormatTail : FSharpFunc<String, String>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<String, String> clo2;

            [DebuggerNonUserCode]
            internal ShareWrapperPathFormatTail(FSharpFunc<String, String> clo2)
            {
                this.clo2 = clo2;
            }

            /// <summary>
            /// Applies the second argument to the partial function produced by ShareWrapperPathFormat. UserSharesPathFormatTail, SharePathFormatTail, UserFolderPathFormatTail and
            /// ShareDisplayPathFormatTail pair with UserSharesPathFormat, SharePathFormat, UserFolderPathFormat and ShareDisplayPathFormat in the same way.
            /// </summary>
            public override String Invoke(String arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Two-stage wrapper over a curried two-string function. Invoke(a) calls clo1 with a and
        /// wraps the partial result, so Invoke(a).Invoke(b) returns the same string as
        /// clo1.Invoke(a).Invoke(b).
        /// </summary>
        [Serializable]
        internal sealed class ShareWrapperPathFormat : FSharpFunc<String, FSharpFunc<String, String>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<String, FSharpFunc<String, String>> clo1;

            [DebuggerNonUserCode]
            internal ShareWrapperPathFormat(FSharpFunc<String, FSharpFunc<String, String>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<String, String> Invoke(String arg10)
            {
                // clo1 receives the first argument as soon as Invoke is called; only the second
                // argument is deferred to the tail.
                var clo2 = this.clo1.Invoke(arg10);
                return new CoreState.ShareWrapperPathFormatTail(clo2);
            }
        }

        [Serializable]
        internal sealed class UserSharesPathFormatTail : FSharpFunc<String, String>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<String, String> clo2;

            [DebuggerNonUserCode]
            internal UserSharesPathFormatTail(FSharpFunc<String, String> clo2)
            {
                this.clo2 = clo2;
            }

            public override String Invoke(String arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Same two-stage wrapper as ShareWrapperPathFormat: the first argument is applied now and
        /// the tail forwards the second.
        /// </summary>
        [Serializable]
        internal sealed class UserSharesPathFormat : FSharpFunc<String, FSharpFunc<String, String>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<String, FSharpFunc<String, String>> clo1;

            [DebuggerNonUserCode]
            internal UserSharesPathFormat(FSharpFunc<String, FSharpFunc<String, String>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<String, String> Invoke(String arg10)
            {
                var clo2 = this.clo1.Invoke(arg10);
                return new CoreState.UserSharesPathFormatTail(clo2);
            }
        }

        [Serializable]
        internal sealed class SharePathFormatTail : FSharpFunc<String, String>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<String, String> clo2;

            [DebuggerNonUserCode]
            internal SharePathFormatTail(FSharpFunc<String, String> clo2)
            {
                this.clo2 = clo2;
            }

            public override String Invoke(String arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Same two-stage wrapper pattern; no text is added or changed around clo1's result.
        /// </summary>
        [Serializable]
        internal sealed class SharePathFormat : FSharpFunc<String, FSharpFunc<String, String>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<String, FSharpFunc<String, String>> clo1;

            [DebuggerNonUserCode]
            internal SharePathFormat(FSharpFunc<String, FSharpFunc<String, String>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<String, String> Invoke(String arg10)
            {
                var clo2 = this.clo1.Invoke(arg10);
                return new CoreState.SharePathFormatTail(clo2);
            }
        }

        [Serializable]
        internal sealed class UserFolderPathFormatTail : FSharpFunc<String, String>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<String, String> clo2;

            [DebuggerNonUserCode]
            internal UserFolderPathFormatTail(FSharpFunc<String, String> clo2)
            {
                this.clo2 = clo2;
            }

            public override String Invoke(String arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Same two-stage wrapper pattern; the resulting string is exactly what clo1 produces for
        /// the two arguments.
        /// </summary>
        [Serializable]
        internal sealed class UserFolderPathFormat : FSharpFunc<String, FSharpFunc<String, String>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<String, FSharpFunc<String, String>> clo1;

            [DebuggerNonUserCode]
            internal UserFolderPathFormat(FSharpFunc<String, FSharpFunc<String, String>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<String, String> Invoke(String arg10)
            {
                var clo2 = this.clo1.Invoke(arg10);
                return new CoreState.UserFolderPathFormatTail(clo2);
            }
        }

        [Serializable]
        internal sealed class ShareDisplayPathFormatTail : FSharpFunc<String, String>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<String, String> clo2;

            [DebuggerNonUserCode]
            internal ShareDisplayPathFormatTail(FSharpFunc<String, String> clo2)
            {
                this.clo2 = clo2;
            }

            public override String Invoke(String arg20)
            {
                return this.clo2.Invoke(arg20);
            }
        }

        /// <summary>
        /// Same two-stage wrapper pattern, used for the display form of a share path.
        /// </summary>
        [Serializable]
        internal sealed class ShareDisplayPathFormat : FSharpFunc<String, FSharpFunc<String, String>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<String, FSharpFunc<String, String>> clo1;

            [DebuggerNonUserCode]
            internal ShareDisplayPathFormat(FSharpFunc<String, FSharpFunc<String, String>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<String, String> Invoke(String arg10)
            {
                var clo2 = this.clo1.Invoke(arg10);
                return new CoreState.ShareDisplayPathFormatTail(clo2);
            }
        }

        /// <summary>
        /// Two-argument closure for indexed iteration over a user-to-shares map. Deriving from the
        /// optimized closure base lets callers pass both arguments in one call instead of one at a
        /// time.
        /// </summary>
        [Serializable]
        internal sealed class MountUserShares : OptimizedClosures.FSharpFunc<int, KeyValuePair<Guid, FSharpList<SharedWithMe>>, Unit>
        {
            public CoreTypes.CoreModel model;

            [DebuggerNonUserCode]
            internal MountUserShares(CoreTypes.CoreModel model)
            {
                this.model = model;
            }

            /// <summary>
            /// i is the position of the user entry within the sequence being iterated, and it is
            /// passed to mountSharedWithMe unchanged for each of its entries.
            /// </summary>
            public override Unit Invoke(int i, KeyValuePair<Guid, FSharpList<SharedWithMe>> u)
            {
                // Head throws on an empty list, so every user entry must carry at least one share.
                // The first entry's device name is then passed for all entries of that user.
                string deviceName = u.Value.Head.Device.Name;

                FSharpList<SharedWithMe> current = u.Value;
                int count = 0;
                FSharpList<SharedWithMe> tail = current.TailOrNull;
                // An F# list's empty node is the only node whose tail is null, so the loop visits
                // every element, including the last. count is the zero-based position of the entry
                // passed to mountSharedWithMe.
                while (tail != null)
                {
                    // For a list [a; b]: the first pass calls with a and count 0, the second with
                    // b and count 1. current then becomes the empty node, whose tail is null, so
                    // the loop stops after two calls.
                    SharedWithMe shared = current.HeadOrDefault;
                    CoreState.mountSharedWithMe(model, i, u, deviceName, count, shared);
                    count += 1;
                    current = tail;
                    tail = current.TailOrNull;
                }
                // Unit is represented by null, so this is the normal unit result.
                return null;
            }
        }

        /// <summary>
        /// Sort key selector that orders user entries by the name of their first share.
        /// </summary>
        [Serializable]
        internal sealed class FirstShareName : FSharpFunc<KeyValuePair<Guid, FSharpList<SharedWithMe>>, string>
        {
            [DebuggerNonUserCode]
            internal FirstShareName()
            {
            }

            public override string Invoke(KeyValuePair<Guid, FSharpList<SharedWithMe>> u)
            {
                // Sort key is the Name of the first entry. As with MountUserShares, the list must not be empty.
                return u.Value.Head.Name;
            }

            /// <summary>
            /// Stateless, so a single instance is shared by every sort that uses it.
            /// </summary>
            internal static readonly CoreState.FirstShareName Instance = new CoreState.FirstShareName();
        }
    }
}
