using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RenbeNia.Tests")]
