using System.Runtime.CompilerServices;

// The tests reach the internal assistant tool surfaces (they have no public entry point yet).
[assembly: InternalsVisibleTo("BrinoRex.Blazor.Tests")]
