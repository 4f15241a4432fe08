/*
 * Drives a device over one serial port opened in the constructor: a text handshake, an identity
 * read, password or anonymous access, page-addressed memory reads and writes framed with a
 * one-byte additive checksum, and an end command. The protocol methods close the shared port on
 * any exception or unexpected reply, so a false or empty result leaves it closed. The plain Read
 * and Write overloads pass straight through with no framing or error handling.
 */
using System;
using System.IO.Ports;

namespace JALBETIX.IO {

	public class SerialComm : IDisposable {
		/// <summary>
		/// Protocol bytes; ACK is both the positive reply and a command prefix.
		/// </summary>
		private struct ASCII {
			public const string Handshake = "PROGRAM";
			public const byte STX = 0x02;
			public const byte ACK = 0x06;
			public const byte Read = 0x52;
			public const byte Write = 0x57;
			public const byte End = 0x45;
		}
		private SerialPort serialCom;

		public SerialComm(string portName, int baudRate, Parity parity, int dataBits, StopBits stopbits, int timeout) {
			serialCom = new SerialPort();
			serialCom.PortName = portName;
			serialCom.BaudRate = baudRate;
			serialCom.Parity = parity;
			serialCom.DataBits = dataBits;
			serialCom.StopBits = stopbits;
			serialCom.ReadTimeout = timeout;
			serialCom.WriteTimeout = timeout;

			serialCom.Open();
		}

