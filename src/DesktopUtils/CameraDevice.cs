namespace SebWindowsClient.DesktopUtils
{
	/// <summary>A camera on this machine, as CameraDeviceInventory reads and classifies it.</summary>
	public class CameraDevice
	{
		public string Name { get; set; }
		public string PnpDeviceId { get; set; }
		public string Enumerator { get; set; }
		public string ContainerId { get; set; }
		public string OriginEvidence { get; set; }
		public bool HasPnpBacking { get; set; }
		public bool AllowListed { get; set; }
		public bool Acceptable { get; set; }
		public bool? IsRemovable { get; set; }
		public CameraOrigin Origin { get; set; }
	}
}
