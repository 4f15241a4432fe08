/*
 * Tests SerialComm over pseudo-terminals in two ways: against a Device that answers the whole
 * protocol, or against a bare PseudoTerminal whose master side the test drives by hand. In the
 * second way the test writes the replies to the master before or during the call, then checks what
 * SerialComm sent with one Read(64), which returns everything queued so far. Session opens a port
 * and asserts the handshake, leaving access and later steps to each test.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using JALBETIX.IO.Stubs;
using Xunit;

namespace JALBETIX.IO.Tests {
	public class SerialCommTests {
		private const byte ACK = 0x06;
		private const byte NAK = 0x15;

		/// <summary>
		/// Tests that expect no reply pass 100 so that their waits stay short.
		/// </summary>
		private static SerialComm Open(string portName, int timeout = 1000) {
			return new SerialComm(portName, 9600, Parity.None, 8, StopBits.One, timeout);
		}
		/// <summary>
		/// The caller owns the returned SerialComm and must dispose it.
		/// </summary>
		private static SerialComm Session(Device device) {
			SerialComm comm = Open(device.PortName);
			Assert.True(comm.Handshake());
			return comm;
		}
		private static string Text(byte[] data) {
			return Encoding.ASCII.GetString(data);
		}

		[Fact]
		public void OpenThenDisposeFreesThePort() {
			PseudoTerminal port = new PseudoTerminal();
			SerialComm comm = Open(port.PortName);
			comm.Dispose();
			// The test passes only if this second Open on the same path does not throw, which
			// shows that Dispose freed the port.
			Assert.Throws<InvalidOperationException>(() => comm.Write("x"));
			using SerialComm again = Open(port.PortName);
		}

		[Fact]
		public void HandshakeIsAnsweredByTheDevice() {
			using SerialComm comm = Session(new Device("JX1000", "A1", null));
		}

		[Fact]
		public void HandshakeFailsOnOtherReplyAtOnceAndOnSilenceAfterThreeTries() {
			PseudoTerminal port = new PseudoTerminal();
			using SerialComm comm = Open(port.PortName);
			// An ACK behind the NAK would pass a handshake that tried again.
			port.Write(NAK, ACK);
			Assert.False(comm.Handshake());
			// Nothing answers here, so the handshake sends PROGRAM three times and then gives up:
			// 3 × 7 = 21 bytes, all read at once.
			PseudoTerminal silentPort = new PseudoTerminal();
			using SerialComm silent = Open(silentPort.PortName, 100);
			Assert.False(silent.Handshake());
			Assert.Equal("PROGRAMPROGRAMPROGRAM", Text(silentPort.Read(64)));
		}

		[Fact]
		public void ReadDeviceInfoSkips0xFF() {
			using SerialComm comm = Session(new Device("JX1000", "A", null));
			DeviceInfo info = comm.ReadDeviceInfo();
			// Device pads its identity with 0xFF, with the model at byte 0 and the range at byte
			// 6, so "A" comes back without padding.
			Assert.Equal(("JX1000", "A"), (info.Model, info.Range));
			using SerialComm blank = Session(new Device("", "", null));
			info = blank.ReadDeviceInfo();
			// An identity made only of 0xFF gives null, not empty strings.
			Assert.Equal((null, null), (info.Model, info.Range));
		}

		[Fact]
		public void ReadDeviceInfoWithNoAnswerIsEmptyAndClosesThePort() {
			PseudoTerminal port = new PseudoTerminal();
			using SerialComm comm = Open(port.PortName, 100);
			DeviceInfo info = comm.ReadDeviceInfo();
			Assert.Equal((null, null), (info.Model, info.Range));
			// With no answer, the port is closed as well, so a later write throws.
			Assert.Throws<InvalidOperationException>(() => comm.Write("x"));
		}

		[Fact]
		public void SecureAccessNeedsThePassword() {
			Device device = new Device("JX1000", "A1", "secret");
			// Once the device has sent NAK, its session ends and it waits for a new PROGRAM, so
			// the same device can take a second session.
			using (SerialComm wrong = Session(device)) {
				Assert.False(wrong.SecureAccess("wrong"));
			}
			using SerialComm comm = Session(device);
			Assert.True(comm.SecureAccess("secret"));
		}

		[Fact]
		public void AnonymousAccessNeedsADeviceWithNoPassword() {
			using SerialComm comm = Session(new Device("JX1000", "A1", null));
			Assert.True(comm.AnonymousAccess());
			using SerialComm locked = Session(new Device("JX1000", "A1", "secret"));
			// Anonymous access sends ACK where Device expects a password, and Device only grants
			// that when it has no password.
			Assert.False(locked.AnonymousAccess());
		}

		[Fact]
		public void RawWriteAndRead() {
			PseudoTerminal port = new PseudoTerminal();
			using SerialComm comm = Open(port.PortName);
			comm.Write("AB");
			// Offset 1 and count 1 send only 'C'.
			comm.Write(new[] { 'x', 'C' }, 1, 1);
			comm.Write(new byte[] { 0x44 }, 0, 1);
			Assert.Equal("ABCD", Text(port.Read(64)));
			port.Write(Encoding.ASCII.GetBytes("xyz"));
			char[] text = new char[1];
			byte[] data = new byte[2];
			Assert.Equal((byte)'x', comm.ReadByte());
			comm.Read(text, 0, 1);
			// Two bytes are asked for, but only 'z' is left, so the read returns 1.
			Assert.Equal(1, comm.Read(data, 0, 2));
			Assert.Equal(('y', (byte)'z'), (text[0], data[0]));
		}

		[Fact]
		public void WritePageThenReadPageGivesTheDataBack() {
			using SerialComm comm = Session(new Device("JX1000", "A1", null));
			Assert.True(comm.AnonymousAccess());
			Assert.True(comm.WritePage(Encoding.ASCII.GetBytes("page"), 0x123, 5));
			Assert.True(comm.ReadPage(out byte[] data, 0x123, 3, 8));
			// The data goes to address 0x1235 and the read starts at 0x1233, so two 0xFF bytes of
			// unwritten memory lie on each side of "page".
			Assert.Equal(new byte[] { 0xFF, 0xFF, 0x70, 0x61, 0x67, 0x65, 0xFF, 0xFF }, data);
		}

		[Fact]
		public void WritePageSendsAddressHighThenPageLowNibblePlusOffset() {
			PseudoTerminal port = new PseudoTerminal();
			using SerialComm comm = Open(port.PortName);
			// This queued ACK is the device's reply that WritePage waits for.
			port.Write(ACK);
			Assert.True(comm.WritePage(new byte[] { 0xF0, 0x20 }, 0x123, 5));
			// Page 0x123 gives the high byte 0x12. Its low nibble 3 shifted up, plus offset 5,
			// gives 0x35. The checksum is 0xF0 + 0x20 = 0x110, so its low byte is 0x10.
			Assert.Equal(new byte[] { ACK, (byte)'W', 0x12, 0x35, 2, 0xF0, 0x20, 0x10 }, port.Read(64));
		}

		[Fact]
		public void ReadPageWaitsForASlowReplyAndFailsOnAWrongChecksum() {
			PseudoTerminal port = new PseudoTerminal();
			using SerialComm comm = Open(port.PortName);
			// The reply comes after 300 ms, within the 1000 ms timeout. Its checksum 0x41 matches
			// its single data byte 0x41.
			Task.Delay(300).ContinueWith(_ => port.Write((byte)'W', 0x12, 0x35, 1, 0x41, 0x41, ACK));
			Assert.True(comm.ReadPage(out byte[] data, 0x123, 5, 1));
			// An ACK behind the reply would pass a read that took any checksum.
			port.Write((byte)'W', 0x12, 0x35, 2, 0xF0, 0x20, 0x11, ACK);
			// The checksum 0x11 does not match the sum 0x10, so the read fails.
			Assert.False(comm.ReadPage(out data, 0x123, 5, 2));
		}

		[Fact]
		public void EndSendsAckEAndClosesThePort() {
			PseudoTerminal port = new PseudoTerminal();
			SerialComm comm = Open(port.PortName);
			// End succeeds with nothing queued on the other side, because it waits for no reply.
			Assert.True(comm.End());
			Assert.Equal(new byte[] { ACK, (byte)'E' }, port.Read(64));
			Assert.Throws<InvalidOperationException>(() => comm.Write("x"));
		}

		[Fact]
		public void CheckDataSumsModulo256() {
			Assert.True(SerialComm.CheckData(new byte[] { 0xF0, 0x20 }, 0x10));
			// An empty array sums to 0.
			Assert.True(SerialComm.CheckData(new byte[0], 0));
			Assert.False(SerialComm.CheckData(new byte[] { 0xF0, 0x20 }, 0x11));
		}
	}
}
