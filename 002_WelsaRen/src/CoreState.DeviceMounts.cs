/*
 * Mounts this device's local drives and the user's other devices into the model's virtual file
 * system, using small F# function objects (closures) that each hold the values they need in
 * fields. A local drive goes at this device's path, or at a sub-path named after the drive when
 * there are several drives. Other devices are found by filtering out the current device id, and
 * each one is mounted under a fixed root with a readable alias and an icon whose colour depends on
 * whether the device is online and has an open data channel. Other pieces replace the device map
 * in the model, give an online-first ordering and name lookup, and wrap two-string format
 * functions that pass each argument on in turn.
 */
namespace WelsaRen;

using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static WelsaRen.CoreTypes;
using static WelsaRen.WebRTC;

public static partial class CoreState
{
    internal sealed partial class CurriedUnitFormat : FSharpFunc<string, FSharpFunc<string, Unit>>
    {
        internal CurriedUnitFormat(FSharpFunc<string, FSharpFunc<string, Unit>> clo1)
        {
            this.clo1 = clo1;
        }

        /// <summary>
        /// Applies the first string to the wrapped curried function, then wraps the one-argument
        /// function it gets back in CurriedUnitFormatTail, which receives the second string later.
        /// </summary>
        public override FSharpFunc<string, Unit> Invoke(string first)
        {
            FSharpFunc<string, Unit> rest = this.clo1.Invoke(first);

            return new CoreState.CurriedUnitFormatTail(rest);
        }
    }

    /// <summary>
    /// Second stage of UnitFormat: passes the second string to the function the first stage
    /// produced and returns its Unit.
    /// </summary>
    internal sealed class UnitFormatTail : FSharpFunc<string, Unit>
    {
        public FSharpFunc<string, Unit> rest;

        internal UnitFormatTail(FSharpFunc<string, Unit> rest)
        {
            this.rest = rest;
        }

        public override Unit Invoke(string second)
        {
            return this.rest.Invoke(second);
        }
    }

    /// <summary>
    /// Same two-stage shape as CurriedUnitFormat, but the second stage is a UnitFormatTail.
    /// </summary>
    internal sealed class UnitFormat : FSharpFunc<string, FSharpFunc<string, Unit>>
    {
        public FSharpFunc<string, FSharpFunc<string, Unit>> format;

        internal UnitFormat(FSharpFunc<string, FSharpFunc<string, Unit>> format)
        {
            this.format = format;
        }

        public override FSharpFunc<string, Unit> Invoke(string first)
        {
            FSharpFunc<string, Unit> rest = this.format.Invoke(first);

            return new UnitFormatTail(rest);
        }
    }

    /// <summary>
    /// Peer-connection factory; the shared Instance holds no state, and each Invoke builds a new
    /// NDRTCPeerConnection, so callers never share one connection.
    /// </summary>
    internal sealed class CreatePeerConnection : FSharpFunc<Unit, IRTCPeerConnection>
    {
        internal CreatePeerConnection() { }

        public override IRTCPeerConnection Invoke(Unit unitVar)
        {
            return new WebRTCImplementation.NDRTCPeerConnection();
        }

        internal static readonly CreatePeerConnection Instance = new CreatePeerConnection();
    }

    /// <summary>
    /// Second stage of MountDrivePathFormat; returns the string built by the wrapped function once
    /// it gets the second argument.
    /// </summary>
    internal sealed class MountDrivePathFormatTail : FSharpFunc<string, string>
    {
        public FSharpFunc<string, string> rest;

        internal MountDrivePathFormatTail(FSharpFunc<string, string> rest)
        {
            this.rest = rest;
        }

        public override string Invoke(string second)
        {
            return this.rest.Invoke(second);
        }
    }

    /// <summary>
    /// Two-argument string format split into two calls: the first string goes to the wrapped
    /// format, and the rest is wrapped in MountDrivePathFormatTail.
    /// </summary>
    internal sealed class MountDrivePathFormat : FSharpFunc<string, FSharpFunc<string, string>>
    {
        public FSharpFunc<string, FSharpFunc<string, string>> format;

        internal MountDrivePathFormat(FSharpFunc<string, FSharpFunc<string, string>> format)
        {
            this.format = format;
        }

        public override FSharpFunc<string, string> Invoke(string first)
        {
            FSharpFunc<string, string> rest = this.format.Invoke(first);

            return new MountDrivePathFormatTail(rest);
        }
    }

    /// <summary>
    /// Mounts one local drive. It captures the model, login token, this device's path and the full
    /// drive array so it can be applied to each drive in turn.
    /// </summary>
    internal sealed class MountDrive : FSharpFunc<Dependencies.IFileSystem, Unit>
    {
        public CoreModel model;
        public Shared.TokenResult loginToken;
        public string thisDevicePath;
        /// <summary>
        /// Only the array's length is read, to decide whether each drive needs its own sub-path.
        /// </summary>
        public Dependencies.IFileSystem[] drives;

