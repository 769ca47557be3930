using SystemBinding = System.Runtime.CompilerServices;

[assembly: SystemBinding::InternalsVisibleTo("RenbeNia.Tests")]
