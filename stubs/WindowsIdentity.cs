// Stand-in for System.Security.Principal.WindowsIdentity off Windows: the installer's csproj compiles
// it in only when not building on Windows. The current user's SID is the Unix user's, S-1-22-1-<uid>.
using System;
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    public sealed class WindowsIdentity : IDisposable
    {
        public SecurityIdentifier User { get; } = new SecurityIdentifier("S-1-22-1-" + getuid());

        public static WindowsIdentity GetCurrent() => new WindowsIdentity();

        public void Dispose() { }

        [DllImport("libc")]
        static extern uint getuid();
    }

    public sealed class SecurityIdentifier
    {
        public SecurityIdentifier(string value) => Value = value;

        public string Value { get; }
    }
}
