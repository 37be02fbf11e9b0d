/*
 * Describes one SC172x device to the programmer and turns a job setting into an ordered queue of
 * driver steps. The constructor only assigns identity, sizes, clock and default job choices. Init
 * builds one Sc17Parms object and passes it to every operation and to both flash regions, so they
 * all read the same settings. ConstructOperationQueue walks the job choice and the enabled region
 * indices to build the queue. CPU Flash gets two program/verify passes, and each pass is preceded
 * by an operation that changes that region's start offset. This is how one image is written at
 * both offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoSoySc17
{
	/// <summary>
	/// Operation customized for SC17xx
	/// Combining flash process: Erasing, Programming, Verifying
	/// </summary>
	[Serializable()]
	public class AlgoSc17Custom1 : AlgoSc17
	{
		/// <summary>
		/// Enables or disables the erase of all blocks
		/// </summary>
		[ProcessAttributes("Erase Selection:", "It will enable or disable the Erase All Blocks operation", typeof(JobBceProcessErase))]
		public new Enum JobBceProcessEnum { get; set; }

		/// <summary>
		/// No hardware is touched here. Every value read by CalculateDriverId must be assigned
		/// before the DriverId line.
		/// </summary>
		public AlgoSc17Custom1()
		{
			FamilyFlag = DriverFamilyFlag.Flash;
			ReleaseStatus = DriverReleaseStatus.Beta;

			Manufacturer = ManufacturerList.Socionext;
			Name = "Socionext SC172x support";
			DriverFeature = "Cpu+CmdSeq flash";
			Keywords = "SC172x";
			DeviceId = 0x0000_F884;
			MemorySize = "448kByte";
			DevicePackage = "LQFP216";
			AdapterListString = "340144,240144";
			DeviceMenuName = "SC1721BH5-200";
			PartNamesString = "SC1721BH5-200";

			// DevId is a separate field from DeviceId. Init copies DevId into Sc17Parms.
			DevId = 0x1721B070;
			SckFrequency = 5_000_000;
			PageSize = 4096;
			// 0x40000 (256 KiB) of CPU flash plus 0x30000 (192 KiB) of CMDSEQ flash is 448 KiB,
			// which matches MemorySize.
			CpuFlashSize = 0x0004_0000;
			CmdSeqFlashSize = 0x0003_0000;
			IsNoApix = true;
			SkipErasingOfFirstSector = false;
			SkipErasingOfLastSector = true;

			AlgoTypeVersion = 1;
			Version = 3;
			AlgoFlavor = 100;

			DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

			PinResourceFilter = new[] { "EX1", "EX2", "EX3", "EX4", "EX5", "EX6", "EX8",
							"EX9", "EX10", "EX11", "EX12", "EX13", "EX14&SKIP", "EX15", "EX16", "EX17", "EX18" };

			IoVoltageLevels = VoltageLevels.VioBetween1p8v3v3;
			// With these defaults a Production queue holds only verify steps, because the erase
			// branch needs EraseProgramAndVerify.
			JobProcessEnum = JobProgVerifyProcess.Verify;
			JobBceProcessEnum = JobBceProcessErase.Imply;

			AlgoVersioning = new AlgoVersioning("MB_3_V03");
			AlgoPerformance = new AlgoPerformance();

			FootNotes = @"Customized Socionext SC17 graphics controllers support.

When flashing the CPU_FLASH area, you only need to select ONE binary file. The algorithm will automatically program it to both required addresses:
 - 0x0000_0000
 - 0x0002_0000

Steps:
1.	Select your CPU_FLASH file (single file selection).
2.	Select your CMDSEQ_FLASH file.
3.	Start the flash process.
The algorithm handles the rest, your CPU_FLASH file will be written to both addresses automatically.

Warning 1: Select only one binary file for CPU_FLASH. Selecting multiple files or overlapping size may result in unexpected behavior during the flash process!

Note: Do not specify any address offset manually. The algorithm manages address assignment for CPU_FLASH automatically.


Warning 2:
If your device already has firmware or a startup configuration, this may interfere with the algorithm's default initialization routines.
In this case the programmer will skip the default initialization and try to execute the operation.
    ";
		}

		#region Overrides of AlgoSc17

		/// <summary>
		/// FpgaApi is cast with "as", so any other API type yields null here, and that null is
		/// handed to every operation created below.
		/// </summary>
		public override void Init()
		{
			AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
			PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
			FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

			// This single instance is shared by reference. AlgoRef = this lets the partition
			// operations reach MemoryRegions later.
			Sc17Parms = new Sc17Parms
			{
				DutId = DutId,

				JobProcess = Convert.ToInt32(JobProcessEnum),

				JobBceProcess = Convert.ToInt32(JobBceProcessEnum),

				IsDebug = false,

				DevId = DevId,

				SckFrequency = SckFrequency,
				PageSize = (uint)PageSize,
				SectorSize = Sc17Const.FLASH_SECT_SIZE,

				CpuFlashSize = CpuFlashSize,
				CmdSeqFlashSize = CmdSeqFlashSize,

				IsNoApix = IsNoApix,

				SkipErasingOfFirstSector = SkipErasingOfFirstSector,
				SkipErasingOfLastSector = SkipErasingOfLastSector,

				AlgoSpiDesignSc17 = new AlgoSpiDesignSoySc17.AlgoSpiDesignSc17(FpgaApiMb3V03),
				AlgoRef = this
			};

			// Sc17Data is initialised before any operation that receives it is created.
			Sc17Data = new AlgoSc17Data();
			Sc17Data.Init(this);

			PowerUp = new AlgoSc17PowerUpOperation(FpgaApiMb3V03);
			PowerDown = new AlgoSc17PowerDownOperation(FpgaApiMb3V03);

			// The queue builder enqueues enabled entries in list order, so the order here is the
			// run order: MicroBlaze setup, boot, ID check, initialise.
			PreRegionOperations.Add(new AlgoSc17SetupMicroblaze(FpgaApiMb3V03, Sc17Parms));
			PreRegionOperations.Add(new AlgoSc17BootDevice(FpgaApiMb3V03, Sc17Parms, Sc17Data));
			PreRegionOperations.Add(new AlgoSc17IdCheck(FpgaApiMb3V03, Sc17Parms, Sc17Data));
			PreRegionOperations.Add(new AlgoSc17InitializeDevice(FpgaApiMb3V03, Sc17Parms, Sc17Data));
			// Set2 entries are never enqueued by the generic loop. ConstructOperationQueue takes
			// [0] as the 0x0 offset and [1] as the 0x20000 offset, so the add order must stay as
			// it is.
			PreRegionOperationsSet2.Add(new AlgoSc17SetCpuPartitionOffset0X0(Sc17Parms));
			PreRegionOperationsSet2.Add(new AlgoSc17SetCpuPartitionOffset0X20000(Sc17Parms));

			EraseOperation = new AlgoSc17Erase(FpgaApiMb3V03, Sc17Parms, Sc17Data);

			// The same dictionary instance is given to both regions.
			IDictionary<string, string> regionSettings = new Dictionary<string, string>();

			// Add order fixes the region index: CPU Flash is 0 and CMDSEQ Flash is 1. Program and
			// Verify entries below, and the partition operations, depend on these indices. The
			// first argument matches the CPU control base that AlgoSc17Erase erases (0x2D400).
			CpuFlash = new AlgoSc17Flash(@"CPU Flash", 0x0002_D400, 0x0000_0000, CpuFlashSize, Sc17Const.FLASH_BLANK_BYTE, regionSettings, FpgaApiMb3V03, Sc17Parms, 0);
			MemoryRegions.Add(CpuFlash);

			// CMDSEQ Flash uses FLASH_CTRL_BASE_ADDRESS (0x2D000). It has the same start and final
			// argument as CPU Flash.
			CmdSeqFlash = new AlgoSc17Flash(@"CMDSEQ Flash", Sc17Const.FLASH_CTRL_BASE_ADDRESS, 0x0000_0000, CmdSeqFlashSize, Sc17Const.FLASH_BLANK_BYTE, regionSettings, FpgaApiMb3V03, Sc17Parms, 0);
			MemoryRegions.Add(CmdSeqFlash);
		}

		/// <summary>
		/// Enabled pre-region operations are enqueued for every flow type. Region steps and
		/// post-region operations are added only for Production. PerRegion adds one Custom entry,
		/// or throws if no region is given.
		/// </summary>
		public override Queue<DriverOperation>
			ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
		{
			var queue = new Queue<DriverOperation>();

			var requestedFunctionality = Convert.ToInt32(JobProcessEnum);

			foreach (var operation in PreRegionOperations)
			{
				if (operation.Enabled)
				{
					queue.Enqueue(new DriverOperation(DriverOperationType.Operation, operation, null));
				}
			}

			if (type == ExecutionFlowType.Production)
			{
				#region Enqueue erase operation

				// Only EraseProgramAndVerify and Verify produce region steps. Any other job value
				// leaves only the pre-region and post-region operations.
				if (requestedFunctionality == Convert.ToInt32(JobProgVerifyProcess.EraseProgramAndVerify))
				{
					// The erase step is queued only when erase is Imply. Otherwise programming
					// runs on the flash as it is.
					if (Convert.ToInt32(JobBceProcessEnum) == (int)JobBceProcessErase.Imply)
					{
						queue.Enqueue(new DriverOperation(DriverOperationType.RegionOperation, EraseOperation, null));
					}

					// The null and length checks run first so Contains is never called on a null
					// array.
					if (enabledRegions != null && enabledRegions.Length > 0 &&
						enabledRegions.Contains((int)RegionNames.CpuFlash))
					{
						// The same CPU Flash entry is programmed and verified twice. The offset
						// operation before each pass decides where it lands. For regions {0,1}
						// with Imply the queue is: pre ops, erase, set 0x0, P0, V0, set 0x20000,
						// P0, V0, P1, V1, post ops.
						queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperationsSet2[0], null));
						queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, new[] { (int)RegionNames.CpuFlash }));
						queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { (int)RegionNames.CpuFlash }));

						queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperationsSet2[1], null));
						queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, new[] { (int)RegionNames.CpuFlash }));
						queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { (int)RegionNames.CpuFlash }));
					}

					if (enabledRegions != null && enabledRegions.Length > 0 &&
						enabledRegions.Contains((int)RegionNames.CmdseqFlash))
					{
						// CMDSEQ Flash follows CPU Flash and needs no offset operation. It is
						// programmed once.
						queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, new[] { (int)RegionNames.CmdseqFlash }));
						queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { (int)RegionNames.CmdseqFlash }));
					}
				}

				#endregion

				#region Enqueue verify operation

				// This branch mirrors the program path without erase or program. Each CPU pass is
				// still preceded by its offset operation, so both copies get verified.
				if (requestedFunctionality == Convert.ToInt32(JobProgVerifyProcess.Verify))
				{
					if (enabledRegions != null && enabledRegions.Length > 0 &&
						enabledRegions.Contains((int)RegionNames.CpuFlash))
					{
						queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperationsSet2[0], null));
						queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { (int)RegionNames.CpuFlash }));

						queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperationsSet2[1], null));
						queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { (int)RegionNames.CpuFlash }));
					}

					if (enabledRegions != null && enabledRegions.Length > 0 &&
						enabledRegions.Contains((int)RegionNames.CmdseqFlash))
					{
						queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new[] { (int)RegionNames.CmdseqFlash }));
					}
				}

				#endregion
				
				// Post-region operations run only in the Production flow.
				foreach (var operation in PostRegionOperations)
				{
					if (operation.Enabled)
					{
						queue.Enqueue(new DriverOperation(DriverOperationType.Operation, operation, null));
					}
				}
			}


			//
			// This is only for debugging purposes:  to be able to access the individual regions from the UI point of view.
			//
			if (type == ExecutionFlowType.PerRegion && enabledRegions != null && enabledRegions.Length > 0)
			{
				// The caller's region array is passed through unchanged.
				queue.Enqueue(new DriverOperation(DriverOperationType.Custom, null, enabledRegions));
			}
			else if (type == ExecutionFlowType.PerRegion)
			{
				// This is reached for PerRegion with a null or empty region array. The pre-region
				// operations already queued are discarded with the queue.
				throw new ViperException(ErrorCodes.InvalidInput,
					"ConstructOperationQueue has been called without a region enabled.");
			}

			return queue;
		}
		#endregion
	}
}
