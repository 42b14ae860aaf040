using System.Runtime.CompilerServices;

// The tests reach the add-in's internal services (run under Mono, without the host).
[assembly: InternalsVisibleTo("Evvilin.Tests")]