		#region IDisposable Support
		protected virtual void Dispose(bool disposing) {
			if (disposing && serialCom != null && serialCom.IsOpen) {
				serialCom.Close();
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		#region Communication Handshake
		public bool Handshake() {
			// Only an exception leads to another attempt, up to three; a reply other than ACK
			// closes the port and returns false at once.
			for (int i = 0; i < 3; i++) {
				try {
					serialCom.Write(SerialComm.ASCII.Handshake);
					if (serialCom.ReadByte() == SerialComm.ASCII.ACK) {
						return true;
					}
					serialCom.Close();
					return false;
				} catch {
				}
			}
			serialCom.Close();
			return false;
		}
		public DeviceInfo ReadDeviceInfo() {
			try {
				DeviceInfo info = new DeviceInfo();
				serialCom.Write(new byte[] { SerialComm.ASCII.STX }, 0, 1);
				// The first six reply bytes go to Model and the last two to Range, dropping 0xFF
				// bytes; the properties start null, so an all-0xFF field stays null.
				for (int i = 0; i < 8; i++) {
					char value = (char)serialCom.ReadByte();
					if (i < 6) {
						if (value != 0xFF) {
							info.Model += value;
						}
					} else {
						if (value != 0xFF) {
							info.Range += value;
						}
					}
				}
				return info;
			} catch {
				serialCom.Close();
				return new DeviceInfo();
			}
		}
		public bool SecureAccess(string password) {
			try {
				serialCom.Write(password);
				if (serialCom.ReadByte() == SerialComm.ASCII.ACK) {
					return true;
				}
				serialCom.Close();
				return false;
			} catch {
				serialCom.Close();
				return false;
			}
		}
		public bool AnonymousAccess() {
			try {
				serialCom.Write(new byte[] { SerialComm.ASCII.ACK }, 0, 1);
				if (serialCom.ReadByte() == SerialComm.ASCII.ACK) {
					return true;
				}
				serialCom.Close();
				return false;
			} catch {
				serialCom.Close();
				return false;
			}
		}
		#endregion

		#region Read/Write Data Memory
		#region Write
		public void Write(string text) {
			serialCom.Write(text);
		}
		public void Write(char[] buffer, int offset, int count) {
			serialCom.Write(buffer, offset, count);
		}
		public void Write(byte[] buffer, int offset, int count) {
			serialCom.Write(buffer, offset, count);
		}
		public bool WritePage(byte[] data, int pageNum, int offset) {
			try {
				// The frame is ACK, the Write command, two address bytes and a length, then data
				// and checksum. The high address byte is pageNum >> 4, and the low byte holds the
				// page's low four bits plus offset: pageNum 0x123 with offset 5 gives 0x12 and
				// 0x35. Data longer than 255 bytes wraps in the length byte.
				byte[] commandWrite = new byte[] { SerialComm.ASCII.ACK, SerialComm.ASCII.Write, (byte)((pageNum >> 4) & 0xFF), (byte)(((pageNum << 4) & 0xFF) + offset), (byte)data.Length };
				serialCom.Write(commandWrite, 0, commandWrite.Length);
				serialCom.Write(data, 0, data.Length);
				serialCom.Write(new byte[] { GetCheckSum(data) }, 0, 1);
				if (serialCom.ReadByte() == SerialComm.ASCII.ACK) {
					return true;
				}
				serialCom.Close();
				return false;
			} catch {
				serialCom.Close();
				return false;
			}
		}
		#endregion
		#region Read
		public byte ReadByte() {
			return (byte)serialCom.ReadByte();
		}
		public int Read(char[] buffer, int offset, int count) {
			return serialCom.Read(buffer, offset, count);
		}
		public int Read(byte[] buffer, int offset, int count) {
			return serialCom.Read(buffer, offset, count);
		}
		public bool ReadPage(out byte[] data, int pageNum, byte offset, byte count) {
			try {
				byte[] commandRead = new byte[] { SerialComm.ASCII.Read, (byte)((pageNum >> 4) & 0xFF), (byte)(((pageNum << 4) & 0xFF) + offset), count };
				int start = Environment.TickCount;
				data = new byte[count];
				serialCom.Write(commandRead, 0, commandRead.Length);
				// Polls without sleeping until the 4 header bytes plus count data bytes are
				// buffered, and gives up when ReadTimeout has passed.
				while (serialCom.BytesToRead - 4 < count) {
					// Casting the difference to uint keeps elapsed time correct when
					// Environment.TickCount wraps to negative.
					if ((uint)(Environment.TickCount - start) > (uint)serialCom.ReadTimeout) {
						serialCom.Close();
						return false;
					}
				}
				byte[] header = new byte[4];
				// The four header bytes are read and discarded unchecked.
				serialCom.Read(header, 0, header.Length);
				serialCom.Read(data, 0, count);
				byte checksum = (byte)serialCom.ReadByte();
				// On a checksum mismatch, data keeps the received bytes while the port closes;
				// only the exception path sets data to null.
				if (CheckData(data, checksum)) {
					// A good checksum is acknowledged, and the device must answer ACK for the read
					// to succeed.
					serialCom.Write(new byte[] { SerialComm.ASCII.ACK }, 0, 1);
					if (serialCom.ReadByte() == SerialComm.ASCII.ACK) {
						return true;
					}
					serialCom.Close();
					return false;
				}
				serialCom.Close();
				return false;
			} catch {
				data = null;
				serialCom.Close();
				return false;
			}
		}
		#endregion
		#endregion

		#region Communication End & CheckData
		public bool End() {
			try {
				// Sends ACK then End, and the port is closed whether or not the write succeeds.
				serialCom.Write(new byte[] { SerialComm.ASCII.ACK, SerialComm.ASCII.End }, 0, 2);
				serialCom.Close();
				return true;
			} catch {
				serialCom.Close();
				return false;
			}
		}
		private static byte GetCheckSum(byte[] data) {
			byte checksum = 0;
			// Sums bytes modulo 256 in any order: {0xF0, 0x20} gives 0x10, and an empty array
			// gives 0.
			for (int i = data.Length - 1; i >= 0; i--) {
				checksum = (byte)(checksum + data[i]);
			}
			return checksum;
		}
		public static bool CheckData(byte[] data, byte check) {
			return GetCheckSum(data) == check;
		}
		#endregion
	}
}
