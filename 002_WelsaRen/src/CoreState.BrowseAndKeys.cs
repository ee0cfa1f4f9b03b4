/*
 * Mounts the shared-with-me area of the virtual file system when a path under it is browsed, and
 * handles the arrival of a public key. The public mountBrowsedPath wraps the private overload so
 * that exceptions are logged instead of thrown. The private overload reads the model from
 * coreClientProxy, refreshes mounts first when a token exists, then fetches and mounts share
 * groups only when the path calls for it. PublicKeyReceived turns a received key into an
 * AsyncUpdate message carrying SetPublicKey. That update replaces the public half of the key pair
 * and issues an auto-login from stored credentials.
 */
using static WelsaRen.CoreTypes;
using Elmish;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using static Shared.Client;
using System;
using System.Collections.Generic;
using static System.Console;
using static Microsoft.FSharp.Core.ExtraTopLevelOperators;
using static Microsoft.FSharp.Collections.SeqModule;
using static System.String;
using static Shared.Security;

namespace WelsaRen
{
	public static partial class CoreState
	{
		/// <summary>
		/// Errors raised anywhere in the delayed private overload go to logErrorWithStackTrace, and
		/// its result is returned in place of a failure.
		/// </summary>
		public static FSharpAsync<Unit> mountBrowsedPath(Dependencies.VFS vfs, string path, bool refresh) =>
			DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unitVar =>
				DefaultAsyncBuilder.TryWith(
					DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unitVar0 => mountBrowsedPath(path, refresh))),
					FuncConvert.FromFunc<Exception, FSharpAsync<Unit>>(e => logErrorWithStackTrace(e))
				)));

		private static FSharpAsync<Unit> mountBrowsedPath(string path, bool refresh)
		{
			CoreModel model = coreClientProxy.Model;

			FSharpMap<string, Dependencies.MountedFileSystemInfo> mountedFS = model.Fs.MountedFileSystems();

			// Trailing slashes are stripped so that "/x/" and "/x" match both the root constant
			// and the map keys below.
			path = path.TrimEnd('/');

			FSharpAsync<Unit> preWork;

			FSharpOption<TokenResult> mToken = model.Token;

			if (mToken != null)
			{
				// preWork runs before work because of the Bind at the end, so a token always
				// causes a mount refresh before any share loading.
				preWork = refreshMountsForLogin(refresh, model, mountedFS, path, mToken, null);
			}
			else
			{
				preWork = DefaultAsyncBuilder.Zero();
			}


			FSharpAsync<Unit> work = DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unitVar =>
			{
				// mountedFS was read before preWork ran, and FSharpMap is immutable, so these
				// checks do not see mounts added by the refresh. Shares load for the exact root
				// when refresh is requested or nothing under the root is mounted, given a token.
				// They also load for a longer path under the root of at least 111 characters whose
				// first 111 characters are not yet a mounted key.
				if (
					(
						String.Equals(path, "/e6a7bfe6-74ce-4d55-9811-1286e53230f3")
						&&
						(refresh || TryFind(IsUnderSharedWithMeRoot.Instance, mountedFS) == null)
						&&
						(model.Token != null)
					)
					||
					(
						(path.StartsWith("/e6a7bfe6-74ce-4d55-9811-1286e53230f3"))
						&&
						(path.Length >= 111)
						&&
						(!mountedFS.ContainsKey(path.Substring(0, 111)))
					)
				)
				{
					WriteLine("Loading shared with - Token {0}", model.Token != null ? "true" : "false");

					// Reaching here with the exact root path implies model.Token is set, so .Value
					// does not throw.
					var computation = String.Equals(path, "/e6a7bfe6-74ce-4d55-9811-1286e53230f3")
						? API.GetSharedWithMe.Invoke(model.Token.Value.Token)
						: DefaultAsyncBuilder.Delay(new QueryUserShareBody(model, path));

					// Both branches produce a map from Guid to share lists. The root uses the
					// shared-with-me API with the token, and deeper paths run QueryUserShareBody.
					return DefaultAsyncBuilder.Bind(computation, FuncConvert.FromFunc<FSharpMap<Guid, FSharpList<SharedWithMe>>, FSharpAsync<Unit>>(sharedWithMe =>
					{
						// Groups are mounted in FirstShareName order (name of the first share), and each gets its
						// position index.
						IterateIndexed<KeyValuePair<Guid, FSharpList<SharedWithMe>>>(
							new MountUserShares(model),
							SortBy(FirstShareName.Instance, sharedWithMe)
						);

						return DefaultAsyncBuilder.Zero();
					}));
				}
				else
					return DefaultAsyncBuilder.Zero();
			}));

			return DefaultAsyncBuilder.Bind(preWork, FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(unitVar => work));
		}

		/// <summary>
		/// Yields no command when either stored setting is null or empty, which leaves the batch in
		/// SetPublicKey empty. Otherwise it yields one LoginAttempt whose two callbacks do nothing.
		/// </summary>
		private static IEnumerable<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> AutoLoginCommands(CoreTypes.Dependencies dependencies)
		{
			string username = dependencies.Storage.ReadSetting.Invoke("Username");
			string password = dependencies.Storage.ReadSetting.Invoke("Password");

			if (IsNullOrEmpty(username) || IsNullOrEmpty(password))
			{
				yield break;
			}

			yield return Cmd.OfFunc.result(
				CoreMsg.NewLoginAttempt(
					new LoginModel(username, password),
					FuncConvert.FromFunc<Unit, Unit>(_arg1 => null),
					FuncConvert.FromFunc<string, Unit>(_arg2 => null)
				)
			);
		}

		[Serializable]
		internal sealed class SetPublicKey : FSharpFunc<CoreModel, Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>>
		{
			public CoreTypes.Dependencies dependencies;

			public byte[] publicKey;

			public string publicKeyStr;

			internal SetPublicKey(CoreTypes.Dependencies dependencies, byte[] publicKey, string publicKeyStr)
			{
				this.dependencies = dependencies;
				this.publicKey = publicKey;
				this.publicKeyStr = publicKeyStr;
			}

			/// <summary>
			/// Keeps both private key fields and every other model field unchanged, replaces only
			/// the public key and its string, and attaches the auto-login commands. Every key set
			/// therefore triggers a login attempt when credentials are stored.
			/// </summary>
			public override Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> Invoke(CoreModel model)
			{
				KeyPair keys = model.KeyPair;
				Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>> tuple = new Tuple<CoreModel, FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>(
					new CoreModel(new KeyPair(keys.Private, keys.PrivateStr, publicKey, publicKeyStr), model.Peers, model.Callbacks, model.ConnectionState, model.Hub, model.Dependencies, model.Name, model.EncryptedGroups, model.Token, model.MappedPaths, model.MappedPathIds, model.Devices, model.Fs, model.LoginPending, model.ApiVersionIsCompatible, model.PendingPeerMessages, model.SentId),
					Cmd.batch<FSharpList<FSharpList<FSharpFunc<FSharpFunc<CoreMsg, Unit>, Unit>>>, CoreMsg>(ToList(AutoLoginCommands(dependencies)))
				);
				return tuple;
			}
		}

		[Serializable]
		internal sealed class PublicKeyReceived : FSharpFunc<byte[], FSharpAsync<CoreMsg>>
		{
			public CoreTypes.Dependencies dependencies;

			internal PublicKeyReceived(CoreTypes.Dependencies dependencies) : base()
			{
				this.dependencies = dependencies;
			}

			/// <summary>
			/// Encodes the key with ToURIBase64 and defers the model change into an AsyncUpdate.
			/// The key is then applied to whichever model that message is processed against.
			/// </summary>
			public override FSharpAsync<CoreMsg> Invoke(byte[] publicKey)
			{
				string str = ToURIBase64(publicKey);
				CoreMsg value = CoreMsg.NewAsyncUpdate(
					new SetPublicKey(dependencies, publicKey, str));
				return DefaultAsyncBuilder.Return(value);
			}
		}
	}
}
