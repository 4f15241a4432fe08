// Stand-in for the programmed device: the pseudo-terminal it talks through, opened by libc. Its
// slave path is the port name that SerialComm opens.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JALBETIX.IO.Stubs {
	public class PseudoTerminal {
		[DllImport("libc")] private static extern int posix_openpt(int flags);
		[DllImport("libc")] private static extern int grantpt(int fd);
		[DllImport("libc")] private static extern int unlockpt(int fd);
		[DllImport("libc")] private static extern int ptsname_r(int fd, byte[] buffer, nint length);
		[DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
		[DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
		private readonly int master;
		private readonly string portName;

		public PseudoTerminal() {
			byte[] name = new byte[128];
			this.master = posix_openpt(0x2 | 0x100); // O_RDWR | O_NOCTTY
			if (this.master < 0 || grantpt(this.master) != 0 || unlockpt(this.master) != 0 || ptsname_r(this.master, name, name.Length) != 0) {
				throw new IOException("no pseudo-terminal");
			}
			this.portName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
		}

		public string PortName { get { return this.portName; } }

		/// <summary>
		/// One read of at most count bytes: whatever has come, waiting for the first.
		/// </summary>
		public byte[] Read(int count) {
			byte[] buffer = new byte[count];
			nint length = read(this.master, buffer, count);
			if (length < 0) {
				throw new IOException("port closed");
			}
			return buffer[..(int)length];
		}
		public byte ReadByte() {
			return this.Read(1)[0];
		}
		public void Write(params byte[] data) {
			write(this.master, data, data.Length);
		}
	}
}
