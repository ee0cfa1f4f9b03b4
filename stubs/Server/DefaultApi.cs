// The /api/IDefaultApi/{method} calls of the stand-in server (see Program.cs). The client
// (stubs/Fable.Remoting.DotnetClient) POSTs, for each field of the record Shared.IDefaultApi, the
// argument as Thoth Auto JSON ("[]" for unit, int64 as strings) and decodes the answer the same way.
// Argument and result types are read from the record's fields; a handler is one Handle call.
using System.Reflection;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;
using Thoth.Json.Net;

namespace StandIn
{
  public sealed class DefaultApi
  {
    /// <summary>
    /// A field of Shared.IDefaultApi: its argument and result types and their JSON coders.
    /// </summary>
    public sealed class Method
    {
      public Type ArgumentType { get; }
      public Type ResultType { get; }
      internal Func<string, FSharpResult<object, string>> decode;
      internal Func<object, string> encode;
      internal Func<object, object> handler;

      internal Method(Type argumentType, Type resultType)
      {
        ArgumentType = argumentType;
        ResultType = resultType;
      }

      /// <summary>
      /// Serves the method with handler, its coders made from the field's types.
      /// </summary>
      internal void Serve(Func<object, object> handler)
      {
        decode = (Func<string, FSharpResult<object, string>>)typeof(DefaultApi).GetMethod(nameof(Decoder), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(ArgumentType).Invoke(null, null);
        encode = (Func<object, string>)typeof(DefaultApi).GetMethod(nameof(Encoder), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(ResultType).Invoke(null, null);
        this.handler = handler;
      }
    }

    static Func<string, FSharpResult<object, string>> Decoder<T>()
    {
      if (typeof(T) == typeof(Unit))
        return _ => FSharpResult<object, string>.NewOk(null);
      var decoder = Decode.Auto.generateDecoder<T>(null, FSharpOption<ExtraCoders>.Some(WelsaRen.Config.extra));
      return json =>
      {
        var result = Decode.fromString(decoder, json);
        return result.IsOk ? FSharpResult<object, string>.NewOk(result.ResultValue) : FSharpResult<object, string>.NewError(result.ErrorValue);
      };
    }

    static Func<object, string> Encoder<T>() =>
      value => Encode.Auto.toString(0, (T)value, null, FSharpOption<ExtraCoders>.Some(WelsaRen.Config.extra), null);

    /// <summary>
    /// Every field of the record, by name; only those given a handler are served.
    /// </summary>
    public IReadOnlyDictionary<string, Method> Methods { get; }

    readonly TextWriter log;

    public DefaultApi(TextWriter log)
    {
      this.log = log;
      Methods = FSharpType.GetRecordFields(typeof(Shared.IDefaultApi), null).ToDictionary(field => field.Name, field =>
      {
        var elements = FSharpType.GetFunctionElements(field.PropertyType);
        return new Method(elements.Item1, elements.Item2.GetGenericArguments()[0]);
      });
    }

    /// <summary>
    /// Serves the field name with handler; A and R must be the field's argument and result types.
    /// </summary>
    public void Handle<A, R>(string name, Func<A, R> handler)
    {
      if (!Methods.TryGetValue(name, out var method))
        throw new ArgumentException($"Shared.IDefaultApi has no field {name}");
      if (method.ArgumentType != typeof(A) || method.ResultType != typeof(R))
        throw new ArgumentException($"{name} takes {method.ArgumentType} and answers {method.ResultType}, not {typeof(A)} and {typeof(R)}");
      method.Serve(argument => handler((A)argument));
    }

    /// <summary>
    /// POST /api/IDefaultApi/{method}: 404 for a method not served, 400 for an argument that does
    /// not decode, 500 if the handler throws (an ArgumentException, such as an unknown token, is
    /// logged as its message only), else 200 with the answer as JSON.
    /// </summary>
    public async Task<IResult> Serve(string name, HttpRequest request)
    {
      if (!Methods.TryGetValue(name, out var method) || method.handler == null)
      {
        log.WriteLine($"api {name}: not served (404)");
        return Results.NotFound($"{name} is not served by the stand-in server");
      }
      string body;
      using (var reader = new StreamReader(request.Body))
        body = await reader.ReadToEndAsync();
      var argument = method.decode(body);
      if (argument.IsError)
      {
        log.WriteLine($"api {name}: argument does not decode as {method.ArgumentType}: {argument.ErrorValue}");
        return Results.BadRequest(argument.ErrorValue);
      }
      log.WriteLine($"api {name}");
      string answer;
      try
      {
        answer = method.encode(method.handler(argument.ResultValue));
      }
      catch (Exception e)
      {
        log.WriteLine($"api {name} failed: {(e is ArgumentException ? e.Message : e.ToString())}");
        return Results.Text($"{name} failed: {e.Message}", "text/plain", statusCode: 500);
      }
      return Results.Text(answer, "application/json");
    }
  }
}
