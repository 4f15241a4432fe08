/*
 * Holds two text fields, Model and Range, filled by SerialComm.ReadDeviceInfo.
 */
namespace JALBETIX.IO {
	public class DeviceInfo {
		private string model;
		private string range;

		public string Model { get { return this.model; } set { this.model = value; } }
		public string Range { get { return this.range; } set { this.range = value; } }
	}
}
