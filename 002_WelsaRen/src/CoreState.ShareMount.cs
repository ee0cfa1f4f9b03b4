/*
 * Mounts one share from another user into the core model's virtual file system and provides error
 * handlers for async commands. mountSharedWithMe wraps the share's peer file system in a per-user
 * wrapper and mounts it at a path keyed by share id. It maps the user directory and the share path
 * to readable "Shared With Me" paths, then sets a user icon whose border shows the owning device's
 * connection. The two handlers log an exception and return a fallback message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace WelsaRen {
    public static partial class CoreState {
        internal static void mountSharedWithMe(
            CoreTypes.CoreModel model, 
            int i, 
            KeyValuePair<Guid, FSharpList<Shared.SharedWithMe>> u, 
            string userName, 
            int j, 
            Shared.SharedWithMe share) {
            Dependencies.IFileSystem sharedFS;
            var fs = PeerAPI.sharedFS(coreClientProxy, share);
            // Every share of the same user lives under sharesRoot/<user key>, so userPath and
            // wrapperFsRO name the same per-user directory.
            var sharesRoot = "/e6a7bfe6-74ce-4d55-9811-1286e53230f3";
            var wrapperFsRO = $"{sharesRoot}/{u.Key}";
            sharedFS = Dependencies.createWrapperFS(wrapperFsRO, fs);
            var userPath = $"{sharesRoot}/{u.Key}";
            var spath = $"{userPath}/{share.ShareId}";
            var folderPath = $"/Shared With Me/{userName}";
            var displaySharePath = $"{folderPath}/{share.Name}";
            // Any earlier mount at spath is dropped before mounting again, so calling this twice
            // for one share replaces the mount.
            model.Fs.UnMount(spath);
            // The option int combines both indexes: i=2, j=3 gives 20003, which stays distinct for
            // each pair while j is below 10000.
            model.Fs.Mount(spath, sharedFS, null, FSharpOption<int>.Some(i * 10000 + j), FSharpOption<Shared.EntryMetadata>.Some(share.Metadata));
            model.Fs.AddMountNormalizedPath(userPath, folderPath);
            model.Fs.AddMountNormalizedPath(spath, displaySharePath);
            // The border is green when an open data channel to the device's peer exists, blue when
            // the device is online otherwise, and absent when it is offline.
            FSharpOption<string> borderColor;
            if (share.Device.IsOnline) {
                bool directOpen = false;
                FSharpOption<CoreTypes.Peer> p = model.Peers.TryFind(share.Device.PublicKey);
                if (p != null) {
                    CoreTypes.Peer value = p.Value;
                    // DataChannel is an option, so its Value is read only after the null check.
                    if (value.Config != null && value.DataChannel != null) {
                        var o = value.DataChannel.Value;
                        directOpen = o.ReadyState.Equals(WebRTC.RTCDataChannelState.Open);
                    }
                }
                if (directOpen) {
                    borderColor = FSharpOption<string>.Some("#00c853");
                } else {
                    borderColor = FSharpOption<string>.Some("#2937f0");
                }
            } else {
                borderColor = null;
            }
            model.Fs.AddMountIconOverides(userPath, new Dependencies.IconOverrides(
                FSharpOption<Shared.Icon>.Some(Shared.Icon.User),
                borderColor));
        }

        internal static FSharpAsync<CoreTypes.CoreMsg> cmdWithDefaultOnError(CoreTypes.CoreMsg defaultCmd, Exception e) {
            // The error is logged with its stack trace and "Error: <message>" is printed to
            // standard output. The async then completes with defaultCmd instead of rethrowing.
            logEvent.Invoke(Shared.EventType.NewError(e.Message, e.StackTrace));
            var errorFormat = new PrintfFormat<FSharpFunc<String, Unit>, TextWriter, Unit, Unit, String>("Error: %s");
            PrintfModule.PrintFormatToTextWriter<FSharpFunc<String, Unit>>(Console.Out, errorFormat).Invoke(e.Message);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(defaultCmd);
        }

        /// <summary>
        /// Takes the same steps as cmdWithDefaultOnError.
        /// </summary>
        internal static FSharpAsync<CoreTypes.CoreMsg> childCmdOnError(CoreTypes.CoreMsg defaultCmd, Exception e) {
            logEvent.Invoke(Shared.EventType.NewError(e.Message, e.StackTrace));
            var errorFormat = new PrintfFormat<FSharpFunc<String, Unit>, TextWriter, Unit, Unit, String>("Error: %s");
            PrintfModule.PrintFormatToTextWriter<FSharpFunc<String, Unit>>(Console.Out, errorFormat).Invoke(e.Message);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(defaultCmd);
        }
    }
}
