/*
 * Declares an empty nested module, Holepunch, inside the Library module.
 */
using Microsoft.FSharp.Core;

[CompilationMapping(SourceConstructFlags.Module)]
public static class Library
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class Holepunch
    {
    }
}
