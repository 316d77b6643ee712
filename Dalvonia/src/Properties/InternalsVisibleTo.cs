// The tests reach the internal smart-selection profile types.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Dalvonia.Tests")]
