// Programs one page of a device: PORT PAGE TEXT [PASSWORD].
using System;
using System.IO.Ports;
using System.Text;
using JALBETIX.IO;

if (args.Length < 3) {
	Console.WriteLine("usage: dotnet run --project example -- PORT PAGE TEXT [PASSWORD]");
	return 1;
}
using SerialComm comm = new SerialComm(args[0], 9600, Parity.None, 8, StopBits.One, 1000);
if (!comm.Handshake()) {
	return Failed("handshake");
}
DeviceInfo info = comm.ReadDeviceInfo();
Console.WriteLine("Model: " + info.Model + ", Range: " + info.Range);
// A fourth argument selects password access; without one, anonymous access is asked for.
if (!(args.Length > 3 ? comm.SecureAccess(args[3]) : comm.AnonymousAccess())) {
	return Failed("access");
}
// A page that is not a number makes int.Parse throw, so the program stops without reaching Failed.
int page = int.Parse(args[1]);
byte[] data = Encoding.ASCII.GetBytes(args[2]);
if (!comm.WritePage(data, page, 0)) {
	return Failed("write page");
}
// The byte cast keeps only the low 8 bits of the length, so text of 300 characters reads back 44
// bytes.
if (!comm.ReadPage(out byte[] read, page, 0, (byte)data.Length)) {
	return Failed("read page");
}
Console.WriteLine("Read back: " + Encoding.ASCII.GetString(read));
if (!comm.End()) {
	return Failed("end");
}
return 0;

// Every failing protocol step exits with code 1, the same code as a usage error.
static int Failed(string step) {
	Console.WriteLine(step + " failed");
	return 1;
}
