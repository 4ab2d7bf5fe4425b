namespace EvnoLix.Convertor.RTF
{
	/// <summary>
	/// Token read by RTFContainer; base class of RTFTreeNode.
	/// </summary>
	public class RTFObject
	{
		public RTFObjectType ObjectType { get; set; }
		public string Key { get; set; }
		public bool HasParam { get; set; }
		public int Param { get; set; }
	}
}