        internal MountDrive(CoreModel model, Shared.TokenResult loginToken, string thisDevicePath, Dependencies.IFileSystem[] drives)
        {
            this.model = model;
            this.loginToken = loginToken;
            this.thisDevicePath = thisDevicePath;
            this.drives = drives;
        }

        public override Unit Invoke(Dependencies.IFileSystem fs)
        {
            var moniker = fs.Name();
            // With thisDevicePath "/d" and two drives, a drive named "C" mounts at "/d/C"; a drive
            // with an empty name, or the only drive, mounts at "/d" itself.
            var mountPath = string.Equals(moniker, "") || drives.Length == 1 ? thisDevicePath : $"{thisDevicePath}/{moniker}";
            // Unmounting first lets a second mount at the same path replace the earlier one.
            model.Fs.UnMount(mountPath);
            // The drive is wrapped with its own mount path and mounted with option value -100,
            // where MountDevice passes each device's index instead.
            model.Fs.Mount(mountPath, Dependencies.createWrapperFS(mountPath, fs), null, FSharpOption<int>.Some(-100), null);
            // Runs for each drive, so the same device-id path is mapped to "/This Device" again on
            // every call.
            model.Fs.AddMountNormalizedPath($"/{loginToken.DeviceId}", "/This Device");
            return null;
        }
    }

    /// <summary>
    /// Predicate over mount entries that keeps those whose key begins with this device's path,
    /// which covers the path itself and anything mounted below it.
    /// </summary>
    internal sealed class IsUnderDevicePath : FSharpFunc<KeyValuePair<string, Dependencies.MountedFileSystemInfo>, bool>
    {
        public string thisDevicePath;

        internal IsUnderDevicePath(string thisDevicePath)
        {
            this.thisDevicePath = thisDevicePath;
        }

        public override bool Invoke(KeyValuePair<string, Dependencies.MountedFileSystemInfo> p)
        {
            // string.StartsWith(string) compares with the current culture, not ordinally.
            return p.Key.StartsWith(thisDevicePath);
        }
    }

    internal sealed class MountDriveAgainPathFormatTail : FSharpFunc<string, string>
    {
        public FSharpFunc<string, string> rest;

        internal MountDriveAgainPathFormatTail(FSharpFunc<string, string> rest)
        {
            this.rest = rest;
        }

        public override string Invoke(string second)
        {
            return this.rest.Invoke(second);
        }
    }

    /// <summary>
    /// Same two-stage format wrapper as MountDrivePathFormat, ending in
    /// MountDriveAgainPathFormatTail.
    /// </summary>
    internal sealed class MountDriveAgainPathFormat : FSharpFunc<string, FSharpFunc<string, string>>
    {
        public FSharpFunc<string, FSharpFunc<string, string>> format;

        internal MountDriveAgainPathFormat(FSharpFunc<string, FSharpFunc<string, string>> format)
        {
            this.format = format;
        }

        public override FSharpFunc<string, string> Invoke(string first)
        {
            FSharpFunc<string, string> rest = this.format.Invoke(first);

            return new MountDriveAgainPathFormatTail(rest);
        }
    }

    /// <summary>
    /// Repeats MountDrive's steps exactly, so for the same drive and arguments it computes the same
    /// mount path, unmounts whatever is there and mounts the drive again.
    /// </summary>
    internal sealed class MountDriveAgain : FSharpFunc<Dependencies.IFileSystem, Unit>
    {
        public CoreModel model;
        public Shared.TokenResult loginToken;
        public string thisDevicePath;
        public Dependencies.IFileSystem[] drives;

        internal MountDriveAgain(CoreModel model, Shared.TokenResult loginToken, string thisDevicePath, Dependencies.IFileSystem[] drives)
        {
            this.model = model;
            this.loginToken = loginToken;
            this.thisDevicePath = thisDevicePath;
            this.drives = drives;
        }

        public override Unit Invoke(Dependencies.IFileSystem fs)
        {
            var moniker = fs.Name();
            var mountPath = string.Equals(moniker, "") || drives.Length == 1 ? thisDevicePath : $"{thisDevicePath}/{moniker}";
            model.Fs.UnMount(mountPath);
            model.Fs.Mount(mountPath, Dependencies.createWrapperFS(mountPath, fs), null, FSharpOption<int>.Some(-100), null);
            model.Fs.AddMountNormalizedPath($"/{loginToken.DeviceId}", "/This Device");
            return null;
        }
    }

