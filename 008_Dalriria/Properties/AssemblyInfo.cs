using System.Runtime.InteropServices;

// JSShellManager reads this assembly's Guid when it starts.
[assembly: Guid("5b0a8c47-2e1d-4f3a-9c6b-7d21e4f80a93")]
