using System.Runtime.InteropServices;

[assembly: Guid("588d85f6-1c68-488e-804b-923a66a7ab8a")]
