using System;
using AlgoSpiDesignSoySc17;

namespace AlgoSoySc17
{
	/// <summary>
	/// AlgoSc17 parameters
	/// </summary>
	[Serializable]
	public class Sc17Parms
	{
		/// <summary>
		/// dut id
		/// </summary>
		public int DutId { get; set; }

		/// <summary>
		/// JobProcess
		/// </summary>
		public int JobProcess { get; set; }

		/// <summary>
		/// JobBceProcess
		/// </summary>
		public int JobBceProcess { get; set; }
		
		/// <summary>
		/// IsDebug
		/// </summary>
		public bool IsDebug { get; set; }

		/// <summary>
		/// A public field, not a property. It stays null until Init assigns it.
		/// </summary>
		public AlgoSpiDesignSc17 AlgoSpiDesignSc17;

		/// <summary>
		/// SCK frequency
		/// </summary>
		public uint SckFrequency { get; set; }

		/// <summary>
		/// CpuFlash Size
		/// </summary>
		public uint CpuFlashSize { get; set; }

		/// <summary>
		/// CmdSeqFlash Size
		/// </summary>
		public uint CmdSeqFlashSize { get; set; }

		/// <summary>
		/// Page size
		/// </summary>
		public uint PageSize { get; set; }

		/// <summary>
		/// Sector Size
		/// </summary>
		public uint SectorSize { get; set; }
		
		/// <summary>
		/// IsNoApix
		/// </summary>
		public bool IsNoApix { get; set; }

		/// <summary>
		/// SkipErasingOfFirstSector
		/// </summary>
		public bool SkipErasingOfFirstSector { get; set; }

		/// <summary>
		/// SkipErasingOfLastSector
		/// </summary>
		public bool SkipErasingOfLastSector { get; set; }

		public uint DevId { get; set; }

		/// <summary>
		/// ref algosc17 algo's content
		/// </summary>
		public AlgoSc17 AlgoRef { get; set; }
		
		/// <summary>
		/// AlgoRef and AlgoSpiDesignSc17 start as null. DevId, sizes and SckFrequency start at 0,
		/// so they must be set before any operation uses them.
		/// </summary>
		public Sc17Parms()
		{
			AlgoRef = null;
			AlgoSpiDesignSc17 = null;

			DutId = 0;
			JobProcess = 0;
			JobBceProcess = 0;
			IsDebug = false;

			IsNoApix = false;
			
			SkipErasingOfFirstSector = false;
			SkipErasingOfLastSector = false;
		}
	}
}
