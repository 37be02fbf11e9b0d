namespace AlgoSoySc17
{
	/// <summary>
	/// Region indexes, in the order Init adds the regions.
	/// </summary>
	public enum RegionNames
	{
		CpuFlash = 0,
		CmdseqFlash = 1
	}
}
