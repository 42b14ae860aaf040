// Lets the test project reach the plug-in's internal classes (the jobs it tests are internal).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Evvilin.Tests")]
