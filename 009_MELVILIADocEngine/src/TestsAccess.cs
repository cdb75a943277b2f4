// The tests reach the library's internal classes (DocValueFormatter, the name parsers).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
