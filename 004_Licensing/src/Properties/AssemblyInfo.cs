using System.Runtime.CompilerServices;

// The tests check the library's internal rules (token, payload, module and clock checks).
[assembly: InternalsVisibleTo("Evvilin.Tests")]
