// STAND-IN for the programmer host's driver framework: the driver base class (AlgoBase), the memory
// region base (DataIO.Viper.DriverBase.Driver), the error codes (AlgoFoundation), the exception
// (ViperExceptions) and the logger (DataIO.Logger). Only the members the drivers in src/ use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoBase
{
	public enum DriverFamilyFlag { ApixTstDrv, Flash }

	public enum DriverReleaseStatus { Beta, ProductionWithoutETV }

	public enum ManufacturerList { Socionext }

	public enum VoltageLevels { _DoNotUse, VioBetween1p8v3v3 }

	public enum JobProgVerifyProcess { Program_Verify, Erase_Program_Verify, EraseProgramAndVerify, Verify }

	public enum JobBceProcess { EraseBlankCheckProgramVerify, EraseBlankCheckProgramVerify_ByPass, Erase, BlankCheck }

	public enum JobBceProcessErase { Imply, Skip }

	public class AlgoVersioning
	{
		public AlgoVersioning(string fpgaDesign)
		{
		}
	}

	public class AlgoPerformance
	{
	}

	/// <summary>
	/// What the host knows of a driver: its description, its operation lists and regions, and the
	/// programmer it was handed.
	/// </summary>
	public abstract class BaseAlgo
	{
		public DriverFamilyFlag FamilyFlag { get; set; }
		public DriverReleaseStatus ReleaseStatus { get; set; }
		public ManufacturerList Manufacturer { get; set; }
		public string Name { get; set; }
		public string DriverFeature { get; set; }
		public string Keywords { get; set; }
		public uint DeviceId { get; set; }
		public string MemorySize { get; set; }
		public string DevicePackage { get; set; }
		public string AdapterListString { get; set; }
		public string DeviceMenuName { get; set; }
		public string PartNamesString { get; set; }
		public string FootNotes { get; set; }
		public int PageSize { get; set; }
		public int AlgoTypeVersion { get; set; }
		public int Version { get; set; }
		public int AlgoFlavor { get; set; }
		public string DriverId { get; set; }
		public string[] PinResourceFilter { get; set; }
		public VoltageLevels IoVoltageLevels { get; set; }
		public Enum JobProcessEnum { get; set; }
		public Enum JobBceProcessEnum { get; set; }
		public AlgoVersioning AlgoVersioning { get; set; }
		public AlgoPerformance AlgoPerformance { get; set; }
		public List<string> AdapterIds { get; set; }
		public List<string> PartNames { get; set; }

		public int DutId { get; set; }
		public IAlgoFpgaApi FpgaApi { get; set; }
		public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }

		public IRun PowerUp { get; set; }
		public IRun PowerDown { get; set; }
		public IRun EraseOperation { get; set; }
		public List<IRun> PreRegionOperations { get; } = new List<IRun>();
		public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
		public List<IRun> PostRegionOperations { get; } = new List<IRun>();
		public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();
		public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

		public abstract void Init();
		public abstract bool Validate(ref Collection<DriverValidationError> errors);
		public abstract string Put(string cmd);
		public abstract string CollectDeviceInfo();

		protected static string CalculateDriverId(uint deviceId, int version, int algoTypeVersion, int algoFlavor)
		{
			return $"{deviceId:X8}-{version}-{algoTypeVersion}-{algoFlavor}";
		}

		protected static List<string> CreateAdapterListFromAdapterString(string adapters)
		{
			return SplitList(adapters);
		}

		protected static List<string> CreatePartNamesListFromPartNamesString(string partNames)
		{
			return SplitList(partNames);
		}

		private static List<string> SplitList(string list)
		{
			return list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
		}

		/// <summary>
		/// Asks every operation of the lists; an operation's Validate returns true when it reported
		/// an error. True when none did.
		/// </summary>
		protected static bool ValidateOperations(ref Collection<DriverValidationError> errors,
			params IEnumerable<IOperation>[] lists)
		{
			var reported = false;
			foreach (var operation in lists.SelectMany(list => list))
			{
				reported |= operation.Validate(errors);
			}
			return !reported;
		}
	}
}

namespace DataIO.Viper.DriverBase.Driver
{
	/// <summary>A memory region of slices, with the operations that work on it.</summary>
	public class MemoryRegionV4 : IMemoryRegion
	{
		public MemoryRegionV4(string name, long sliceCount, long sliceSize, long startAddress, byte blankState,
			long sliceSizeBytes, bool readOnly, long memoryMapOffset, IDictionary<string, string> regionFeatures)
		{
			Name = name;
			SliceCount = sliceCount;
			SliceSizeBytes = sliceSizeBytes;
			BlankState = blankState;
			MemoryMapOffset = memoryMapOffset;
		}

		public string Name { get; }
		public long SliceCount { get; }
		public long SliceSizeBytes { get; }
		public byte BlankState { get; }
		public long MemoryMapOffset { get; }
		public List<IOperation> Operations { get; } = new List<IOperation>();
		public List<IRepeatDataV3> BlankCheckOperation { get; } = new List<IRepeatDataV3>();
	}
}

namespace AlgoFoundation
{
	public enum ErrorCodes
	{
		InvalidInput = 1,
		PerUnitAlgoFlowError,
		AlgoDriverPerformBlockEraseFailed,
		VERIFY_FAILURE,
		CHIPID_ERROR,
		DUT_PROGRAM_ERROR,
		DUT_VERIFY_ERROR,
		DUT_READ_ERROR,
		BLANKCHECK_FAILED
	}
}

namespace ViperExceptions
{
	public class ViperException : Exception
	{
		public ViperException(ErrorCodes errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}

		public ErrorCodes ErrorCode { get; }
	}
}

namespace DataIO.Logger
{
	/// <summary>Writes each line to the console.</summary>
	public class DAIOLogger
	{
		public void Info(string format, params object[] args)
		{
			Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
		}
	}

	public static class DAIOLogManager
	{
		public static DAIOLogger GetCurrentClassLogger()
		{
			return new DAIOLogger();
		}
	}
}
