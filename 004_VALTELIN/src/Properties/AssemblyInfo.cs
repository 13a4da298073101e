using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: Guid("d95f5c8b-5b8a-41b4-8ab0-7c4910d34112")]
[assembly: InternalsVisibleTo("VALTELIN.Tests")]
