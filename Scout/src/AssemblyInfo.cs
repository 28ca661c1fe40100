using System.Runtime.CompilerServices;

// The tests reach the program's internal classes (VDACodePageRetriever).
[assembly: InternalsVisibleTo("Scout.Tests")]
