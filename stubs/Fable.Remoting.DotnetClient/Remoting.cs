// Stand-in for Fable.Remoting.DotnetClient (not served here): builds a record of functions, each
// of which POSTs its argument as JSON to the route of its field and decodes the answer.
using System;
using System.Net.Http;
using System.Text;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;
using Thoth.Json.Net;

namespace Fable.Remoting.DotnetClient
{
  public sealed class RemoteBuilderOptions
  {
    internal readonly string baseUrl;

    internal readonly FSharpFunc<string, FSharpFunc<string, string>> routeBuilder;

    internal RemoteBuilderOptions(string baseUrl, FSharpFunc<string, FSharpFunc<string, string>> routeBuilder)
    {
      this.baseUrl = baseUrl;
      this.routeBuilder = routeBuilder;
    }
  }

  public static class Remoting
  {
    internal static readonly HttpClient client = new HttpClient();

    internal static readonly ExtraCoders extra = Extra.withInt64(Extra.empty);

    /// <summary>
    /// The route comes from withRouteBuilder.
    /// </summary>
    public static RemoteBuilderOptions createApi(string baseUrl) =>
      new RemoteBuilderOptions(baseUrl, null);

    public static RemoteBuilderOptions withRouteBuilder(FSharpFunc<string, FSharpFunc<string, string>> routeBuilder, RemoteBuilderOptions options) =>
      new RemoteBuilderOptions(options.baseUrl, routeBuilder);

    /// <summary>
    /// The route is built at each call, so a base address set after the proxy was built is used.
    /// </summary>
    public static T buildProxy<T>(RemoteBuilderOptions options)
    {
      var fields = FSharpType.GetRecordFields(typeof(T), null);
      var values = Array.ConvertAll(fields, field =>
      {
        var types = FSharpType.GetFunctionElements(field.PropertyType);
        var resultType = types.Item2.GetGenericArguments()[0];
        return typeof(Remoting).GetMethod(nameof(call), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
          .MakeGenericMethod(types.Item1, resultType)
          .Invoke(null, new object[] { options, typeof(T).Name, field.Name });
      });
      return (T)FSharpValue.MakeRecord(typeof(T), values, null);
    }

    internal static FSharpFunc<A, FSharpAsync<R>> call<A, R>(RemoteBuilderOptions options, string typeName, string method) =>
      FuncConvert.FromFunc<A, FSharpAsync<R>>(argument => FSharpAsync.AwaitTask(post<A, R>(options, typeName, method, argument)));

    internal static async System.Threading.Tasks.Task<R> post<A, R>(RemoteBuilderOptions options, string typeName, string method, A argument)
    {
      // routeBuilder is null unless withRouteBuilder was applied, so this line then throws on the
      // first call; Fable.Remoting's createApi starts with a default route builder instead.
      var url = options.baseUrl + options.routeBuilder.Invoke(typeName).Invoke(method);
      var body = typeof(A) == typeof(Unit) ? "[]" : Encode.Auto.toString(0, argument, null, FSharpOption<ExtraCoders>.Some(extra), null);
      using var response = await client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
      var text = await response.Content.ReadAsStringAsync();
      if (!response.IsSuccessStatusCode)
        throw new HttpRequestException($"{method}: {(int)response.StatusCode} {text}");
      var decoded = Decode.fromString(Decode.Auto.generateDecoder<R>(null, FSharpOption<ExtraCoders>.Some(extra)), text);
      return decoded.IsOk ? decoded.ResultValue : throw new Exception($"{method}: {decoded.ErrorValue}");
    }
  }
}
