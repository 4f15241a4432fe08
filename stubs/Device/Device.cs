// Stand-in for the programmed device: its side of the protocol, one session at a time, on a thread
// of its own, with an identity, an optional password and 64 KiB of memory.
using System;
using System.Text;
using System.Threading;

namespace JALBETIX.IO.Stubs {
	public class Device {
		private const byte STX = 0x02;
		private const byte ACK = 0x06;
		private const byte NAK = 0x15;
		private readonly PseudoTerminal port = new PseudoTerminal();
		private readonly byte[] identity = new byte[8];
		private readonly byte[] memory = new byte[0x10000];
		private readonly string password;

		public Device(string model, string range, string password) {
			Array.Fill(this.identity, (byte)0xFF);
			Array.Fill(this.memory, (byte)0xFF);
			Encoding.ASCII.GetBytes(model).CopyTo(this.identity, 0);
			Encoding.ASCII.GetBytes(range).CopyTo(this.identity, 6);
			this.password = password;
			new Thread(this.Serve) { IsBackground = true }.Start();
		}

		public string PortName { get { return this.port.PortName; } }

		private void Serve() {
			while (true) {
				try {
					this.Session();
				} catch {
					// The port was closed: wait for it to open again.
					Thread.Sleep(10);
				}
			}
		}
		private void Session() {
			string handshake = "";
			while (!handshake.EndsWith("PROGRAM")) {
				handshake += (char)this.port.ReadByte();
			}
			this.port.Write(ACK);
			byte command = this.port.ReadByte();
			if (command == STX) {
				this.port.Write(this.identity);
				command = this.port.ReadByte();
			}
			bool granted = this.password == null;
			if (command != ACK) {
				// A password: at most as many bytes as it has.
				int rest = this.password == null ? 0 : this.password.Length - 1;
				granted = this.password == (char)command + Encoding.ASCII.GetString(this.port.Read(rest));
			}
			this.port.Write(granted ? ACK : NAK);
			while (granted) {
				command = this.port.ReadByte();
				if (command == 'R') {
					byte[] request = this.ReadBytes(3);
					byte[] data = this.memory.AsSpan(request[0] << 8 | request[1], request[2]).ToArray();
					this.port.Write([(byte)'W', .. request, .. data, Sum(data)]);
					if (this.port.ReadByte() == ACK) {
						this.port.Write(ACK);
					}
				} else if (command == ACK) {
					command = this.port.ReadByte();
					if (command == 'E') {
						return;
					}
					if (command != 'W') {
						continue;
					}
					byte[] request = this.ReadBytes(3);
					byte[] data = this.ReadBytes(request[2]);
					bool valid = this.port.ReadByte() == Sum(data);
					if (valid) {
						data.CopyTo(this.memory, request[0] << 8 | request[1]);
					}
					this.port.Write(valid ? ACK : NAK);
				}
			}
		}
		private byte[] ReadBytes(int count) {
			byte[] data = new byte[count];
			for (int i = 0; i < count; i++) {
				data[i] = this.port.ReadByte();
			}
			return data;
		}
		private static byte Sum(byte[] data) {
			int sum = 0;
			foreach (byte value in data) {
				sum += value;
			}
			return (byte)sum;
		}
	}
}