    /// <summary>
    /// Stateless predicate shared through Instance, keeping mount entries whose keys begin with the
    /// device root prefix.
    /// </summary>
    internal sealed class IsUnderDevicesRoot : FSharpFunc<KeyValuePair<string, Dependencies.MountedFileSystemInfo>, bool>
    {
        internal IsUnderDevicesRoot() { }

        public override bool Invoke(KeyValuePair<string, Dependencies.MountedFileSystemInfo> p)
        {
            // Prefix match on the My Devices root that MountDevice mounts every other device under.
            return p.Key.StartsWith("/8ddcca43-3362-48cb-b076-bdd604e05722");
        }

        internal static readonly IsUnderDevicesRoot Instance = new IsUnderDevicesRoot();
    }

    /// <summary>
    /// Model update step: returns the model with its device map replaced and an empty command list,
    /// so nothing further is dispatched.
    /// </summary>
    internal sealed class SetDevices : FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>>
    {
        public FSharpMap<Guid, Shared.Device> devices;

        internal SetDevices(FSharpMap<Guid, Shared.Device> devices)
        {
            this.devices = devices;
        }

        public override Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> Invoke(CoreModel model)
        {
            // Each other field is copied from the old model by position, so this argument order
            // must follow the CoreModel constructor.
            return new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(new CoreModel(model.KeyPair, model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, this.devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId), FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>.Empty);
        }
    }

    /// <summary>
    /// Two-argument closure, so map filtering can call Invoke with key and value together without
    /// building a curried function.
    /// </summary>
    internal sealed class IsOtherDevice : OptimizedClosures.FSharpFunc<Guid, Shared.Device, bool>
    {
        public Shared.TokenResult loginToken;

        internal IsOtherDevice(Shared.TokenResult loginToken)
        {
            this.loginToken = loginToken;
        }

        public override bool Invoke(Guid k, Shared.Device device)
        {
            // Filters the current device out of the map, so only other devices get mounted.
            // The device value is not looked at; only the key decides.
            return !LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<Guid>(k, loginToken.DeviceId);
        }
    }

    internal sealed class DeviceMountPathFormatTail : FSharpFunc<string, string>
    {
        public FSharpFunc<string, string> rest;

        internal DeviceMountPathFormatTail(FSharpFunc<string, string> rest)
        {
            this.rest = rest;
        }

        public override string Invoke(string second)
        {
            return this.rest.Invoke(second);
        }
    }

    /// <summary>
    /// Two-stage format wrapper; the first string goes to the wrapped format and the result is
    /// wrapped in DeviceMountPathFormatTail.
    /// </summary>
    internal sealed class DeviceMountPathFormat : FSharpFunc<string, FSharpFunc<string, string>>
    {
        public FSharpFunc<string, FSharpFunc<string, string>> format;

        internal DeviceMountPathFormat(FSharpFunc<string, FSharpFunc<string, string>> format)
        {
            this.format = format;
        }

        public override FSharpFunc<string, string> Invoke(string first)
        {
            FSharpFunc<string, string> rest = this.format.Invoke(first);

            return new DeviceMountPathFormatTail(rest);
        }
    }

    internal sealed class DeviceAliasFormatTail : FSharpFunc<string, string>
    {
        public FSharpFunc<string, string> rest;

        internal DeviceAliasFormatTail(FSharpFunc<string, string> rest)
        {
            this.rest = rest;
        }

        public override string Invoke(string second)
        {
            return this.rest.Invoke(second);
        }
    }

    /// <summary>
    /// Same two-stage wrapper, ending in DeviceAliasFormatTail.
    /// </summary>
    internal sealed class DeviceAliasFormat : FSharpFunc<string, FSharpFunc<string, string>>
    {
        public FSharpFunc<string, FSharpFunc<string, string>> format;

        internal DeviceAliasFormat(FSharpFunc<string, FSharpFunc<string, string>> format)
        {
            this.format = format;
        }

        public override FSharpFunc<string, string> Invoke(string first)
        {
            FSharpFunc<string, string> rest = this.format.Invoke(first);

            return new DeviceAliasFormatTail(rest);
        }
    }

    /// <summary>
    /// Mounts one remote device. It receives the device's position i and its map entry, and reads
    /// peers and the file system from the captured model.
    /// </summary>
    internal sealed class MountDevice : OptimizedClosures.FSharpFunc<int, KeyValuePair<Guid, Shared.Device>, Unit>
    {
        public CoreModel model;

        internal MountDevice(CoreModel model)
        {
            this.model = model;
        }

        public override Unit Invoke(int i, KeyValuePair<Guid, Shared.Device> device)
        {
            // Each device's shared folder is wrapped with the My Devices root as its base path.
            Dependencies.IFileSystem deviceFs = Dependencies.createWrapperFS("/8ddcca43-3362-48cb-b076-bdd604e05722", PeerAPI.sharedFS(CoreState.coreClientProxy, new Shared.SharedWithMe(device.Value.Name, device.Key, 31L, device.Value, Shared.EntryMetadata.Folder)));
            // For key 1a2b3c4d-0000-0000-0000-000000000000 this gives the root followed by
            // "/1a2b3c4d-0000-0000-0000-000000000000", one mount per device id.
            string devicePath = "/8ddcca43-3362-48cb-b076-bdd604e05722" + "/" + device.Key.ToString();
            // A blank or whitespace name falls back to the first hyphen-separated group of the id,
            // so the key above is shown as "Device 1a2b3c4d".
            string mountAlias = string.IsNullOrWhiteSpace(device.Value.Name) ? $"Device {device.Key.ToString().Split('-')[0]}" : device.Value.Name;
            string displayPath = $"/My Devices/{mountAlias}";

            // Unmounting first lets a repeated call replace the device's earlier mount; the
            // position i becomes the mount's option value.
            bool ret1 = model.Fs.UnMount(devicePath);
            bool ret2 = model.Fs.Mount(devicePath, deviceFs, null, FSharpOption<int>.Some(i), null);
            // Links the id-based mount path to the readable path under "/My Devices".
            model.Fs.AddMountNormalizedPath(devicePath, displayPath);


            // Returns one colour when the device is online and its peer's data channel is Open,
            // another when it is online without that, and None when it is offline.
            FSharpOption<string> FSColour()
            {
                if (device.Value.IsOnline)
                {
                    // TryFind gives a null option when the device's public key has no peer entry.
                    var p1 = model.Peers.TryFind(device.Value.PublicKey);

                    if (p1 != null)
                    {
                        var tmpValue = p1.Value;
                        // Both Config and DataChannel must be present before the channel state can be read.
                        if (tmpValue.Config != null && tmpValue.DataChannel != null)
                        {
                            var channState = tmpValue.DataChannel.Value.ReadyState;

                            if (channState.Equals(RTCDataChannelState.Open, LanguagePrimitives.GenericEqualityComparer))
                            {
                                return FSharpOption<string>.Some(@"#00c853");
                            }
                        }
                    }

                    // Reached when the device is online but has no peer, lacks config or channel,
                    // or the channel is not Open.
                    return FSharpOption<string>.Some(@"#2937f0");
                }
                else
                {
                    // None leaves the colour unset, so only the icon is overridden.
                    return null;
                }
            }

            // The icon always comes from the device type; the colour comes from the state checked
            // above.
            model.Fs.AddMountIconOverides(devicePath, new Dependencies.IconOverrides(FSharpOption<Shared.Icon>.Some(Shared.Icon.NewDevice(device.Value.DeviceType)), FSColour()));
            return null;
        }
    }

    /// <summary>
    /// Stateless projection from a device entry to its name.
    /// </summary>
    internal sealed class DeviceName : FSharpFunc<KeyValuePair<Guid, Shared.Device>, string>
    {
        internal DeviceName() { }

        public override string Invoke(KeyValuePair<Guid, Shared.Device> d)
        {
            return d.Value.Name;
        }

        internal static readonly DeviceName Instance = new DeviceName();
    }

    /// <summary>
    /// Orders online devices before offline ones and leaves ties at 0. If a is online and b is
    /// offline, it returns -1; in the reverse case it returns 1; if both share a state, it returns
    /// 0.
    /// </summary>
    internal sealed class CompareOnline : OptimizedClosures.FSharpFunc<KeyValuePair<Guid, Shared.Device>, KeyValuePair<Guid, Shared.Device>, int>
    {
        internal CompareOnline() { }


        public override int Invoke(KeyValuePair<Guid, Shared.Device> a, KeyValuePair<Guid, Shared.Device> b)
        {
            bool bOnline = b.Value.IsOnline;
            bool aOnline = a.Value.IsOnline;

            if ((bOnline ? 1 : 0) < (aOnline ? 1 : 0))
            {
                return -1;
            }
            else
            {
                return (bOnline ? 1 : 0) > (aOnline ? 1 : 0) ? 1 : 0;
            }
        }

        internal static readonly CompareOnline Instance = new CompareOnline();
    }

    internal sealed partial class MountDevicesBody : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        /// <summary>
        /// Model and device map held for an asynchronous step that takes unit.
        /// </summary>
        public CoreModel model;
        public FSharpMap<Guid, Shared.Device> devices;

        internal MountDevicesBody(CoreModel model, FSharpMap<Guid, Shared.Device> devices)
        {
            this.model = model;
            this.devices = devices;
        }
    }
}
